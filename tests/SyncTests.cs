using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Calbelio.Launcher;

/// <summary>The sync job: FeedSource over https from the feed stand-in, UpdateService on the game stand-in.</summary>
[Collection("game")]
public class SyncTests
{
    internal static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "release");
    internal static readonly string Key = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stand-in-key.pem"));

    /// <summary>A copy of the sample release under another version, its PAKs replaced by these.</summary>
    internal static string Release(Sandbox box, string version, Action<JsonObject> change, params (string name, string text)[] paks)
    {
        // A GUID in the folder name keeps two releases of the same version in one sandbox apart.
        string dir = Path.Combine(box.Dir, "release-" + version + "-" + Guid.NewGuid().ToString("N")), files = Path.Combine(dir, "files", "v" + version);
        Directory.CreateDirectory(files);
        foreach (string f in new[] { "config.json", "status.json" }) File.Copy(Path.Combine(Sample, f), Path.Combine(dir, f));
        File.Copy(Path.Combine(Sample, "files", "v1.0.0", "registry-delta.json"), Path.Combine(files, "registry-delta.json"));
        var channel = JsonNode.Parse(File.ReadAllText(Path.Combine(Sample, "channel.json"))).AsObject();
        channel["version"] = version; channel["tag"] = "v" + version;
        // The file list is replaced by entries that carry only a name. Each name's text is then
        // written as the file's content.
        channel["files"] = new JsonArray(paks.Select(p => (JsonNode)new JsonObject { ["name"] = p.name }).ToArray());
        foreach (var (name, text) in paks) File.WriteAllText(Path.Combine(files, name), text);
        // The change runs after the version and files have been set, so it can override any
        // channel field.
        change?.Invoke(channel);
        File.WriteAllText(Path.Combine(dir, "channel.json"), channel.ToJsonString());
        return dir;
    }

    static (UpdateService service, FeedSource source, List<string> log, List<string> fetched) Launcher(Sandbox box, FeedStandIn feed)
    {
        var log = new List<string>();
        var fetched = new List<string>();
        // Progress reports a file with done 0 when it starts downloading, so `fetched` ends up
        // listing the files downloaded in this sync.
        var source = new FeedSource(feed.Feed, feed.PublicKey) { Note = log.Add, Progress = (name, done, total) => { if (done == 0) fetched.Add(name); } };
        return (new UpdateService(box.Game(), source, log.Add), source, log, fetched);
    }

    [Fact]
    public async Task SyncInstallsSkipsReplacesAndRollsBack()
    {
        using var box = new Sandbox();
        await using var feed = await FeedStandIn.Start(Key, 0, null);
        feed.Load(Sample);
        var (service, source, _, fetched) = Launcher(box, feed);

        // Installing 1.0.0 into the empty managed folder reports a change. The folder then holds
        // both PAKs and the registry PAK built from the delta.
        Assert.True(service.Sync(source.Channel(), false));
        string[] first = { "pakchunk100-CalbelioMap_P.pak", "pakchunk101-CalbelioItems_P.pak", Data.RegistryName };
        Assert.Equal(first.Order(), Directory.GetFiles(box.Managed).Select(Path.GetFileName).Order());
        Assert.Equal("1.0.0", service.State().version);
        Assert.True(service.Verify(service.State()));
        string staging = Path.Combine(service.Work, "staging");
        // A successful sync leaves the staging folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(staging));
        // The registry PAK holds the game's registry with the release's crate merged in.
        var merged = RegistryReader.Extract(box.Game().Exe, box.Managed, Path.Combine(box.Dir, "merged"));
        Assert.Contains("/Game/Calbelio/Items/Crate.Crate", File.ReadAllText(Path.Combine(box.Dir, "merged", merged.Registries.Single().File)));

        fetched.Clear();
        // Syncing the same channel again changes nothing and downloads nothing.
        Assert.False(service.Sync(source.Channel(), false));
        Assert.Empty(fetched);

        // Version 1.1.0 replaces the map, drops the items PAK and adds an extra PAK.
        feed.Load(Release(box, "1.1.0", null, ("pakchunk100-CalbelioMap_P.pak", "map 1.1"), ("pakchunk102-CalbelioExtra_P.pak", "extra 1.1")));
        Assert.True(service.Sync(source.Channel(), false));
        Assert.Equal(new[] { "pakchunk100-CalbelioMap_P.pak", "pakchunk102-CalbelioExtra_P.pak", Data.RegistryName }.Order(), Directory.GetFiles(box.Managed).Select(Path.GetFileName).Order());
        Assert.Equal("map 1.1", File.ReadAllText(Path.Combine(box.Managed, "pakchunk100-CalbelioMap_P.pak")));

        // Rollback brings back the 1.0.0 files and state, and they verify.
        service.Rollback();
        Assert.Equal(first.Order(), Directory.GetFiles(box.Managed).Select(Path.GetFileName).Order());
        Assert.Equal("1.0.0", service.State().version);
        Assert.True(service.Verify(service.State()));

        // A sync that stops partway, here at another mod's PAK in the game, leaves no staging copy either.
        File.WriteAllText(Path.Combine(service.Game.Paks, "pakchunk1-OtherMod.pak"), "other mod");
        // The unknown PAK in the game's Paks folder makes sync throw.
        Assert.Throws<InvalidDataException>(() => service.Sync(source.Channel(), false));
        Assert.Empty(Directory.GetFileSystemEntries(staging));
    }

    [Fact]
    public async Task AChannelWithAForeignSignatureOrAnotherBuildIsRefused()
    {
        using var box = new Sandbox();
        await using var feed = await FeedStandIn.Start(Key, 0, null);
        feed.Load(Release(box, "1.2.0", c => c["clientSteamBuildId"] = "1", ("pakchunk100-CalbelioMap_P.pak", "map")));
        var (service, source, _, _) = Launcher(box, feed);
        var e = Assert.Throws<InvalidDataException>(() => service.Compatible(source.Channel()));
        Assert.StartsWith("Сборка SCUM " + GameStandIn.BuildId + " не поддерживается этим релизом.", e.Message);

        var stranger = new FeedSource(feed.Feed, Signing.NewKey().publicSpki);
        Assert.Equal("Подпись манифеста сборки не совпала — файл отклонён.", Assert.Throws<InvalidDataException>(() => stranger.Channel()).Message);
    }

    [Fact]
    public async Task AMirrorThatServesAWrongFileOrIsDownFallsBackToTheFeed()
    {
        using (var box = new Sandbox())
        {
            await using var feed = await FeedStandIn.Start(Key, 0, 0);
            feed.Load(Sample);
            // The mirror serves wrong bytes only for the items PAK, so the map comes from the LAN
            // while the items PAK falls back to the feed. The Verify after the sync shows that the
            // wrong bytes were never installed.
            feed.LanFiles["files/v1.0.0/pakchunk101-CalbelioItems_P.pak"] = "wrong"u8.ToArray();
            var (service, source, log, _) = Launcher(box, feed);
            Assert.True(service.Sync(source.Channel(), false));
            Assert.Contains("Загружено из локальной сети: pakchunk100-CalbelioMap_P.pak", log);
            Assert.Contains(log, l => l.StartsWith("Локальная сеть недоступна"));
            Assert.True(service.Verify(service.State()));
        }
        using (var box = new Sandbox())
        {
            // Binding to port 0 picks a free loopback port, and stopping the listener leaves
            // nothing on it. A mirror pointed there fails, so every file has to come from the
            // feed.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            await using var feed = await FeedStandIn.Start(Key, 0, null);
            feed.Load(Release(box, "1.0.0", c => c["lanFeed"] = "http://127.0.0.1:" + port + "/", ("pakchunk100-CalbelioMap_P.pak", "map")));
            var (service, source, log, _) = Launcher(box, feed);
            Assert.True(service.Sync(source.Channel(), false));
            Assert.Contains(log, l => l.StartsWith("Локальная сеть недоступна"));
            Assert.True(service.Verify(service.State()));
        }
    }
}
