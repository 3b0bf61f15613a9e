using System.Diagnostics;

namespace Calbelio.Launcher;

public static class GameLaunch
{
    /// <summary>Starts the game's own exe from its folder with the launch mode's arguments.</summary>
    public static void Start(GameInstall game, string[] args)
    {
        var start = new ProcessStartInfo(game.Exe) { WorkingDirectory = Path.GetDirectoryName(game.Exe), UseShellExecute = false };
        foreach (string a in args ?? new string[0]) start.ArgumentList.Add(a);
        Process.Start(start)?.Dispose();
    }

    /// <summary>The vanilla game goes through Steam, as a player would start it.</summary>
    public static void StartVanilla() => Process.Start(new ProcessStartInfo("steam://rungameid/513710") { UseShellExecute = true })?.Dispose();
}
