/*
 * Parses a binary registry held in memory and rebuilds it with new assets from a RegistryDelta
 * appended. Merge reads the source once, collecting the name table and the existing object paths
 * and recording the start and end offsets of the 11 tag arrays and of the asset list. It then
 * interns new names, encodes tag values into the matching arrays and builds one asset record per
 * delta entry. The output copies each recorded source range and places the new names, tag elements
 * and records right after it, with updated counts. Str, Name, Skip and Copy bound-check each read
 * or copy and throw InvalidDataException on bad input.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Calbelio.Launcher;

public static class RegistryMerge
{
    static void Require(bool b, string message)
    {
        if (!b) throw new InvalidDataException(message);
    }

    /// <summary>
    /// A positive length means that many UTF-8 bytes and a negative one means -l UTF-16 characters
    /// of 2 bytes each, so -3 reads 6 bytes; trailing NULs are trimmed, and int.MinValue is refused
    /// because its negation overflows.
    /// </summary>
    static string Str(BinaryReader r)
    {
        int l = r.ReadInt32();
        Require(l != int.MinValue && Math.Abs(l) < 1000000, "Registry string bound");
        if (l == 0) return "";
        var data = r.ReadBytes(l < 0 ? -2 * l : l);
        return (l < 0 ? Encoding.Unicode : Encoding.UTF8).GetString(data).TrimEnd('\0');
    }

    /// <summary>
    /// Moves forward only within the stream, so a count taken from the data cannot seek past its
    /// end.
    /// </summary>
    static void Skip(BinaryReader r, long n)
    {
        Require(n >= 0 && r.BaseStream.Position + n <= r.BaseStream.Length, "Registry bounds");
        r.BaseStream.Position += n;
    }

    /// <summary>
    /// The top bit of the first word flags a following number stored one higher than the printed
    /// suffix: id 5 with number 3 gives names[5] + "_2", while a number of 0 or none gives the bare
    /// name.
    /// </summary>
    static string Name(BinaryReader r, List<string> names)
    {
        uint raw = r.ReadUInt32();
        uint suffix = (raw & 0x80000000) != 0 ? r.ReadUInt32() : 0;
        uint id = raw & 0x7FFFFFFF;
        Require(id < (uint)names.Count, "Registry name id");
        return names[(int)id] + (suffix > 0 ? "_" + (suffix - 1) : "");
    }

    static void Copy(BinaryWriter w, byte[] b, long start, long end)
    {
        Require(start >= 0 && end >= start && end <= b.Length, "Copy bounds");
        w.Write(b, (int)start, (int)(end - start));
    }

    /// <summary>
    /// leaveOpen is true so the writer can be disposed, flushing it, before the MemoryStream is
    /// copied out.
    /// </summary>
    static byte[] Bytes(Action<BinaryWriter> write)
    {
        using var m = new MemoryStream();
        using (var w = new BinaryWriter(m, Encoding.UTF8, true)) write(w);
        return m.ToArray();
    }

    public static byte[] Merge(byte[] source, RegistryDelta delta)
    {
        Require(delta != null && delta.entries is { Length: > 0 and <= 4096 }, "Invalid registry delta");
        var names = new List<string>();
        var counts = new int[11];
        var starts = new long[11];
        var ends = new long[11];
        byte[] textPrefix = null;
        // Case-insensitive, so a delta path that differs from an existing asset only in case is
        // refused.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        long hashes, headers, strings, store, assetsStart, assetsEnd;
        uint magic;
        int assetCount;

        using (var r = new BinaryReader(new MemoryStream(source)))
        {
            var magicUuid = Convert.ToBase64String(r.ReadBytes(16));
            // A fixed 16-byte header value and a version field of 8 must match before anything
            // else is read.
            Require(magicUuid == Convert.ToBase64String(new byte[] {231,158,127,113,58,73,176,233,50,145,179,136,7,129,56,27}) && r.ReadUInt32() == 8, "Only registry v8 supported");
            int nameCount = r.ReadInt32();
            int nameBytesDeclared = r.ReadInt32();
            Require(nameCount > 0 && nameCount < 2000000 && nameBytesDeclared >= 0, "Registry name count");
            // These 8 bytes are not copied; the writer puts zero in their place.
            Skip(r, 8);
            // hashes, headers and strings mark where the 8-byte per-name hashes, the 2-byte name
            // headers and the name text begin; the writer copies these ranges and appends entries
            // for new names after each.
            hashes = r.BaseStream.Position;
            Skip(r, 8L * nameCount);
            headers = r.BaseStream.Position;
            var heads = r.ReadBytes(2 * nameCount);
            strings = r.BaseStream.Position;
            for (int i = 0; i < nameCount; i++)
            {
                int head = heads[2 * i];
                // Each header is big-endian: the top bit selects UTF-16 and the other 15 bits give
                // the length in characters, so 0x80 0x05 means 5 UTF-16 characters read as 10
                // bytes.
                int length = ((head & 0x7f) << 8) | heads[2 * i + 1];
                var encoding = (head & 0x80) != 0 ? Encoding.Unicode : Encoding.UTF8;
                names.Add(encoding.GetString(r.ReadBytes(length * ((head & 0x80) != 0 ? 2 : 1))));
            }
            // The declared byte total must equal what the headers consumed, or the layout is not
            // the one this code handles.
            Require(r.BaseStream.Position - strings == nameBytesDeclared, "Name byte count");
            store = r.BaseStream.Position;
            magic = r.ReadUInt32();
            Require(magic == 0x12345678 || magic == 0x12345679, "Registry tag store");
            for (int i = 0; i < 11; i++) { counts[i] = r.ReadInt32(); Require(counts[i] >= 0 && counts[i] < 10000000, "Tag count"); }

            // Records the byte range of one tag array so the writer can copy it unchanged and
            // append new elements right after it.
            Action<int, Action> arrays = (i, read) => { starts[i] = r.BaseStream.Position; read(); ends[i] = r.BaseStream.Position; };
            Action readTexts = () => { for (int i = 0; i < counts[4]; i++) Str(r); };
            // With this tag-store value, slot 4 comes first after a 4-byte prefix; with the other
            // value it follows slot 3. The writer repeats the same order.
            if (magic == 0x12345679)
            {
                textPrefix = r.ReadBytes(4);
                arrays(4, readTexts);
            }
            arrays(0, () => Skip(r, 4L * counts[0]));
            arrays(1, () => { for (int i = 0; i < counts[1]; i++) Name(r, names); });
            arrays(2, () => Skip(r, 12L * counts[2]));
            // Slot 3 holds three names per element.
            arrays(3, () => { for (int i = 0; i < counts[3] * 3; i++) Name(r, names); });
            if (magic == 0x12345678) arrays(4, readTexts);
            arrays(5, () => Skip(r, 4L * counts[5]));
            arrays(6, () => Skip(r, 4L * counts[6]));
            // Slot 7 is counted in bytes, not elements, which is why AnsiString tags advance
            // counts[7] by their byte length.
            arrays(7, () => Skip(r, counts[7]));
            arrays(8, () => Skip(r, 2L * counts[8]));
            arrays(9, () => Skip(r, 8L * counts[9]));
            arrays(10, () => { for (int i = 0; i < counts[10]; i++) { Name(r, names); r.ReadUInt32(); } });
            Require(r.ReadUInt32() == 0x87654321, "Tag store end");

            assetCount = r.ReadInt32();
            Require(assetCount >= 0 && assetCount < 2000000, "Asset count");
            assetsStart = r.BaseStream.Position;
            // Each asset is its object path name, four more names, 8 bytes, a bundle list and a
            // chunk list; only the first name is kept, in existing.
            for (int a = 0; a < assetCount; a++)
            {
                existing.Add(Name(r, names));
                for (int i = 0; i < 4; i++) Name(r, names);
                Skip(r, 8);
                int bundles = r.ReadInt32();
                Require(bundles >= 0 && bundles < 100000, "Bundle count");
                for (int b = 0; b < bundles; b++)
                {
                    Name(r, names);
                    int size = r.ReadInt32();
                    Require(size >= 0 && size < 100000, "Bundle size");
                    for (int i = 0; i < size; i++) { Name(r, names); Str(r); }
                }
                int chunks = r.ReadInt32();
                Require(chunks >= 0 && chunks < 100000, "Chunk count");
                // Skips the chunk ids plus one trailing 4-byte field, the same layout the new
                // records use for chunks and packageFlags.
                Skip(r, 4L * chunks + 4);
            }
            assetsEnd = r.BaseStream.Position;
            // Only a source ending in exactly this 16-byte tail is accepted, so the range from
            // assetsEnd to the end is that fixed tail.
            Require(r.ReadInt64() == 4 && r.ReadInt32() == 0 && r.ReadInt32() == 0 && r.BaseStream.Position == source.Length, "Nonempty registry graphs/package data are unsupported");
        }

        int originalNames = names.Count;
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < names.Count; i++) ids[names[i]] = i;
        // Interns a name: known names keep their index; new ones must be printable ASCII so the
        // writer can store them as single-byte text, and their length below 32768 fits the 15-bit
        // header field.
        Func<string, int> id = s =>
        {
            if (!ids.TryGetValue(s, out int v))
            {
                Require(!string.IsNullOrEmpty(s) && s.Length < 32768, "New name size");
                foreach (char c in s) Require(c >= 32 && c <= 126, "New names must be ASCII");
                v = names.Count;
                names.Add(s);
                ids.Add(s, v);
            }
            return v;
        };
        var extra = new List<byte[]>[11];
        for (int i = 0; i < 11; i++) extra[i] = new List<byte[]>();
        // Returns the element's index within slot i, after the existing ones; with 100 existing
        // slot-9 entries the first new one gets index 100.
        Func<int, byte[], int> add = (i, b) => { int index = counts[i]++; extra[i].Add(b); return index; };
        // Encodes a tag as index * 8 + type code, where the index points into the array chosen by
        // storageType; a NumberlessName at slot-0 index 7 gives 7 * 8 + 2 = 58.
        Func<TagValue, uint> value = t =>
        {
            Require(t != null && t.value != null, "Missing tag value");
            int code, index;
            if (t.storageType == "NumberlessName") { code = 2; index = add(0, Bytes(w => w.Write(id(t.value)))); }
            else if (t.storageType == "NumberlessExportPath") { var m = Regex.Match(t.value, "^([A-Za-z0-9_]+)'(/[^']+)\\.([A-Za-z0-9_]+)'$"); Require(m.Success, "Export path syntax"); code = 4; index = add(2, Bytes(w => { w.Write(id(m.Groups[1].Value)); w.Write(id(m.Groups[3].Value)); w.Write(id(m.Groups[2].Value)); })); }
            else if (t.storageType == "AnsiString") { foreach (char c in t.value) Require(c >= 32 && c <= 126, "Tag ASCII only"); code = 0; index = add(5, Bytes(w => w.Write(counts[7]))); var raw = Encoding.ASCII.GetBytes(t.value + "\0"); extra[7].Add(raw); counts[7] += raw.Length; }
            else throw new InvalidDataException("Unsupported delta tag storage");
            return (uint)index * 8 + (uint)code;
        };

        var records = new List<byte[]>();
        var newPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in delta.entries)
        {
            // The path must lie under /Game/ and start with one of the asset roots, such as "/Game/Foo/".
            Require(e.objectPath != null && e.objectPath.StartsWith("/Game/", StringComparison.Ordinal) && Array.Exists(Data.AssetRoots, r => e.objectPath.StartsWith(r, StringComparison.Ordinal)), "Foreign delta namespace");
            // Rejects paths already in the registry and repeats within this delta, both compared
            // case-insensitively.
            Require(!existing.Contains(e.objectPath) && newPaths.Add(e.objectPath), "Existing/duplicate delta path");
            int cut = e.objectPath.LastIndexOf('.');
            Require(cut > 0, "Object path");
            // "/Game/Foo/Bar/Item.Item" splits into package "/Game/Foo/Bar/Item", asset name
            // "Item" and folder "/Game/Foo/Bar"; the entry must state exactly these.
            var package = e.objectPath.Substring(0, cut); var assetName = e.objectPath.Substring(cut + 1);
            var folder = package.Substring(0, package.LastIndexOf('/'));
            Require(e.packageName == package && e.assetName == assetName && e.packagePath == folder, "Delta path mismatch");
            Require(e.tags != null && e.tags.Count < 65536, "Tags missing");
            // This asset's tags form one contiguous run in slot 9 starting here, referenced by
            // start index and count.
            int tagBegin = counts[9];
            foreach (var pair in e.tags)
                add(9, Bytes(w => { w.Write(id(pair.Key)); w.Write(value(pair.Value)); }));
            records.Add(Bytes(w =>
            {
                w.Write(id(e.objectPath)); w.Write(id(folder)); w.Write(id(e.assetClass)); w.Write(id(package)); w.Write(id(assetName));
                // Puts a flag in the top bit, the tag count from bit 32 up and the first slot-9
                // index in the low 32 bits; 3 tags starting at index 40 give 0x8000000300000028.
                w.Write(0x8000000000000000UL | ((ulong)e.tags.Count << 32) | (uint)tagBegin);
                // An empty bundle list, matching the bundle count read for each asset.
                w.Write(0);
                var chunks = e.chunks ?? new int[0]; w.Write(chunks.Length); foreach (int chunk in chunks) w.Write(chunk);
                w.Write(e.packageFlags);
            }));
        }

        return Bytes(w =>
        {
            // The first 20 bytes are the fixed header value and version.
            Copy(w, source, 0, 20);
            w.Write(names.Count);
            // New names are ASCII, so each adds Length bytes; three new names of 10, 12 and 5
            // characters add 27 to the original total.
            int bytes = checked((int)(store - strings));
            for (int i = originalNames; i < names.Count; i++) bytes += names[i].Length;
            w.Write(bytes);
            w.Write(0UL);
            Copy(w, source, hashes, headers);
            // New names get zeroed 8-byte hash slots.
            w.Write(new byte[8 * (names.Count - originalNames)]);
            Copy(w, source, headers, strings);
            // High byte first with the UTF-16 bit clear, the inverse of the header parse.
            for (int i = originalNames; i < names.Count; i++) { w.Write((byte)(names[i].Length >> 8)); w.Write((byte)names[i].Length); }
            Copy(w, source, strings, store);
            for (int i = originalNames; i < names.Count; i++) w.Write(Encoding.ASCII.GetBytes(names[i]));
            w.Write(magic);
            // These counts already include the appended elements, since add incremented them.
            foreach (var c in counts) w.Write(c);
            Action<int> emit = i => { Copy(w, source, starts[i], ends[i]); foreach (var b in extra[i]) w.Write(b); };
            if (magic == 0x12345679) { w.Write(textPrefix); emit(4); }
            for (int i = 0; i < 4; i++) emit(i);
            if (magic == 0x12345678) emit(4);
            for (int i = 5; i < 11; i++) emit(i);
            w.Write(0x87654321);
            // New records follow the original assets and come before the unchanged tail.
            w.Write(assetCount + records.Count);
            Copy(w, source, assetsStart, assetsEnd);
            foreach (var r in records) w.Write(r);
            Copy(w, source, assetsEnd, source.Length);
        });
    }
}
