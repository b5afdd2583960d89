// Bundles src/app.jsx into ../Web/app.js and unpacks Doppio One (WOFF from npm) into ../Web/DoppioOne.ttf.
import { build } from 'esbuild'
import { copyFileSync, readFileSync, writeFileSync } from 'node:fs'
import { inflateSync } from 'node:zlib'

const web = new URL('../Web/', import.meta.url)
await build({ entryPoints: ['src/app.jsx'], bundle: true, minify: true, format: 'iife', jsx: 'automatic', target: 'chrome120',
  define: { 'process.env.NODE_ENV': '"production"' }, outfile: new URL('app.js', web).pathname, logLevel: 'warning' })

// WOFF 1.0 holds the same sfnt tables, each zlib-compressed when that is smaller.
const font = new URL('node_modules/@fontsource/doppio-one/', import.meta.url)
const woff = readFileSync(new URL('files/doppio-one-latin-400-normal.woff', font)), count = woff.readUInt16BE(12)
const tables = Array.from({ length: count }, (_, i) => {
  const at = 44 + i * 20, offset = woff.readUInt32BE(at + 4), size = woff.readUInt32BE(at + 8), length = woff.readUInt32BE(at + 12)
  const data = woff.subarray(offset, offset + size)
  return { tag: woff.subarray(at, at + 4), checksum: woff.readUInt32BE(at + 16), data: size < length ? inflateSync(data) : data }
})
const power = 2 ** Math.floor(Math.log2(count)), head = Buffer.alloc(12 + 16 * count)
head.writeUInt32BE(woff.readUInt32BE(4), 0); head.writeUInt16BE(count, 4); head.writeUInt16BE(power * 16, 6)
head.writeUInt16BE(Math.log2(power), 8); head.writeUInt16BE(count * 16 - power * 16, 10)
let offset = head.length
const parts = [head]
tables.forEach((t, i) => {
  t.tag.copy(head, 12 + i * 16); head.writeUInt32BE(t.checksum, 16 + i * 16); head.writeUInt32BE(offset, 20 + i * 16); head.writeUInt32BE(t.data.length, 24 + i * 16)
  const padded = Buffer.alloc((t.data.length + 3) & ~3); t.data.copy(padded); parts.push(padded); offset += padded.length
})
writeFileSync(new URL('DoppioOne.ttf', web), Buffer.concat(parts))
copyFileSync(new URL('LICENSE', font), new URL('DoppioOne-OFL.txt', web))
