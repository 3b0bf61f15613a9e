/*
 * Routes JSON commands from the web interface to the launcher's game-folder, mod-build,
 * launcher-update and log-upload logic, and replies with a JSON reply or event through the send
 * callback. Handle parses a message and Dispatch picks a handler. Long actions run through
 * Operation, which holds the Busy flag, shows busy events, turns errors into toasts and pushes a
 * fresh LocalSnapshot afterwards. StartAsync runs after construction: it loads server config and
 * UI, checks for a launcher update, syncs mods, then polls server status every minute. Every
 * thirtieth poll it rechecks the launcher and mods. Settings, config, channel and Busy are shared
 * by all these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Calbelio.Launcher
{
    /// <summary>Мост между интерфейсом (JavaScript) и логикой лаунчера.</summary>
    public sealed class Backend
    {
        /// <summary>
        /// Build version of this launcher; sent in init, in launcher events, in log reports and in
        /// the User-Agent of the log upload.
        /// </summary>
        private const string Version = Data.Version;

        private readonly HostForm form;
        /// <summary>
        /// Carries the feed base address and the public key used by every FeedSource, and by the
        /// signed downloader for launcher updates.
        /// </summary>
        private readonly LauncherIdentity id;
        /// <summary>
        /// Receives every outgoing JSON string, both events and replies; the interface side is
        /// reached only through it.
        /// </summary>
        private readonly Action<string> send;
        /// <summary>
        /// Fetches server config, UI page and status, keeping copies under the "cache" folder so
        /// the last config can be used offline.
        /// </summary>
        private readonly Remote remote;
        private readonly string settingsPath = Path.Combine(Program.DataRoot, "settings.json");
        private readonly JavaScriptSerializer json = Data.Json();

        /// <summary>
        /// Server configuration; it is null until a cached or fetched copy exists, and Play and
        /// SendLogs refuse to work without it.
        /// </summary>
        private ServerConfig config;
        /// <summary>
        /// Last status received by the polling loop, returned as-is by the "status" command and in
        /// init, so it stays null until the first successful poll.
        /// </summary>
        private ServerStatusInfo status;
        private LauncherSettings settings = new LauncherSettings();
        /// <summary>
        /// Last channel fetched by Check or Sync; Feed reads its file count to size the progress
        /// counter.
        /// </summary>
        private Channel channel;
        /// <summary>
        /// Pending launcher update found by CheckLauncher; when non-null, UpdateLauncher uses it
        /// instead of checking again.
        /// </summary>
        private UpdateInfo launcherUpdate;
        /// <summary>
        /// Last "version/buildId" pair logged as a Steam build mismatch, so the hourly auto-sync
        /// logs the same mismatch only once.
        /// </summary>
        private string waitNote;
        /// <summary>
        /// True while an Operation runs; background auto-update and auto-sync skip their work while
        /// it is set, and a second Operation is refused.
        /// </summary>
        public bool Busy;
        /// <summary>
        /// Set just before the launcher update is applied; Operation then closes the form and
        /// StartAsync stops starting mod syncs.
        /// </summary>
        public bool ClosingForUpdate;

        /// <summary>
        /// Only loads local state here; nothing goes to the network until StartAsync runs.
        /// </summary>
        public Backend(HostForm form, LauncherIdentity id, Action<string> send)
        {
            this.form = form;
            this.id = id;
            this.send = send;
            remote = new Remote(id, Path.Combine(Program.DataRoot, "cache"));
            // A missing, unreadable or null settings file falls back to default settings, so
            // startup never fails on a bad settings.json.
            try
            {
                if (File.Exists(settingsPath))
                {
                    settings = Data.Read<LauncherSettings>(settingsPath) ?? new LauncherSettings();
                }
            }
            catch { settings = new LauncherSettings(); }
            // A saved game folder that no longer exists is forgotten in memory, so Snapshot will
            // try auto-detection instead of opening a dead path.
            if (!string.IsNullOrWhiteSpace(settings.root) && !Directory.Exists(settings.root))
            {
                settings.root = null;
            }
            // The saved language applies only when Lang accepts it; otherwise Lang.Current stays
            // as it was.
            if (Lang.Valid(settings.lang))
            {
                Lang.Current = settings.lang;
            }
            // The cached config lets the interface show server, links and modes before the network
            // request in StartAsync finishes, or when it fails.
            config = remote.CachedConfig();
            if (config != null)
            {
                Data.AssetRoots = config.assetRoots;
            }
        }

        /// <summary>
        /// Asks the Remote cache for a stored UI page for the current config, so the form can show
        /// it before the server answers.
        /// </summary>
        public string CachedUi() { return remote.CachedUi(config); }

        // ----- связь с интерфейсом -----

        private void Event(string name, object data)
        {
            // Events have the shape {type:"event", name, data}; the interface tells them from
            // replies by the type field.
            send(json.Serialize(new Dictionary<string, object>
            {
                { "type", "event" }, { "name", name }, { "data", data }
            }));
        }

        private void Reply(object rid, bool ok, object result, string error)
        {
            // Replies echo the request id unchanged, a long or a string, so the interface can
            // match them to its pending call; ok is false exactly when error carries the message.
            send(json.Serialize(new Dictionary<string, object>
            {
                { "type", "reply" }, { "id", rid }, { "ok", ok }, { "result", result }, { "error", error }
            }));
        }

        /// <summary>
        /// Shorthand that picks one of three texts (Russian, English, Spanish) for the current
        /// language.
        /// </summary>
        private static string L(string ru, string en, string es) { return Lang.L(ru, en, es); }

        public void Log(string text)
        {
            // Text is translated first, so the file log and the interface log show the same
            // language.
            text = Lang.Tr(text);
            FileLog.Write(text);
            Event("log", new Dictionary<string, object> { { "time", DateTime.Now.ToString("HH:mm:ss") }, { "text", text } });
        }

        private void Toast(string title, string text, int tone)
        {
            // Only the body text goes through Lang.Tr; callers pass an already localised title,
            // and the tone number (1, 2 or 3 in this file) is forwarded unchanged.
            Event("toast", new Dictionary<string, object> { { "title", title }, { "text", Lang.Tr(text) }, { "tone", tone } });
        }

        /// <summary>
        /// Entry for every message from the interface; async void, so every path catches its own
        /// exceptions instead of leaving them unobserved.
        /// </summary>
        public async void Handle(string message)
        {
            object rid = null;
            string cmd;
            JsonElement args;
            // Any parse problem, including a non-string cmd or an id that is neither a number nor
            // a string, throws here and the message is dropped without a reply.
            try
            {
                using (var doc = JsonDocument.Parse(message))
                {
                    JsonElement root = doc.RootElement;
                    // Messages that are not JSON objects or lack "cmd" are ignored silently; no
                    // reply can be sent because no id has been read yet.
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cmd", out JsonElement c))
                    {
                        return;
                    }
                    cmd = c.GetString();
                    if (root.TryGetProperty("id", out JsonElement i))
                    {
                        rid = i.ValueKind == JsonValueKind.Number ? (object)i.GetInt64() : i.GetString();
                    }
                    // Args are cloned because the parsed document is disposed when the using block
                    // ends; missing or non-object args become an empty object, so Str, Flag and
                    // Int return their defaults.
                    args = root.TryGetProperty("args", out JsonElement a) && a.ValueKind == JsonValueKind.Object
                        ? a.Clone()
                        : JsonDocument.Parse("{}").RootElement.Clone();
                }
            }
            catch { return; }
            try
            {
                // Any handler failure becomes an ok=false reply whose error is the friendly text;
                // an OperationFailed already carries friendly text and comes back through the
                // final Lang.Tr branch.
                object r = await Dispatch(cmd, args);
                Reply(rid, true, r, null);
            }
            catch (Exception ex)
            {
                Reply(rid, false, null, Friendly(ex));
            }
        }

        /// <summary>
        /// Turns an exception into a user-facing sentence, checked in this order: one
        /// AggregateException wrapper is removed, then HTTP status codes, then a generic network
        /// message, and finally the translated exception message.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            if (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            // Only network failures reach the file log here, with type name and raw message,
            // because the user sees just the generic sentence.
            if (ex is System.Net.WebException || ex is HttpRequestException || ex is TaskCanceledException)
            {
                FileLog.Write("Сеть: " + ex.GetType().Name + ": " + ex.Message);
            }
            // A WebException carrying an HTTP response reports code and file name: a 404 on
            // "/feed/channel.json" becomes "The server answered 404 for channel.json. Tell the
            // admin."
            if (ex is System.Net.WebException wex && wex.Response is System.Net.HttpWebResponse hr)
            {
                return L("Сервер ответил ", "The server answered ", "El servidor respondió ")
                    + ((int)hr.StatusCode) + L(" на ", " for ", " para ")
                    + Path.GetFileName(hr.ResponseUri.AbsolutePath)
                    + L(". Напиши администратору.", ". Tell the admin.", ". Avisa al administrador.");
            }
            // HttpRequestException only has StatusCode when a response arrived; without it the
            // case falls to the generic connection message below.
            if (ex is System.Net.Http.HttpRequestException he && he.StatusCode != null)
            {
                return L("Сервер ответил ошибкой ", "The server answered with error ", "El servidor respondió con el error ")
                    + ((int)he.StatusCode) + L(". Напиши администратору.", ". Tell the admin.", ". Avisa al administrador.");
            }
            // Covers timeouts (TaskCanceledException) and failures with no HTTP response.
            if (ex is System.Net.WebException || ex is HttpRequestException || ex is TaskCanceledException)
            {
                return L("Не удалось связаться с сервером. Проверь интернет и повтори.",
                    "Couldn't reach the server. Check your internet and try again.",
                    "No se pudo conectar con el servidor. Revisa tu internet y reintenta.");
            }
            return Lang.Tr(ex.Message);
        }

        /// <summary>
        /// Returns null when the key is absent or not a JSON string, so a number sent for "root" is
        /// treated as missing.
        /// </summary>
        private static string Str(JsonElement a, string k)
        {
            return a.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// Only a literal JSON true counts; false, "true", 1 or a missing key all give false.
        /// </summary>
        private static bool Flag(JsonElement a, string k)
        {
            return a.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Returns -1 when absent or not a number; GetInt32 throws for fractions or values past int
        /// range, which fails the command with that message.
        /// </summary>
        private static int Int(JsonElement a, string k)
        {
            return a.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : -1;
        }

        /// <summary>
        /// Commands wrapped in Operation are mutually exclusive and show busy state; window, local,
        /// status, settings, folder choice, game.set and open run directly and may overlap a
        /// running Operation.
        /// </summary>
        private async Task<object> Dispatch(string cmd, JsonElement a)
        {
            switch (cmd)
            {
                case "init": return Init();

                // A missing action reaches the form as an empty string.
                case "window": form.WindowCommand(Str(a, "action") ?? ""); return null;
                // Snapshot reads disk state and may save settings, so it runs on the thread pool
                // rather than the caller's thread.
                case "local": return await Task.Run(Snapshot);
                case "status": return status;

                case "settings.set": return SetSetting(Str(a, "key"), a);
                case "game.detect":
                    return await Operation(L("Ищем установленную SCUM…", "Looking for SCUM…", "Buscando SCUM…"),
                        () => Detect(Flag(a, "extended")));
                case "game.choose": return ChooseFolder();
                // game.set is not wrapped in Operation, so it can change the folder while an
                // Operation is running.
                case "game.set": return await SetRoot(Str(a, "root"));
                case "game.openFolder":
                    // Without a saved root this throws before Explorer is started; the path is
                    // quoted so spaces in folder names survive.
                    RequireRoot();
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + settings.root + "\"") { UseShellExecute = true });
                    return null;

                case "update.check": return await Operation(L("Проверяем сборку…", "Checking the build…", "Comprobando la versión…"), Check);
                case "update.sync": return await Operation(L("Синхронизация модов…", "Syncing mods…", "Sincronizando mods…"), Sync);
                case "update.rollback": return await Operation(L("Откат к прошлой версии…", "Rolling back…", "Revirtiendo…"), Rollback);
                case "mods.remove":
                    return await Operation(L("Убираем моды…", "Removing mods…", "Quitando mods…"),
                        () => RemoveMods(Flag(a, "launch")));
                case "mods.restore": return await Operation(L("Возвращаем моды…", "Restoring mods…", "Restaurando mods…"), RestoreMods);
                // Play is not wrapped itself; it runs its own Operations one after another for the
                // launcher update, mod restore and sync.
                case "game.play": return await Play();
                case "client.clear": return await Operation(L("Сбрасываем данные клиента…", "Resetting client data…", "Restableciendo datos del cliente…"), ClearClient);
                case "logs.send": return await Operation(L("Отправляем логи…", "Sending logs…", "Enviando registros…"), () => SendLogs(Str(a, "note")));
                case "launcher.update": return await Operation(L("Обновляем лаунчер…", "Updating the launcher…", "Actualizando el launcher…"), UpdateLauncher);
                // Links are addressed by position in config.links, matching the order of titles
                // sent by ConfigView.
                case "open": OpenLink(Int(a, "index")); return null;

                default:
                    // Unknown commands reach the interface as a failed reply with this text.
                    throw new InvalidOperationException("Неизвестная команда: " + cmd);
            }
        }

        // ----- снимки состояния для интерфейса -----

        private object ConfigView()
        {
            // Without config the interface receives null and shows no server data; once present,
            // only titles of links go out, and URLs stay here for OpenLink.
            if (config == null)
            {
                return null;
            }
            // "logs" is a flag telling the interface whether log sending is possible; the upload
            // address itself is not sent.
            return new Dictionary<string, object>
            {
                { "server", config.server },
                { "curatorLabel", config.curatorLabel },
                { "links", config.links == null ? new string[0] : config.links.Select(l => l.title).ToArray() },
                { "linksTr", config.links == null ? null : config.links.Select(l => l.tr).ToArray() },
                { "tr", config.tr },
                { "modes", config.launch.modes.Select(m => new Dictionary<string, object> { { "id", m.id }, { "title", m.title } }).ToArray() },
                { "defaultMode", config.launch.@default },
                { "logs", config.logsUrl != null }
            };
        }

        /// <summary>
        /// Answer to "init": everything the interface needs for its first render, using cached
        /// config and the last status, which may still be null.
        /// </summary>
        private object Init()
        {
            return new Dictionary<string, object>
            {
                { "version", Version },
                { "settings", settings },
                { "config", ConfigView() },
                { "status", status },
                { "installed", IsInstalledApp() },
                { "lang", Lang.Current }
            };
        }

        /// <summary>
        /// Startup order matters: config first because the UI and mode list depend on it, launcher
        /// update before mods so a restart does not interrupt a sync, and mods only when no restart
        /// is pending.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                // On success the fresh config replaces the cached one and asset roots are
                // repointed before the interface is told.
                config = await remote.Config();
                Data.AssetRoots = config.assetRoots;
                Event("config", ConfigView());
            }
            catch (Exception ex)
            {
                // The log text mentions the saved copy only when a cached config exists; the
                // "offline" event fires only when there is no config at all.
                Log("Настройки сервера не получены: " + Friendly(ex) + (config != null ? " Работаем с сохранёнными." : ""));
                if (config == null)
                {
                    Event("offline", Friendly(ex));
                }
            }
            try
            {
                // Remote.Ui may return null, in which case the current page stays; a failure only
                // logs and startup continues.
                string page = await remote.Ui(config);
                if (page != null)
                {
                    form.UseUi(page);
                }
            }
            catch (Exception ex)
            {
                Log("Интерфейс с сервера не загружен: " + ex.Message);
            }
            await PushLocal();
            await CheckLauncher();
            // The automatic launcher update runs only when nothing else is busy and SCUM is not
            // running; its failure is already toasted and logged by Operation, so it is swallowed
            // here.
            if (launcherUpdate != null && !Busy && !GameRunning())
            {
                try { await Operation(L("Обновляем лаунчер…", "Updating the launcher…", "Actualizando el launcher…"), UpdateLauncher); } catch { }
            }
            if (!ClosingForUpdate)
            {
                await AutoSyncMods();
            }
            // Counts minute-long polls; tick reaches 30 after about thirty minutes, which triggers
            // the periodic launcher and mod checks.
            int tick = 0;
            while (true)
            {
                // A failed or null status leaves the last status in place and sends no event.
                try
                {
                    ServerStatusInfo s = await remote.Status();
                    if (s != null)
                    {
                        status = s;
                        Event("status", s);
                    }
                }
                catch { }
                await Task.Delay(TimeSpan.FromSeconds(60));
                // Periodic work every 30th poll: the launcher is checked only while no update is
                // known, an update is applied once known, and mods are synced unless the launcher
                // is restarting.
                if (++tick % 30 == 0)
                {
                    if (launcherUpdate == null)
                    {
                        await CheckLauncher();
                    }
                    if (launcherUpdate != null)
                    {
                        await AutoUpdateWhileOpen();
                    }
                    if (!ClosingForUpdate)
                    {
                        await AutoSyncMods();
                    }
                }
            }
        }

        /// <summary>
        /// Runs one exclusive action: it refuses when Busy, brackets the work with busy on/off
        /// events, reports a failure as toast and log, refreshes the local snapshot, and rethrows
        /// the failure for the caller.
        /// </summary>
        private async Task<object> Operation(string title, Func<Task<object>> work)
        {
            // The check comes before Busy is set, so a refused call leaves the running operation's
            // flag untouched.
            Data.Require(!Busy, L("Уже выполняется другая операция — дождись её завершения.", "Another operation is running — wait for it to finish.", "Hay otra operación en curso: espera a que termine."));
            Busy = true;
            Event("busy", new Dictionary<string, object> { { "on", true }, { "title", title } });
            object result = null;
            string failure = null;
            try
            {
                // The exception is caught rather than left to propagate so Busy is always reset
                // and the snapshot refreshed before the caller sees the failure.
                result = await work();
            }
            catch (Exception ex)
            {
                failure = Friendly(ex);
            }
            // Busy is cleared before PushLocal, so the interface gets its fresh snapshot after the
            // busy overlay is removed.
            Busy = false;
            Event("busy", new Dictionary<string, object> { { "on", false }, { "title", "" } });
            if (failure != null)
            {
                Toast(L("Не получилось", "Something went wrong", "Algo salió mal"), failure, 3);
                Log(failure);
            }
            await PushLocal();
            // UpdateLauncher sets ClosingForUpdate; the form closes through BeginInvoke so the
            // close is queued on its own thread after this call returns.
            if (ClosingForUpdate)
            {
                form.BeginInvoke(new Action(form.Close));
            }
            if (failure != null)
            {
                // The friendly text is wrapped in OperationFailed so Handle's Friendly passes it
                // through Lang.Tr without treating it as a network error again.
                throw new OperationFailed(failure);
            }
            return result;
        }

        /// <summary>
        /// Refresh of the "local" event; any error in Snapshot is dropped so callers such as
        /// Operation never fail because of it.
        /// </summary>
        private async Task PushLocal()
        {
            try { Event("local", await Task.Run(Snapshot)); } catch { }
        }

        /// <summary>
        /// Marks a failure whose message is already user-facing.
        /// </summary>
        private sealed class OperationFailed : Exception
        {
            public OperationFailed(string m) : base(m) { }
        }

        /// <summary>
        /// Save failures are logged instead of thrown, so a settings change still succeeds in
        /// memory.
        /// </summary>
        private void Save()
        {
            try
            {
                Data.Write(settingsPath, settings);
            }
            catch (Exception ex)
            {
                Log("Не удалось сохранить настройки: " + ex.Message);
            }
        }

        /// <summary>
        /// Each setting is validated before it is stored; all cases except the unknown key save to
        /// disk and return the full settings object.
        /// </summary>
        private object SetSetting(string key, JsonElement a)
        {
            switch (key)
            {
                case "mode":
                    string m = Str(a, "value");
                    // While no config exists any mode id is accepted; Play later falls back to the
                    // default mode when the saved id is not found.
                    Data.Require(config == null || Array.Exists(config.launch.modes, x => x.id == m), "Неизвестный режим запуска.");
                    settings.mode = m;
                    break;
                case "after":
                    string v = Str(a, "value");
                    // Only three after-launch actions exist; Play checks "tray" and "close", and
                    // "keep" leaves the window as it is.
                    Data.Require(v == "tray" || v == "close" || v == "keep", "Неизвестное действие.");
                    settings.after = v;
                    break;
                case "experimental":
                    // A missing or non-true value turns experimental builds off.
                    settings.experimental = Flag(a, "value");
                    break;
                // A language change also re-localises the form and pushes a snapshot, because
                // snapshot hints are built with the current language; the push is not awaited, so
                // the reply does not wait for disk checks.
                case "lang":
                    string code = Str(a, "value");
                    Data.Require(Lang.Valid(code), "Unknown language.");
                    settings.lang = code;
                    Lang.Current = code;
                    form.LanguageChanged();
                    Save();
                    _ = PushLocal();
                    return settings;
                default:
                    throw new InvalidOperationException("Неизвестная настройка.");
            }
            Save();
            return settings;
        }

        /// <summary>
        /// Guard for every action that needs a game folder; it checks only that a path is set, not
        /// that it is valid.
        /// </summary>
        private void RequireRoot()
        {
            Data.Require(!string.IsNullOrWhiteSpace(settings.root),
                L("Сначала укажи папку игры в «Настройках».", "Set the game folder in Settings first.", "Primero indica la carpeta del juego en Ajustes."));
        }

        /// <summary>
        /// Opens the saved game folder after the root guard; errors from GameInstall.Open propagate
        /// to the calling operation.
        /// </summary>
        private GameInstall Open()
        {
            RequireRoot();
            return GameInstall.Open(settings.root);
        }

        /// <summary>
        /// Builds a feed source whose progress callback reports per-file index, byte counts and
        /// speed to the interface; each call starts with fresh counters.
        /// </summary>
        private FeedSource Feed()
        {
            var s = new FeedSource(id.feed, id.publicKey);
            int index = 0;
            string last = null;
            DateTime started = DateTime.UtcNow;
            long startBytes = 0;
            // The expected count is the channel's file list plus one, or 0 when no channel has
            // been fetched yet.
            int count = channel?.files != null ? channel.files.Length + 1 : 0;
            s.Progress = (name, done, total) =>
            {
                // A new file name restarts the speed window and increments index, so index counts
                // file changes, not files finished.
                if (name != last) { last = name; index++; started = DateTime.UtcNow; startBytes = done; }
                double sec = (DateTime.UtcNow - started).TotalSeconds;
                // Speed is reported as 0 for the first half second; after that, done going from
                // 1,000,000 to 3,000,000 bytes in 2 s gives 1,000,000 bytes per second.
                double speed = sec > 0.5 ? (done - startBytes) / sec : 0;
                Event("progress", new Dictionary<string, object> { { "file", name }, { "index", index }, { "count", count }, { "done", done }, { "total", total }, { "speed", (long)speed } });
            };
            // Feed messages go through Log, so they are translated, written to the file log and
            // shown in the interface.
            s.Note = Log;
            return s;
        }

        /// <summary>
        /// Every action gets a new UpdateService wired to a new Feed and to Log.
        /// </summary>
        private UpdateService Service(GameInstall game)
        {
            return new UpdateService(game, Feed(), Log);
        }

        /// <summary>
        /// GameInstall.Open checks the folder first; its Root value, not the raw argument, is what
        /// gets saved and returned.
        /// </summary>
        private async Task<object> SetRoot(string root)
        {
            GameInstall game = GameInstall.Open(root);
            settings.root = game.Root;
            Save();
            Log("Папка игры: " + game.Root);
            Event("local", await Task.Run(Snapshot));
            return game.Root;
        }

        /// <summary>
        /// The folder dialog must run on the form's thread; Invoke blocks until the dialog closes,
        /// and the closure carries the path out.
        /// </summary>
        private object ChooseFolder()
        {
            object answer = null;
            form.Invoke((Action)(() =>
            {
                // The dialog starts in the saved folder only when it still exists; this call only
                // returns the chosen path and does not save it.
                using (var dialog = new FolderBrowserDialog
                {
                    Description = L("Выбери папку SCUM из Steam (в ней есть папка SCUM\\Content\\Paks)",
                        "Choose the SCUM folder from Steam (it contains SCUM\\Content\\Paks)",
                        "Elige la carpeta de SCUM de Steam (contiene SCUM\\Content\\Paks)"),
                    UseDescriptionForTitle = true,
                    SelectedPath = Directory.Exists(settings.root ?? "") ? settings.root : "",
                    ShowNewFolderButton = false
                })
                {
                    // Cancel leaves answer null, so the interface receives null.
                    if (dialog.ShowDialog(form) == DialogResult.OK)
                    {
                        answer = dialog.SelectedPath;
                    }
                }
            }));
            return answer;
        }

        /// <summary>
        /// Searches for SCUM folders in the background, logs the result, and with several hits
        /// picks the first that opens; the extended flag is passed to GameDiscovery.Find unchanged.
        /// </summary>
        private async Task<object> Detect(bool extended)
        {
            GameSearchResult found = await Task.Run(() => GameDiscovery.Find(extended));
            Log((extended ? "Поиск на дисках" : "Поиск SCUM") + ": найдено " + found.paths.Length
                + (found.limited ? " (поиск ограничен по времени)" : "")
                + (found.paths.Length > 0 ? " — " + string.Join("; ", found.paths) : ""));
            // With several candidates, paths under "\steamapps\common\" sort first (key 0), then
            // alphabetically ignoring case; for "D:\Games\SCUM" and
            // "C:\Steam\steamapps\common\SCUM" the Steam path is tried first.
            if (found.paths.Length > 1)
            {
                string pick = null;
                foreach (string candidate in found.paths.OrderBy(x => x.IndexOf("\\steamapps\\common\\", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0)
                    .ThenBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    // A candidate that fails to open is logged and skipped, so one broken copy
                    // does not hide a working one.
                    try
                    {
                        GameInstall.Open(candidate);
                        pick = candidate;
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log("Пропущена " + candidate + ": " + Lang.Tr(ex.Message));
                    }
                }
                if (pick != null)
                {
                    await SetRoot(pick);
                    Toast(L("SCUM найдена", "SCUM found", "SCUM encontrado"), pick + "\n"
                        + L("Найдено копий: ", "Copies found: ", "Copias encontradas: ") + found.paths.Length
                        + L(". Другую — «Выбрать…».", ". Another one — “Browse…”.", ". Otra: «Elegir…»."), 1);
                }
                else
                {
                    Toast(L("SCUM найдена, но не открывается", "SCUM found but can't be used", "SCUM encontrado, pero no se puede usar"), string.Join("\n", found.paths), 2);
                }
            }
            else if (found.paths.Length == 1)
            {
                // A single hit that fails to open is toasted with the reason instead of failing
                // the whole operation.
                try
                {
                    await SetRoot(found.paths[0]);
                    Toast(L("SCUM найдена", "SCUM found", "SCUM encontrado"), found.paths[0], 1);
                }
                catch (Exception ex)
                {
                    Toast(L("SCUM найдена, но не открывается", "SCUM found but can't be used", "SCUM encontrado, pero no se puede usar"), found.paths[0] + "\n" + Lang.Tr(ex.Message), 2);
                }
            }
            else if (found.paths.Length == 0)
            {
                Toast(L("SCUM не найдена", "SCUM not found", "SCUM no encontrado"),
                    extended
                        ? L("Укажи папку вручную.", "Choose the folder manually.", "Elige la carpeta manualmente.")
                        : L("Попробуй «Искать на дисках» или укажи папку вручную.", "Try “Search drives” or choose the folder manually.", "Prueba «Buscar en discos» o elige la carpeta manualmente."),
                    2);
            }
            // The interface gets all found paths and the time-limit flag, whichever branch ran.
            return new Dictionary<string, object> { { "paths", found.paths }, { "limited", found.limited } };
        }

        /// <summary>
        /// Works out the game folder's mod state as one status word in snap.mods plus hint and play
        /// mode; the checks are ordered, and the first match returns: no folder, open error, server
        /// install, parked, none installed, verified, all missing, untouched, otherwise modified.
        /// </summary>
        private LocalSnapshot Snapshot()
        {
            // A saved root that GameDiscovery.Junk flags is forgotten and saved at once, so the
            // auto-detection below can replace it.
            if (!string.IsNullOrWhiteSpace(settings.root) && GameDiscovery.Junk(settings.root))
            {
                Log("Папка игры сброшена (временная): " + settings.root);
                settings.root = null;
                Save();
            }
            var snap = new LocalSnapshot { root = settings.root, rootSet = !string.IsNullOrWhiteSpace(settings.root) };
            if (!snap.rootSet)
            {
                try
                {
                    // Auto-detection happens only when no root is saved; an empty result or any
                    // error falls through to the "set the folder" hint.
                    string r = GameInstall.Find();
                    if (r.Length > 0)
                    {
                        GameInstall g = GameInstall.Open(r);
                        settings.root = g.Root;
                        Save();
                        snap.root = g.Root;
                        snap.rootSet = true;
                        Log("Игра найдена автоматически: " + g.Root);
                    }
                }
                catch { }
                if (!snap.rootSet)
                {
                    snap.modsHint = L("Укажи папку игры в «Настройках».", "Set the game folder in Settings.", "Indica la carpeta del juego en Ajustes.");
                    return snap;
                }
            }
            GameInstall game;
            // Open failures set mods to "error" with the translated reason, and valid stays false,
            // which stops Play.
            try { game = GameInstall.Open(settings.root); }
            catch (Exception ex)
            {
                snap.mods = "error";
                snap.modsHint = Lang.Tr(ex.Message);
                return snap;
            }
            snap.valid = true;
            snap.server = game.Server;
            snap.buildId = game.BuildId;
            // A server install is valid but not playable: Play rejects it through the server flag
            // and auto-sync skips it.
            if (game.Server)
            {
                snap.mods = "server";
                snap.modsHint = L("Это серверная установка — выбери папку клиента SCUM.", "This is a server install — choose the SCUM client folder.", "Es una instalación de servidor: elige la carpeta del cliente de SCUM.");
                return snap;
            }
            // This service has no progress wiring and a null log, so state checks made here add
            // nothing to the interface log.
            var service = new UpdateService(game, new FeedSource(id.feed, id.publicKey), null);
            // Parked means the mods were removed from the game but kept; play runs the vanilla
            // game, and a parked info read failure only leaves parkedVersion null.
            if (service.Parked)
            {
                ParkedState p = null;
                try { p = service.ParkedInfo(); } catch { }
                snap.parkedVersion = p?.version;
                snap.mods = "off";
                snap.modsHint = L("Моды убраны — игра обычная, можно на любые серверы.", "Mods removed — the game is vanilla, any server works.", "Mods quitados: el juego está limpio, sirve cualquier servidor.");
                snap.playEnabled = true;
                snap.playMode = "vanilla";
                return snap;
            }
            InstalledState installed = null;
            // A state read that throws is treated the same as no installed state, which leads to
            // the "none" answer and a sync on Play.
            try { installed = service.State(); } catch { }
            if (installed == null)
            {
                snap.mods = "none";
                snap.modsHint = L("Моды ещё не установлены — нажми «Играть», они скачаются.", "Mods aren't installed yet — press “Play” and they'll download.", "Los mods aún no están instalados: pulsa «Jugar» y se descargarán.");
                snap.playEnabled = true;
                snap.playMode = "sync";
                return snap;
            }
            snap.installedVersion = installed.version;
            // File names are sorted for display; a state without a file map gives an empty list.
            snap.files = installed.files == null ? new string[0] : installed.files.Keys.OrderBy(k => k).ToArray();
            bool verified = false;
            // Only a positive verification gives "on"; a verification error counts as not verified
            // and falls through to the checks below.
            try { verified = service.Verify(installed); } catch { }
            if (verified)
            {
                snap.mods = "on";
                snap.modsHint = L("Моды установлены.", "Mods installed.", "Mods instalados.");
                snap.playEnabled = true;
                snap.playMode = "mods";
                return snap;
            }
            bool missing = false, untouched = false;
            try
            {
                // Untouched is checked only when not every file is missing, and an exception in
                // either check leaves both false, which ends as "modified".
                missing = service.AllMissing(installed);
                untouched = !missing && service.Untouched(installed);
            }
            catch { }
            if (missing)
            {
                snap.mods = "missing";
                snap.modsHint = L("Файлов модов нет в игре — нажми «Играть», они скачаются.", "Mod files are missing — press “Play” and they'll download.", "Faltan los archivos de mods: pulsa «Jugar» y se descargarán.");
                snap.playEnabled = true;
                snap.playMode = "sync";
            }
            else if (untouched)
            {
                snap.mods = "resync";
                snap.modsHint = L("Игра обновилась или часть файлов удалена — нажми «Играть».", "The game updated or some files were deleted — press “Play”.", "El juego se actualizó o faltan archivos: pulsa «Jugar».");
                snap.playEnabled = true;
                snap.playMode = "sync";
            }
            else
            {
                snap.mods = "modified";
                snap.modsHint = L("Файлы модов изменены вне лаунчера — «Проверить файлы» восстановит их.", "Mod files were changed outside the launcher — “Verify files” will restore them.", "Los archivos de mods se cambiaron fuera del launcher: «Verificar archivos» los restaurará.");
                // Every unverified state still plays in "sync" mode, so Play runs a sync before
                // launching.
                snap.playMode = "sync";
                snap.playEnabled = true;
            }
            return snap;
        }

        // ----- действия -----

        private async Task<object> Check()
        {
            // Reports whether the server build matches what is installed; ready needs both state
            // "on" and an equal version string, so "modified" with the right version is still not
            // ready.
            GameInstall game = Open();
            channel = await Task.Run(() => Feed().Channel());
            // Compatible runs before anything is reported; if it throws, the check fails through
            // Operation.
            Service(game).Compatible(channel);
            LocalSnapshot snap = await Task.Run(Snapshot);
            bool ready = snap.mods == "on" && snap.installedVersion == channel.version;
            Log("Сборка на сервере: " + channel.version + (ready ? " — у тебя актуальная." : " — нужна синхронизация."));
            return new Dictionary<string, object> { { "version", channel.version }, { "ready", ready }, { "experimental", channel.experimental } };
        }

        /// <summary>
        /// Installs the server's current build; the channel is stored in the field first, so Feed
        /// can size its progress count for the download.
        /// </summary>
        private async Task<object> Sync()
        {
            GameInstall game = Open();
            channel = await Task.Run(() => Feed().Channel());
            var service = Service(game);
            service.Compatible(channel);
            // An experimental channel is refused unless the user allowed experimental builds in
            // settings.
            Data.Require(!channel.experimental || settings.experimental,
                L("Сборка экспериментальная: включи её в «Настройках».", "This build is experimental: allow it in Settings.", "Esta versión es experimental: permítela en Ajustes."));
            // service.Sync returns whether anything changed; false means the installed files
            // already matched, which gets its own toast.
            bool changed = await Task.Run(() => service.Sync(channel, settings.experimental));
            if (!changed)
            {
                Toast(L("Файлы в порядке", "Files are fine", "Los archivos están bien"), L("Сборка ", "Build ", "Versión ") + channel.version + L(" уже установлена — ничего не скачивалось.", " is already installed — nothing was downloaded.", " ya está instalada: no se descargó nada."), 1);
                return channel.version;
            }
            Toast(L("Моды установлены", "Mods installed", "Mods instalados"), L("Сборка ", "Build ", "Versión ") + channel.version + L(". Прошлая версия сохранена для отката.", ". The previous version is kept for rollback.", ". La versión anterior se guarda para revertir."), 1);
            return channel.version;
        }

        private async Task<object> Rollback()
        {
            GameInstall game = Open();
            // Rollback work and its errors come from UpdateService; this only runs it off the
            // caller's thread and toasts afterwards.
            await Task.Run(() => { Service(game).Rollback(); });
            Toast(L("Прошлая версия восстановлена", "Previous version restored", "Versión anterior restaurada"), L("Мир на сервере это не меняет.", "This doesn't change the server world.", "Esto no cambia el mundo del servidor."), 1);
            return null;
        }

        private async Task<object> RemoveMods(bool launch)
        {
            GameInstall game = Open();
            var service = Service(game);
            // Disabling only when not already parked makes a repeated press a no-op that still
            // logs and can still launch.
            if (!service.Parked)
            {
                await Task.Run(() => { service.Disable(); });
            }
            Log(L("Моды убраны из игры (файлы сохранены).", "Mods removed from the game (files kept).", "Mods quitados del juego (archivos guardados)."));
            if (launch)
            {
                // The launch flag starts vanilla SCUM through GameLaunch right after parking, in
                // the same operation.
                GameLaunch.StartVanilla();
                Log(L("Steam открыт: SCUM без модов.", "Steam opened: SCUM without mods.", "Steam abierto: SCUM sin mods."));
            }
            return true;
        }

        private async Task<object> RestoreMods()
        {
            GameInstall game = Open();
            var service = Service(game);
            // Restoring only when parked makes the command a no-op for a game whose mods are
            // already in place.
            if (service.Parked)
            {
                await Task.Run(() => { service.Enable(); });
            }
            Log(L("Моды возвращены.", "Mods restored.", "Mods restaurados."));
            return true;
        }

        /// <summary>
        /// Starts the game, first bringing launcher and mods up to date; each step that fails stops
        /// the launch with a message saying the game was not started.
        /// </summary>
        private async Task<object> Play()
        {
            // In an installed copy a pending launcher update wins over playing: the launcher
            // updates and the call returns "launcher-update" without starting SCUM.
            if (IsInstalledApp())
            {
                if (launcherUpdate == null)
                {
                    await CheckLauncher();
                }
                if (launcherUpdate != null)
                {
                    try
                    {
                        await Operation(L("Обновляем лаунчер…", "Updating the launcher…", "Actualizando el launcher…"), UpdateLauncher);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(L("Лаунчер не обновился — игра не запущена. ", "The launcher didn't update — the game wasn't started. ", "El launcher no se actualizó: el juego no se inició. ") + ex.Message);
                    }
                    return "launcher-update";
                }
            }
            LocalSnapshot snap = await Task.Run(Snapshot);
            // The folder must be valid and a client; every path of Snapshot that leaves valid
            // false or server true sets a hint, which becomes the message, with the fixed text as
            // a fallback.
            Data.Require(snap.valid && !snap.server, snap.modsHint.Length > 0 ? snap.modsHint
                : L("Укажи папку клиента SCUM в «Настройках».", "Set the SCUM client folder in Settings.", "Indica la carpeta del cliente de SCUM en Ajustes."));
            // With mods "on", a newer server build is installed first, but only when it targets
            // the same Steam build id and experimental rules allow it; a null channel after the 20
            // s timeout skips this.
            if (snap.mods == "on")
            {
                Channel latest = await ServerChannel();
                if (latest != null && latest.version != snap.installedVersion && latest.clientSteamBuildId == snap.buildId)
                {
                    if (!latest.experimental || settings.experimental)
                    {
                        Log(L("На сервере новая сборка модов ", "The server has a new mod build ", "El servidor tiene una nueva versión de mods ") + latest.version
                            + L(" (у тебя ", " (you have ", " (tienes ") + snap.installedVersion
                            + L(") — обновляем перед игрой.", ") — updating before the game.", ") — actualizando antes de jugar."));
                        try
                        {
                            await Operation(L("Обновляем моды…", "Updating mods…", "Actualizando mods…"), Sync);
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(L("Моды не обновились — игра не запущена. ", "Mods didn't update — the game wasn't started. ", "Los mods no se actualizaron: el juego no se inició. ") + ex.Message);
                        }
                    }
                }
            }
            // "off" restores the parked mods; after that, or for any sync play mode, a fresh
            // snapshot decides whether a full sync is still needed.
            if (snap.playMode == "sync" || snap.mods == "off")
            {
                if (snap.mods == "off")
                {
                    await Operation(L("Возвращаем моды…", "Restoring mods…", "Restaurando mods…"), RestoreMods);
                }
                if ((await Task.Run(Snapshot)).mods != "on")
                {
                    await Operation(L("Синхронизация модов…", "Syncing mods…", "Sincronizando mods…"), Sync);
                }
            }
            GameInstall game = Open();
            var service = Service(game);
            // A final verification right before launch guards against files changed during the
            // steps above.
            InstalledState installed = service.State();
            Data.Require(installed != null && service.Verify(installed),
                L("Файлы модов не совпадают — нажми «Проверить файлы».", "Mod files don't match — press “Verify files”.", "Los archivos de mods no coinciden: pulsa «Verificar archivos»."));
            Data.Require(config != null,
                L("Нет настроек сервера: проверь интернет и перезапусти лаунчер.", "No server settings: check your internet and restart the launcher.", "Sin ajustes del servidor: revisa tu internet y reinicia el launcher."));
            // The saved mode wins; an unknown or unset mode falls back to the config's default,
            // and First throws if that default is not in the list either.
            LaunchMode mode = config.launch.modes.FirstOrDefault(m => m.id == settings.mode)
                ?? config.launch.modes.First(m => m.id == config.launch.@default);
            GameLaunch.Start(game, mode.args);
            Log("SCUM запущен (" + mode.title + "). Сервер: " + (config.server.address ?? "—"));
            // After-launch behaviour comes from settings; "keep" and any other value leave the
            // window alone.
            if (settings.after == "tray")
            {
                form.WindowCommand("tray");
            }
            else if (settings.after == "close")
            {
                form.WindowCommand("close");
            }
            // The chosen mode id is the reply, so the interface knows which mode actually started.
            return mode.id;
        }

        private async Task<object> ClearClient()
        {
            // RequireClientStopped runs before the work, on the calling thread, so a running
            // client stops the reset before any file is touched.
            ClientMaintenance.RequireClientStopped();
            ClientResetResult result = await Task.Run(() => new ClientMaintenance().Clear());
            Toast(result.changed
                    ? L("Данные клиента сброшены", "Client data reset", "Datos del cliente restablecidos")
                    : L("Данные клиента уже чистые", "Client data is already clean", "Los datos del cliente ya están limpios"),
                result.changed
                    ? L("Прежняя папка сохранена в резервной копии.", "The old folder is kept as a backup.", "La carpeta anterior se guardó como copia.")
                    : L("Можно запускать игру.", "You can start the game.", "Ya puedes iniciar el juego."),
                1);
            // Only a real reset has a backup location to log.
            if (result.changed)
            {
                Log("Резервная копия данных клиента: " + result.backup);
            }
            return result.changed;
        }

        /// <summary>
        /// Uploads an environment summary and the log tail to the server's logs address; a note
        /// over 1000 characters is cut to its first 1000.
        /// </summary>
        private async Task<object> SendLogs(string note)
        {
            // A config without a logs address, or no config at all, refuses the upload before any
            // snapshot or network work.
            Data.Require(config?.logsUrl != null, L("Сервер не принимает логи.", "The server doesn't accept logs.", "El servidor no acepta registros."));
            LocalSnapshot snap = await Task.Run(Snapshot);
            var report = new Dictionary<string, object>
            {
                { "launcher", Version },
                { "os", Environment.OSVersion.VersionString },
                { "steamBuild", snap.buildId },
                { "mods", snap.mods },
                { "installed", snap.installedVersion },
                { "note", note != null && note.Length > 1000 ? note.Substring(0, 1000) : note },
                { "log", FileLog.Tail(300000) }
            };
            // A new HttpClient with a 30 s timeout is used for this single upload and disposed
            // afterwards.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("QuariRo/" + Version);
                using (HttpResponseMessage response = await http.PostAsync(config.logsUrl,
                    new StringContent(json.Serialize(report), Encoding.UTF8, "application/json")))
                {
                    // HTTP 429 gets a "try later" message; any other non-success status reports
                    // its number, e.g. "The server rejected the logs (500)."
                    Data.Require(response.IsSuccessStatusCode, response.StatusCode == HttpStatusCode.TooManyRequests
                        ? L("Логи уже недавно отправлялись — попробуй через несколько минут.", "Logs were sent recently — try again in a few minutes.", "Los registros se enviaron hace poco: reintenta en unos minutos.")
                        : L("Сервер не принял логи (", "The server rejected the logs (", "El servidor rechazó los registros (") + (int)response.StatusCode + ").");
                    string ticket = null;
                    // Reading the ticket field is best-effort: a non-JSON body or a missing field
                    // just leaves it null and the generic toast is shown.
                    try
                    {
                        using (var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                        {
                            if (doc.RootElement.TryGetProperty("ticket", out JsonElement t))
                            {
                                ticket = t.GetString();
                            }
                        }
                    }
                    catch { }
                    Toast(L("Логи отправлены", "Logs sent", "Registros enviados"),
                        ticket != null
                            ? L("Номер обращения: ", "Ticket: ", "Número de caso: ") + ticket + L(". Назови его администратору.", ". Give it to the admin.", ". Díselo al administrador.")
                            : L("Администратор увидит их в панели.", "The admin will see them in the panel.", "El administrador los verá en el panel."),
                        1);
                    return ticket;
                }
            }
        }

        /// <summary>
        /// Fetches the server channel with a 20 s limit; timeout, fetch error or failed validation
        /// all return null and go only to the file log, so callers treat null as "no decision".
        /// </summary>
        private async Task<Channel> ServerChannel()
        {
            Task<Channel> task = Task.Run(() => new FeedSource(id.feed, id.publicKey).Channel());
            // On timeout the background fetch keeps running but its result is ignored.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(20))) != task)
            {
                FileLog.Write("Проверка модов: нет ответа сервера за 20 с");
                return null;
            }
            try
            {
                Channel latest = await task;
                Data.Validate(latest);
                return latest;
            }
            catch (Exception ex)
            {
                FileLog.Write("Проверка модов: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Background mod update: it skips when busy, when the game is running, when the folder is
        /// unusable or modified by hand, when the channel is unknown or current, when experimental
        /// is not allowed, or when the Steam build id differs; otherwise it runs Sync as an
        /// Operation.
        /// </summary>
        private async Task AutoSyncMods()
        {
            try
            {
                if (Busy || GameRunning())
                {
                    return;
                }
                LocalSnapshot snap = await Task.Run(Snapshot);
                if (!snap.valid || snap.server)
                {
                    return;
                }
                // States "off", "modified", "error" and "server" are left for the user to act on;
                // only missing, outdated or fresh installs are synced automatically.
                if (snap.mods != "on" && snap.mods != "none" && snap.mods != "missing" && snap.mods != "resync")
                {
                    return;
                }
                Channel latest = await ServerChannel();
                if (latest == null)
                {
                    return;
                }
                if (snap.mods == "on" && snap.installedVersion == latest.version)
                {
                    return;
                }
                if (latest.experimental && !settings.experimental)
                {
                    return;
                }
                // A build for another Steam build id is never installed; the mismatch note, e.g.
                // "12/900", repeats in the log only when version or build id changes.
                if (latest.clientSteamBuildId != snap.buildId)
                {
                    string note = latest.version + "/" + snap.buildId;
                    if (waitNote != note)
                    {
                        waitNote = note;
                        Log(L("Сборка модов ", "Mod build ", "Versión de mods ") + latest.version
                            + L(" сделана для другой версии SCUM — обнови игру в Steam или дождись новой сборки.",
                                " is made for another SCUM version — update the game in Steam or wait for a new build.",
                                " es para otra versión de SCUM: actualiza el juego en Steam o espera una nueva versión."));
                    }
                    return;
                }
                // Checked again because the channel fetch above can take up to 20 s, during which
                // an operation or the game may have started.
                if (Busy || GameRunning())
                {
                    return;
                }
                Log(snap.mods == "none"
                    ? L("Устанавливаем моды сервера: сборка ", "Installing the server mods: build ", "Instalando los mods del servidor: versión ") + latest.version + "."
                    : L("На сервере новая сборка модов ", "The server has a new mod build ", "El servidor tiene una nueva versión de mods ") + latest.version
                        + (snap.installedVersion != null ? L(" (у тебя ", " (you have ", " (tienes ") + snap.installedVersion + ")" : "")
                        + L(" — обновляем.", " — updating.", " — actualizando."));
                await Operation(L("Обновляем моды…", "Updating mods…", "Actualizando mods…"), Sync);
            }
            catch (Exception ex)
            {
                // Any failure, including one from Operation, is written only to the file log; the
                // user already saw Operation's toast when one ran.
                FileLog.Write("Автообновление модов: " + ex.Message);
            }
        }

        // ----- обновление лаунчера -----

        private static bool IsInstalledApp()
        {
            try
            {
                // Only IsInstalled is read, which tells whether this process runs from an
                // installed copy; any exception counts as not installed.
                return new UpdateManager(new SimpleWebSource("https://invalid/", null, 30), null, null).IsInstalled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Update manager reading launcher releases from the "launcher/app/" folder of the feed,
        /// downloaded through SignedDownloader with the identity's public key.
        /// </summary>
        private UpdateManager Updater()
        {
            return new UpdateManager(new SimpleWebSource(id.feed + "launcher/app/", new SignedDownloader(id.publicKey), 30), null, null);
        }

        /// <summary>
        /// Checks both SCUM process names; every returned Process object is disposed in finally,
        /// even when the loop returns early.
        /// </summary>
        private static bool GameRunning()
        {
            foreach (string name in new[] { "SCUM", "SCUM-Win64-Shipping" })
            {
                Process[] found = Process.GetProcessesByName(name);
                try
                {
                    if (found.Length > 0)
                    {
                        return true;
                    }
                }
                finally
                {
                    foreach (Process p in found)
                    {
                        p.Dispose();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for a newer launcher with a 15 s limit and tells the interface either "launcher"
        /// with current and latest versions or "launcherOk"; non-installed copies, timeouts and
        /// errors send no event.
        /// </summary>
        private async Task CheckLauncher()
        {
            try
            {
                UpdateManager manager = Updater();
                if (!manager.IsInstalled)
                {
                    return;
                }
                Task<UpdateInfo> check = manager.CheckForUpdatesAsync();
                if (await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(15))) != check)
                {
                    FileLog.Write("Проверка версии лаунчера: нет ответа за 15 с");
                    return;
                }
                // A found update is remembered in launcherUpdate, which keeps it for Play,
                // StartAsync and the hourly check instead of checking again.
                launcherUpdate = await check;
                if (launcherUpdate != null)
                {
                    Event("launcher", new Dictionary<string, object> { { "current", Version }, { "latest", launcherUpdate.TargetFullRelease.Version.ToString() } });
                    return;
                }
                Event("launcherOk", Version);
            }
            catch (Exception ex)
            {
                FileLog.Write("Проверка версии лаунчера: " + ex.Message);
            }
        }

        /// <summary>
        /// Periodic update path: it skips when busy, when the game runs or when not installed; a
        /// visible window only gets a "launcherAuto" event with a 10 second count, and a hidden one
        /// updates now.
        /// </summary>
        private async Task AutoUpdateWhileOpen()
        {
            if (Busy || GameRunning() || !IsInstalledApp())
            {
                return;
            }
            if (form.OnScreen())
            {
                Event("launcherAuto", new Dictionary<string, object> { { "latest", launcherUpdate.TargetFullRelease.Version.ToString() }, { "seconds", 10 } });
                return;
            }
            try
            {
                // The restart argument comes from form.HiddenAs, so the relaunched launcher can be
                // started with that flag; failures were already reported by Operation.
                await Operation(L("Обновляем лаунчер…", "Updating the launcher…", "Actualizando el launcher…"), () => UpdateLauncher(form.HiddenAs()));
            }
            catch { }
        }

        /// <summary>
        /// Parameterless form used by commands, Play and startup; it passes no restart argument.
        /// </summary>
        private Task<object> UpdateLauncher()
        {
            return UpdateLauncher(null);
        }

        /// <summary>
        /// Downloads the pending or freshly found launcher release, reporting percent as done of a
        /// total of 100, then applies it and restarts with the optional "--" argument.
        /// </summary>
        private async Task<object> UpdateLauncher(string restartAs)
        {
            UpdateManager manager = Updater();
            Data.Require(manager.IsInstalled,
                L("Эта копия лаунчера запущена не из установки — обновление недоступно.", "This launcher copy wasn't started from an install — updates aren't available.", "Esta copia del launcher no se inició desde una instalación: no hay actualizaciones."));
            // A known update is used without a new check; when none exists, the interface gets
            // "launcherOk" and a toast, and the result is false.
            UpdateInfo info = launcherUpdate ?? await manager.CheckForUpdatesAsync();
            if (info == null)
            {
                Event("launcherOk", Version);
                Toast(L("Лаунчер актуален", "Launcher is up to date", "El launcher está actualizado"), L("Версия ", "Version ", "Versión ") + Version + ".", 1);
                return false;
            }
            await manager.DownloadUpdatesAsync(info, p =>
            {
                Event("progress", new Dictionary<string, object> { { "file", "CALBELIO Launcher " + info.TargetFullRelease.Version }, { "index", 1 }, { "count", 1 }, { "done", (long)p }, { "total", 100L }, { "speed", 0L } });
            }, default(CancellationToken));
            Log(L("Лаунчер обновится до ", "The launcher will update to ", "El launcher se actualizará a ") + info.TargetFullRelease.Version
                + L(" и перезапустится.", " and restart.", " y se reiniciará."));
            // Set before applying, so that if the call returns, Operation closes the form and
            // StartAsync stops its mod syncs.
            ClosingForUpdate = true;
            manager.ApplyUpdatesAndRestart(info.TargetFullRelease, restartAs != null ? new[] { "--" + restartAs } : null);
            return true;
        }

        /// <summary>
        /// Indexes come from the interface; anything outside config.links, including the -1 from a
        /// missing index, is refused.
        /// </summary>
        private void OpenLink(int index)
        {
            Data.Require(config?.links != null && index >= 0 && index < config.links.Length, L("Нет такой ссылки.", "No such link.", "No existe ese enlace."));
            OpenUrl(config.links[index].url);
        }

        public static void OpenUrl(string url)
        {
            if (url == null || !url.StartsWith("https://", StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                // Shell execution hands the URL to the default handler; a returned Process is
                // disposed at once and start errors are swallowed.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            }
            catch { }
        }
    }
}
