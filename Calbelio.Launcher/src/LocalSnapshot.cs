/*
 * Holds local install state as plain public fields; unset strings stay null except mods, modsHint
 * and playMode, which start with fixed values.
 */
namespace Calbelio.Launcher;

public sealed class LocalSnapshot
{
    public string? root;
    public string? buildId;
    public string? installedVersion;
    public string? parkedVersion;
    public bool rootSet;
    public bool valid;
    public bool server;
    public bool playEnabled;
    public string mods = "nofolder";
    public string modsHint = "";
    public string playMode = "none";
    /// <summary>
    /// Starts as an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public string[] files = new string[0];
}
