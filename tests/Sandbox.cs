namespace Calbelio.Launcher;

// The current folder and GameDiscovery.Steam are process-wide, so every test that lays out a game
// runs in this one collection, one at a time.
[CollectionDefinition("game", DisableParallelization = true)]
public class GameCollection { }

/// <summary>
/// A temp folder made current, holding the game stand-in under C:/Steam. Paths stay in the C:/…
/// form that GameInstall.NormalizeRoot accepts here.
/// </summary>
public sealed class Sandbox : IDisposable
{
    public const string Steam = "C:/Steam", Root = "C:/Steam/steamapps/common/SCUM";
    public readonly string Dir;
    readonly string oldCurrent;

    public Sandbox(string stateFlags = "4")
    {
        Dir = Directory.CreateTempSubdirectory("calbelio-").FullName;
        oldCurrent = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Dir;
        GameStandIn.Lay(Steam, GameStandIn.BuildId, stateFlags);
        GameDiscovery.Steam = Steam;
    }

    public GameInstall Game()
    {
        var g = GameInstall.Open(Root);
        g.Root = Root;
        return g;
    }

    public string Managed => Path.Combine(Dir, Root, "SCUM", "Content", "Paks", "CALBELIO");

    /// <summary>Writes the files into a fresh staging folder and returns the state they make.</summary>
    public (string stage, InstalledState state) Stage(string version, params (string name, string text)[] files)
    {
        // Journal folders are ordered by their millisecond timestamp; two commits must not share one.
        Thread.Sleep(2);
        string stage = Directory.CreateDirectory(Path.Combine(Dir, "stage-" + Guid.NewGuid().ToString("N"))).FullName;
        var state = new InstalledState { subfolder = true, version = version, steamBuildId = GameStandIn.BuildId, files = new() };
        foreach (var (name, text) in files)
        {
            File.WriteAllText(Path.Combine(stage, name), text);
            state.files[name] = Data.Hash(Path.Combine(stage, name));
        }
        return (stage, state);
    }

    public Dictionary<string, string> Snapshot(string folder) => Directory.Exists(folder)
        ? Directory.GetFiles(folder).ToDictionary(Path.GetFileName, File.ReadAllText)
        : new();

    public void Dispose()
    {
        Environment.CurrentDirectory = oldCurrent;
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
