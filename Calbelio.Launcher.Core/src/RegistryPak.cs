/*
 * Wraps a registry byte array in a single-entry archive file: an entry header with a SHA-1 of the
 * data, the data, a directory listing one file named AssetRegistry.bin under "/", a footer index,
 * and a fixed trailer giving the footer's offset, length and SHA-1. Write fails if the file
 * already exists, since it opens with CreateNew.
 */
using System.Security.Cryptography;
using System.Text;

namespace Calbelio.Launcher;

public static class RegistryPak
{
    static void FString(BinaryWriter w, string s)
    {
        // The length counts the terminating NUL, so "/" is written as 2 followed by '/' and 0.
        var b = Encoding.ASCII.GetBytes(s + "\0");
        w.Write(b.Length); w.Write(b);
    }
    static byte[] Bytes(Action<BinaryWriter> write)
    {
        using var m = new MemoryStream();
        using (var w = new BinaryWriter(m, Encoding.UTF8, true)) write(w);
        return m.ToArray();
    }
    static byte[] Hash(byte[] b) { using var s = SHA1.Create(); return s.ComputeHash(b); }

    public static void Write(string file, byte[] registry)
    {
        var registryHash = Hash(registry);
        var directory = Bytes(w =>
        {
            w.Write(1); FString(w, "/"); w.Write(1); FString(w, "AssetRegistry.bin"); w.Write(0);
        });
        // The entry header written below is 8+8+8+4+20+1+4 = 53 bytes, equal to 41 + 4 + 8, so the
        // directory begins right after the registry data.
        long directoryOffset = 41 + 4 + 8 + registry.Length;
        var footer = Bytes(w =>
        {
            FString(w, "../../../SCUM/");
            w.Write(1); w.Write(0UL); w.Write(0); w.Write(1);
            w.Write(directoryOffset); w.Write((long)directory.Length); w.Write(Hash(directory));
            w.Write(12);
            w.Write(0xC0000000);
            w.Write(0U); w.Write((uint)registry.Length); w.Write(0);
        });
        using var f = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var x = new BinaryWriter(f);
        x.Write(0L);
        x.Write((long)registry.Length);
        x.Write((long)registry.Length);
        x.Write(0u);
        x.Write(registryHash);
        x.Write((byte)0);
        x.Write(0U);
        x.Write(registry);
        x.Write(directory);
        // The trailer records this offset together with the footer's length and hash.
        long footerOffset = f.Position;
        x.Write(footer);
        x.Write(new byte[16]);
        x.Write((byte)0);
        x.Write(0x5A6F12E1); x.Write(11); x.Write(footerOffset); x.Write((long)footer.Length);
        x.Write(Hash(footer));
        x.Write(new byte[160]);
        // Flush(true) writes the data through to disk before the stream is disposed.
        f.Flush(true);
    }
}
