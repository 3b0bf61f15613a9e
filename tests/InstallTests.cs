namespace Calbelio.Launcher;

[Collection("game")]
public class InstallTests
{
    const string A = "pakchunk100-CalbelioMap_P.pak", B = "pakchunk101-CalbelioItems_P.pak";

    /// <summary>Release 1.0.0 committed into the game stand-in.</summary>
    static (UpdateService, InstalledState) Installed(Sandbox box)
    {
        var service = new UpdateService(box.Game(), null, null);
        var (stage, v1) = box.Stage("1.0.0", (A, "map 1"), (B, "items 1"));
        service.Commit(stage, v1, null);
        return (service, v1);
    }

    [Fact]
    public void CommitThenRollbackBringsTheFilesAndStateBack()
    {
        using var box = new Sandbox();
        var (service, v1) = Installed(box);
        string stateBefore = File.ReadAllText(service.StatePath);
        var (stage2, v2) = box.Stage("1.1.0", (A, "map 2"));
        service.Commit(stage2, v2, v1);
        Assert.Equal(new Dictionary<string, string> { [A] = "map 2" }, box.Snapshot(box.Managed));

        service.Rollback();
        Assert.Equal(new Dictionary<string, string> { [A] = "map 1", [B] = "items 1" }, box.Snapshot(box.Managed));
        Assert.Equal(stateBefore, File.ReadAllText(service.StatePath));
        // The first install is undone next: nothing of ours is left, nor its state.
        service.Rollback();
        Assert.Empty(box.Snapshot(box.Managed));
        Assert.False(File.Exists(service.StatePath));
    }

    [Fact]
    public void RecoverUndoesAJournalLeftPending()
    {
        using var box = new Sandbox();
        var (service, v1) = Installed(box);
        // The disk as a crash after the first file write leaves it: journal pending, one file new.
        string crash = Path.Combine(box.Dir, "crash");
        service.AfterWrite = n => { if (n == 1) { CopyTree(service.Work, Path.Combine(crash, "work")); CopyTree(box.Managed, Path.Combine(crash, "mods")); } };
        var (stage2, v2) = box.Stage("1.1.0", (A, "map 2"), (B, "items 2"));
        service.Commit(stage2, v2, v1);
        Directory.Delete(service.Work, true);
        Directory.Delete(box.Managed, true);
        CopyTree(Path.Combine(crash, "work"), service.Work);
        CopyTree(Path.Combine(crash, "mods"), box.Managed);
        Assert.Contains(box.Snapshot(box.Managed).Values, t => t.EndsWith(" 2"));

        service.Recover();
        Assert.Equal(new Dictionary<string, string> { [A] = "map 1", [B] = "items 1" }, box.Snapshot(box.Managed));
        Assert.Equal("1.0.0", service.State().version);
    }

    [Fact]
    public void RollbackStopsWithNothingTouchedWhenAFileWasChangedOutside()
    {
        using var box = new Sandbox();
        var (service, v1) = Installed(box);
        var (stage2, v2) = box.Stage("1.1.0", (A, "map 2"), (B, "items 2"));
        service.Commit(stage2, v2, v1);
        File.WriteAllText(Path.Combine(box.Managed, B), "edited by hand");
        string state = File.ReadAllText(service.StatePath);

        var e = Assert.Throws<InvalidDataException>(service.Rollback);
        Assert.StartsWith("Файл изменён после обновления", e.Message);
        Assert.Equal(new Dictionary<string, string> { [A] = "map 2", [B] = "edited by hand" }, box.Snapshot(box.Managed));
        Assert.Equal(state, File.ReadAllText(service.StatePath));
    }

    [Fact]
    public void DisableParksTheModsAndEnableBringsThemBack()
    {
        using var box = new Sandbox();
        var (service, _) = Installed(box);

        service.Disable();
        Assert.True(service.Parked);
        Assert.False(Directory.Exists(box.Managed));
        Assert.Equal("1.0.0", service.ParkedInfo().version);
        service.Enable();
        Assert.False(service.Parked);
        Assert.True(service.Verify(service.State()));
    }

    [Fact]
    public void EnableRefusesADamagedParkedFileAndMovesNothing()
    {
        using var box = new Sandbox();
        var (service, _) = Installed(box);
        service.Disable();
        File.WriteAllText(Path.Combine(service.ParkedDir, B), "damaged");

        var e = Assert.Throws<InvalidDataException>(service.Enable);
        Assert.StartsWith("Сохранённый файл отсутствует или повреждён: " + B, e.Message);
        Assert.Empty(box.Snapshot(box.Managed));
        Assert.Equal(2, box.Snapshot(service.ParkedDir).Count);
        Assert.True(service.Parked);
    }

    static void CopyTree(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }
}
