using System.Runtime.InteropServices;

namespace Calbelio.Launcher;

/// <summary>Brings the running launcher's window forward for a second start.</summary>
internal static class NativeWindow
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string? className, string title);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);

    public static void FocusExisting()
    {
        nint h = FindWindow(null, "CALBELIO Launcher");
        if (h == 0) return;
        // A window in the tray is hidden and one on the taskbar is minimized: both are shown again.
        if (!IsWindowVisible(h)) ShowWindow(h, 5); // SW_SHOW
        if (IsIconic(h)) ShowWindow(h, 9); // SW_RESTORE
        SetForegroundWindow(h);
    }
}
