/*
 * Tests that read the game's asset registry back out of its PAK archives and merge a release delta
 * into it. Each test builds a throwaway game tree with `Sandbox` and `box.Game()` and runs
 * `RegistryReader.Extract` over its Paks folder. Some tests first add, corrupt or replace archives
 * in that folder. `ZlibPak` writes a version-11 archive by hand whose single entry is
 * zlib-compressed, so the inflate path gets exercised. `Delta` turns the sample release's registry
 * delta into one for any object path, so `RegistryMerge.Merge` can be run with new, duplicate and
 * out-of-namespace paths.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Calbelio.Launcher;

[Collection("game")]
public class RegistryTests
{
    static string Paks(Sandbox box) => Path.Combine(box.Dir, Sandbox.Root, "SCUM", "Content", "Paks");

    [Fact]
    public void ExtractReadsTheStandInRegistryBack()
    {
        using var box = new Sandbox();
        var game = box.Game();
        string output = Path.Combine(box.Dir, "out");
        var result = RegistryReader.Extract(game.Exe, game.Paks, output);
        Assert.Empty(result.Errors);
        Assert.Equal((1, 1), (result.PakCount, result.VerifiedPakCount));
        Assert.Equal(GameStandIn.Registry(), File.ReadAllBytes(Path.Combine(output, Assert.Single(result.Registries).File)));
    }

    [Fact]
    public void ExtractReportsABrokenIndexAndSkipsTheLaunchersOwnFolder()
    {
        using var box = new Sandbox();
        var game = box.Game();
        Directory.CreateDirectory(Path.Combine(game.Paks, "CALBELIO"));
        RegistryPak.Write(Path.Combine(game.Paks, "CALBELIO", Data.RegistryName), GameStandIn.Registry());
        // One byte of the second archive's primary index (the mount point's text) is changed.
        string broken = Path.Combine(game.Paks, "pakchunk1-Broken.pak");
        RegistryPak.Write(broken, GameStandIn.Registry());
        var bytes = File.ReadAllBytes(broken);
        // The archive ends with a 221-byte trailer (17 zero bytes, 4-byte magic, 4-byte version,
        // 8-byte index offset, 8-byte size, 20-byte SHA-1, 160-byte compression names, as
        // `ZlibPak` writes it). Reading at 25 bytes into it therefore gives the index offset.
        long index = BitConverter.ToInt64(bytes, bytes.Length - 221 + 25);
        // The index opens with the mount point as an FString, a 4-byte length and then the text,
        // so index + 4 is its first character.
        bytes[index + 4] ^= 1;
        File.WriteAllBytes(broken, bytes);

        var result = RegistryReader.Extract(game.Exe, game.Paks, Path.Combine(box.Dir, "out"));
        // The broken archive is still counted, but it is not verified and contributes no registry.
        Assert.Equal((2, 1), (result.PakCount, result.VerifiedPakCount));
        Assert.StartsWith("pakchunk1-Broken.pak: Хеш индекса", Assert.Single(result.Errors));
        Assert.Single(result.Registries);
    }

    [Fact]
    public void ExtractInflatesAZlibEntry()
    {
        using var box = new Sandbox();
        var game = box.Game();
        byte[] registry = GameStandIn.Registry(), packed;
        using (var m = new MemoryStream())
        {
            // The stream is opened with leaveOpen so that disposing it flushes the final zlib
            // block into `m` before `ToArray` reads it.
            using (var z = new ZLibStream(m, CompressionLevel.Optimal, true)) z.Write(registry);
            packed = m.ToArray();
        }
        File.Delete(Path.Combine(game.Paks, "pakchunk0-WindowsNoEditor.pak"));
        ZlibPak(Path.Combine(game.Paks, "pakchunk0-WindowsNoEditor.pak"), registry, packed);
        var result = RegistryReader.Extract(game.Exe, game.Paks, Path.Combine(box.Dir, "out"));
        Assert.Empty(result.Errors);
        Assert.Equal(registry, File.ReadAllBytes(Path.Combine(box.Dir, "out", Assert.Single(result.Registries).File)));
    }

    /// <summary>A version-11 archive like RegistryPak's, its one entry stored as a single zlib block.</summary>
    static void ZlibPak(string file, byte[] raw, byte[] packed)
    {
        // An FString is an int32 length that counts the trailing NUL, followed by the ASCII bytes
        // and the NUL: "/" is written as 2 followed by '/', 0.
        static void FString(BinaryWriter w, string s) { w.Write(s.Length + 1); w.Write(Encoding.ASCII.GetBytes(s + "\0")); }
        static byte[] Bytes(Action<BinaryWriter> write) { using var m = new MemoryStream(); using (var w = new BinaryWriter(m)) write(w); return m.ToArray(); }
        // The entry header written at offset 0 is 48 bytes (three int64 fields, method, SHA-1)
        // plus 25 bytes (block count, block start and end, encrypted flag, block size). That makes
        // 73 = 53 + 4 + 16, which is where the packed data starts.
        long header = 53 + 4 + 16;
        // The directory index lists one directory "/" holding one file, AssetRegistry.bin, whose
        // encoded entry sits at offset 0 of the encoded-entry block.
        var directory = Bytes(w => { w.Write(1); FString(w, "/"); w.Write(1); FString(w, "AssetRegistry.bin"); w.Write(0); });
        var index = Bytes(w =>
        {
            // The fields are the mount point, the entry count, a zero path-hash seed, "no
            // path-hash index" and "has a full directory index". The directory index's offset,
            // size and hash follow.
            FString(w, "../../../SCUM/"); w.Write(1); w.Write(0UL); w.Write(0); w.Write(1);
            // The directory index is written straight after the packed data, so its offset is
            // header + packed.Length.
            w.Write(header + packed.Length); w.Write((long)directory.Length); w.Write(SHA1.HashData(directory));
            // Offset, raw and stored sizes in 32 bits, method 1, one block of 64 KiB.
            w.Write(16); w.Write((1u << 31) | (1u << 30) | (1u << 29) | (1u << 23) | (1u << 6) | 32u); w.Write(0u); w.Write((uint)raw.Length); w.Write((uint)packed.Length);
            // The index ends with a count of zero unencoded entries.
            w.Write(0);
        });
        using var x = new BinaryWriter(File.Create(file));
        // The entry header repeats the offset field, the stored and raw sizes, method 1 and a
        // SHA-1 of the packed bytes.
        x.Write(0L); x.Write((long)packed.Length); x.Write((long)raw.Length); x.Write(1); x.Write(SHA1.HashData(packed));
        // There is one compression block spanning [73, 73 + packed.Length), with the entry not
        // encrypted and a 64 KiB block size.
        x.Write(1); x.Write(header); x.Write(header + packed.Length); x.Write((byte)0); x.Write(65536);
        x.Write(packed); x.Write(directory);
        long indexOffset = x.BaseStream.Position;
        x.Write(index);
        // The trailer records version 11, the index offset and size, and the index's SHA-1. The 36
        // bytes from the zero padding through the version are what the 221-byte trailer size in
        // the broken-index test counts on.
        x.Write(new byte[17]); x.Write(0x5A6F12E1); x.Write(11); x.Write(indexOffset); x.Write((long)index.Length); x.Write(SHA1.HashData(index));
        // "Zlib" fills the first 32-byte name slot, which the entry's method 1 refers to. The
        // other slots stay zero.
        x.Write(Encoding.ASCII.GetBytes("Zlib").Concat(new byte[160 - 4]).ToArray());
    }

    /// <summary>
    /// Only the first entry of the sample delta is rewritten, and every path field is derived from
    /// `objectPath`. For "/Game/Calbelio/Items/Crate.Crate" that gives package
    /// "/Game/Calbelio/Items/Crate", asset "Crate" and package path "/Game/Calbelio/Items".
    /// </summary>
    static RegistryDelta Delta(string objectPath)
    {
        var delta = Data.Read<RegistryDelta>(Path.Combine(AppContext.BaseDirectory, "release", "files", "v1.0.0", "registry-delta.json"));
        var e = delta.entries[0];
        int cut = objectPath.LastIndexOf('.');
        (e.objectPath, e.packageName, e.assetName, e.packagePath) = (objectPath, objectPath[..cut], objectPath[(cut + 1)..], objectPath[..objectPath.LastIndexOf('/')]);
        return delta;
    }

    [Fact]
    public void MergeAddsTheDeltaAndRefusesExistingOrForeignPaths()
    {
        var merged = RegistryMerge.Merge(GameStandIn.Registry(), Delta("/Game/Calbelio/Items/Crate.Crate"));
        string text = Encoding.ASCII.GetString(merged);
        // The merged bytes are searched as ASCII text for the object path, the package path and
        // the delta's tag names. "Storage" is checked together with its NUL terminator.
        foreach (string name in new[] { "/Game/Calbelio/Items/Crate.Crate", "/Game/Calbelio/Items", "StaticMesh", "Category", "Calbelio", "Storage\0" })
            Assert.Contains(name, text);
        // The merged registry parses again and now holds the crate.
        Assert.Equal("Existing/duplicate delta path", Assert.Throws<InvalidDataException>(() => RegistryMerge.Merge(merged, Delta("/Game/Calbelio/Items/Crate.Crate"))).Message);
        // Merging a new path into the already merged registry succeeds, which shows that the merge
        // output can be parsed again.
        RegistryMerge.Merge(merged, Delta("/Game/Calbelio/Items/Barrel.Barrel"));
        Assert.Equal("Foreign delta namespace", Assert.Throws<InvalidDataException>(() => RegistryMerge.Merge(GameStandIn.Registry(), Delta("/Game/Other/Crate.Crate"))).Message);
        // A path that contains Calbelio further down is still refused, so the namespace test
        // depends on where the segment appears, not on whether it appears.
        Assert.Equal("Foreign delta namespace", Assert.Throws<InvalidDataException>(() => RegistryMerge.Merge(GameStandIn.Registry(), Delta("/Game/Other/Calbelio/Crate.Crate"))).Message);
    }
}
