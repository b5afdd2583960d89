// Widget page: renders a WebSpec with json-render and takes the host's render/update messages.
import { createContext, useContext, useLayoutEffect, useMemo, useState } from 'react'
import { createRoot } from 'react-dom/client'
import { defineCatalog } from '@json-render/core'
import { schema } from '@json-render/react/schema'
import { defineRegistry, JSONUIProvider, Renderer } from '@json-render/react'
import { z } from 'zod'

z.config({ jitless: true }) // the page's CSP forbids eval
const host = window.chrome?.webview
const post = m => host ? host.postMessage(m) : parent.postMessage(m, '*')
const fail = e => { const message = String(e?.message ?? e).slice(0, 300); window.glowdesktopRenderError = message; post({ type: 'error', message }) }

// The catalog: one component per type WebCatalog accepts, with the props it allows.
const E = (...v) => z.enum(v).optional(), n = z.number().optional()
const tone = E('background', 'surface', 'foreground', 'muted', 'accent', 'secondary'), motion = E('none', 'float', 'spin', 'pulse', 'scan')
const flex = { direction: E('row', 'column'), gap: n, padding: n, align: E('start', 'center', 'end', 'stretch'), justify: E('start', 'center', 'end', 'between'), grow: n }
const C = props => ({ props: z.object({ grow: n, ...props }), description: '' })
const look = (...v) => C({ appearance: E(...v) })
const catalog = defineCatalog(schema, { components: {
  Layout: C(flex),
  Panel: C({ ...flex, material: E('none', 'paper', 'linen', 'glass', 'wood'), tone, edge: E('none', 'line', 'double', 'stitched'), inset: E('none', 'lifted', 'pressed') }),
  Text: C({ binding: z.string().optional(), text: z.string().optional(), size: E('micro', 'caption', 'body', 'heading', 'hero', 'display'), tone, align: flex.align,
    emphasis: E('light', 'normal', 'bold', 'italic'), tracking: n, case: E('normal', 'upper', 'lower'), layerIndex: n }),
  Progress: C({ appearance: E('rail', 'steps', 'ring'), tone, segments: n, source: E('progress', 'cpu', 'memory', 'disk', 'seconds') }),
  Chart: C({ appearance: E('line', 'area', 'bars'), tone, source: E('cpu', 'download', 'upload') }),
  Metrics: look('gauges', 'bars', 'rows'), Calendar: look('month', 'strip'), Clock: look('analog', 'digital', 'split'), Signal: look('radar', 'spectrum'),
  Instrument: C({}), LegacyCanvas: C({}), Rule: C({ tone }), Checklist: C({}),
  Artwork: C({ paths: z.array(z.object({ points: z.array(z.number()), tone, closed: z.boolean().optional(), strokeWidth: n, fillOpacity: n })), motion, duration: n }),
  Motif: C({ kind: E('botanical', 'topography', 'celestial', 'geometry', 'waves', 'webbing', 'spider', 'skyline', 'comic', 'circuitry', 'omnitrix'), tone, seed: n, density: n, motion, duration: n })
}, actions: {} })

const D = createContext(null)
const v = t => `var(--${t})`
const fam = f => f ? JSON.stringify(f) + ', sans-serif' : undefined
const clamp = f => Math.min(1, Math.max(0, +f || 0))
const range = k => [...Array(Math.max(0, k | 0)).keys()]
const grow = (p, g) => ({ flex: `${p.grow ?? g} 1 ${(p.grow ?? g) ? 0 : 'auto'}` })
const mo = p => ({ className: p.motion && p.motion !== 'none' ? ' mo-' + p.motion : '', style: { '--dur': (p.duration ?? 9) + 's' } })
const box = (p, extra = '') => ({ className: extra, style: { ...grow(p, 1), flexDirection: p.direction ?? 'column', gap: p.gap ?? 12, padding: p.padding ?? 0,
  alignItems: { start: 'flex-start', end: 'flex-end' }[p.align] ?? p.align ?? 'stretch', justifyContent: { start: 'flex-start', end: 'flex-end', between: 'space-between' }[p.justify] ?? p.justify } })

// A text reads its binding (or literal); style comes from textStyles (node:, layer:, binding:), then layer tokens, then props.
function T({ k, b, t, p = {}, size }) {
  const d = useContext(D), li = p.layerIndex != null ? 'layer:' + p.layerIndex : null
  const tok = d.tokens?.[li ?? b ?? 'literal:' + t] ?? {}, st = d.textStyles?.[k] ?? d.textStyles?.[li] ?? d.textStyles?.['binding:' + b] ?? {}
  let s = String(b ? d.readings?.[b] ?? '' : t ?? '')
  s = p.case === 'upper' ? s.toUpperCase() : p.case === 'lower' ? s.toLowerCase() : s
  return <div data-part="text" data-binding={b} data-text-key={k} data-size={st.size ?? size ?? d.sizes[p.size ?? 'body']} className="text" style={{
    color: st.color ?? tok.fill ?? v(p.tone ?? 'foreground'), fontFamily: fam(st.font ?? tok.font),
    fontWeight: st.bold ?? tok.bold ?? p.emphasis === 'bold' ? 700 : p.emphasis === 'light' ? 300 : undefined, fontStyle: p.emphasis === 'italic' ? 'italic' : undefined,
    letterSpacing: p.tracking ? p.tracking + 'em' : undefined, textAlign: p.align, ...grow(p, 0) }}>{s}</div>
}

function Meter({ f, p, cls = 'meter' }) {
  const a = p.appearance ?? 'rail', k = p.segments ?? 24
  return <div className={`${cls} p-${a}`} data-progress={f.toFixed(3)} style={{ color: v(p.tone ?? 'accent'), ...grow(p, 0) }}>
    {a === 'ring' ? <svg viewBox="0 0 40 40"><circle cx="20" cy="20" r="17" className="track" /><circle cx="20" cy="20" r="17" pathLength="100" strokeDasharray={`${f * 100} 100`} /></svg>
      : a === 'steps' ? range(k).map(i => <i key={i} className={i < Math.round(f * k) ? 'on' : ''} />) : <i style={{ width: f * 100 + '%' }} />}</div>
}
function Progress({ props: p }) { const d = useContext(D); return <Meter cls="progress meter" p={p} f={clamp(d.fractions?.[p.source || 'progress'] ?? d.progress)} /> }

function Chart({ props: p }) {
  const d = useContext(D), s = p.source ?? 'cpu', a = (d.series?.[s] ?? []).map(Number), m = s === 'cpu' ? 100 : Math.max(1e-9, ...a), x = i => i * 100 / Math.max(1, a.length - 1)
  const line = a.map((y, i) => `${i ? 'L' : 'M'}${x(i)} ${100 - clamp(y / m) * 96}`).join('')
  return <div className={'live-chart c-' + (p.appearance ?? 'line')} data-source={s} data-samples={a.length} style={{ color: v(p.tone ?? 'accent'), ...grow(p, 1) }}>
    <svg viewBox="0 0 100 100" preserveAspectRatio="none">{p.appearance === 'bars'
      ? a.map((y, i) => <rect key={i} x={i * 100 / a.length} width={80 / a.length} y={100 - clamp(y / m) * 96} height={clamp(y / m) * 96} />)
      : a.length > 1 && <path d={p.appearance === 'area' ? line + 'L100 100L0 100Z' : line} />}</svg></div>
}

function Metrics({ props: p }) {
  const d = useContext(D), a = p.appearance ?? 'gauges'
  return <div className={'metrics m-' + a} style={grow(p, 1)}>{['cpu', 'memory', 'disk'].map(k => <div key={k} className="metric">
    <Meter p={{ appearance: a === 'gauges' ? 'ring' : 'rail' }} f={clamp(d.fractions?.[k])} /><T k={'binding:' + k} b={k} p={{ size: 'caption' }} /></div>)}</div>
}

function Calendar({ props: p }) {
  const c = useContext(D).calendar ?? {}, strip = p.appearance === 'strip'
  const days = strip ? range(7).map(i => c.day - 3 + i).filter(x => x >= 1 && x <= c.days) : [...range(c.firstDay).map(() => 0), ...range(c.days).map(i => i + 1)]
  return <div className={'calendar ' + (strip ? 'strip' : 'month')} style={grow(p, 1)}><T k="binding:month" b="month" p={{ size: 'caption', tone: 'muted' }} />
    {strip && <T k="binding:weekday" b="weekday" p={{ size: 'caption' }} />}
    <div className="days">{days.map((x, i) => <span key={i} className={x === c.day ? 'today' : ''}>{x || ''}</span>)}</div></div>
}

function Clock({ props: p }) {
  const d = useContext(D), r = d.readings ?? {}, a = p.appearance ?? 'digital'
  const hand = (deg, len, w, r0 = 0) => { const x = Math.sin(deg * Math.PI / 180), y = -Math.cos(deg * Math.PI / 180)
    return <line key={deg + ':' + len} x1={50 + r0 * x} y1={50 + r0 * y} x2={50 + len * x} y2={50 + len * y} strokeWidth={w} /> }
  return <div className={'clock k-' + a} style={grow(p, 1)}>
    {a === 'analog' ? <svg viewBox="0 0 100 100"><circle cx="50" cy="50" r="46" />{range(12).map(i => hand(i * 30, 44, 1, 39))}
      {hand((r.hours % 12) * 30 + r.minutes / 2, 24, 4)}{hand(r.minutes * 6, 34, 2.5)}{r.seconds != null && hand(r.seconds * 6, 38, 1)}</svg>
      : a === 'split' ? <div className="split"><T k="binding:hours" b="hours" p={{ size: 'hero' }} /><T k="binding:minutes" b="minutes" p={{ size: 'hero', tone: 'accent' }} /></div>
        : <T k="binding:time" b="time" p={{ size: 'hero', align: 'center' }} />}
    {!Object.values(d.web.elements).some(e => e.props?.binding === 'date') && <T k="binding:date" b="date" p={{ size: 'caption', tone: 'muted', align: 'center' }} />}</div>
}

function Signal({ props: p }) {
  const rnd = seeded(3)
  return <div className="signal" style={{ color: v('accent'), ...grow(p, 1) }}><svg viewBox="0 0 100 100">{p.appearance === 'spectrum'
    ? range(16).map(i => <rect key={i} x={i * 6.25 + 1} width="4.2" y={20 + rnd() * 50} height="80" style={{ animationDelay: -i * .15 + 's' }} />)
    : <>{[15, 30, 45].map(r => <circle key={r} cx="50" cy="50" r={r} />)}<path d="M50 5V95M5 50H95" /><path className="sweep" d="M50 50L50 5A45 45 0 0 1 82 18Z" /></>}</svg></div>
}

const BEHAVIOR = ['countdown', 'timer', 'counter', 'progress', 'battery']
// Bridge for migrated designs: the kind's own instrument, built from the components above.
function Instrument({ props: p }) {
  const d = useContext(D), k = d.progressKind, Part = { clock: Clock, calendar: Calendar, performance: Metrics, radar: Signal, spectrum: Signal }[k]
  const texts = Part ? [] : k === 'network' ? ['download', 'upload'] : k === 'note' ? ['userText'] : ['value', 'detail']
  return <div className="instrument" style={grow(p, 1)}>{Part && <Part props={{ appearance: k === 'spectrum' ? k : undefined }} />}
    {texts.map((b, i) => <T key={b} k={'binding:' + b} b={b} p={{ size: i ? 'caption' : 'heading', tone: i ? 'muted' : 'foreground' }} />)}
    {k === 'network' && ['download', 'upload'].map(s => <Chart key={s} props={{ source: s }} />)}
    {BEHAVIOR.includes(d.thresholdType) && <Progress props={{}} />}</div>
}

// Bridge for layered designs: the saved drawing layers, with text layers as page text.
function LegacyCanvas({ props: p }) {
  const d = useContext(D), W = d.width, H = d.height
  const paint = t => !t || t === 'none' ? 'none' : t[0] === '#' ? t : v(t === 'accentColor' ? 'accent' : t)
  const shape = (l, i) => {
    const x = l.x * W, y = l.y * H, w = l.width * W, h = l.height * H, f = clamp(l.binding === 'progress' ? d.progress : d.fractions?.[l.binding] ?? 1)
    const at = q => `${x + q.x * w} ${y + q.y * h}`, pts = l.points ?? [], s = { fill: paint(l.fill), stroke: paint(l.stroke), strokeWidth: l.strokeWidth, opacity: l.opacity }
    const arc = k => { const a0 = (l.startAngle ?? -90) * Math.PI / 180, a1 = a0 + (l.sweepAngle ?? 270) * k * Math.PI / 180, r = Math.min(w, h) / 2, cx = x + w / 2, cy = y + h / 2
      return `M${cx + r * Math.cos(a0)} ${cy + r * Math.sin(a0)}A${r} ${r} 0 ${(l.sweepAngle ?? 270) * k > 180 ? 1 : 0} 1 ${cx + r * Math.cos(a1)} ${cy + r * Math.sin(a1)}` }
    const g = { key: i, transform: l.rotation ? `rotate(${l.rotation} ${x + w / 2} ${y + h / 2})` : undefined }
    switch (l.type) {
      case 'ellipse': return <ellipse {...g} cx={x + w / 2} cy={y + h / 2} rx={w / 2} ry={h / 2} style={s} />
      case 'line': return <line {...g} x1={x} y1={y} x2={x + w} y2={y + h} style={{ ...s, stroke: paint(l.stroke ?? l.fill) }} />
      case 'polygon': case 'polyline': return <path {...g} d={'M' + pts.map(at).join('L') + (l.type === 'polygon' ? 'Z' : '')} style={l.type === 'polygon' ? s : { ...s, fill: 'none', stroke: paint(l.stroke ?? l.fill) }} />
      case 'bezier': return <path {...g} d={'M' + at(pts[0]) + range((pts.length - 1) / 3).map(j => 'C' + [1, 2, 3].map(o => at(pts[j * 3 + o])).join(' ')).join('') + (l.closed ? 'Z' : '')} style={{ ...s, fill: l.closed ? s.fill : 'none', stroke: paint(l.stroke ?? l.fill) }} />
      case 'arc': return <g {...g} style={{ fill: 'none', strokeWidth: l.strokeWidth, opacity: l.opacity }}><path d={arc(1)} stroke={paint(l.stroke ?? 'muted')} opacity=".25" /><path d={arc(f)} stroke={paint(l.fill)} /></g>
      case 'bar': return <g {...g} style={{ opacity: l.opacity }}><rect x={x} y={y} width={w} height={h} rx={l.radius} fill={paint(l.fill)} opacity=".15" /><rect x={x} y={y} width={w * f} height={h} rx={l.radius} fill={paint(l.fill)} /></g>
      case 'segments': { const c = Math.min(l.count, 48); return <g {...g} fill={paint(l.fill)}>{range(c).map(j => <rect key={j} x={x + j * w / c} y={y} width={w / c * .8} height={h} opacity={j < Math.round(f * c) ? l.opacity : .12} />)}</g> }
      case 'chart': { const a = (d.series?.[l.binding] ?? []).map(Number), m = Math.max(1e-9, ...a); return <path {...g} d={a.map((q, j) => `${j ? 'L' : 'M'}${x + j * w / Math.max(1, a.length - 1)} ${y + h - clamp(q / m) * h}`).join('')} style={{ ...s, fill: 'none', stroke: paint(l.stroke ?? l.fill) }} /> }
      case 'ticks': return <g {...g} stroke={paint(l.fill)} opacity={l.opacity}>{range(l.count).map(j => { const a = j * 2 * Math.PI / l.count, r = Math.min(w, h) / 2; return <line key={j} x1={x + w / 2 + r * .85 * Math.cos(a)} y1={y + h / 2 + r * .85 * Math.sin(a)} x2={x + w / 2 + r * Math.cos(a)} y2={y + h / 2 + r * Math.sin(a)} /> })}</g>
      case 'text': case 'content': case 'icon': return null
      default: return <rect {...g} x={x} y={y} width={w} height={h} rx={l.radius} style={s} />
    }
  }
  return <div className="legacy" style={grow(p, 1)}><svg viewBox={`0 0 ${W} ${H}`} preserveAspectRatio="none">{(d.layers ?? []).map(shape)}</svg>
    {(d.layers ?? []).map((l, i) => l.type === 'text' && <div key={i} className="layer-text" style={{ left: l.x * 100 + '%', top: l.y * 100 + '%', width: l.width * 100 + '%', height: l.height * 100 + '%', opacity: l.opacity }}>
      <T k={'layer:' + i} b={l.binding !== 'none' ? l.binding : undefined} t={l.text} size={l.fontSize * d.scale} p={{ layerIndex: i, align: { right: 'end', center: 'center' }[l.align] ?? 'start' }} /></div>)}</div>
}

// Motifs are drawn from a seeded generator, so the same seed always gives the same picture.
const seeded = s => () => (s = s * 16807 % 2147483647) / 2147483647
const rays = (k, r) => range(k).map(i => <line key={'r' + i} x1="50" y1="50" x2={50 + r * Math.cos(i * 2 * Math.PI / k)} y2={50 + r * Math.sin(i * 2 * Math.PI / k)} />)
const rings = k => range(k).map(i => <circle key={'c' + i} cx="50" cy="50" r={45 * (i + 1) / k} />)
const poly = q => 'M' + q.map(([x, y]) => x.toFixed(1) + ' ' + y.toFixed(1)).join('L')
const MOTIFS = {
  geometry: k => [...rings(4), ...rays(12, 45), <rect key="s" x="25" y="25" width="50" height="50" transform="rotate(45 50 50)" />],
  webbing: k => [...rays(12, 46), ...range(4).map(i => <path key={i} d={poly(range(13).map(j => [50 + (i + 1) * 11 * Math.cos(j * Math.PI / 6), 50 + (i + 1) * 11 * Math.sin(j * Math.PI / 6)]))} />)],
  spider: k => [...MOTIFS.webbing(k), <ellipse key="b" cx="50" cy="50" rx="5" ry="9" className="solid" />, ...range(8).map(i => <path key={'l' + i} d={`M50 50L${50 + (i < 4 ? -1 : 1) * 14} ${38 + i % 4 * 8}L${50 + (i < 4 ? -1 : 1) * 20} ${32 + i % 4 * 12}`} />)],
  celestial: (k, r) => [...range(k * 4).map(i => <circle key={i} cx={r() * 100} cy={r() * 100} r={r() * 1.2 + .3} className="solid" />), <path key="m" d="M62 18A22 22 0 1 0 84 48A17 17 0 1 1 62 18Z" />],
  botanical: k => [<path key="s" d="M50 98Q44 50 50 2" />, ...range(k).map(i => <ellipse key={i} cx={i % 2 ? 38 : 62} cy={90 - i * 80 / k} rx="12" ry="4.5" transform={`rotate(${i % 2 ? 30 : -30} ${i % 2 ? 38 : 62} ${90 - i * 80 / k})`} />)],
  topography: (k, r) => range(k).map(i => <path key={i} d={poly(range(17).map(j => { const a = j * Math.PI / 8, q = (i + 1) * 44 / k * (.85 + (j % 16 ? r() * .3 : .15)); return [50 + q * Math.cos(a), 50 + q * Math.sin(a)] })) + 'Z'} />),
  waves: k => range(k).map(i => <path key={i} d={`M0 ${(i + .5) * 100 / k}${range(4).map(j => `q12.5 ${i % 2 ? 8 : -8} 25 0`).join('')}`} />),
  skyline: (k, r) => range(k + 3).map(i => { const h = 30 + r() * 65; return <rect key={i} x={i * 100 / (k + 3)} width={90 / (k + 3)} y={100 - h} height={h} className="tint" /> }),
  comic: (k, r) => [...range(144).map(i => <circle key={i} cx={i % 12 * 9 + 4} cy={(i / 12 | 0) * 9 + 4} r={(.4 + r()) * k / 5} className="solid" />),
    <path key="b" className="tint" d={poly(range(24).map(j => [50 + (j % 2 ? 20 : 44) * Math.cos(j * Math.PI / 12), 50 + (j % 2 ? 20 : 44) * Math.sin(j * Math.PI / 12)])) + 'Z'} />],
  circuitry: (k, r) => range(k).map(i => { const y = 8 + r() * 84, x = r() * 50, y2 = 8 + r() * 84; return <g key={i}><path d={`M${x} ${y}H${x + 20}L${x + 30} ${y2}H${x + 50}`} /><circle cx={x + 50} cy={y2} r="2" className="solid" /></g> })
}
const STRETCH = ['topography', 'waves', 'skyline', 'circuitry']
const Omnitrix = () => <svg viewBox="0 0 240 280"><path d="M84 12H156L169 64V216L156 268H84L71 216V64Z" style={{ fill: v('background'), stroke: v('muted'), strokeWidth: 3 }} />
  <path d="M60 66L94 54H146L180 66L202 102V178L180 214L146 226H94L60 214L38 178V102Z" style={{ fill: v('surface'), stroke: v('foreground'), strokeWidth: 4 }} />
  <circle cx="120" cy="140" r="72" style={{ fill: v('background'), stroke: v('muted'), strokeWidth: 10 }} />
  <g className="dial">{range(4).map(i => <path key={i} d="M96 78L120 67L144 78L136 91H104Z" transform={`rotate(${i * 90} 120 140)`} className="solid" />)}</g>
  <circle cx="120" cy="140" r="49" className="glass" /><path d="M85 103H155L131 140L155 177H85L109 140Z" className="solid core" /></svg>
function Motif({ props: p }) {
  const k = p.kind ?? 'geometry', m = mo(p)
  return <div className={'motif ' + k + m.className} style={{ ...m.style, color: v(p.tone ?? (k === 'omnitrix' ? 'accent' : 'secondary')), ...grow(p, 1) }}>
    {k === 'omnitrix' ? <Omnitrix /> : <svg viewBox="0 0 100 100" preserveAspectRatio={STRETCH.includes(k) ? 'none' : undefined}>{(MOTIFS[k] ?? MOTIFS.geometry)(Math.round(p.density ?? 6), seeded((p.seed ?? 7) + 1))}</svg>}</div>
}

function Artwork({ props: p }) {
  const m = mo(p)
  return <div className={'free-artwork' + m.className} style={{ ...m.style, ...grow(p, 1) }}><svg viewBox="0 0 100 100" preserveAspectRatio="none">{(p.paths ?? []).map((q, i) =>
    <path key={i} d={poly(range(q.points.length / 2).map(j => [q.points[j * 2], q.points[j * 2 + 1]])) + (q.closed ? 'Z' : '')}
      style={{ stroke: v(q.tone ?? 'accent'), strokeWidth: q.strokeWidth ?? 1, fill: q.closed ? v(q.tone ?? 'accent') : 'none', fillOpacity: q.fillOpacity ?? .12 }} />)}</svg></div>
}

const components = {
  Layout: ({ props: p, children }) => <div {...box(p, 'layout')}>{children}</div>,
  Panel: ({ props: p, children }) => { const b = box(p, `panel ${p.material ?? 'none'} e-${p.edge ?? 'line'} i-${p.inset ?? 'none'}`), d = useContext(D)
    return <div {...b}><div className="panel-paint" style={{ background: v(p.tone ?? 'surface'), opacity: d.backgroundOpacity, borderRadius: d.radius * .7 }} />{children}</div> },
  Text: ({ props: p }) => <T k={'node:' + p.nodeId} b={p.binding} t={p.text} p={p} />,
  Rule: ({ props: p }) => <div className="rule" style={{ background: v(p.tone ?? 'muted'), ...grow(p, 0) }} />,
  Checklist: ({ props: p }) => <ul className="checklist" style={grow(p, 0)}>{(useContext(D).items ?? []).map((it, i) => <li key={i} className={it.done ? 'done' : ''}>{it.text}</li>)}</ul>,
  Progress, Chart, Metrics, Calendar, Clock, Signal, Instrument, LegacyCanvas, Artwork, Motif
}
// A component that throws is reported to the host before json-render's boundary hides it.
const { registry } = defineRegistry(catalog, { components: Object.fromEntries(Object.entries(components).map(([k, f]) => [k, a => { try { return f(a) } catch (e) { fail(e); throw e } }])) })

// Text shrinks by 14% a step (at most 12 steps, not below 9px) until it fits its box.
function fit() {
  for (const e of document.querySelectorAll('[data-part=text]')) {
    let s = +e.dataset.size; e.style.fontSize = s + 'px'
    for (let i = 0; i < 12 && s > 9 && (e.scrollWidth > e.clientWidth + 1 || e.scrollHeight > e.clientHeight + 1); i++) e.style.fontSize = (s = Math.max(9, s * .86)) + 'px'
  }
}
const FONT = /^https:\/\/(bundled|cached)-fonts\.glowdesktop\.local\/[0-9a-f]{40}\.ttf$/i

let setData
function App() {
  const [d, set] = useState(null)
  setData = set
  const spec = useMemo(() => d && { root: d.web.root, elements: Object.fromEntries(Object.entries(d.web.elements).map(([id, e]) => [id, { ...e, props: { ...e.props, nodeId: id } }])) }, [d?.web])
  useLayoutEffect(() => { document.getElementById('library-fonts').textContent = (d?.fonts ?? []).filter(f => FONT.test(f.url))
    .map(f => `@font-face{font-family:${JSON.stringify(f.family)};src:url(${JSON.stringify(f.url)});font-weight:${f.variable ? '100 900' : 'normal'}}`).join('\n') }, [d?.fonts])
  useLayoutEffect(() => {
    if (!d) return
    document.documentElement.dataset.motion = d.motion ? 'on' : 'off'
    fit()
    requestAnimationFrame(() => post({ type: 'rendered' }))
  }, [d])
  useLayoutEffect(() => { addEventListener('resize', () => set(x => x && { ...x })); post({ type: 'ready' }) }, [])
  if (!d) return null
  const W = d.width || innerWidth, H = d.height || innerHeight, s = Math.min(innerWidth / W, innerHeight / H) || 1, c = d.colors ?? {}
  const sizes = Object.fromEntries(Object.entries({ micro: 10, caption: 12, body: 17, heading: 26, hero: Math.min(W * .19, H * .31), display: Math.min(W * .25, H * .4) }).map(([k, x]) => [k, x * (d.scale ?? 1)]))
  return <D.Provider value={{ ...d, width: W, height: H, sizes }}>
    <div className="widget" style={{ width: innerWidth / s, height: innerHeight / s, transform: `scale(${s})`, fontFamily: fam(d.font), borderRadius: d.radius, color: c.foreground,
      ...Object.fromEntries(Object.entries(c).map(([k, x]) => ['--' + k, x])) }}>
      <div className="widget-backdrop" style={{ background: d.customBackground ? c.background : d.surface === 'none' ? 'transparent' : c.surface, opacity: d.backgroundOpacity ?? d.opacity, borderWidth: d.borderWidth, borderColor: c.border }} />
      <div className="artboard" style={{ opacity: d.contentOpacity, padding: d.padding }}>
        {d.showTitle && <T k="binding:title" b="title" p={{ size: 'micro', tone: 'muted' }} />}
        <JSONUIProvider registry={registry}><Renderer spec={spec} registry={registry} /></JSONUIProvider>
      </div></div></D.Provider>
}

// Updates carry only the fields the widget's nodes read; they merge into the last render message.
function receive(m) {
  if (m?.type === 'render') {
    const checked = catalog.validate(m.web)
    if (!checked.success) return fail('Unsupported web spec: ' + checked.error.issues.map(i => i.path.join('.') + ' ' + i.message).join('; '))
    setData(m)
  } else if (m?.type === 'update') setData(d => d && { ...d, ...m, type: 'render', readings: { ...d.readings, ...m.readings }, fractions: { ...d.fractions, ...m.fractions }, series: { ...d.series, ...m.series } })
}
addEventListener('error', e => fail(e.error ?? e.message))
addEventListener('unhandledrejection', e => fail(e.reason))
;(host ?? window).addEventListener('message', e => { try { receive(e.data) } catch (x) { fail(x) } })
createRoot(document.getElementById('root')).render(<App />)
