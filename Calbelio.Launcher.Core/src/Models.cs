/*
 * Describes the launcher identity, the signed server configuration and the live server status, and
 * holds the ECDSA helpers used to check them. LauncherIdentity.Load reads a feed address and a
 * public key and proves the key imports before returning it. Signing.Verify checks a fixed 64-byte
 * signature over raw bytes, and Sign and NewKey produce the matching private PEM and Base64 public
 * key. ServerConfig.Validate hands every rule to Data.Require, while ServerStatusInfo.Clean never
 * rejects: it truncates status text in place and drops translations for unknown languages.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calbelio.Launcher;

/// <summary>
/// Both fields are filled by Data.Read in Load; feed must pass Remote.HttpsBase and publicKey is a
/// Base64 SubjectPublicKeyInfo.
/// </summary>
public sealed class LauncherIdentity
{
    public string feed;
    public string publicKey;

    public static LauncherIdentity Load(string file)
    {
        var i = Data.Read<LauncherIdentity>(file);
        Data.Require(i != null && Remote.HttpsBase(i.feed), "launcher.json: адрес сервера должен быть https://…/");
        // The key is imported only to prove it parses and is 256-bit, then disposed at once; any
        // failure, including a Base64 FormatException or the size check in Key, surfaces as one
        // InvalidDataException with a readable message.
        try { Signing.Key(i.publicKey).Dispose(); }
        catch (Exception) { throw new InvalidDataException("launcher.json: неверный открытый ключ."); }
        return i;
    }
}

public static class Signing
{
    /// <summary>
    /// Only 256-bit EC keys are accepted. Others, and keys that fail to import, are disposed before
    /// throwing, so nothing leaks.
    /// </summary>
    internal static ECDsa Key(string spkiBase64)
    {
        var e = ECDsa.Create();
        try { e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64 ?? ""), out _); }
        catch { e.Dispose(); throw; }
        // Requiring 256 bits matches NewKey's P-256 keys and the 64-byte signature length that
        // Verify demands.
        if (e.KeySize != 256)
        {
            e.Dispose();
            throw new InvalidDataException("key size");
        }
        return e;
    }

    /// <summary>
    /// Malformed Base64 or a wrong signature length returns false, but an unusable publicKey still
    /// throws from Key.
    /// </summary>
    public static bool Verify(byte[] data, string signatureBase64, string publicKey)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String((signatureBase64 ?? "").Trim()); }
        catch (FormatException) { return false; }
        // In IEEE P1363 form a 256-bit curve gives r and s of 32 bytes each, so only 64 bytes can
        // verify; a DER-encoded signature of about 70 bytes is refused here.
        if (sig.Length != 64) return false;
        using var k = Key(publicKey);
        return k.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Uses SHA-256 and the same fixed-field format as Verify, so its output verifies with the
    /// matching public key.
    /// </summary>
    public static string Sign(byte[] data, string privateKeyPem)
    {
        using var k = ECDsa.Create();
        k.ImportFromPem(privateKeyPem.AsSpan());
        return Convert.ToBase64String(k.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>
    /// Returns the PKCS#8 PEM that Sign imports and the Base64 SubjectPublicKeyInfo that Key and
    /// Verify import.
    /// </summary>
    public static (string privatePem, string publicSpki) NewKey()
    {
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (k.ExportPkcs8PrivateKeyPem(), Convert.ToBase64String(k.ExportSubjectPublicKeyInfo()));
    }
}

/// <summary>
/// tr maps a language code to a translated title; Validate accepts only keys from Tr.Langs and
/// values up to 30 characters.
/// </summary>
public sealed class Link
{
    public string title;
    public string url;
    public Dictionary<string, string> tr;
}

/// <summary>
/// Shared translation shape: configurations use tagline, description and curatorLabel, status items
/// use title, text and place; Validate requires the status fields to be null inside configuration
/// translations.
/// </summary>
public sealed class TrText
{
    public string tagline;
    public string description;
    public string curatorLabel;
    public string title;
    public string text;
    public string place;
}

public static class Tr
{
    /// <summary>
    /// Key uses default string equality, so the lookup is case-sensitive and "EN" is not accepted.
    /// </summary>
    public static readonly string[] Langs = { "en", "es" };

    public static bool Key(string k) => Array.IndexOf(Langs, k) >= 0;
}

// Предустановленный вариант запуска SCUM.exe.
public sealed class LaunchMode
{
    public string id;
    public string title;
    public string[] args; // начинаются с '-'; проверяются в ServerConfig.Validate
}

// Публично отображаемый сервер. Он не содержит пароль, ключи, учётные данные или команду запуска с секретами.
public sealed class ServerInfo
{
    public string name;
    public string tagline;
    public string description;
    public string address;
}

public sealed class LaunchOptions
{
    public LaunchMode[] modes;
    public string @default;
    public bool viaSteam;
}

// Одна подписанная curator-controlled конфигурация проверяется целиком.
public sealed class ServerConfig
{
    public int schemaVersion;
    public long serial;
    public string minLauncherVersion;
    public string curatorLabel;
    public string logsUrl;
    public ServerInfo server;
    public Link[] links;
    public LaunchOptions launch;
    public string[] assetRoots;
    public AssetSpec ui;
    public Dictionary<string, TrText> tr;

    /// <summary>
    /// Each rule goes to Data.Require with its user-facing message; later rules dereference values
    /// such as c.launch.modes and each link that only the earlier rules guard, so their order
    /// matters.
    /// </summary>
    public static void Validate(ServerConfig c)
    {
        Data.Require(c != null && c.schemaVersion == 1 && c.serial > 0, "Формат настроек сервера не поддерживается.");
        // Старый клиент не может быть переключён подписанной конфигурацией. Остановиться проще и безопаснее,
        // чем отображать и запускать игру по частично совместимому плану.
        var min = new Version(Data.Version);
        // Data.Version is compared with the signed minimum; running 1.2.0 against
        // minLauncherVersion "1.3" fails, as does a missing or unparsable minimum.
        Data.Require(Version.TryParse(c.minLauncherVersion, out var requiredMin) && min >= requiredMin, "Нужна новая версия лаунчера.");
        Data.Require(c.server != null && Text(c.server.name, 1, 60) && Text(c.server.tagline, 0, 80) && Text(c.server.description, 0, 400) && Text(c.server.address, 0, 80), "Неверное описание сервера.");
        Data.Require(Text(c.curatorLabel, 0, 30), "Неверное имя куратора.");
        // Куратор может отключить аналитику, но на другую транспортную схему не переключается.
        Data.Require(c.logsUrl == null || (Uri.TryCreate(c.logsUrl, UriKind.Absolute, out var u) && u.Scheme == "https"), "Адрес приёма логов должен быть https.");
        // null means no links; otherwise at most 8 are allowed.
        Data.Require(c.links == null || c.links.Length <= 8, "Слишком много ссылок.");
        if (c.links != null) foreach (var l in c.links)
                Data.Require(l != null && Text(l.title, 1, 30) && Uri.TryCreate(l.url, UriKind.Absolute, out var uri) && uri.Scheme == "https", "Ссылки — только https.");
        Data.Require(c.launch != null && c.launch.modes != null && c.launch.modes.Length is >= 1 and <= 6, "Нет вариантов запуска игры.");
        foreach (var m in c.launch.modes)
        {
            // Mode ids are 1 to 20 lowercase letters, digits or hyphens; each mode may carry up to
            // 12 arguments and an empty args array is allowed.
            Data.Require(m != null && System.Text.RegularExpressions.Regex.IsMatch(m.id ?? "", "^[a-z0-9-]{1,20}$") && Text(m.title, 1, 30) && m.args != null && m.args.Length <= 12, "Неверный вариант запуска.");
            foreach (var a in m.args)
                Data.Require(System.Text.RegularExpressions.Regex.IsMatch(a ?? "", @"^-[A-Za-z0-9][A-Za-z0-9=._:-]{0,63}$"), "Недопустимый параметр запуска: " + a);
        }
        // Ordinal equality, so a default differing only in case is not found.
        Data.Require(Array.Exists(c.launch.modes, m => m.id == c.launch.@default), "Вариант запуска по умолчанию не найден.");
        // Each root is exactly one folder under /Game/: "/Game/Foo/" passes, "/Game/Foo/Bar/" and
        // "/Game/Foo" do not.
        Data.Require(c.assetRoots != null && c.assetRoots.Length is >= 1 and <= 8 && Array.TrueForAll(c.assetRoots, r => System.Text.RegularExpressions.Regex.IsMatch(r ?? "", @"^/Game/[A-Za-z0-9_]+/$")), "Неверные корни ассетов.");
        if (c.tr != null) foreach (var pair in c.tr)
            {
                Data.Require(Tr.Key(pair.Key) && pair.Value != null && Text(pair.Value.tagline, 0, 80) && Text(pair.Value.description, 0, 400) && Text(pair.Value.curatorLabel, 0, 30)
                    // Нельзя тихо расширить фиксированный сетевой контракт лаунчера.
                    && pair.Value.title == null && pair.Value.text == null && pair.Value.place == null, "Неверный перевод описания сервера.");
            }
        // Relies on the earlier link loop having required every link to be non-null.
        if (c.links != null) foreach (var l in c.links)
                if (l.tr != null) foreach (var pair in l.tr) Data.Require(Tr.Key(pair.Key) && Text(pair.Value, 0, 30), "Неверный перевод ссылки.");
        // The size limit 32 << 20 is 33,554,432 bytes; the name must look like ui-<name>.zip and
        // sha256 must be 64 hex digits in either case.
        Data.Require(c.ui == null || (System.Text.RegularExpressions.Regex.IsMatch(c.ui.name ?? "", @"^ui-[A-Za-z0-9._-]{1,60}\.zip$")
            && System.Text.RegularExpressions.Regex.IsMatch(c.ui.sha256 ?? "", "^[a-fA-F0-9]{64}$") && c.ui.bytes > 0 && c.ui.bytes <= 32 << 20), "Неверный пакет интерфейса.");
    }
    /// <summary>
    /// null passes only when min is 0; otherwise the length must lie in [min, max] and contain no
    /// NUL, '&lt;' or '&gt;'. Text(null, 1, 60) is false and Text("a&lt;b", 0, 80) is false.
    /// </summary>
    static bool Text(string s, int min, int max) => (s == null && min == 0) || (s != null && s.Length >= min && s.Length <= max && s.IndexOfAny(new[] { '\0', '<', '>' }) < 0);
}

public sealed class NewsItem
{
    public string title;
    public string text;
    public string date;
    public Dictionary<string, TrText> tr;
}

public sealed class CuratorEvent
{
    public string title;
    public string text;
    public string place;
    public string startedAt;
    public string endsAt;
    public Dictionary<string, TrText> tr;
}

public sealed class ServerStatusInfo
{
    public string updated;
    public string restartAt;
    public bool online;
    /// <summary>
    /// players and maxPlayers start at -1 unless a value is assigned.
    /// </summary>
    public int players = -1;
    public int maxPlayers = -1;
    public CuratorEvent @event;
    public NewsItem[] news;

    /// <summary>
    /// Mutates and returns the same instance; overlong text is shortened to its limit, news is cut
    /// to its first 5 items, and null news entries stay null.
    /// </summary>
    public static ServerStatusInfo Clean(ServerStatusInfo s)
    {
        if (s == null) return null;
        s.updated = Clip(s.updated, 40); s.restartAt = Clip(s.restartAt, 40);
        if (s.@event != null)
        {
            var e = s.@event; e.title = Clip(e.title, 80); e.text = Clip(e.text, 300); e.place = Clip(e.place, 40); e.startedAt = Clip(e.startedAt, 40); e.endsAt = Clip(e.endsAt, 40);
            // Event translations keep the event's own limits: title 80, text 300, place 40.
            e.tr = CleanTr(e.tr, 80, 300, 40);
        }
        if (s.news != null)
        {
            if (s.news.Length > 5) Array.Resize(ref s.news, 5);
            // News passes place 0, so CleanTr drops any place text from news translations.
            foreach (var n in s.news) if (n != null) { n.title = Clip(n.title, 80); n.text = Clip(n.text, 400); n.date = Clip(n.date, 40); n.tr = CleanTr(n.tr, 80, 400, 0); }
        }
        return s;
    }
    /// <summary>
    /// Keeps the first max UTF-16 characters: Clip("abcdef", 4) gives "abcd", and null or short
    /// strings come back unchanged.
    /// </summary>
    internal static string Clip(string v, int max) => v == null || v.Length <= max ? v : v[..max];
    /// <summary>
    /// Builds fresh TrText objects holding only title, text and place, so tagline and other fields
    /// are discarded; unknown language keys and null values are dropped, and an empty result
    /// becomes null.
    /// </summary>
    internal static Dictionary<string, TrText> CleanTr(Dictionary<string, TrText> d, int title, int text, int place)
    {
        if (d == null) return null;
        var result = new Dictionary<string, TrText>(); foreach (var pair in d) if (Tr.Key(pair.Key) && pair.Value != null) result[pair.Key] = new TrText { title = Clip(pair.Value.title, title), text = Clip(pair.Value.text, text), place = place > 0 ? Clip(pair.Value.place, place) : null };
        return result.Count > 0 ? result : null;
    }
}
