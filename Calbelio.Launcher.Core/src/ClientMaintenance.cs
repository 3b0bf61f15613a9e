namespace Calbelio.Launcher;

public sealed class ClientResetResult
{
    public bool changed;
    public string backup;
}

/// <summary>Resets the game's per-user data (%LOCALAPPDATA%\SCUM) by moving it to a dated backup beside it.</summary>
public sealed class ClientMaintenance
{
    public static void RequireClientStopped() => GameInstall.RequireStopped(false);

    public ClientResetResult Clear()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SCUM");
        if (!Directory.Exists(folder)) return new ClientResetResult { changed = false };
        string backup = folder + "-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        Directory.Move(folder, backup);
        return new ClientResetResult { changed = true, backup = backup };
    }
}
