using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Calbelio.Launcher;

/// <summary>
/// The server's signed config, its status and its UI pack, read from the feed. The last good
/// config and the unpacked UI stay in the cache for a start without network.
/// </summary>
public sealed class Remote
{
    static readonly HttpClient Http = NewClient();
    readonly LauncherIdentity id;
    readonly string cache;

    public Remote(LauncherIdentity identity, string cacheDir) { id = identity; cache = cacheDir; }

    static HttpClient NewClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("CALBELIOLauncher/" + Data.Version);
        return http;
    }

    public static bool HttpsBase(string url) =>
        url != null && url.EndsWith("/", StringComparison.Ordinal) && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    string ConfigFile => Path.Combine(cache, "config.json");

    ServerConfig Checked(byte[] data, string signature)
    {
        Data.Require(Signing.Verify(data, signature, id.publicKey), "Подпись настроек сервера не совпала — настройки отклонены.");
        var c = Data.Json().Deserialize<ServerConfig>(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
        ServerConfig.Validate(c);
        return c;
    }

    public async Task<ServerConfig> Config()
    {
        byte[] data = await Http.GetByteArrayAsync(id.feed + "config.json?t=" + DateTime.UtcNow.Ticks);
        Data.Require(data.Length < 1048576, "Настройки сервера слишком большие.");
        string signature = await Http.GetStringAsync(id.feed + "config.json.sig?t=" + DateTime.UtcNow.Ticks);
        var c = Checked(data, signature);
        Directory.CreateDirectory(cache);
        File.WriteAllBytes(ConfigFile + ".tmp", data);
        Data.AtomicText(ConfigFile + ".sig", signature);
        File.Move(ConfigFile + ".tmp", ConfigFile, true);
        return c;
    }

    public ServerConfig CachedConfig()
    {
        try { return Checked(File.ReadAllBytes(ConfigFile), File.ReadAllText(ConfigFile + ".sig")); }
        catch (Exception) { return null; }
    }

    public async Task<ServerStatusInfo> Status()
    {
        string text = await Http.GetStringAsync(id.feed + "status.json?t=" + DateTime.UtcNow.Ticks);
        return ServerStatusInfo.Clean(Data.Json().Deserialize<ServerStatusInfo>(text.TrimStart('\uFEFF')));
    }

    // One folder per pack hash, so a new pack never mixes with an old one.
    string UiDir(ServerConfig config) => Path.Combine(cache, "ui", config.ui.sha256.ToLowerInvariant());

    public string CachedUi(ServerConfig config) => config?.ui != null && File.Exists(Path.Combine(UiDir(config), "index.html")) ? UiDir(config) : null;

    public async Task<string> Ui(ServerConfig config)
    {
        if (config?.ui == null) return null;
        string cached = CachedUi(config);
        if (cached != null) return cached;
        string relative = "ui/" + Uri.EscapeDataString(config.ui.name), mirror = FeedSource.LanMirror;
        byte[] pack = null;
        // The LAN mirror goes first, as for the mod files; any failure turns it off.
        if (mirror != null)
        {
            try { pack = await Fetch(mirror + relative, config.ui); }
            catch (Exception) { FeedSource.LanFailed(); }
        }
        pack ??= await Fetch(id.feed + relative, config.ui);
        string dir = UiDir(config), stage = dir + ".tmp-" + Guid.NewGuid().ToString("N");
        string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        using (var archive = new ZipArchive(new MemoryStream(pack), ZipArchiveMode.Read))
            foreach (var entry in archive.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                Data.Require(target.StartsWith(root, StringComparison.OrdinalIgnoreCase), "Пакет интерфейса содержит недопустимый путь.");
                if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target);
            }
        Data.Require(File.Exists(Path.Combine(stage, "index.html")), "В пакете интерфейса нет index.html.");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.Move(stage, dir);
        return dir;
    }

    // The pack is at most 32 MiB (ServerConfig.Validate), so it is checked in memory.
    static async Task<byte[]> Fetch(string url, AssetSpec a)
    {
        byte[] data = await Http.GetByteArrayAsync(url);
        Data.Require(data.Length == a.bytes, "Размер пакета интерфейса не совпал.");
        Data.Require(string.Equals(Convert.ToHexString(SHA256.HashData(data)), a.sha256, StringComparison.OrdinalIgnoreCase), "Контрольная сумма пакета интерфейса не совпала.");
        return data;
    }
}
