namespace Calbelio.Launcher;

[Collection("game")]
public class GameTests
{
    [Fact]
    public void OpenClimbsToTheRootAndFindsTheManifestThroughSteam()
    {
        using var box = new Sandbox();
        // The game moved out of its library: only Steam's library list still knows its manifest.
        Directory.CreateDirectory("C:/Games");
        Directory.Move(Sandbox.Root, "C:/Games/SCUM");
        var game = GameInstall.Open("C:/Games/SCUM/SCUM/Content/Paks");
        Assert.Equal(Path.GetFullPath("C:/Games/SCUM"), game.Root);
        Assert.Equal(Path.GetFullPath("C:/Steam/steamapps/appmanifest_513710.acf"), game.Manifest);
        Assert.Equal(GameStandIn.BuildId, game.BuildId);
        Assert.False(game.Server);
    }

    [Fact]
    public void OpenRefusesAnUnfinishedSteamInstall()
    {
        using var box = new Sandbox(stateFlags: "1026");
        Assert.Equal("Steam ещё не завершил установку/обновление SCUM.", Assert.Throws<InvalidDataException>(() => GameInstall.Open(Sandbox.Root)).Message);
    }

    [Fact]
    public void FindListsTheInstallsOfEveryLibrary()
    {
        using var box = new Sandbox();
        // A second library, listed in Steam's libraryfolders.vdf beside Steam's own.
        string other = GameStandIn.Lay("D:/SteamLibrary");
        string vdf = Path.Combine(Sandbox.Steam, "steamapps", "libraryfolders.vdf");
        File.WriteAllText(vdf, "\"libraryfolders\"\n{\n\t\"0\" { \"path\" \"" + Path.GetFullPath(Sandbox.Steam) + "\" }\n\t\"1\" { \"path\" \"" + Path.GetFullPath("D:/SteamLibrary") + "\" }\n}\n");
        var found = GameDiscovery.Find(false);
        Assert.Equal(new[] { Path.GetFullPath(Sandbox.Root), Path.GetFullPath(other) }, found.paths);
        Assert.False(found.limited);
        Assert.Equal("", GameInstall.Find());
    }
}
