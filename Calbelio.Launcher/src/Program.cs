/*
 * Starts the launcher. It first runs Velopack's install and update hooks, then uses a named mutex
 * to keep a single instance, so a second launch only focuses the existing window. After that it
 * prepares the data folder and the daily log, resolves the server identity and runs HostForm until
 * it closes. Returns 0 on normal exit or hand-off and 2 when no identity loads.
 */
using Velopack;

namespace Calbelio.Launcher;

internal static class Program
{
    public static readonly string DataRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CALBELIO");

    [STAThread]
    private static int Main(string[] args)
    {
        // Обязательно первым: обработка хуков установки и обновления Velopack
        VelopackApp.Build().Run();

        // created is false when another process already holds this name, so this copy hands over
        // and exits.
        var mutex = new Mutex(true, "QuariRo.Single", out bool created);
        try
        {
            if (!created)
            {
                NativeWindow.FocusExisting();
                return 0;
            }

            Directory.CreateDirectory(DataRoot);
            FileLog.Init(Path.Combine(DataRoot, "logs"));
            FileLog.Write("Старт CALBELIO Launcher " + Data.Version);

            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // launcher.json лежит рядом с exe; server.json в DataRoot имеет приоритет
            LauncherIdentity identity;
            // Any exception from Identity is shown to the user and ends Main with exit code 2.
            try { identity = Identity(); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CALBELIO Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            // If both --tray and --min are given, tray wins; with neither, startMode stays null.
            string startMode = Array.IndexOf(args, "--tray") >= 0 ? "tray"
                : Array.IndexOf(args, "--min") >= 0 ? "min" : null;
            Application.Run(new HostForm(identity,
                Array.IndexOf(args, "--devtools") >= 0, startMode));
            return 0;
        }
        finally
        {
            mutex?.Dispose();
        }
    }

    private static LauncherIdentity Identity()
    {
        string overrideFile = Path.Combine(DataRoot, "server.json");
        // A broken server.json is only logged, and loading falls back to launcher.json beside the
        // exe.
        if (File.Exists(overrideFile))
        {
            try { return LauncherIdentity.Load(overrideFile); }
            catch (Exception ex) { FileLog.Write("server.json отклонён: " + ex.Message); }
        }
        string embedded = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        Data.Require(File.Exists(embedded),
            "Не найден launcher.json рядом с программой. Переустановите лаунчер.");
        return LauncherIdentity.Load(embedded);
    }
}
