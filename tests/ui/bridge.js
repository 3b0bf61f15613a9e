// Stands in for WebView2's chrome.webview around the launcher's page (ui/): answers each command as
// Backend would, raises Backend's events, clicks every control and writes what it saw into #result.
'use strict';
(function () {
  const page = '../../Calbelio.Launcher/ui/';
  const CONFIG = { server: { name: 'Stand-in', tagline: 'Тест', description: 'Описание', address: '127.0.0.1' }, curatorLabel: 'Куратор',
    links: ['Правила'], linksTr: [{ en: 'Rules', es: 'Reglas' }], tr: { en: { tagline: 'Test server' } },
    modes: [{ id: 'default', title: 'Default' }, { id: 'dx11', title: 'DX11' }], defaultMode: 'default', logs: true };
  const STATUS = { online: true, players: 12, maxPlayers: 64, restartAt: '06:00', event: { title: 'Airdrop', text: 'Crate', place: 'B2' },
    news: [{ title: 'Новость', text: 'Текст', date: '2026-12-14', tr: { en: { title: 'News one', text: 'Text one' } } }] };
  const LOCAL = { root: 'C:\\Games\\SCUM', buildId: '18427345', installedVersion: '1.0.0', rootSet: true, valid: true, playEnabled: true,
    mods: 'on', modsHint: 'Mods installed.', playMode: 'mods', files: ['pakchunk100-CalbelioMap_P.pak', 'pakchunk101-CalbelioItems_P.pak'] };
  let settings = { root: LOCAL.root, mode: null, lang: 'en', after: 'tray', experimental: true };
  const answers = { init: () => ({ version: '1.0.16', settings, config: CONFIG, status: STATUS, installed: false, lang: 'en' }),
    local: () => LOCAL, status: () => STATUS, 'game.choose': () => 'D:\\SCUM', 'game.play': () => 'default', 'logs.send': () => 'CAL-0001',
    'settings.set': a => (settings = Object.assign({}, settings, { [a.key]: a.value })) };
  const failing = new Set(), sent = [], listeners = [];
  const deliver = data => listeners.forEach(f => f({ data }));
  window.chrome = { webview: {
    postMessage(m) {
      sent.push(JSON.parse(JSON.stringify(m)));
      setTimeout(() => {
        const fail = failing.has(m.cmd), answer = answers[m.cmd];
        deliver({ type: 'reply', id: m.id, ok: !fail, result: fail || !answer ? null : answer(m.args), error: fail ? 'Boom: ' + m.cmd : null });
      }, 0);
    },
    addEventListener(type, f) { if (type === 'message') listeners.push(f); },
  } };
  const emit = (name, data) => deliver({ type: 'event', name, data });

  const xhr = new XMLHttpRequest();
  xhr.open('GET', page + 'index.html', false);
  xhr.send();
  const doc = new DOMParser().parseFromString(xhr.responseText, 'text/html');
  const result = document.getElementById('result');
  document.body.replaceChildren(...doc.body.childNodes, result);
  const css = document.createElement('link');
  css.rel = 'stylesheet'; css.href = page + 'app.css';
  document.head.append(css);

  const $ = id => document.getElementById(id);
  const wait = ms => new Promise(r => setTimeout(r, ms || 20));
  const lines = [];
  let passed = 0, failed = 0;
  const check = (name, ok) => { ok ? passed++ : failed++; lines.push((ok ? 'ok   ' : 'FAIL ') + name); };
  const last = () => sent[sent.length - 1] || {};
  const same = (a, b) => JSON.stringify(a) === JSON.stringify(b);
  async function sends(name, act, cmd, args) {
    const before = sent.length;
    act();
    await wait();
    const m = sent.slice(before).find(x => x.cmd === cmd);
    check(name + ' sends ' + cmd, !!m && (args === undefined || same(m.args, args)));
  }
  const click = id => () => $(id).click();
  const change = (id, value) => () => { const el = $(id); if (el.type === 'checkbox') el.checked = value; else el.value = value; el.dispatchEvent(new Event('change')); };
  const text = id => $(id).textContent;

  async function run() {
    await wait(100);
    check('load sends init then local', sent.length >= 2 && sent[0].cmd === 'init' && sent[1].cmd === 'local');
    check('init renders labels in its language', text('play') === 'Play' && text('sync') === 'Verify files');
    check('init renders the server with its translation', text('server-name') === 'Stand-in' && text('tagline') === 'Test server' && text('curator') === 'Куратор');
    check('config links use their translation', $('links').firstChild.textContent === 'Rules');
    check('modes fill the launch mode choice', $('mode').options.length === 2 && $('mode').value === 'default');
    check('status renders news in the language', text('players').includes('12 / 64') && text('news').includes('News one') && text('event').includes('Airdrop'));
    check('local renders folder, build, version, files', text('root') === LOCAL.root && text('build') === '18427345' && text('installed') === '1.0.0' && $('files').children.length === 2 && text('mods-state') === 'Mods installed');

    await sends('minimize', click('win-min'), 'window', { action: 'minimize' });
    await sends('to tray', click('win-tray'), 'window', { action: 'tray' });
    await sends('close', click('win-close'), 'window', { action: 'close' });
    await sends('drag area', () => $('drag').dispatchEvent(new MouseEvent('mousedown', { button: 0, bubbles: true })), 'window', { action: 'drag' });
    await sends('status refresh', click('status-refresh'), 'status');
    await sends('local refresh', click('local-refresh'), 'local');
    await sends('play', click('play'), 'game.play');
    await sends('check', click('check'), 'update.check');
    await sends('verify files', click('sync'), 'update.sync');
    await sends('roll back', click('rollback'), 'update.rollback');
    await sends('remove mods', click('remove'), 'mods.remove', { launch: false });
    await sends('play without mods', click('vanilla'), 'mods.remove', { launch: true });
    await sends('restore mods', click('restore'), 'mods.restore');
    await sends('detect', click('detect'), 'game.detect', { extended: false });
    await sends('search drives', click('detect-drives'), 'game.detect', { extended: true });
    await sends('browse', click('choose'), 'game.choose');
    await wait();
    check('browse then sets the chosen folder', same(last(), { id: last().id, cmd: 'game.set', args: { root: 'D:\\SCUM' } }));
    $('path').value = 'E:\\SCUM';
    await sends('typed path', click('set-path'), 'game.set', { root: 'E:\\SCUM' });
    await sends('open folder', click('open-folder'), 'game.openFolder');
    await sends('reset client data', click('clear'), 'client.clear');
    $('note').value = 'crash at start';
    await sends('send logs', click('send-logs'), 'logs.send', { note: 'crash at start' });
    await sends('launcher update', click('launcher-update'), 'launcher.update');
    await sends('link', () => $('links').firstChild.click(), 'open', { index: 0 });
    await sends('launch mode', change('mode', 'dx11'), 'settings.set', { key: 'mode', value: 'dx11' });
    check('the chosen mode shows in settings too', $('settings-mode').value === 'dx11');
    await sends('after launch', change('after', 'close'), 'settings.set', { key: 'after', value: 'close' });
    await sends('experimental', change('experimental', false), 'settings.set', { key: 'experimental', value: false });
    await sends('language', change('lang', 'es'), 'settings.set', { key: 'lang', value: 'es' });
    await wait();
    check('a new language relabels the page', text('play') === 'Jugar' && $('links').firstChild.textContent === 'Reglas');

    failing.add('update.sync');
    $('sync').click();
    await wait();
    check('a failed reply shows its error', !$('error').hidden && text('error') === 'Boom: update.sync');

    emit('config', Object.assign({}, CONFIG, { server: Object.assign({}, CONFIG.server, { name: 'Renamed' }), logs: false }));
    check('config event renders', text('server-name') === 'Renamed' && $('logs').hidden);
    emit('offline', 'timeout');
    check('offline event shows', !$('offline').hidden && text('offline').includes('timeout'));
    emit('log', { time: '12:00:00', text: 'Descargando x' });
    check('log event appends', text('log').includes('12:00:00  Descargando x'));
    emit('toast', { title: 'Hecho', text: 'Listo', tone: 3 });
    check('toast event shows', $('toasts').lastChild.textContent.includes('Hecho') && $('toasts').lastChild.className.includes('tone3'));
    emit('busy', { on: true, title: 'Sincronizando…' });
    check('busy turns controls off', $('play').disabled && $('sync').disabled && $('lang').disabled && !$('busy').hidden && !$('win-close').disabled);
    emit('progress', { file: 'pakchunk100-CalbelioMap_P.pak', index: 1, count: 3, done: 1048576, total: 2097152, speed: 524288 });
    check('progress event shows', !$('progress').hidden && $('progress-bar').value === 0.5 && text('progress-text').includes('(1/3)'));
    emit('busy', { on: false, title: '' });
    check('busy off turns controls on', !$('play').disabled && $('busy').hidden);
    emit('local', Object.assign({}, LOCAL, { mods: 'off', modsHint: 'Mods quitados', installedVersion: null, parkedVersion: '1.0.0', playEnabled: false }));
    check('local event renders the mods state', text('mods-state') === 'Mods quitados' && text('mods-hint') === 'Mods quitados' && text('installed').startsWith('1.0.0') && $('play').disabled);
    emit('status', { online: false, players: -1, maxPlayers: -1, news: [] });
    check('status event renders', text('online') === 'Servidor fuera de línea' && text('players') === '' && $('news').children.length === 0);
    emit('launcher', { current: '1.0.16', latest: '1.0.17' });
    check('launcher event shows the new version', text('launcher-state').includes('1.0.17'));
    emit('launcherOk', '1.0.16');
    check('launcherOk event shows', text('launcher-state').includes('Actualizado'));
    const before = sent.length;
    emit('launcherAuto', { latest: '1.0.17', seconds: 2 });
    check('launcherAuto counts down', !$('auto').hidden && text('auto').includes('1.0.17') && text('auto').includes('2'));
    await wait(2600);
    check('launcherAuto then asks for the update', sent.slice(before).some(m => m.cmd === 'launcher.update') && $('auto').hidden);

    result.textContent = lines.join('\n') + '\n' + passed + ' passed, ' + failed + ' failed';
  }

  const script = document.createElement('script');
  script.src = page + 'app.js';
  script.onload = () => run().catch(e => { result.textContent = lines.join('\n') + '\nerror: ' + e + '\n' + passed + ' passed, ' + (failed + 1) + ' failed'; });
  document.body.append(script);
})();
