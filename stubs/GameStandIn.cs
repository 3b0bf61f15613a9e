// STAND-IN for the game and Steam (host programs, not rebuilt here): lays out an installed SCUM
// client in a Steam library — libraryfolders.vdf, appmanifest_513710.acf, an exe that records
// the arguments it was started with, and a base PAK around a small version-8 asset registry.
using System.Text;

namespace Calbelio.Launcher;

public static class GameStandIn
{
    public const string BuildId = "18427345";

    /// <summary>Lays the game out under steam/steamapps/common/SCUM and returns that root.</summary>
    public static string Lay(string steam, string buildId = BuildId, string stateFlags = "4")
    {
        string steamapps = Path.Combine(steam, "steamapps"), root = Path.Combine(steamapps, "common", "SCUM");
        string bin = Path.Combine(root, "SCUM", "Binaries", "Win64"), paks = Path.Combine(root, "SCUM", "Content", "Paks");
        Directory.CreateDirectory(bin);
        Directory.CreateDirectory(paks);
        File.WriteAllText(Path.Combine(steamapps, "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + Path.GetFullPath(steam).Replace("\\", "\\\\") + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"513710\"\t\t\"1\"\n\t\t}\n\t}\n}\n");
        File.WriteAllText(Path.Combine(steamapps, "appmanifest_513710.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"513710\"\n\t\"name\"\t\t\"SCUM\"\n\t\"StateFlags\"\t\t\"" + stateFlags + "\"\n\t\"installdir\"\t\t\"SCUM\"\n\t\"buildid\"\t\t\"" + buildId + "\"\n}\n");
        string exe = Path.Combine(bin, "SCUM.exe");
        File.WriteAllText(exe, "#!/bin/sh\n# Stand-in game: records its arguments, one a line.\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        RegistryPak.Write(Path.Combine(paks, "pakchunk0-WindowsNoEditor.pak"), Registry());
        return root;
    }

    /// <summary>An asset registry, version 8, holding one map asset and no tags.</summary>
    public static byte[] Registry()
    {
        string[] names = { "/Game/Maps/World.World", "/Game/Maps", "World", "/Game/Maps/World" };
        using var m = new MemoryStream();
        using (var w = new BinaryWriter(m, Encoding.ASCII, true))
        {
            w.Write(new byte[] { 231, 158, 127, 113, 58, 73, 176, 233, 50, 145, 179, 136, 7, 129, 56, 27 });
            w.Write(8u);
            w.Write(names.Length);
            w.Write(names.Sum(n => n.Length));
            w.Write(0UL);
            w.Write(new byte[8 * names.Length]);
            foreach (var n in names) { w.Write((byte)(n.Length >> 8)); w.Write((byte)n.Length); }
            foreach (var n in names) w.Write(Encoding.ASCII.GetBytes(n));
            w.Write(0x12345678u);
            for (int i = 0; i < 11; i++) w.Write(0);
            w.Write(0x87654321u);
            w.Write(1);
            foreach (int id in new[] { 0, 1, 2, 3, 2 }) w.Write(id);
            w.Write(0x8000000000000000UL);
            w.Write(0);
            w.Write(1); w.Write(0);
            w.Write(0u);
            w.Write(4L); w.Write(0); w.Write(0);
        }
        return m.ToArray();
    }
}
