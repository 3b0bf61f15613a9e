/*
 * Runs the launcher's entire interface as one borderless, fixed-size window filled by a WebView2
 * pane, plus a tray icon. Pages load from a virtual origin, and Serve answers each request
 * in-process from a local UI folder. The constructor wires form, tray and Backend events. Shown
 * then calls Start, which creates the WebView2 environment, restricts its settings, installs the
 * request, navigation and message handlers, navigates to index.html and starts the backend. Page
 * messages flow to backend.Handle, and replies come back through Send. Public members may be
 * called off the UI thread, so they marshal through Invoke or BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calbelio.Launcher;

/// <summary>The whole UI is one WebView2 pane. Everything is served from an in-process virtual
/// host; navigation and new windows are refused.</summary>
public sealed class HostForm : Form
{
    /// <summary>
    /// Each served request, allowed navigation and accepted web message must start with this exact
    /// prefix, trailing slash included; the reserved .invalid name keeps it off any real network.
    /// </summary>
    private const string Origin = "https://app.calbelio.invalid/";
    /// <summary>
    /// Sent with every 200 response from Serve; connect-src 'none' blocks fetch, XHR and WebSocket,
    /// so the page can reach the host only through web messages.
    /// </summary>
    private const string Csp =
        "default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'; " +
        "script-src 'self'; font-src 'self'; connect-src 'none'; object-src 'none'; " +
        "base-uri 'none'; frame-ancestors 'none'";

    private readonly WebView2 view = new();
    private readonly Backend backend;
    private readonly NotifyIcon tray = new();
    /// <summary>
    /// Folder that Serve reads from: the bundled "ui" folder next to the executable, replaced by
    /// backend.CachedUi() in Start or later by UseUi.
    /// </summary>
    private string uiDir = Path.Combine(AppContext.BaseDirectory, "ui");
    /// <summary>
    /// Client size at 96 DPI; Fit scales it for the monitor's DPI and clamps it to the working
    /// area.
    /// </summary>
    private static readonly Size Design = new(1100, 700);
    private readonly bool devTools;
    private CoreWebView2Environment? env;
    /// <summary>
    /// Either "tray" or "min" starts the window hidden or minimised, and both show the update
    /// balloon through UpdatedHint; Opacity 0 in the constructor keeps the first frame invisible
    /// until Shown decides.
    /// </summary>
    private readonly string? startAs;
    /// <summary>
    /// Makes ToTray show its explanatory balloon at most once per form instance.
    /// </summary>
    private bool trayHinted;

    /// <summary>
    /// Used only by WindowCommand("drag") so the borderless window can be moved from the page.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint h, int msg, nint w, nint l);

    public HostForm(LauncherIdentity id, bool devTools, string? startAs = null)
    {
        this.devTools = devTools;
        this.startAs = startAs;
        if (startAs is not null) Opacity = 0;
        Text = "CALBELIO Launcher";
        ClientSize = Design;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(11, 13, 16);
        Padding = new Padding(1);
        // Scaling is done by hand in Fit from the DPI value, so WinForms' own scaling is switched
        // off.
        AutoScaleMode = AutoScaleMode.None;
        // If icon extraction fails the form keeps its default icon, and the tray below uses
        // whichever icon the form ends up with.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = Color.FromArgb(11, 13, 16);
        Controls.Add(view);

        tray.Icon = Icon;
        tray.Text = "CALBELIO Launcher";
        tray.Visible = false;
        tray.DoubleClick += (_, _) => RestoreFromTray();
        tray.ContextMenuStrip = new ContextMenuStrip();

        // Send is the backend's only path back to the page; posts made before Start has created
        // CoreWebView2 are dropped there.
        backend = new Backend(this, id, Send);
        BuildTrayMenu();
        // Any route to the maximised state is reverted at once, so the size pinned by Fit always
        // holds.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
        };
        // Becoming visible but still minimised keeps the tray icon; any other visible state
        // removes it.
        VisibleChanged += (_, _) => { if (Visible && WindowState != FormWindowState.Minimized) tray.Visible = false; };
        // The default rescale is cancelled and Fit runs after the event returns, with center
        // false, so the window keeps its place unless it no longer fits the working area.
        DpiChanged += (_, e) =>
        {
            e.Cancel = true;
            var dpi = e.DeviceDpiNew;
            BeginInvoke(new Action(() => Fit(false, dpi)));
        };
        FormClosing += (_, e) =>
        {
            // A close during a backend operation is refused and explained in the log; an
            // update-driven close is still allowed through.
            if (backend.Busy && !backend.ClosingForUpdate)
            {
                e.Cancel = true;
                backend.Log(Lang.L(
                    "Дождись завершения операции: прерванная установка восстанавливается при следующей синхронизации.",
                    "Wait for the operation to finish: an interrupted install is repaired on the next sync.",
                    "Espera a que termine la operación: una instalación interrumpida se repara en la próxima sincronización."));
            }
        };
        FormClosed += (_, _) =>
        {
            tray.Visible = false;
            tray.Dispose();
        };
        // Initial sizing uses the DPI of the monitor the form opens on and centres the window.
        Load += (_, _) => Fit(true, DeviceDpi);
        Shown += async (_, _) =>
        {
            // Opacity returns to 1 only after the hidden state is set, so the window never
            // flashes. UpdatedHint runs without being awaited; "min" passes true so its icon can
            // go away later, while "tray" keeps the icon because the window lives there.
            if (startAs == "tray") { ToTray(hint: false); Opacity = 1; UpdatedHint(false); }
            else if (startAs == "min") { WindowState = FormWindowState.Minimized; Opacity = 1; UpdatedHint(true); }
            await Start();
        };
    }

    private async Task Start()
    {
        try
        {
            var opts = new CoreWebView2EnvironmentOptions();
            opts.Language = Lang.Current;
            // Browser data goes under Program.DataRoot\webview; the null folder makes CreateAsync
            // use the installed WebView2 runtime.
            env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataRoot, "webview"), opts);
            await view.EnsureCoreWebView2Async(env);
        }
        catch (Exception e)
        {
            // Without WebView2 there is no UI at all, so the user is offered the download page and
            // the form closes.
            FileLog.Write("WebView2 недоступен: " + e.Message);
            if (MessageBox.Show(
                Lang.L("Для окна лаунчера нужен Microsoft Edge WebView2 (есть в Windows 10/11 после обновлений). Открыть страницу загрузки?",
                       "The launcher window needs Microsoft Edge WebView2 (included in updated Windows 10/11). Open the download page?",
                       "La ventana del launcher necesita Microsoft Edge WebView2 (incluido en Windows 10/11 actualizado). ¿Abrir la página de descarga?"),
                "CALBELIO Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                Backend.OpenUrl("https://developer.microsoft.com/microsoft-edge/webview2/");
            Close();
            return;
        }

        var core = view.CoreWebView2;
        var settings = core.Settings;
        // The devTools flag turns dev tools, the default context menu and browser shortcut keys on
        // or off together.
        settings.AreDevToolsEnabled = devTools;
        settings.AreDefaultContextMenusEnabled = devTools;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = devTools;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        // No host objects are exposed to script, which leaves web messages as the only bridge.
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = true;

        // The "*" filter over all contexts sends every request through Serve, including requests
        // for other origins, which get 403.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += Serve;
        core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal)) e.Cancel = true; };
        // Marking the request handled without supplying a window means no popup opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += (_, e) =>
        {
            // Messages from any other document origin are ignored before parsing.
            if (!e.Source.StartsWith(Origin, StringComparison.Ordinal)) return;
            string json;
            try { json = e.WebMessageAsJson; }
            catch { return; } // an unreadable message is dropped silently
            backend.Handle(json);
        };
        // A cached UI pack, if one exists, takes over before the first navigation, so the bundled
        // folder is never shown in that case.
        var cached = backend.CachedUi();
        if (cached is not null) uiDir = cached;
        core.Navigate(Origin + "index.html");
        // Called without await once navigation has been requested; messages it sends early are
        // skipped by Send if the page is not listening yet.
        backend.StartAsync();
    }

    public void UseUi(string dir)
    {
        // Null is checked first, so GetFullPath never sees null; a folder equal to the current one
        // ignoring case causes no reload.
        if (dir is null || string.Equals(Path.GetFullPath(dir), Path.GetFullPath(uiDir), StringComparison.OrdinalIgnoreCase))
            return;
        // Serve reads uiDir and Navigate must run on the UI thread, so the swap and reload are
        // marshalled there together.
        Action swap = () => { uiDir = dir; view.CoreWebView2?.Navigate(Origin + "index.html"); };
        if (InvokeRequired) BeginInvoke(swap); else swap();
    }

    /// <summary>Only paths under uiDir are answered; everything else is a 404.</summary>
    private void Serve(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!e.Request.Uri.StartsWith(Origin, StringComparison.Ordinal))
        {
            e.Response = env!.CreateWebResourceResponse(null, 403, "Forbidden", "");
            return;
        }
        var rel = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
        if (rel.Length == 0) rel = "index.html";
        // The trailing separator stops a sibling such as "ui2" from passing the prefix test;
        // GetFullPath resolves "..", so "../x.txt" lands outside root and gets 404.
        var root = Path.GetFullPath(uiDir) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(uiDir, rel));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            e.Response = env!.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // no-store makes the page reread files after UseUi swaps folders; nosniff makes the
        // browser trust Mime's type.
        var headers = "Content-Type: " + Mime(full) + "\r\nCache-Control: no-store\r\n" +
                      "X-Content-Type-Options: nosniff\r\n" +
                      "Content-Security-Policy: " + Csp;
        // Each response reads the whole file into memory.
        e.Response = env!.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(full)), 200, "OK", headers);
    }

    /// <summary>
    /// Maps the file extension case-insensitively; an unlisted extension such as ".txt" is served
    /// as application/octet-stream.
    /// </summary>
    private static string Mime(string p) => Path.GetExtension(p).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" => "image/jpeg",
        ".webp" => "image/webp",
        ".woff2" => "font/woff2",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Backend may call this from worker threads; nothing is sent after disposal or before
    /// CoreWebView2 exists.
    /// </summary>
    private void Send(string json)
    {
        if (IsDisposed) return;
        Action act = () => { if (view.CoreWebView2 is not null) view.CoreWebView2.PostWebMessageAsJson(json); };
        if (InvokeRequired)
        {
            // The window can close between the check and the call; that's fine, not an error.
            try { BeginInvoke(act); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }
        else act();
    }

    public void WindowCommand(string what)
    {
        Action act = () =>
        {
            // Unknown commands do nothing; "drag" only acts in the Normal state.
            if (what == "minimize") WindowState = FormWindowState.Minimized;
            else if (what == "close") Close();
            else if (what == "tray") ToTray();
            else if (what == "drag" && WindowState == FormWindowState.Normal)
            {
                // Releasing capture and then posting a hit-test of HTCAPTION to the window lets
                // Windows run its own window move, as if the title bar had been pressed.
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 2, nint.Zero); // HTCAPTION
            }
        };
        if (InvokeRequired) BeginInvoke(act); else act();
    }

    /// <summary>
    /// At 144 DPI the scale is 1.5, giving 1650+2 by 1050+2 with the 1-pixel padding, then clamped
    /// to the working area; DPI below 96 keeps scale 1.
    /// </summary>
    private void Fit(bool center, int dpi)
    {
        var area = Screen.FromControl(this).WorkingArea;
        var scale = Math.Max(1, dpi / 96.0);
        var wanted = new Size(
            (int)Math.Round(Design.Width * scale) + Padding.Horizontal,
            (int)Math.Round(Design.Height * scale) + Padding.Vertical);
        var targetW = Math.Min(wanted.Width, area.Width);
        var targetH = Math.Min(wanted.Height, area.Height);
        // The old limits are cleared first so they cannot clamp the new Size; then both are pinned
        // to it so the user cannot resize.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        Size = new Size(targetW, targetH);
        MinimumSize = MaximumSize = Size;
        // Recentres on request or when any part of the window falls outside the working area.
        if (center || !area.Contains(Bounds))
            Location = new Point(area.Left + (area.Width - targetW) / 2, area.Top + (area.Height - targetH) / 2);
    }

    private void BuildTrayMenu()
    {
        // Cleared first so a rebuild after a language change replaces the items instead of adding
        // duplicates.
        tray.ContextMenuStrip!.Items.Clear();
        tray.ContextMenuStrip.Items.Add(Lang.L("Открыть", "Open", "Abrir"), null, (_, _) => RestoreFromTray());
        // FormClosed hides the icon; a close refused while busy keeps it, so a window in the tray stays reachable.
        tray.ContextMenuStrip.Items.Add(Lang.L("Выход", "Exit", "Salir"), null, (_, _) => Close());
    }

    /// <summary>
    /// Rebuilds the tray menu in the current Lang; may be called from any thread.
    /// </summary>
    public void LanguageChanged()
    {
        if (InvokeRequired) BeginInvoke(new Action(BuildTrayMenu));
        else BuildTrayMenu();
    }

    /// <summary>
    /// Waits 1.5 s, shows an 8 s balloon with Data.Version, and with temporaryIcon hides the icon
    /// 20 s later, but only if the window is visible by then and not sent to the tray.
    /// </summary>
    private async Task UpdatedHint(bool temporaryIcon)
    {
        // Let the window render first; the update note lives in the tray icon.
        await Task.Delay(1500);
        if (IsDisposed) return;
        tray.Visible = true;
        tray.ShowBalloonTip(8000, "CALBELIO Launcher",
            Lang.L("Лаунчер обновлён до версии ", "The launcher was updated to version ", "El launcher se actualizó a la versión ")
            + Data.Version + ".", ToolTipIcon.Info);
        if (!temporaryIcon) return;
        await Task.Delay(20000);
        if (!IsDisposed && Visible) tray.Visible = false;
    }

    /// <summary>
    /// Returns the startAs value that would reproduce the current state: visible (shown or
    /// minimised) gives "min", hidden gives "tray"; Invoke is synchronous, so r is set before
    /// return.
    /// </summary>
    public string? HiddenAs()
    {
        string? r = null;
        Action a = () => r = Visible ? "min" : "tray";
        if (InvokeRequired) Invoke(a); else a();
        return r;
    }

    /// <summary>True only when a person can see the window, not just when it is not minimized.</summary>
    public bool OnScreen()
    {
        bool r = false;
        Action a = () => r = Visible && WindowState != FormWindowState.Minimized;
        if (InvokeRequired) Invoke(a); else a();
        return r;
    }

    /// <summary>
    /// The icon appears before Hide so the hidden window always has a way back.
    /// </summary>
    private void ToTray(bool hint = true)
    {
        tray.Visible = true;
        Hide();
        if (hint && !trayHinted)
        {
            trayHinted = true;
            tray.ShowBalloonTip(2500, "CALBELIO Launcher",
                Lang.L("Лаунчер свёрнут сюда. Двойной щелчок — открыть.", "The launcher is minimized here. Double-click to open.", "El launcher está aquí. Doble clic para abrir."),
                ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// The icon is hidden only after the window is shown, restored and activated.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        tray.Visible = false;
    }

    /// <summary>
    /// Adds the two flags named beside them to the styles of the borderless form.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            cp.Style |= 0x00020000; // WS_MINIMIZEBOX
            return cp;
        }
    }
}
