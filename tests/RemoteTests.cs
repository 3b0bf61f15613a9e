using System.Text.Json.Nodes;

namespace Calbelio.Launcher;

/// <summary>Remote against the feed stand-in; the client data and launch jobs on the game stand-in.</summary>
[Collection("game")]
public class RemoteTests
{
    /// <summary>
    /// This builds a tiny UI tree, page/index.html and page/css/app.css, and returns the page
    /// folder. `CreateDirectory` returns the css folder, so `Parent` is page.
    /// </summary>
    static string Ui(Sandbox box)
    {
        string ui = Directory.CreateDirectory(Path.Combine(box.Dir, "page", "css")).Parent.FullName;
        File.WriteAllText(Path.Combine(ui, "index.html"), "<!doctype html><title>page</title>");
        File.WriteAllText(Path.Combine(ui, "css", "app.css"), "body{}");
        return ui;
    }

    [Fact]
    public async Task ConfigIsCheckedCachedAndKeptWhenTheFeedIsGone()
    {
        using var box = new Sandbox();
        string cache = Path.Combine(box.Dir, "cache");
        LauncherIdentity identity;
        await using (var feed = await FeedStandIn.Start(SyncTests.Key, 0, null))
        {
            feed.Load(SyncTests.Sample);
            feed.WriteIdentity(Path.Combine(box.Dir, "server.json"));
            identity = LauncherIdentity.Load(Path.Combine(box.Dir, "server.json"));
            // The config is fetched while the feed is running, so it also gets stored in `cache`
            // for the offline checks below.
            var config = await new Remote(identity, cache).Config();
            Assert.Equal("CALBELIO stand-in", config.server.name);
            Assert.Equal(feed.Feed + "logs", config.logsUrl);
            Assert.True((await new Remote(identity, cache).Status()).online);
        }
        // The feed has been disposed at this point. A new Remote on the same cache must fail to
        // fetch, yet still return the stored copy.
        var offline = new Remote(identity, cache);
        await Assert.ThrowsAnyAsync<HttpRequestException>(offline.Config);
        Assert.Equal("CALBELIO stand-in", offline.CachedConfig().server.name);
        // A cached copy that no longer matches its signature is no config at all.
        File.AppendAllText(Path.Combine(cache, "config.json"), " ");
        Assert.Null(offline.CachedConfig());
    }

    [Fact]
    public async Task AConfigWithAForeignSignatureOrFailingValidationIsRefused()
    {
        using var box = new Sandbox();
        await using var feed = await FeedStandIn.Start(SyncTests.Key, 0, null);
        feed.Load(SyncTests.Sample);
        // A freshly generated key never signed this feed, so its signature check must fail.
        var stranger = new Remote(new LauncherIdentity { feed = feed.Feed, publicKey = Signing.NewKey().publicSpki }, Path.Combine(box.Dir, "a"));
        Assert.Equal("Подпись настроек сервера не совпала — настройки отклонены.", (await Assert.ThrowsAsync<InvalidDataException>(stranger.Config)).Message);

        string release = SyncTests.Release(box, "1.3.0", null, ("pakchunk100-CalbelioMap_P.pak", "map"));
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(release, "config.json")));
        // This launcher version is too new, so the config is rejected by validation rather than by
        // its signature.
        config["minLauncherVersion"] = "1.0.17";
        File.WriteAllText(Path.Combine(release, "config.json"), config.ToJsonString());
        feed.Load(release);
        var remote = new Remote(new LauncherIdentity { feed = feed.Feed, publicKey = feed.PublicKey }, Path.Combine(box.Dir, "b"));
        Assert.Equal("Нужна новая версия лаунчера.", (await Assert.ThrowsAsync<InvalidDataException>(remote.Config)).Message);
        // A config that was refused is never written to the cache.
        Assert.Null(remote.CachedConfig());
    }

    [Fact]
    public async Task UiPackIsUnpackedOnceAndAWrongHashIsRefused()
    {
        using var box = new Sandbox();
        await using var feed = await FeedStandIn.Start(SyncTests.Key, 0, null);
        feed.Load(SyncTests.Sample, Ui(box));
        var remote = new Remote(new LauncherIdentity { feed = feed.Feed, publicKey = feed.PublicKey }, Path.Combine(box.Dir, "cache"));
        var config = await remote.Config();
        // No UI is cached before the first `Ui` call.
        Assert.Null(remote.CachedUi(config));
        string dir = await remote.Ui(config);
        Assert.Equal("body{}", File.ReadAllText(Path.Combine(dir, "css", "app.css")));
        Assert.Equal(dir, remote.CachedUi(config));

        var pack = feed.Files["ui/" + config.ui.name];
        // One bit in the middle of the pack the feed serves is flipped. The new Remote uses
        // another cache folder, so it has to download the corrupted pack.
        pack[pack.Length / 2] ^= 1;
        var other = new Remote(new LauncherIdentity { feed = feed.Feed, publicKey = feed.PublicKey }, Path.Combine(box.Dir, "other"));
        Assert.Equal("Контрольная сумма пакета интерфейса не совпала.", (await Assert.ThrowsAsync<InvalidDataException>(() => other.Ui(config))).Message);
        // The failed download leaves nothing behind that `CachedUi` would accept.
        Assert.Null(other.CachedUi(config));
    }

    [Fact]
    public void ClearMovesTheClientDataToABackupOnce()
    {
        using var box = new Sandbox();
        string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // `ClientMaintenance` finds the SCUM client data under XDG_DATA_HOME. The variable is
        // process-wide, so the finally block restores it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(box.Dir, "local"));
        try
        {
            string data = Path.Combine(box.Dir, "local", "SCUM");
            Directory.CreateDirectory(Path.Combine(data, "Saved"));
            File.WriteAllText(Path.Combine(data, "Saved", "GameUserSettings.ini"), "x");
            var result = new ClientMaintenance().Clear();
            Assert.True(result.changed);
            Assert.False(Directory.Exists(data));
            Assert.Equal("x", File.ReadAllText(Path.Combine(result.backup, "Saved", "GameUserSettings.ini")));
            // With the data already moved away, a second Clear has nothing to do and reports no
            // change.
            Assert.False(new ClientMaintenance().Clear().changed);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }

    [Fact]
    public async Task StartRunsTheGameWithTheModeArguments()
    {
        using var box = new Sandbox();
        var game = box.Game();
        GameLaunch.Start(game, new[] { "-log", "-dx11" });
        string args = Path.Combine(Path.GetDirectoryName(game.Exe), "args.txt");
        for (int i = 0; i < 100 && !File.Exists(args); i++) await Task.Delay(50);
        await Task.Delay(100);
        Assert.Equal(new[] { "-log", "-dx11" }, File.ReadAllLines(args));
    }
}
