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
        long index = BitConverter.ToInt64(bytes, bytes.Length - 221 + 25);
        bytes[index + 4] ^= 1;
        File.WriteAllBytes(broken, bytes);

        var result = RegistryReader.Extract(game.Exe, game.Paks, Path.Combine(box.Dir, "out"));
        Assert.Equal((2, 1), (result.PakCount, result.VerifiedPakCount));
        Assert.StartsWith("pakchunk1-Broken.pak: Хеш индекса", Assert.Single(result.Errors));
        Assert.Single(result.Registries);
    }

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
        foreach (string name in new[] { "/Game/Calbelio/Items/Crate.Crate", "/Game/Calbelio/Items", "StaticMesh", "Category", "Calbelio", "Storage\0" })
            Assert.Contains(name, text);
        // The merged registry parses again and now holds the crate.
        Assert.Equal("Existing/duplicate delta path", Assert.Throws<InvalidDataException>(() => RegistryMerge.Merge(merged, Delta("/Game/Calbelio/Items/Crate.Crate"))).Message);
        RegistryMerge.Merge(merged, Delta("/Game/Calbelio/Items/Barrel.Barrel"));
        Assert.Equal("Foreign delta namespace", Assert.Throws<InvalidDataException>(() => RegistryMerge.Merge(GameStandIn.Registry(), Delta("/Game/Other/Crate.Crate"))).Message);
    }
}
