/*
 * Supports a launcher that installs mod packages into a game's Paks folder. Data holds the shared
 * helpers: JSON with size and depth limits, atomic text writes, SHA-256 hashing, and the checks a
 * channel manifest must pass before use. FeedSource fetches that manifest over HTTPS, can check a
 * detached signature, validates it, and keeps its local-mirror address in static fields. Later
 * Download calls try that mirror first and fall back to the HTTPS feed, and every file is
 * size-capped and hash-checked. GameInstall turns a user-chosen folder into a verified game root
 * and reads the Steam build id from its app manifest.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Calbelio.Launcher
{
    /// <summary>
    /// Plain serializable record with public fields and no logic of its own.
    /// </summary>
    public sealed class Journal { public bool subfolder; public string status; public string version; public Change[] changes; public InstalledState oldState; }
    public static class Data
    {
        /// <summary>
        /// Compared against the manifest's minLauncherVersion in Validate and sent in every
        /// User-Agent header.
        /// </summary>
        public const string Version = "1.0.16";
        /// <summary>
        /// The registry pak is never accepted in a manifest's file list; Asset rejects it by name.
        /// </summary>
        public const string RegistryName = "pakchunk999-CalbelioRegistry_P.pak";
        public const string ModsFolder = "CALBELIO";
        public const string WorkFolder = "CALBELIOLauncherData";
        public static string[] AssetRoots = { "/Game/Calbelio/" };
        /// <summary>
        /// Each call builds a fresh serializer, capped at 16 MiB of JSON and 64 levels of nesting.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 }; }
        public static T Read<T>(string file) { return Json().Deserialize<T>(File.ReadAllText(file, Encoding.UTF8)); }
        public static void Write(string file, object value) { AtomicText(file, Json().Serialize(value)); }
        public static void AtomicText(string file, string value)
        {
            // A GUID keeps the temp name unique per call, and it sits in the target's folder so
            // Replace and Move stay on one volume.
            string tmp = file + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp, value, new UTF8Encoding(false));
            // The target is only swapped once the temp file is fully written, so a failed write
            // leaves the previous file in place instead of a half-written one.
            if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
        }
        public static string Hash(string file)
        {
            // Yields 64 lowercase hex characters, the form Asset requires and the download check
            // compares case-insensitively.
            using (FileStream input = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Every validation failure in this file surfaces as InvalidDataException carrying a
        /// user-facing message.
        /// </summary>
        public static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
        // Только локальное зеркало и только http.
        public static bool LanFeed(string u)
        {
            // Accepts only http, a host starting with 10, 127, 192.168 or 172.16–172.31, an
            // optional port, and a path of plain segments ending in '/'.
            Match m = Regex.Match(u ?? "", @"^http://((?:10|127|192\.168|172\.(?:1[6-9]|2[0-9]|3[01]))(?:\.[0-9]{1,3}){1,3})(?::[0-9]{1,5})?/(?:[A-Za-z0-9_-]+/)*$");
            return m.Success && m.Groups[1].Value.Split('.').Length == 4;
        }
        /// <summary>
        /// For example "pakchunk12-MyMod_P.pak" matches; the part after the dash must start with a
        /// letter, and a null name returns false.
        /// </summary>
        public static bool Owned(string name) { return name != null && Regex.IsMatch(name, @"^pakchunk[0-9]+-[A-Za-z][A-Za-z0-9_-]*_P\.pak$"); }
        public static void Asset(AssetSpec a, bool pak)
        {
            // Size must be 1 byte to 256 MiB and sha256 exactly 64 hex digits in either case; a
            // null spec fails here.
            Require(a != null && a.name != null && Regex.IsMatch(a.sha256 ?? "", "^[a-fA-F0-9]{64}$") && a.bytes > 0 && a.bytes <= 256L * 1024 * 1024, "Некорректный файл в манифесте.");
            // Pak entries must be owned pak names other than the registry; the non-pak entry must
            // be a bare .json name with no path separators.
            Require(pak ? Owned(a.name) && a.name != RegistryName : Regex.IsMatch(a.name, @"^[A-Za-z0-9_-]+\.json$"), "Недопустимое имя файла.");
        }
        public static void Validate(Channel c)
        {
            // The tag must be "v" plus the version, so version "1.2.3-beta.1" needs tag
            // "v1.2.3-beta.1".
            Require(c != null && c.schemaVersion == 1 && Regex.IsMatch(c.version ?? "", @"^[0-9]+\.[0-9]+\.[0-9]+(?:-[A-Za-z0-9.-]+)?$") && c.tag == "v" + c.version, "Формат манифеста не поддерживается.");
            // A missing or unparseable minimum also fails; with minimum "1.0.20", launcher 1.0.16
            // is rejected.
            System.Version min; Require(System.Version.TryParse(c.minLauncherVersion, out min) && new System.Version(Data.Version) >= min, "Нужна новая версия лаунчера.");
            Require(Regex.IsMatch(c.clientSteamBuildId ?? "", "^[0-9]+$") && Regex.IsMatch(c.serverSteamBuildId ?? "", "^[0-9]+$"), "В манифесте не указана версия SCUM.");
            Require(c.lanFeed == null || LanFeed(c.lanFeed), "Некорректный адрес локального зеркала.");
            // Between 1 and 32 pak entries.
            Require(c.files != null && c.files.Length > 0 && c.files.Length <= 32, "Некорректный список файлов.");
            // Names compare case-insensitively, so "A_P.pak" and "a_p.pak" count as a repeat.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AssetSpec a in c.files) { Asset(a, true); Require(names.Add(a.name), "Повтор имени файла."); }
            // The registry delta is checked as a .json asset, so a manifest without one is
            // rejected.
            Asset(c.registryDelta, false);
        }
    }
    public sealed class FeedSource : IReleaseSource
    {
        /// <summary>
        /// Raises connect and read timeouts to 60 seconds and bypasses every cache layer for each
        /// request.
        /// </summary>
        private sealed class TimedClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address); request.Timeout = 60000;
                HttpWebRequest h = request as HttpWebRequest; if (h != null) { h.ReadWriteTimeout = 60000; h.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); }
                return request;
            }
        }

        private readonly string Base;
        /// <summary>
        /// Static, so the mirror address and its failure flag are shared by all FeedSource
        /// instances for the life of the process.
        /// </summary>
        private static string lan; private static bool lanDead;
        /// <summary>
        /// Null once the mirror has been marked dead.
        /// </summary>
        internal static string LanMirror { get { return lanDead ? null : lan; } }
        internal static void LanFailed() { lanDead = true; }
        public Action<string> Note;
        private readonly string Key;
        public Action<string, long, long> Progress;
        /// <summary>
        /// With a key set, Channel refuses a manifest whose signature does not verify.
        /// </summary>
        public FeedSource(string feed, string publicKey = null) : this(feed) { Key = publicKey; }

        public FeedSource(string feed)
        {
            // Must be https and end with '/', because every URL is built by appending a relative
            // path to it.
            Data.Require(feed != null && feed.StartsWith("https://", StringComparison.Ordinal) && feed.EndsWith("/", StringComparison.Ordinal), "Некорректный адрес сервера обновлений.");
            Base = feed;
        }
        private static WebClient Client()
        {
            // Sets TLS 1.2 for the whole process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            TimedClient client = new TimedClient(); client.Headers[HttpRequestHeader.UserAgent] = "CALBELIOLauncher/" + Data.Version; return client;
        }
        public Channel Channel()
        {
            using (WebClient client = Client())
            {
                byte[] bytes = null; Channel c; int tries = 0;
                for (;;)
                {
                    // The tick count makes each URL unique, so no intermediate cache can serve an
                    // old manifest.
                    bytes = client.DownloadData(Base + "channel.json?t=" + DateTime.UtcNow.Ticks);
                    if (Key == null) break;
                    string sig = Encoding.ASCII.GetString(client.DownloadData(Base + "channel.json.sig?t=" + DateTime.UtcNow.Ticks));
                    if (Signing.Verify(bytes, sig, Key)) break;
                    // First mismatch: tries is 0, the check passes, it sleeps and refetches both
                    // files; a second mismatch sees 1 and throws, so at most two attempts are
                    // made.
                    Data.Require(tries++ == 0, "Подпись манифеста сборки не совпала — файл отклонён.");
                    System.Threading.Thread.Sleep(2000); // возможно, релиз ещё публикуется
                }
                // The 1 MiB limit is applied to the raw bytes before any parsing.
                Data.Require(bytes.Length < 1048576, "Манифест слишком большой.");
                // A leading BOM character is stripped, because it would break deserialization.
                c = Data.Json().Deserialize<Channel>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
                // Mirror state is reset only when the address changes; the same address keeps its
                // dead flag, and a manifest without lanFeed clears the mirror.
                Data.Validate(c); if (c.lanFeed != lan) { lan = c.lanFeed; lanDead = false; } return c;
            }
        }
        internal string FileUrl(AssetSpec a, string tag)
        {
            // The tag is restricted and escaped, so it stays a single path segment.
            Data.Require(Regex.IsMatch(tag ?? "", @"^v[0-9A-Za-z._-]+$"), "Некорректный тег.");
            return Base + "files/" + Uri.EscapeDataString(tag) + "/" + Uri.EscapeDataString(a.name);
        }
        public void Download(AssetSpec a, string tag, string destination)
        {
            // relative is the part after Base, e.g. "files/v1.2.3/pakchunk12-MyMod_P.pak", which
            // is appended to the mirror URL ending in '/'.
            string url = FileUrl(a, tag), relative = url.Substring(Base.Length), mirror = lan;
            // The mirror gets 3 s to connect and 15 s per read. Any failure there, including a bad
            // hash, marks it dead until a manifest names a different address, and the HTTPS fetch
            // then recreates the destination file.
            if (mirror != null && !lanDead) { try { Fetch(mirror + relative, a, destination, 3000, 15000); if (Note != null) Note("Загружено из локальной сети: " + a.name); return; } catch (Exception e) { lanDead = true; if (Note != null) Note("Локальная сеть недоступна (" + e.Message + "), качаем через интернет."); } }
            Fetch(url, a, destination, 60000, 60000);
        }
        private void Fetch(string url, AssetSpec a, string destination, int connectTimeout, int readTimeout)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); request.Timeout = connectTimeout; request.ReadWriteTimeout = readTimeout; request.UserAgent = "CALBELIOLauncher/" + Data.Version; request.AllowAutoRedirect = true;
            // Copying the delegate means a handler change mid-download cannot switch reporting
            // part-way.
            Action<string, long, long> report = Progress;
            long total = 0; DateTime last = DateTime.MinValue;
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                byte[] buffer = new byte[65536]; int count;
                if (report != null) report(a.name, 0, a.bytes);
                // The running total is checked on every chunk, so an oversized response aborts
                // early; progress is reported at most once per 200 ms after the first chunk.
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                { output.Write(buffer, 0, count); total += count; Data.Require(total <= a.bytes, "Загрузка больше ожидаемого размера: " + a.name); if (report != null && DateTime.UtcNow >= last) { report(a.name, total, a.bytes); last = DateTime.UtcNow.AddMilliseconds(200); } }
                // A final report always carries the true total, even when the last chunk fell
                // inside the 200 ms window.
                if (report != null) report(a.name, total, a.bytes);
            }
            // Runs after the streams are closed: both the exact byte count and the hash must match
            // the manifest entry.
            Data.Require(new FileInfo(destination).Length == a.bytes && string.Equals(Data.Hash(destination), a.sha256, StringComparison.OrdinalIgnoreCase), "Контрольная сумма загрузки не совпала: " + a.name);
        }
    }
    public sealed class GameInstall
    {
        /// <summary>
        /// Manifest is the Steam appmanifest path and BuildId the number read from it.
        /// </summary>
        public string Root, Paks, Exe, Manifest, BuildId;
        /// <summary>
        /// True only when the client exe is absent.
        /// </summary>
        public bool Server;
        internal static string NormalizeRoot(string root)
        {
            Data.Require(!string.IsNullOrWhiteSpace(root), "Выберите папку SCUM кнопкой «Выбрать…».");
            root = root.Trim();
            // Strips one pair of surrounding quotes left by pasting, e.g. "\"D:\\Games\\X\""
            // becomes D:\Games\X.
            if (root.Length >= 2 && root[0] == '"' && root[root.Length - 1] == '"') root = root.Substring(1, root.Length - 2).Trim();
            Data.Require(!string.IsNullOrWhiteSpace(root), "Выберите папку SCUM кнопкой «Выбрать…».");
            // Строка вида «download\windows.7z\SCUM\...» не может быть реальным выбором кнопки. Отсекаем её,
            // иначе ниже она тихо станет относительным путём от текущей папки вроде «C:\Program Files\CALBELIO SCUM Launcher».
            Data.Require((Regex.IsMatch(root, @"^[A-Za-z]:[\\/]") || root.StartsWith(@"\\", StringComparison.Ordinal)) && root.IndexOfAny(new[] { '\0', '\r', '\n', '*', '?', '"', '<', '>', '|' }) < 0, "Укажите полный путь к папке SCUM или выберите её кнопкой «Выбрать…».");
            // Normalizes separators and dot segments; framework path errors become
            // InvalidDataException with a user-facing message.
            try { return Path.GetFullPath(root); }
            catch (ArgumentException) { throw new InvalidDataException("Не удалось прочитать путь. Выберите папку SCUM кнопкой «Выбрать…»."); }
            catch (NotSupportedException) { throw new InvalidDataException("Этот путь не поддерживается. Выберите папку SCUM кнопкой «Выбрать…»."); }
            catch (PathTooLongException) { throw new InvalidDataException("Путь слишком длинный. Выберите корневую папку SCUM."); }
        }
        // A game root holds SCUM\Content\Paks and the client's or the server's exe.
        internal static bool Installed(string r)
        {
            if (!Directory.Exists(Path.Combine(r, "SCUM", "Content", "Paks"))) return false;
            return File.Exists(Path.Combine(r, "SCUM", "Binaries", "Win64", "SCUM.exe")) || File.Exists(Path.Combine(r, "SCUM", "Binaries", "Win64", "SCUMServer.exe"));
        }
        // Подняться от выбранной папки к настоящей. Папку-ссылку сначала раскрываем.
        internal static string ClimbToRoot(string root)
        {
            // A link folder is replaced by its final target; on IO or access errors the original
            // path is kept.
            try { if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) { FileSystemInfo target = Directory.ResolveLinkTarget(root, true); if (target != null && target.Exists) root = target.FullName; } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            DirectoryInfo d = new DirectoryInfo(root);
            // Checks the folder and up to four ancestors: a choice of G\SCUM\Content\Paks walks
            // Paks, Content and SCUM, then finds G on step 3.
            for (int steps = 0; steps < 5 && d != null; steps++, d = d.Parent)
            {
                try { if (Installed(d.FullName)) return d.FullName; } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Типичный выбор: библиотека или диск — ищем игру внутри.
            foreach (string relative in new[] { "SCUM", Path.Combine("steamapps", "common", "SCUM") })
            {
                string candidate = Path.Combine(root, relative);
                try { if (Installed(candidate)) return Path.GetFullPath(candidate); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // May return a folder that is not a game root; Open rejects that with its own message.
            return root;
        }
        public static GameInstall Open(string root)
        {
            root = ClimbToRoot(NormalizeRoot(root));
            string paks = Path.Combine(root, "SCUM", "Content", "Paks");
            string clientExe = Path.Combine(root, "SCUM", "Binaries", "Win64", "SCUM.exe"), serverExe = Path.Combine(root, "SCUM", "Binaries", "Win64", "SCUMServer.exe");
            Data.Require(Directory.Exists(paks) && (File.Exists(clientExe) || File.Exists(serverExe)), "Выбери папку SCUM, внутри которой находится SCUM\\Content\\Paks.");
            // When both exes exist, the client is preferred and Server is false.
            GameInstall g = new GameInstall { Root = root, Paks = paks, Server = !File.Exists(clientExe), Exe = File.Exists(clientExe) ? clientExe : serverExe };
            // В Steam идут два разных приложения: клиент 513710 и отдельный сервер 3792580.
            string appId = g.Server ? "3792580" : "513710";
            // Папка SCUM обычно лежит в library\steamapps\common.
            List<string> candidates = new List<string> { Path.Combine(root, "steamapps", "appmanifest_" + appId + ".acf") };
            // For a root at library\steamapps\common\X this yields library\steamapps, where Steam
            // keeps appmanifest files.
            DirectoryInfo common = Directory.GetParent(root);
            if (common != null && common.Parent != null)
                candidates.Add(Path.Combine(common.Parent.FullName, "appmanifest_" + appId + ".acf"));
            // Every ancestor is also tried, both as a parent of steamapps and as steamapps itself;
            // the first existing candidate wins.
            for (DirectoryInfo d = Directory.GetParent(root); d != null; d = d.Parent)
            {
                candidates.Add(Path.Combine(d.FullName, "steamapps", "appmanifest_" + appId + ".acf"));
                if (d.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase)) candidates.Add(Path.Combine(d.FullName, "appmanifest_" + appId + ".acf"));
            }
            foreach (string candidate in candidates)
                if (File.Exists(candidate)) { g.Manifest = candidate; break; }
            // Falls back to a wider search only when no nearby manifest exists.
            if (g.Manifest == null) g.Manifest = GameDiscovery.SteamManifest(appId);
            Data.Require(g.Manifest != null, "Не найден Steam appmanifest установленной игры (SCUM должна быть установлена через Steam на этом ПК).");
            // A failed match yields an empty group value, not null, so the next line can test the
            // length.
            string acf = File.ReadAllText(g.Manifest); g.BuildId = Regex.Match(acf, "\"buildid\"\\s+\"([0-9]+)\"").Groups[1].Value;
            Data.Require(g.BuildId.Length > 0, "Steam Build ID не найден.");
            // StateFlags must be exactly "4"; any other value or a missing key is rejected.
            Data.Require(Regex.Match(acf, "\"StateFlags\"\\s+\"([0-9]+)\"").Groups[1].Value == "4", "Steam ещё не завершил установку/обновление SCUM.");
            return g;
        }
        public static string Find()
        {
            // Несколько найденных установок — автовыбора нет.
            string[] paths = GameDiscovery.Find(false).paths;
            // Zero or several installs both return an empty string.
            if (paths.Length != 1) return "";
            return paths[0];
        }
        // Запущенные SCUM или сервер мешают заменять пакаджи.
        public static void RequireStopped() { RequireStopped(null); }
        /// <summary>
        /// null checks client and server process names, true only the server's, false only the
        /// client's; each process array is disposed even when Require throws.
        /// </summary>
        public static void RequireStopped(bool? server) { foreach (string name in server == null ? new[] { "SCUM", "SCUMServer", "SCUM-Win64-Shipping", "SCUMServer-Win64-Shipping" } : (server.Value ? new[] { "SCUMServer", "SCUMServer-Win64-Shipping" } : new[] { "SCUM", "SCUM-Win64-Shipping" })) { Process[] old = Process.GetProcessesByName(name); try { Data.Require(old.Length == 0, "Закрой SCUM и сервер перед изменением файлов."); } finally { foreach (Process p in old) p.Dispose(); } } }
    }
}
