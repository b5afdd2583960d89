// Runs the built page in jsdom with a stand-in WebView2 host and a render message shaped like WebReadings.Message.
import test from 'node:test'
import assert from 'node:assert/strict'
import { readFileSync } from 'node:fs'
import { JSDOM } from 'jsdom'

const read = path => readFileSync(new URL(path, import.meta.url), 'utf8')
const font = 'https://cached-fonts.glowdesktop.local/' + 'a'.repeat(40) + '.ttf'
const message = web => ({ type: 'render', revision: 1, web,
  readings: { title: 'A little time', userText: '', value: '12 days', detail: 'until the trip', progress: '40%', time: '09:30', date: '13 Dec 2026' },
  colors: { background: '#202720', surface: '#303A30', foreground: '#EEE6D5', muted: '#B3B4A2', accent: '#D5AF7E', secondary: '#9DAF8A', border: '#B3B4A2' },
  tokens: {}, textStyles: { 'node:detail': { font: 'Lora', color: '#FF0000', size: null, bold: null } },
  fonts: [{ family: 'Lora', url: font, variable: true }, { family: 'Leak', url: 'https://example.invalid/x.ttf', variable: false }],
  items: [], progress: .4, progressKind: 'countdown', variant: 'poster', composition: 'preset', layers: [], thresholdType: 'countdown',
  series: { cpu: [10, 20], download: [], upload: [] }, fractions: { cpu: .1, memory: .5, disk: .7, seconds: .5, minute: .5, hour: .4, progress: .4 },
  calendar: { year: 2026, month: 12, day: 13, firstDay: 2, days: 31 }, width: 704, height: 360, font: 'Doppio One', opacity: .8, radius: 18,
  borderWidth: 1, backgroundOpacity: .8, contentOpacity: 1, padding: 20, showTitle: false, scale: 1, surface: 'glass', customBackground: false, motion: true })

async function page(web) {
  const dom = new JSDOM(read('../../Web/index.html'), { runScripts: 'outside-only', pretendToBeVisual: true })
  const w = dom.window, sent = [], listeners = []
  w.chrome = { webview: { postMessage: m => sent.push(m), addEventListener: (_, f) => listeners.push(f) } }
  w.eval(read('../../Web/app.js'))
  const next = async (type, after = sent.length) => {
    for (let i = 0; i < 200 && !sent.slice(after).some(m => m.type === type); i++) await new Promise(r => setTimeout(r, 10))
    return sent.slice(after).find(m => m.type === type)
  }
  assert.ok(await next('ready', 0))
  const send = async m => { const at = sent.length; listeners.forEach(f => f({ data: m })); return next(m.type === 'update' || m.type === 'render' ? 'rendered' : m, at) }
  const $ = s => w.document.querySelector(s)
  return { w, sent, send, next, $ }
}
const folio = () => JSON.parse(read('../../../GlowDesktop.Core/Assets/folio.json'))

test('renders the folio scene with its readings, progress and fonts', async () => {
  const { send, $ } = await page(folio())
  assert.ok(await send(message(folio())))
  assert.equal($('[data-part=text][data-binding=value]').textContent, '12 days')
  assert.equal($('[data-text-key="node:label"]').textContent, 'FOR YOURSELF')
  assert.equal($('[data-text-key="node:detail"]').style.color, 'rgb(255, 0, 0)')
  assert.equal($('.progress').dataset.progress, '0.400')
  assert.match($('#library-fonts').textContent, /font-family:"Lora";src:url\("https:\/\/cached-fonts/)
  assert.doesNotMatch($('#library-fonts').textContent, /example\.invalid/)
})

test('an update changes a reading and keeps the rest', async () => {
  const { send, $, w } = await page()
  await send(message(folio()))
  assert.ok(await send({ type: 'update', revision: 2, readings: { value: '11 days' }, progress: .5, fractions: { progress: .5 }, motion: false }))
  assert.equal($('[data-binding=value]').textContent, '11 days')
  assert.equal($('[data-binding=detail]').textContent, 'until the trip')
  assert.equal($('.progress').dataset.progress, '0.500')
  assert.equal(w.document.documentElement.dataset.motion, 'off')
})

test('an unknown component is reported to the host', async () => {
  const { send, sent, next, w } = await page()
  const web = folio()
  web.elements.bar.type = 'Script'
  const at = sent.length
  send(message(web))
  assert.match((await next('error', at)).message, /Unsupported web spec/)
  assert.match(w.glowdesktopRenderError, /bar/)
})
