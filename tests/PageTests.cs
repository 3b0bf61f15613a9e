using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Calbelio.Launcher;

/// <summary>The page (Calbelio.Launcher/ui) in headless Chromium, with ui/bridge.js in place of WebView2.</summary>
public class PageTests
{
    [Fact]
    public void EveryControlSendsItsCommandAndEveryEventRenders()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Calbelio.slnx"))) dir = Path.GetDirectoryName(dir);
        string profile = Directory.CreateTempSubdirectory("chromium-").FullName;
        var start = new ProcessStartInfo("chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update",
            "--disable-sync", "--user-data-dir=" + profile, "--allow-file-access-from-files", "--virtual-time-budget=20000", "--dump-dom",
            new Uri(Path.Combine(dir, "tests", "ui", "check.html")).AbsoluteUri })
            start.ArgumentList.Add(a);
        using var chromium = Process.Start(start);
        chromium.StandardError.ReadToEndAsync();
        string dom = chromium.StandardOutput.ReadToEnd();
        chromium.WaitForExit();
        Directory.Delete(profile, true);
        var result = Regex.Match(dom, "<pre id=\"result\">([^<]*)</pre>").Groups[1].Value;
        Assert.Matches(@"\n[1-9][0-9]* passed, 0 failed$", result);
    }
}
