/*
 * Tests the launcher's pure rules: channel manifest validation, which addresses count as a LAN
 * mirror, JSON round-tripping within limits, signature checks and how game folders are told apart.
 * `Good()` builds a channel that passes validation, and each refusal changes exactly one field of
 * a fresh copy, then asserts the exact message.
 */
namespace Calbelio.Launcher;

public class RulesTests
{
    /// <summary>
    /// The hash is only a well-formed placeholder of 64 hex characters. Validation checks its form,
    /// not the file contents.
    /// </summary>
    static AssetSpec Pak(string name, long bytes = 10) => new() { name = name, sha256 = new string('a', 64), bytes = bytes };

    static Channel Good() => new()
    {
        schemaVersion = 1, version = "1.2.3", tag = "v1.2.3", minLauncherVersion = "1.0.0", clientSteamBuildId = "1", serverSteamBuildId = "2",
        files = new[] { Pak("pakchunk100-Calbelio_P.pak") }, registryDelta = new AssetSpec { name = "delta.json", sha256 = new string('b', 64), bytes = 5 },
    };

    [Fact]
    public void ValidateHoldsEachChannelRule()
    {
        Data.Validate(Good());
        // Each case works on its own copy from `Good()`, so one change never leaks into the next
        // check.
        void Refused(string message, Action<Channel> change) { var c = Good(); change(c); Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Data.Validate(c)).Message); }
        // The tag must match the version, here "v1.2.3". Any other tag is treated as an
        // unsupported format.
        Refused("Формат манифеста не поддерживается.", c => c.tag = "v1.2.4");
        Refused("Нужна новая версия лаунчера.", c => c.minLauncherVersion = "1.0.17");
        // The build id must be all digits, so "12a" is refused.
        Refused("В манифесте не указана версия SCUM.", c => c.clientSteamBuildId = "12a");
        // A public address is refused as a LAN mirror.
        Refused("Некорректный адрес локального зеркала.", c => c.lanFeed = "http://8.8.8.8/");
        // Names that differ only in case count as repeats.
        Refused("Повтор имени файла.", c => c.files = new[] { Pak("pakchunk1-A_P.pak"), Pak("pakchunk1-a_P.pak") });
        Refused("Недопустимое имя файла.", c => c.files = new[] { Pak(Data.RegistryName) });
        // 256 MiB is the largest size accepted, so one byte more is refused.
        Refused("Некорректный файл в манифесте.", c => c.files = new[] { Pak("pakchunk1-A_P.pak", 256L * 1024 * 1024 + 1) });
        Refused("Недопустимое имя файла.", c => c.registryDelta.name = "../delta.json");
    }

    [Fact]
    public void LanFeedTakesOnlyPrivateHttpAddresses()
    {
        Assert.True(Data.LanFeed("http://192.168.1.20:8080/mirror/"));
        Assert.True(Data.LanFeed("http://127.0.0.1/"));
        // "10.1" is not a full four-part address, so it is refused even though it begins with 10.
        Assert.False(Data.LanFeed("http://10.1/"));
        Assert.False(Data.LanFeed("https://10.0.0.1/"));
        // 172.32.x.x lies just past the private 172.16–172.31 block.
        Assert.False(Data.LanFeed("http://172.32.0.1/"));
        // A mirror URL without a trailing slash is refused.
        Assert.False(Data.LanFeed("http://10.0.0.1/mirror"));
    }

    [Fact]
    public void JsonKeepsWrittenNamesRuntimeTypesAndItsLimits()
    {
        var json = new JavaScriptSerializer { MaxJsonLength = 200, RecursionLimit = 4 };
        var status = new ServerStatusInfo { online = true, @event = new CuratorEvent { title = "Drop" } };
        string text = json.Serialize(new Dictionary<string, object> { ["data"] = status });
        Assert.Contains("\"event\":{\"title\":\"Drop\"", text);
        // Property names are matched case-insensitively on read, and `@event` comes back under the
        // name "event".
        Assert.Equal("Drop", json.Deserialize<ServerStatusInfo>("{\"ONLINE\":true,\"Event\":{\"title\":\"Drop\"}}").@event.title);
        // 201 characters is over `MaxJsonLength` of 200, whether it is being read or written.
        Assert.Throws<InvalidDataException>(() => json.Deserialize<ServerStatusInfo>(new string(' ', 201)));
        Assert.Throws<InvalidDataException>(() => json.Serialize(new string('x', 300)));
        // Five nested arrays go deeper than `RecursionLimit` 4.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => json.Deserialize<object>("[[[[[1]]]]]"));
    }

    [Fact]
    public void SignaturesHoldOnlyForTheSignedBytesAndKey()
    {
        var (privateKey, publicKey) = Signing.NewKey();
        var data = "channel"u8.ToArray();
        string sig = Signing.Sign(data, privateKey);
        Assert.True(Signing.Verify(data, sig, publicKey));
        Assert.False(Signing.Verify("channel!"u8.ToArray(), sig, publicKey));
        Assert.False(Signing.Verify(data, sig, Signing.NewKey().publicSpki));
        // A signature that is not valid base64 makes Verify return false rather than throw.
        Assert.False(Signing.Verify(data, "not base64", publicKey));
    }

    [Fact]
    public void JunkRootsAreTempAndArchiveFolders()
    {
        Assert.True(GameDiscovery.Junk(Path.Combine(Path.GetTempPath(), "SCUM")));
        // A path passing through a .7z folder counts as an unpacked archive, so it is junk just as
        // a temp folder is.
        Assert.True(GameDiscovery.Junk("C:/Downloads/windows.7z/SCUM"));
        Assert.False(GameDiscovery.Junk("/srv/games/SCUM"));
    }
}
