// The control panel: polls /api/state, draws it, and sends each change to its route.
'use strict';
const $ = id => document.getElementById(id);
const LOOKS = ['picture', 'minimal', 'blur'], TRANSITIONS = ['', 'wipe', 'fade', 'cut', 'shutter', 'slide'];
const ZOOM = 0xD2DD;
let S = null, editing = '', strokes = [], cur = null, thumbN = 0;
const thumbs = {}, keys = {};
const webview = window.chrome && window.chrome.webview;

function h(tag, cls, text) {
  const e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text != null) e.textContent = text;
  return e;
}
function btn(text, fn) { const b = h('button', '', text); b.onclick = fn; return b; }
function show(text, bad) { const m = $('msg'); m.textContent = text; m.className = bad ? 'bad' : ''; }

// Every route answers JSON; an error (400 with error, ok:false, or a bad status) is shown.
async function api(method, url, body, type) {
  const opt = { method };
  if (body !== undefined) {
    opt.body = type ? body : JSON.stringify(body);
    opt.headers = { 'Content-Type': type || 'application/json' };
  }
  let r, j = null;
  try { r = await fetch(url, opt); } catch (e) { show('No answer from MelveVo: ' + e.message, true); return null; }
  const t = await r.text();
  try { j = t ? JSON.parse(t) : null; } catch { }
  if (!r.ok || (j && (j.error || j.ok === false)))
    show(`${method} ${url}: ${(j && j.error) || r.status + ' ' + r.statusText}`, true);
  else if (j && typeof j.result === 'string') show(j.result);
  else show('');
  poll();
  return r.ok ? j : null;
}
const post = (url, body) => api('POST', url, body);
const getJson = async url => { try { const r = await fetch(url); return r.ok ? await r.json() : null; } catch { return null; } };

// ----- State ---------------------------------------------------------------

let polling = false;
async function poll() {
  if (polling) return;
  polling = true;
  try {
    const j = await getJson('/api/state');
    if (j) { S = j; S.size = `${S.install.width}x${S.install.height}`; render(); }
    else $('status').textContent = 'MelveVo is not answering';
  } finally { polling = false; }
}

const get = path => path.split('.').reduce((o, k) => o == null ? o : o[k], S);
// A field the user is typing in is left alone.
const busy = el => el === document.activeElement && el.matches('input:not([type=checkbox]),select,textarea');

// Rebuilds a part of the page only when its data changed and nobody is typing in it.
function part(id, data, fn) {
  const el = $(id), k = JSON.stringify(data);
  if (keys[id] === k || (el.contains(document.activeElement) && busy(document.activeElement))) return;
  keys[id] = k; el.textContent = ''; fn(el);
}

function render() {
  const cs = S.cameraSource, p = S.payload, sh = S.showing;
  document.title = $('title').textContent = S.brand.title || 'MelveVo';
  const logo = `/api/brand/logo?v=${S.logoInfo.ver}`;
  for (const i of [$('logo'), $('logo2')]) if (i.getAttribute('src') !== logo) i.src = logo;
  $('logoName').textContent = S.logoInfo.hasLogo ? S.logoInfo.name : 'bundled logo';
  $('status').textContent = [
    `Camera: ${cs.name || 'none'} (${cs.kind}, ${cs.status}${cs.w ? `, ${cs.w}×${cs.h} @ ${cs.fps}` : ''})`,
    p.source === 'capture' ? `capture ${p.csvc}${p.captureBadge ? ' ' + p.captureBadge : ''}` : (p.usbOff ? 'USB off' : ''),
    `Output ${S.settings.cameraOut.w}×${S.settings.cameraOut.h} @ ${S.outFps} fps`,
    `virtual camera ${S.vcamDriver ? (S.viewerConnected ? 'in use' : 'ready') : 'missing'}`,
    S.drawError && 'Draw error: ' + S.drawError,
  ].filter(Boolean).join(' · ');
  $('onair').textContent = `On air: ${sh.id ? screenName(sh.id) : 'live camera'}${sh.reason ? ' (' + sh.reason + ')' : ''} ${sh.seconds}s` + (S.showingOut ? ' · standby' : '');
  $('wrap').style.aspectRatio = `${S.install.width} / ${S.install.height}`;

  const f = S.faces;
  $('faces').textContent = `Faces: ${f.ready ? 'ready' : 'not ready'}${f.error ? ' ' + f.error : ''}, ${f.ms} ms · ${f.count} seen, me ${f.mePresent ? 'here' : 'away'}, others ${f.others}`
    + ` · cover: ${f.cover ? f.reason : 'no'} · my face: ${f.enrolled ? 'learned' : 'not learned'}${f.enrollState ? ' (' + f.enrollState + ')' : ''}`
    + ` · seat: ${S.recognition.hasSeat ? 'learned' : 'auto'} ${f.seatState || ''}${f.inSeat ? ', in seat' : ''}`
    + ` · blur: ${f.segmenterReady ? `${f.matteDevice} ${f.matteMs} ms` : 'not ready'}${f.segmenterError ? ' ' + f.segmenterError : ''}`;
  $('swatch').style.background = S.tint.accentHex;
  const s = S.screenshare;
  $('share').textContent = `Share: ${s.status}${s.w ? ` ${s.w}×${s.h}` : ''}${s.source === 'window' && s.app ? ` · window: ${s.app} — ${s.title}` : ''}`;
  $('rec').textContent = S.recording ? 'Stop recording' : 'Record';
  $('recInfo').textContent = S.recording ? `${S.recording.file} · ${Math.round(S.recording.seconds)} s` : '';
  $('blurKey').textContent = S.liveReserve;
  $('hkErr').textContent = S.hotkeyErrors.length ? 'Refused by Windows (another program owns them): ' + S.hotkeyErrors.map(screenName).join(', ') : '';
  $('autostart').disabled = S.packaged;
  $('log').textContent = S.log.join('\n');
  $('sony').textContent = `${S.model || 'No Sony camera'} ${S.firmware} · ${S.connected ? 'connected' : 'not connected'} · ${S.status} · ${S.deviceState.state}`
    + ` · battery ${S.battery < 0 ? '--' : S.battery + '%'} · live view ${S.camFps} fps`
    + ` · zoom ${S.caps.pzControl ? 'yes' : 'no'}`;

  part('screens', [S.screens, S.groups, S.activeScreen, S.hotkeyErrors, S.tint, S.brand, S.logoInfo.ver, S.screenLang, S.gender, editing], renderScreens);
  part('props', S.headline, el => S.headline.forEach(p => el.append(propRow(p))));
  part('props2', S.camera, el => S.camera.forEach(p => el.append(propRow(p))));
  part('profiles', S.profiles, el => S.profiles.forEach(n => {
    const r = h('div', 'row');
    r.append(h('span', '', n + ' '), btn('Apply', () => post('/api/profiles/apply', { name: n })),
      btn('Delete', () => confirm(`Delete profile ${n}?`) && post('/api/profiles/delete', { name: n })));
    el.append(r);
  }));
  for (const b of $('presets').children) b.classList.toggle('on', b.dataset.id === S.lastPreset);
  // The rule lists offer every screen.
  const opts = JSON.stringify(S.screens.map(x => [x.id, x.nameEn]));
  if (keys.rules !== opts) {
    keys.rules = opts;
    for (const sel of document.querySelectorAll('select[data-screens]')) {
      sel.textContent = '';
      sel.append(new Option('Off', ''));
      for (const x of S.screens) sel.append(new Option(`${x.nameEn} · ${x.nameAr}`, x.id));
    }
  }
  for (const el of document.querySelectorAll('[data-k]')) {
    if (busy(el)) continue;
    const v = get(el.dataset.k);
    if (el.type === 'checkbox') el.checked = !!v; else if (v != null) el.value = v;
  }
}

const screenName = id => { const x = S.screens.find(s => s.id === id); return x ? `${x.nameEn} · ${x.nameAr}` : id; };

// ----- Generic controls ------------------------------------------------------

// A bound field posts {field: value} to its route; a route ending in "/" takes the value in its path.
document.addEventListener('change', async e => {
  const el = e.target, url = el.dataset.post, f = el.dataset.f;
  if (!url) return;
  const v = el.type === 'checkbox' ? el.checked
    : el.type === 'range' || el.type === 'number' || 'num' in el.dataset ? +el.value : el.value;
  if (url.endsWith('/')) return post(url + v);
  if (f === 'wh') { const [w, hh] = v.split('x').map(Number); return post(url, { width: w, height: hh }); }
  const j = await post(url, { [f]: v });
  if (url === '/api/folders' && j && j[f] !== v) show(`No such folder: ${v}`, true);
});
document.addEventListener('click', e => {
  const b = e.target.closest('[data-act]');
  if (!b || (b.dataset.confirm && !confirm(b.dataset.confirm))) return;
  // "No camera" changes what both camera lists show.
  post(b.dataset.act).then(() => b.dataset.act === '/api/cameras/none' && (loadCams(), loadUsb()));
});

// ----- Screens -----------------------------------------------------------------

function renderScreens(box) {
  for (const g of S.groups) {
    box.append(h('h3', '', `${g.en} · ${g.ar}`));
    const row = h('div', 'cards');
    for (const sc of S.screens.filter(x => x.group === g.id)) row.append(screenCard(sc));
    box.append(row);
  }
}

// A thumbnail is fetched again only when what it draws changed.
function thumb(sc) {
  const key = JSON.stringify([sc, S.tint, S.brand, S.logoInfo.ver, S.screenLang, S.gender]);
  let t = thumbs[sc.id];
  if (!t || t.key !== key) {
    t = thumbs[sc.id] = { key, img: h('img', 'thumb') };
    t.img.src = `/api/screens/${encodeURIComponent(sc.id)}/thumb.jpg?w=240&v=${++thumbN}`;
    t.img.alt = sc.nameEn;
  }
  return t.img;
}

// Moves a screen before/after its neighbour in the same group.
function move(sc, d) {
  const ids = S.screens.map(x => x.id), same = S.screens.filter(x => x.group === sc.group).map(x => x.id);
  const other = same[same.indexOf(sc.id) + d];
  if (!other) return;
  const a = ids.indexOf(sc.id), b = ids.indexOf(other);
  [ids[a], ids[b]] = [ids[b], ids[a]];
  post('/api/screens/order', ids);
}

function screenCard(sc) {
  const c = h('div', 'card' + (S.activeScreen === sc.id ? ' on' : '') + (sc.enabled ? '' : ' off'));
  const id = encodeURIComponent(sc.id);
  c.append(thumb(sc), h('div', '', `${sc.nameEn} · ${sc.nameAr}`),
    h('small', S.hotkeyErrors.includes(sc.id) ? 'bad' : '', (sc.hotkey || 'no key') + (S.hotkeyErrors.includes(sc.id) ? ' (refused)' : '')),
    h('div', 'row'));
  c.lastChild.append(btn(S.activeScreen === sc.id ? 'Live' : 'Show', () => post(`/api/screen/show/${S.activeScreen === sc.id ? 'live' : id}`)),
    btn('◀', () => move(sc, -1)), btn('▶', () => move(sc, 1)),
    btn(editing === sc.id ? 'Close' : 'Edit', () => { editing = editing === sc.id ? '' : sc.id; render(); }));
  if (editing === sc.id) c.append(editor(sc, id));
  return c;
}

function editor(sc, id) {
  const ed = h('div', 'editor');
  const send = (k, v) => api('POST', `/api/screens/${id}`, { [k]: v });
  const field = (k, label, kind, opts) => {
    const l = h('label', '', label + ' ');
    let el;
    if (opts) { el = h('select'); for (const [v, t] of opts) el.append(new Option(t, v)); el.value = sc[k]; }
    else { el = h('input'); el.type = kind || 'text'; if (kind === 'checkbox') el.checked = sc[k]; else el.value = sc[k]; }
    if (/Ar$/.test(k)) el.dir = 'rtl';
    el.onchange = () => send(k, kind === 'checkbox' ? el.checked : kind === 'number' ? +el.value : el.value);
    if (kind === 'checkbox') l.prepend(el); else l.append(el);
    ed.append(l);
  };
  field('enabled', 'Enabled', 'checkbox');
  field('nameEn', 'Name'); field('nameAr', 'الاسم');
  field('titleEn', 'Title'); field('titleAr', 'العنوان');
  field('subEn', 'Subtitle'); field('subAr', 'النص');
  field('group', 'Group', null, S.groups.map(g => [g.id, g.en]));
  field('look', 'Look', null, LOOKS.map(x => [x, x]));
  field('transition', 'Transition', null, TRANSITIONS.map(x => [x, x || 'default']));
  field('hotkey', 'Hotkey');
  field('showTimer', 'Timer', 'checkbox');
  field('timerMinutes', 'Timer minutes (0 = counts up)', 'number');
  field('showClock', 'Clock', 'checkbox');
  const row = h('div', 'row');
  row.append(h('span', 'note', sc.image ? 'Picture: ' + sc.image.split(/[\\/]/).pop() : 'No picture'));
  if (webview) row.append(btn('Choose picture', () => webview.postMessage({ type: 'pickImage', id: sc.id })));
  if (sc.image) row.append(btn('Remove picture', () => send('image', '')));
  if (sc.builtin) row.append(btn('Reset', () => confirm('Back to the default?') && post(`/api/screens/${id}/reset`)));
  else row.append(btn('Delete', () => confirm(`Delete ${sc.nameEn}?`) && api('DELETE', `/api/screens/${id}`).then(() => editing = '')));
  ed.append(row);
  return ed;
}

if (webview) webview.addEventListener('message', e => {
  const m = e.data;
  if (!m || m.type !== 'imagePicked') return;
  if (m.error) show(m.error, true); else { show('Picture set'); poll(); }
});

$('add').onclick = async () => {
  const sc = await post('/api/screens/add', { nameEn: $('newEn').value, nameAr: $('newAr').value });
  if (sc) { $('newEn').value = $('newAr').value = ''; editing = sc.id; }
};

// ----- Camera source -------------------------------------------------------------

async function loadCams(refresh) {
  const list = await getJson('/api/cameras' + (refresh ? '?refresh=1' : '')), box = $('cams');
  box.textContent = '';
  if (!list) return;
  if (!list.length) box.append(h('p', 'note', 'No camera found'));
  for (const d of list) {
    const c = h('div', 'card' + (d.selected ? ' on' : ''));
    const kind = d.kind === 'sony' ? 'Sony USB' : 'capture';
    c.append(h('div', '', `${d.name} (${kind})${d.selected ? ' · in use' : ''}`));
    let sel = null;
    if (d.kind === 'webcam') {
      const img = h('img', 'thumb');
      img.alt = 'busy or no picture';
      sel = h('select');
      sel.append(new Option('Automatic format', ''));
      c.append(img, sel);
      camThumb(img, d.id);
      getJson(`/api/source/formats?id=${encodeURIComponent(d.id)}`).then(fm => {
        if (!fm) return;
        for (const f of fm.formats) sel.append(new Option(f.label || f.key, f.key));
        sel.value = d.selected ? S.payload.captureFormat.key : fm.defaultKey || '';
      });
      // A new format for the device in use goes through /api/source.
      sel.onchange = () => d.selected && post('/api/source', { mode: 'capture', id: d.id, format: sel.value });
    }
    c.append(btn('Use', async () => {
      await post('/api/cameras/choose', { id: d.id, kind: d.kind, format: sel ? sel.value : undefined });
      loadCams(); loadUsb();
    }));
    box.append(c);
  }
}

// 423: the card has no picture yet (or is busy), so it is asked again while the card is listed; 404: gone.
async function camThumb(img, id) {
  const r = await fetch(`/api/source/thumb?id=${encodeURIComponent(id)}&t=${Date.now()}`).catch(() => null);
  if (r && r.ok) img.src = URL.createObjectURL(await r.blob());
  else if (r && r.status === 423 && img.isConnected) setTimeout(() => camThumb(img, id), 1000);
}

async function loadUsb(refresh) {
  const u = await getJson('/api/usb/devices' + (refresh ? '?refresh=1' : '')), box = $('usb');
  box.textContent = '';
  if (!u) return;
  if (u.disabled) box.append(h('p', 'note', 'Sony USB is off (--no-usb)'));
  else if (!u.devices.length) box.append(h('p', 'note', 'No Sony camera on USB'));
  for (const d of u.devices) {
    const r = h('div', 'row');
    r.append(h('span', d.selected ? 'on' : '', `${d.name}${d.selected ? ' · selected' : ''}${d.busy ? ' · busy (close the other program)' : ''} `),
      btn('Select', () => post('/api/usb/choose', { id: d.id }).then(() => loadUsb())));
    box.append(r);
  }
  if (u.noneSelected) box.append(h('p', 'note', 'No USB device chosen'));
}
$('camsRefresh').onclick = () => loadCams(true);
$('usbRefresh').onclick = () => loadUsb(true);
$('usbNone').onclick = () => post('/api/usb/choose', { none: true }).then(() => loadUsb());
$('usbSource').onclick = () => post('/api/source', { mode: 'usb' }).then(() => loadCams());

// ----- Sony camera -------------------------------------------------------------------

function propRow(p) {
  const r = h('div', 'row');
  r.append(h('label', '', p.name + ' '));
  if (p.writable && p.enabled && p.options.length) {
    const sel = h('select');
    if (!p.options.some(o => o.value === p.value)) sel.append(new Option(p.text, p.value));
    for (const o of p.options) sel.append(new Option(o.text, o.value));
    sel.value = p.value;
    sel.onchange = () => post('/api/set', { code: p.code, value: +sel.value });
    r.append(sel);
  } else if (p.writable && p.enabled) {
    const inp = h('input'); inp.type = 'number'; inp.value = p.value;
    inp.onchange = () => post('/api/set', { code: p.code, value: +inp.value });
    r.append(inp, h('span', 'note', ' ' + p.text));
  } else r.append(h('span', '', p.text + (p.enabled ? '' : ' (locked)')));
  if (p.incremental) r.append(btn('−', () => post(`/api/step/${p.code}/-1`)), btn('+', () => post(`/api/step/${p.code}/1`)));
  return r;
}
for (const b of document.querySelectorAll('.press')) b.onclick = () => post(`/api/press/${b.dataset.code}`);
const zoom = v => post('/api/control', { code: ZOOM, type: 1, value: v });
// Zoom runs while the button is held (the program stops it after 8 s anyway).
for (const [id, v] of [['zoomIn', 1], ['zoomOut', -1]]) {
  $(id).onpointerdown = () => zoom(v);
  $(id).onpointerup = () => zoom(0);
  $(id).onpointerleave = e => e.buttons && zoom(0);
}
$('zoomStop').onclick = () => zoom(0);
$('debug').onclick = async () => { const c = await getJson('/api/debug/controls'); show('Control codes: ' + (c && c.length ? c.join(' ') : 'none')); };
$('profSave').onclick = () => post('/api/profiles/save', { name: $('profName').value });
$('micsBtn').onclick = async () => {
  const m = await getJson('/api/mics');
  $('mics').textContent = m && m.length ? m.map(x => `${x.name}${x.muted ? ' (muted)' : ''}`).join(', ') : 'none (only with the Sony USB source)';
};
getJson('/api/presets').then(list => (list || []).forEach(p => {
  const b = btn(p.name, () => post(`/api/presets/${p.id}`));
  b.title = p.help; b.dataset.id = p.id;
  $('presets').append(b);
}));

// ----- Screen share --------------------------------------------------------------------

async function loadShare() {
  const src = await getJson('/api/share/sources');
  if (!src) return;
  const sc = $('shScreen'), w = $('shWin');
  sc.textContent = w.textContent = '';
  for (const m of src.screens) sc.append(new Option(`${m.name} ${m.w}×${m.h}${m.primary ? ' (main)' : ''}`, m.index));
  w.append(new Option('Choose a window…', '', true, true));
  w.firstChild.disabled = true;
  for (const x of src.windows) w.append(new Option(`${x.app} — ${x.title}`, x.hwnd));
  if (S) sc.value = S.screenshare.screen;
}
$('shRefresh').onclick = loadShare;

// ----- Brand, recording ------------------------------------------------------------------

$('logoFile').onchange = async e => {
  const f = e.target.files[0];
  if (f) await api('POST', '/api/brand/logo', f, f.type || 'application/octet-stream');
  e.target.value = '';
};
$('rec').onclick = () => post(`/api/record/${!S.recording}`);

// ----- Hide areas: strokes drawn on the preview, R a fraction of the width, points 0..1 ----------

const cv = $('cv'), ctx = cv.getContext('2d');
function draw() {
  cv.width = cv.clientWidth; cv.height = cv.clientHeight;
  ctx.strokeStyle = ctx.fillStyle = 'rgba(255,60,90,.45)';
  ctx.lineCap = ctx.lineJoin = 'round';
  for (const s of strokes) {
    const r = s.r * cv.width;
    ctx.beginPath();
    if (s.p.length === 1) { ctx.arc(s.p[0][0] * cv.width, s.p[0][1] * cv.height, r, 0, 7); ctx.fill(); continue; }
    ctx.lineWidth = 2 * r;
    s.p.forEach(([x, y], i) => ctx[i ? 'lineTo' : 'moveTo'](x * cv.width, y * cv.height));
    ctx.stroke();
  }
}
const clamp = v => Math.round(Math.min(1, Math.max(0, v)) * 1e4) / 1e4;
const pt = e => { const b = cv.getBoundingClientRect(); return [clamp((e.clientX - b.left) / b.width), clamp((e.clientY - b.top) / b.height)]; };
async function saveAreas(body) {
  const j = await post('/api/hide-areas', body);
  if (j) $('hideOn').checked = j.on;
}
cv.onpointerdown = e => {
  if (!$('drawOn').checked) return;
  cv.setPointerCapture(e.pointerId);
  cur = { r: +$('brush').value, p: [pt(e)] };
  strokes.push(cur); draw();
};
cv.onpointermove = e => { if (cur) { cur.p.push(pt(e)); draw(); } };
cv.onpointerup = () => { if (cur) { cur = null; saveAreas({ strokes }); } };
$('drawOn').onchange = () => cv.classList.toggle('drawing', $('drawOn').checked);
$('hideOn').onchange = () => saveAreas({ on: $('hideOn').checked });
$('undo').onclick = () => { strokes.pop(); draw(); saveAreas({ strokes }); };
$('clear').onclick = () => { strokes = []; draw(); saveAreas({ strokes }); };
window.onresize = draw;
getJson('/api/hide-areas').then(a => { if (a) { strokes = a.strokes; $('hideOn').checked = a.on; } draw(); });

poll().then(() => { loadCams(); loadUsb(); loadShare(); draw(); });
setInterval(poll, 1000);
