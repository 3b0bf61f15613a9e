using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Calbelio.Launcher;

public sealed class ExtractedRegistry
{
    public string Pak;
    public string File;
}

public sealed class RegistryExtraction
{
    public List<string> Errors = new();
    public int PakCount;
    public int VerifiedPakCount;
    public List<ExtractedRegistry> Registries = new();
}

/// <summary>
/// Reads the game's own version-11 PAK archives (the layout RegistryPak.Write makes) and copies out
/// the project's AssetRegistry.bin. Index and entry SHA-1 are checked; an entry stored in a way
/// this reader doesn't know is an error, never a guess.
/// </summary>
public static class RegistryReader
{
    const int FooterSize = 16 + 1 + 4 + 4 + 8 + 8 + 20 + 5 * 32;
    const int MaxBytes = 256 << 20;

    sealed class Entry { public long offset, size, rawSize; public int method, blockSize; public byte[] hash; public (long start, long end)[] blocks; public bool encrypted; }

    public static RegistryExtraction Extract(string exe, string paks, string outDir)
    {
        var result = new RegistryExtraction();
        Directory.CreateDirectory(outDir);
        // The project's folder is the one above Binaries; its registry lies at that folder's root.
        string project = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exe))));
        string wanted = "../../../" + project + "/AssetRegistry.bin";
        var files = Directory.GetFiles(paks, "*.pak", SearchOption.TopDirectoryOnly);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string pak in files)
        {
            result.PakCount++;
            try { Read(pak, wanted, outDir, result); result.VerifiedPakCount++; }
            catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or OverflowException)
            { result.Errors.Add(Path.GetFileName(pak) + ": " + e.Message); }
        }
        return result;
    }

    static byte[] Sha1(byte[] b) => SHA1.HashData(b);

    static string FString(BinaryReader r)
    {
        int length = r.ReadInt32();
        Data.Require(length > int.MinValue && Math.Abs(length) < 65536, "Неверная строка в индексе.");
        if (length == 0) return "";
        return (length < 0 ? Encoding.Unicode.GetString(r.ReadBytes(-2 * length)) : Encoding.UTF8.GetString(r.ReadBytes(length))).TrimEnd('\0');
    }

    static byte[] Range(FileStream f, long offset, long size)
    {
        Data.Require(offset >= 0 && size >= 0 && size <= MaxBytes && offset + size <= f.Length, "Смещение за пределами файла.");
        var b = new byte[size];
        f.Position = offset; f.ReadExactly(b);
        return b;
    }

    // The same record stands in the index's plain entry list and in front of each entry's data.
    static Entry Serialized(BinaryReader r)
    {
        var e = new Entry { offset = r.ReadInt64(), size = r.ReadInt64(), rawSize = r.ReadInt64(), method = r.ReadInt32(), hash = r.ReadBytes(20) };
        e.blocks = new (long, long)[0];
        if (e.method != 0)
        {
            int count = r.ReadInt32();
            Data.Require(count >= 0 && count < 65536, "Неверное число блоков.");
            e.blocks = new (long, long)[count];
            for (int i = 0; i < count; i++) e.blocks[i] = (r.ReadInt64(), r.ReadInt64());
        }
        e.encrypted = (r.ReadByte() & 1) != 0;
        e.blockSize = r.ReadInt32();
        return e;
    }

    static Entry Encoded(BinaryReader r)
    {
        uint v = r.ReadUInt32();
        var e = new Entry { blockSize = (v & 0x3f) == 0x3f ? r.ReadInt32() : (int)((v & 0x3f) << 11), method = (int)((v >> 23) & 0x3f), encrypted = (v & (1u << 22)) != 0 };
        e.offset = (v & (1u << 31)) != 0 ? r.ReadUInt32() : r.ReadInt64();
        e.rawSize = (v & (1u << 30)) != 0 ? r.ReadUInt32() : r.ReadInt64();
        e.size = e.method == 0 ? e.rawSize : (v & (1u << 29)) != 0 ? r.ReadUInt32() : r.ReadInt64();
        int count = (int)((v >> 6) & 0xffff);
        e.blocks = new (long, long)[count];
        // Block offsets are relative to the entry; one unencrypted block spans the whole payload.
        long start = HeaderSize(e.method, count);
        if (count == 1 && !e.encrypted) e.blocks[0] = (start, start + e.size);
        else for (int i = 0; i < count; i++) { long size = r.ReadUInt32(); e.blocks[i] = (start, start + size); start += e.encrypted ? (size + 15) / 16 * 16 : size; }
        return e;
    }

    static long HeaderSize(int method, int blocks) => 8 + 8 + 8 + 4 + 20 + (method != 0 ? 4 + 16L * blocks : 0) + 1 + 4;

    static void Read(string pak, string wanted, string outDir, RegistryExtraction result)
    {
        using var f = new FileStream(pak, FileMode.Open, FileAccess.Read, FileShare.Read);
        Data.Require(f.Length >= FooterSize, "Файл слишком короткий для PAK.");
        var footer = new BinaryReader(new MemoryStream(Range(f, f.Length - FooterSize, FooterSize)));
        footer.ReadBytes(16);
        bool encryptedIndex = footer.ReadByte() != 0;
        Data.Require(footer.ReadUInt32() == 0x5A6F12E1, "Нет подписи PAK.");
        Data.Require(footer.ReadInt32() == 11, "Версия PAK не поддерживается.");
        Data.Require(!encryptedIndex, "Индекс PAK зашифрован.");
        long indexOffset = footer.ReadInt64(), indexSize = footer.ReadInt64();
        byte[] indexHash = footer.ReadBytes(20);
        var methods = new string[5];
        for (int i = 0; i < 5; i++) methods[i] = Encoding.ASCII.GetString(footer.ReadBytes(32)).TrimEnd('\0');

        byte[] index = Range(f, indexOffset, indexSize);
        Data.Require(Sha1(index).AsSpan().SequenceEqual(indexHash), "Хеш индекса PAK не совпал.");
        var r = new BinaryReader(new MemoryStream(index));
        string mount = FString(r);
        r.ReadInt32(); r.ReadUInt64();
        if (r.ReadInt32() != 0) { r.ReadInt64(); r.ReadInt64(); r.ReadBytes(20); }
        Data.Require(r.ReadInt32() != 0, "В PAK нет полного индекса каталогов.");
        long directoryOffset = r.ReadInt64(), directorySize = r.ReadInt64();
        byte[] directoryHash = r.ReadBytes(20);
        int encodedSize = r.ReadInt32();
        Data.Require(encodedSize >= 0 && encodedSize <= index.Length, "Неверный размер записей индекса.");
        byte[] encoded = r.ReadBytes(encodedSize);
        int plainCount = r.ReadInt32();
        Data.Require(plainCount >= 0 && plainCount < 1000000, "Неверное число записей индекса.");
        var plain = new Entry[plainCount];
        for (int i = 0; i < plainCount; i++) plain[i] = Serialized(r);

        byte[] directory = Range(f, directoryOffset, directorySize);
        Data.Require(Sha1(directory).AsSpan().SequenceEqual(directoryHash), "Хеш каталога PAK не совпал.");
        var d = new BinaryReader(new MemoryStream(directory));
        int folders = d.ReadInt32();
        for (int i = 0; i < folders; i++)
        {
            string folder = FString(d);
            int count = d.ReadInt32();
            for (int j = 0; j < count; j++)
            {
                string name = FString(d);
                int location = d.ReadInt32();
                string path = mount + (folder == "/" ? "" : folder) + name;
                if (!string.Equals(path, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                Entry e;
                if (location >= 0) { Data.Require(location < encoded.Length, "Неверная ссылка на запись."); e = Encoded(new BinaryReader(new MemoryStream(encoded, location, encoded.Length - location))); }
                else { Data.Require(-location - 1 < plain.Length, "Неверная ссылка на запись."); e = plain[-location - 1]; }
                string file = Path.GetFileNameWithoutExtension(pak) + "-AssetRegistry.bin";
                File.WriteAllBytes(Path.Combine(outDir, file), Payload(f, e, methods));
                result.Registries.Add(new ExtractedRegistry { Pak = Path.GetFileName(pak), File = file });
            }
        }
    }

    static byte[] Payload(FileStream f, Entry e, string[] methods)
    {
        Data.Require(!e.encrypted, "Запись PAK зашифрована.");
        Data.Require(e.rawSize >= 0 && e.rawSize <= MaxBytes, "Запись PAK слишком большая.");
        // The header in front of the data must repeat what the index says.
        var header = Serialized(new BinaryReader(new MemoryStream(Range(f, e.offset, Math.Min(HeaderSize(e.method, e.blocks.Length), f.Length - e.offset)))));
        Data.Require(header.size == e.size && header.rawSize == e.rawSize && header.method == e.method && header.blocks.Length == e.blocks.Length, "Заголовок записи не совпадает с индексом.");
        long start = e.offset + HeaderSize(e.method, e.blocks.Length);
        byte[] stored = Range(f, start, e.size);
        Data.Require(Sha1(stored).AsSpan().SequenceEqual(header.hash), "Хеш записи PAK не совпал.");
        if (e.method == 0) return stored;
        Data.Require(e.method <= methods.Length && string.Equals(methods[e.method - 1], "Zlib", StringComparison.OrdinalIgnoreCase), "Сжатие записи не поддерживается.");
        using var output = new MemoryStream();
        long headerSize = start - e.offset;
        foreach (var (from, to) in header.blocks)
        {
            Data.Require(from >= headerSize && to >= from && to <= headerSize + e.size, "Неверный блок записи.");
            using var z = new ZLibStream(new MemoryStream(stored, (int)(from - headerSize), (int)(to - from)), CompressionMode.Decompress);
            z.CopyTo(output);
            Data.Require(output.Length <= e.rawSize, "Распакованная запись больше заявленной.");
        }
        Data.Require(output.Length == e.rawSize, "Распакованная запись не совпала по размеру.");
        return output.ToArray();
    }
}
