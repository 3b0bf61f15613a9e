/*
 * Holds launcher options as plain public fields, with after defaulting to "tray" and experimental
 * to true.
 */
namespace Calbelio.Launcher;

public sealed class LauncherSettings
{
    public string? root;
    public string? mode;
    public string? lang;
    public string after = "tray";
    public bool experimental = true;
}
