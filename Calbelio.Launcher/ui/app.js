// The launcher's page: every action goes to Backend as { id, cmd, args }; replies and events come back.
'use strict';

const T = {
  ru: { minimize: 'Свернуть', toTray: 'В трей', close: 'Закрыть', server: 'Сервер', curator: 'Куратор', status: 'Статус', refresh: 'Обновить', news: 'Новости',
    mode: 'Режим запуска', play: 'Играть', folder: 'Папка игры', build: 'Сборка Steam', installed: 'Установлено', files: 'Файлы',
    check: 'Проверить сборку', sync: 'Проверить файлы', rollback: 'Откатить версию', remove: 'Убрать моды', playNoMods: 'Играть без модов', restore: 'Вернуть моды',
    log: 'Журнал', gameFolder: 'Папка SCUM', detect: 'Найти', searchDrives: 'Искать на дисках', browse: 'Выбрать…', pathPh: 'Полный путь к папке SCUM', setPath: 'Указать', openFolder: 'Открыть папку',
    settings: 'Настройки', after: 'После запуска', afterTray: 'в трей', afterClose: 'закрыть лаунчер', afterKeep: 'оставить окно', experimental: 'Экспериментальные сборки', language: 'Язык',
    maintenance: 'Обслуживание', clear: 'Сбросить данные клиента', notePh: 'Что случилось? (необязательно)', sendLogs: 'Отправить логи', launcher: 'Лаунчер', update: 'Обновить лаунчер',
    online: 'Сервер в сети', offline: 'Сервер не в сети', players: 'Игроки', restart: 'Рестарт', launcherOk: 'Версия актуальна', launcherNew: 'Доступна версия', restarting: 'Лаунчер обновляется и перезапустится…',
    auto: 'Лаунчер обновится до {v} через {s} с.', noServer: 'Нет связи с сервером', logsSent: 'Номер обращения',
    m_nofolder: 'Папка не указана', m_error: 'Папка не подходит', m_server: 'Серверная установка', m_off: 'Моды убраны', m_none: 'Моды не установлены', m_on: 'Моды установлены', m_missing: 'Файлов модов нет', m_resync: 'Нужна синхронизация', m_modified: 'Файлы изменены' },
  en: { minimize: 'Minimize', toTray: 'To tray', close: 'Close', server: 'Server', curator: 'Curator', status: 'Status', refresh: 'Refresh', news: 'News',
    mode: 'Launch mode', play: 'Play', folder: 'Game folder', build: 'Steam build', installed: 'Installed', files: 'Files',
    check: 'Check build', sync: 'Verify files', rollback: 'Roll back', remove: 'Remove mods', playNoMods: 'Play without mods', restore: 'Restore mods',
    log: 'Log', gameFolder: 'SCUM folder', detect: 'Detect', searchDrives: 'Search drives', browse: 'Browse…', pathPh: 'Full path to the SCUM folder', setPath: 'Set', openFolder: 'Open folder',
    settings: 'Settings', after: 'After launch', afterTray: 'to tray', afterClose: 'close the launcher', afterKeep: 'keep the window', experimental: 'Experimental builds', language: 'Language',
    maintenance: 'Maintenance', clear: 'Reset client data', notePh: 'What happened? (optional)', sendLogs: 'Send logs', launcher: 'Launcher', update: 'Update launcher',
    online: 'Server online', offline: 'Server offline', players: 'Players', restart: 'Restart', launcherOk: 'Up to date', launcherNew: 'Version available', restarting: 'The launcher is updating and will restart…',
    auto: 'The launcher updates to {v} in {s} s.', noServer: 'No connection to the server', logsSent: 'Ticket',
    m_nofolder: 'No folder set', m_error: 'Folder unusable', m_server: 'Server install', m_off: 'Mods removed', m_none: 'Mods not installed', m_on: 'Mods installed', m_missing: 'Mod files missing', m_resync: 'Sync needed', m_modified: 'Files changed' },
  es: { minimize: 'Minimizar', toTray: 'A la bandeja', close: 'Cerrar', server: 'Servidor', curator: 'Curador', status: 'Estado', refresh: 'Actualizar', news: 'Noticias',
    mode: 'Modo de inicio', play: 'Jugar', folder: 'Carpeta del juego', build: 'Build de Steam', installed: 'Instalado', files: 'Archivos',
    check: 'Comprobar versión', sync: 'Verificar archivos', rollback: 'Revertir', remove: 'Quitar mods', playNoMods: 'Jugar sin mods', restore: 'Restaurar mods',
    log: 'Registro', gameFolder: 'Carpeta de SCUM', detect: 'Buscar', searchDrives: 'Buscar en discos', browse: 'Elegir…', pathPh: 'Ruta completa de la carpeta de SCUM', setPath: 'Usar', openFolder: 'Abrir carpeta',
    settings: 'Ajustes', after: 'Tras iniciar', afterTray: 'a la bandeja', afterClose: 'cerrar el launcher', afterKeep: 'dejar la ventana', experimental: 'Versiones experimentales', language: 'Idioma',
    maintenance: 'Mantenimiento', clear: 'Restablecer datos del cliente', notePh: '¿Qué pasó? (opcional)', sendLogs: 'Enviar registros', launcher: 'Launcher', update: 'Actualizar launcher',
    online: 'Servidor en línea', offline: 'Servidor fuera de línea', players: 'Jugadores', restart: 'Reinicio', launcherOk: 'Actualizado', launcherNew: 'Versión disponible', restarting: 'El launcher se actualiza y se reiniciará…',
    auto: 'El launcher se actualizará a {v} en {s} s.', noServer: 'Sin conexión con el servidor', logsSent: 'Número de caso',
    m_nofolder: 'Carpeta sin indicar', m_error: 'Carpeta no válida', m_server: 'Instalación de servidor', m_off: 'Mods quitados', m_none: 'Mods no instalados', m_on: 'Mods instalados', m_missing: 'Faltan archivos de mods', m_resync: 'Hace falta sincronizar', m_modified: 'Archivos cambiados' },
};

const $ = id => document.getElementById(id);
const state = { lang: 'ru', config: null, status: null, local: null, settings: {}, busy: false, launcher: null };
const t = key => (T[state.lang] || T.ru)[key] || T.ru[key] || key;
// A server text in the current language where the server gave one.
const tr = (base, dict, key) => (dict && dict[state.lang] && dict[state.lang][key]) || base || '';

const bridge = window.chrome.webview;
const waiting = new Map();
let next = 0;

function call(cmd, args) {
  const id = ++next;
  $('error').hidden = true;
  return new Promise(resolve => {
    waiting.set(id, resolve);
    bridge.postMessage({ id, cmd, args: args || {} });
  });
}

function failed(error) {
  $('error').textContent = error;
  $('error').hidden = false;
}

// Replies resolve to the result, or to undefined after the error was shown.
bridge.addEventListener('message', e => {
  const m = e.data;
  if (m.type === 'reply') {
    const resolve = waiting.get(m.id);
    waiting.delete(m.id);
    if (!m.ok) failed(m.error || '');
    if (resolve) resolve(m.ok ? m.result : undefined);
  } else if (m.type === 'event' && events[m.name]) events[m.name](m.data);
});

function labels() {
  document.documentElement.lang = state.lang;
  document.querySelectorAll('[data-t]').forEach(el => {
    const text = t(el.dataset.t);
    if (el.hasAttribute('data-placeholder')) el.placeholder = text;
    else if (el.hasAttribute('data-title')) el.title = text;
    else el.textContent = text;
  });
  renderConfig(); renderStatus(); renderLocal(); renderLauncher();
}

function list(el, items, make) {
  el.replaceChildren(...items.map(make));
}

function renderConfig() {
  const c = state.config;
  $('server-name').textContent = c ? c.server.name : '';
  $('tagline').textContent = c ? tr(c.server.tagline, c.tr, 'tagline') : '';
  $('description').textContent = c ? tr(c.server.description, c.tr, 'description') : '';
  $('curator').textContent = c ? tr(c.curatorLabel, c.tr, 'curatorLabel') : '';
  list($('links'), c ? c.links : [], (title, i) => {
    const b = document.createElement('button');
    b.textContent = (c.linksTr && c.linksTr[i] && c.linksTr[i][state.lang]) || title;
    b.addEventListener('click', () => call('open', { index: i }));
    return b;
  });
  const modes = c ? c.modes : [];
  const chosen = modes.some(m => m.id === state.settings.mode) ? state.settings.mode : c && c.defaultMode;
  for (const select of [$('mode'), $('settings-mode')]) {
    list(select, modes, m => new Option(m.title, m.id, false, m.id === chosen));
  }
  $('logs').hidden = !(c && c.logs);
}

function renderStatus() {
  const s = state.status;
  $('online').textContent = s ? t(s.online ? 'online' : 'offline') : '';
  $('online').className = s && s.online ? 'on' : 'off';
  $('players').textContent = s && s.players >= 0 ? t('players') + ': ' + s.players + (s.maxPlayers >= 0 ? ' / ' + s.maxPlayers : '') : '';
  $('restart').textContent = s && s.restartAt ? t('restart') + ': ' + s.restartAt : '';
  const ev = s && s.event;
  $('event').textContent = ev ? [tr(ev.title, ev.tr, 'title'), tr(ev.text, ev.tr, 'text'), tr(ev.place, ev.tr, 'place')].filter(Boolean).join(' — ') : '';
  list($('news'), (s && s.news) || [], n => {
    const li = document.createElement('li');
    li.textContent = (n.date ? n.date + ' · ' : '') + tr(n.title, n.tr, 'title') + ': ' + tr(n.text, n.tr, 'text');
    return li;
  });
}

function renderLocal() {
  const l = state.local;
  if (!l) return;
  $('mods-state').textContent = t('m_' + l.mods);
  $('mods-state').className = l.mods === 'on' ? 'on' : l.mods === 'off' ? '' : 'off';
  $('mods-hint').textContent = l.modsHint;
  $('root').textContent = l.root || '—';
  $('build').textContent = l.buildId || '—';
  $('installed').textContent = l.installedVersion || (l.parkedVersion ? l.parkedVersion + ' (' + t('m_off') + ')' : '—');
  list($('files'), l.files || [], f => { const li = document.createElement('li'); li.textContent = f; return li; });
  if (document.activeElement !== $('path')) $('path').value = l.root || '';
  enable();
}

function renderLauncher() {
  const v = state.launcher;
  $('launcher-state').textContent = !v ? '' : v.latest ? t('launcherNew') + ' ' + v.latest + ' (' + v.current + ')' : t('launcherOk') + ' (' + v.current + ')';
}

// Every control of an operation is off while one runs; Play also waits for a usable folder.
function enable() {
  document.querySelectorAll('.op').forEach(el => { el.disabled = state.busy; });
  if (!state.busy && state.local) $('play').disabled = !state.local.playEnabled;
}

function renderSettings() {
  const s = state.settings;
  $('after').value = s.after || 'tray';
  $('experimental').checked = !!s.experimental;
  $('lang').value = state.lang;
}

function log(text, time) {
  const line = document.createElement('div');
  line.textContent = (time || new Date().toTimeString().slice(0, 8)) + '  ' + text;
  $('log').append(line);
  $('log').scrollTop = $('log').scrollHeight;
}

function toast(title, text, tone) {
  const box = document.createElement('div');
  box.className = 'toast tone' + (tone || 1);
  box.textContent = title + (text ? '\n' + text : '');
  $('toasts').append(box);
  setTimeout(() => box.remove(), 8000);
}

let countdown = null;
const events = {
  config(c) { state.config = c; $('offline').hidden = true; renderConfig(); },
  offline(reason) { $('offline').textContent = t('noServer') + ': ' + reason; $('offline').hidden = false; },
  log(l) { log(l.text, l.time); },
  toast(x) { toast(x.title, x.text, x.tone); },
  busy(b) { state.busy = b.on; $('busy').textContent = b.title; $('busy').hidden = !b.on; if (!b.on) $('progress').hidden = true; enable(); },
  progress(p) {
    $('progress').hidden = false;
    $('progress-bar').value = p.total > 0 ? p.done / p.total : 0;
    $('progress-text').textContent = p.file + (p.count > 0 ? ' (' + p.index + '/' + p.count + ')' : '') + ' ' +
      (p.done / 1048576).toFixed(1) + ' / ' + (p.total / 1048576).toFixed(1) + ' MB' + (p.speed > 0 ? ', ' + (p.speed / 1048576).toFixed(1) + ' MB/s' : '');
  },
  local(l) { state.local = l; renderLocal(); },
  status(s) { state.status = s; renderStatus(); },
  launcher(v) { state.launcher = v; renderLauncher(); },
  launcherOk(version) { state.launcher = { current: version }; renderLauncher(); },
  // The update is announced with a countdown, then asked for as the player would.
  launcherAuto(a) {
    clearInterval(countdown);
    let left = a.seconds;
    const show = () => { $('auto').textContent = t('auto').replace('{v}', a.latest).replace('{s}', left); $('auto').hidden = false; };
    show();
    countdown = setInterval(() => {
      if (--left > 0) return show();
      clearInterval(countdown);
      $('auto').hidden = true;
      call('launcher.update');
    }, 1000);
  },
};

function on(id, handler) { $(id).addEventListener('click', handler); }

on('win-min', () => call('window', { action: 'minimize' }));
on('win-tray', () => call('window', { action: 'tray' }));
on('win-close', () => call('window', { action: 'close' }));
$('drag').addEventListener('mousedown', e => { if (e.button === 0) call('window', { action: 'drag' }); });
on('status-refresh', async () => { const s = await call('status'); if (s) events.status(s); });
on('local-refresh', async () => { const l = await call('local'); if (l) events.local(l); });
on('play', async () => { if (await call('game.play') === 'launcher-update') toast(t('restarting')); });
on('check', () => call('update.check'));
on('sync', () => call('update.sync'));
on('rollback', () => call('update.rollback'));
on('remove', () => call('mods.remove', { launch: false }));
on('vanilla', () => call('mods.remove', { launch: true }));
on('restore', () => call('mods.restore'));
on('detect', () => call('game.detect', { extended: false }));
on('detect-drives', () => call('game.detect', { extended: true }));
on('choose', async () => { const root = await call('game.choose'); if (root) call('game.set', { root }); });
on('set-path', () => call('game.set', { root: $('path').value }));
on('open-folder', () => call('game.openFolder'));
on('clear', () => call('client.clear'));
on('send-logs', async () => {
  const ticket = await call('logs.send', { note: $('note').value });
  if (ticket !== undefined) $('note').value = '';
});
on('launcher-update', () => call('launcher.update'));

async function setting(key, value) {
  const s = await call('settings.set', { key, value });
  if (s) state.settings = s;
  return s;
}
for (const id of ['mode', 'settings-mode']) {
  $(id).addEventListener('change', async e => { if (await setting('mode', e.target.value)) renderConfig(); });
}
$('after').addEventListener('change', e => setting('after', e.target.value));
$('experimental').addEventListener('change', e => setting('experimental', e.target.checked));
$('lang').addEventListener('change', async e => {
  if (await setting('lang', e.target.value)) { state.lang = e.target.value; labels(); }
});

(async () => {
  labels();
  const init = await call('init');
  if (init) {
    state.lang = init.lang;
    state.settings = init.settings || {};
    state.config = init.config;
    state.status = init.status;
    $('version').textContent = 'v' + init.version;
    renderSettings();
    labels();
  }
  const local = await call('local');
  if (local) events.local(local);
})();
