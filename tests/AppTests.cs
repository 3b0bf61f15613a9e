namespace Calbelio.Launcher;

/// <summary>The app's files that need no WinForms: their rules.</summary>
[Collection("game")]
public class AppTests
{
    [Fact]
    public void TrTranslatesExactAndPrefixEntries()
    {
        string old = Lang.Current;
        try
        {
            Lang.Current = "en";
            Assert.Equal("Steam Build ID not found.", Lang.Tr("Steam Build ID не найден."));
            Assert.Equal("Downloading pakchunk1-A_P.pak", Lang.Tr("Загрузка pakchunk1-A_P.pak"));
            Assert.Equal("Steam Build ID не найден. ", Lang.Tr("Steam Build ID не найден. "));
            // The message GameInstall.Open throws when no appmanifest is found.
            var e = Assert.Throws<InvalidDataException>(() => { using var box = new Sandbox(); File.Delete(Path.Combine(Sandbox.Steam, "steamapps", "appmanifest_513710.acf")); GameInstall.Open(Sandbox.Root); });
            Assert.StartsWith("Steam's appmanifest for the installed game wasn't found", Lang.Tr(e.Message));
            Lang.Current = "es";
            Assert.Equal("La versión 1.2.3 ya está instalada, los archivos están bien.", Lang.Tr("Сборка 1.2.3 уже установлена, файлы в порядке."));
            Lang.Current = "ru";
            Assert.Equal("Загрузка x", Lang.Tr("Загрузка x"));
        }
        finally { Lang.Current = old; }
    }

    [Fact]
    public void TailKeepsTheNewestLinesLastWithinTheLimit()
    {
        using var box = new Sandbox();
        string logs = Path.Combine(box.Dir, "logs");
        FileLog.Init(logs);
        File.WriteAllText(Path.Combine(logs, "launcher-20261201.log"), new string('a', 100));
        File.WriteAllText(Path.Combine(logs, "launcher-20261202.log"), new string('b', 50));
        Assert.Equal("=== launcher-20261201.log\n" + new string('a', 30) + "\n=== launcher-20261202.log\n" + new string('b', 50), FileLog.Tail(80));
        Assert.Equal("=== launcher-20261202.log\n" + new string('b', 20), FileLog.Tail(20));
    }

    [Fact]
    public async Task SignedDownloaderTakesTheFeedsLauncherReleaseAndRefusesAForeignSignature()
    {
        using var box = new Sandbox();
        string release = SyncTests.Release(box, "1.0.0", null), app = Path.Combine(release, "launcher", "app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "releases.win.json"), "{\"Assets\":[]}");
        File.WriteAllText(Path.Combine(app, "CalbelioLauncher-1.0.17-full.nupkg"), "package");
        await using var feed = await FeedStandIn.Start(SyncTests.Key, 0, null);
        feed.Load(release);
        var downloader = new SignedDownloader(feed.PublicKey);
        Assert.Equal("{\"Assets\":[]}", await downloader.DownloadString(feed.Feed + "launcher/app/releases.win.json?id=1"));
        string package = Path.Combine(box.Dir, "package.nupkg");
        await downloader.DownloadFile(feed.Feed + "launcher/app/CalbelioLauncher-1.0.17-full.nupkg", package, null);
        Assert.Equal("package", File.ReadAllText(package));

        feed.Files["launcher/app/releases.win.json.sig"] = System.Text.Encoding.ASCII.GetBytes(Signing.Sign(feed.Files["launcher/app/releases.win.json"], Signing.NewKey().privatePem));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadBytes(feed.Feed + "launcher/app/releases.win.json"));
    }
}
