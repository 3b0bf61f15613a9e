/*
 * Installs, verifies, parks and rolls back a launcher-managed set of PAK files inside a game
 * install, and keeps each write recoverable. Sync checks compatibility and stages every release
 * asset, reusing intact local copies or downloading them through the release source. It then
 * builds a merged registry PAK from the game's own registry plus a downloaded delta and hands the
 * staged set to Commit. Commit backs up every file it will touch into a transaction folder and
 * records a pending journal before writing. Restore replays that journal for a failed commit, for
 * Recover (which Sync, Disable and Rollback run first) and for Rollback of the newest applied
 * transaction. Disable and Enable move installed files to and from a parked folder tracked by a
 * marker file, and Sync, Disable, Enable and Rollback all hold an exclusive update.lock while they
 * work.
 */
namespace Calbelio.Launcher;
using System.Text.Json;
using System.Security.Cryptography;

public sealed class UpdateService
{
    public readonly GameInstall Game;
    /// <summary>
    /// Launcher working folder under the game root; it holds installed.json, the transaction and
    /// staging folders, parked copies and the lock file.
    /// </summary>
    public readonly string Work;
    public readonly string StatePath;
    public readonly string Transactions;
    public Action<string> Log;
    private readonly IReleaseSource Source;
    /// <summary>
    /// Game-stopped guard run before write phases; by default it calls GameInstall.RequireStopped
    /// with the install's server flag, and being internal and assignable it can be replaced.
    /// </summary>
    internal Action StopCheck;
    /// <summary>
    /// Optional hook called after each file write in Commit with the running count, starting at 1;
    /// an exception from it lands in Commit's catch and triggers a restore.
    /// </summary>
    internal Action<int>? AfterWrite;
    /// <summary>
    /// A null log becomes a no-op, so every Log call below can be made unconditionally.
    /// </summary>
    public UpdateService(GameInstall game, IReleaseSource source, Action<string>? log)
    { Game = game; Source = source; Log = log ?? (a=>{}); Work = Path.Combine(game.Root, Data.WorkFolder); StatePath = Path.Combine(Work, "installed.json"); Transactions = Path.Combine(Work, "transactions"); StopCheck = () => GameInstall.RequireStopped(game.Server); }
    public InstalledState? State() => File.Exists(StatePath) ? Data.Read<InstalledState>(StatePath) : null;
    /// <summary>
    /// Current installs live in the mods subfolder of Paks; the older root layout (subfolder false)
    /// writes straight into Paks.
    /// </summary>
    string Managed(bool subfolder) => subfolder ? Path.Combine(Game.Paks, Data.ModsFolder) : Game.Paks;
    void NoLinks()
    {
        // Checks only the folders that already exist, and requires that none of them is a reparse
        // point (symlink or junction).
        foreach (var p in new[] { Game.Root, Path.Combine(Game.Root, "SCUM"), Path.Combine(Game.Root,"SCUM","Content"), Game.Paks, Managed(true), Work })
            if (Directory.Exists(p)) Data.Require((File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0, "Папка синхронизации содержит ссылку/junction. Выбери фактическую папку.");
    }
    /// <summary>
    /// The expected build id comes from the server or client field of the channel, chosen by the
    /// install's Server flag.
    /// </summary>
    public void Compatible(Channel c) { Data.Validate(c); Data.Require(Game.BuildId == (Game.Server ? c.serverSteamBuildId : c.clientSteamBuildId), "Сборка SCUM " + Game.BuildId + " не поддерживается этим релизом. Обнови игру через Steam или дождись совместимого релиза."); }
    public bool Verify(InstalledState? state)
    {
        // Verify is strict: a null state, a different build id, or a null or empty file list gives
        // false, and so does any recorded file that is missing, unowned or hashes differently.
        if (state == null || state.steamBuildId != Game.BuildId || state.files == null || state.files.Count < 1) return false;
        foreach (var pair in state.files)
        {
            string p = Path.Combine(Managed(state.subfolder), pair.Key);
            if (!Data.Owned(pair.Key) || !File.Exists(p) || !string.Equals(Data.Hash(p), pair.Value, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }
    public bool Sync(Channel c, bool allowExperimental)
    {
        Compatible(c); Data.Require(!c.experimental || allowExperimental, "Подтверди установку экспериментальной сборки.");
        StopCheck(); NoLinks(); Directory.CreateDirectory(Work);
        // FileShare.None makes the lock exclusive, so a second operation opening it while it is
        // held fails; the using releases it when the method returns.
        using var lockFile = new FileStream(Path.Combine(Work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Interrupted commits are rolled back before the installed state is read.
        Recover();
        // Parked mods are put back first so the update sees the real files; if that fails, the
        // parked copies are dropped and the sync downloads them.
        if (Parked)
        {
            try { EnableCore(); Log("Отключённые моды возвращены перед обновлением."); }
            catch (Exception ex) { Log("Сохранённые файлы не подошли (" + ex.Message + "); будет новая загрузка."); DiscardParked(); }
        }
        var current = State();
        // Example with three recorded files: if all three are deleted, current becomes null and a
        // fresh install follows. If only one is deleted, Verify is false and Untouched is true, so
        // current is kept and the missing file fails the reuse check below and is downloaded.
        if (current != null && current.subfolder && AllMissing(current)) { Log("Файлы сборки не найдены в игре — устанавливаем заново."); current = null; }
        else if (current != null && current.subfolder && !Verify(current) && Untouched(current)) { Log("Часть файлов сборки удалена — недостающее загрузится заново."); }
        Data.Require(current == null || current.subfolder, "Обнаружена старая установка в корне Paks. Нажмите «Откатить версию», затем повторите синхронизацию.");
        Data.Require(current == null || Untouched(current), "Установленные файлы изменены вне лаунчера. Обновление остановлено, чтобы сохранить изменения.");
        // Returns false to mean nothing changed.
        if (current != null && current.version == c.version && Verify(current)) { Log("Сборка " + c.version + " уже установлена, файлы в порядке."); return false; }
        string stage = Path.Combine(Work, "staging", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        // The staging copy is removed whether the sync ends or fails, so syncs don't pile copies up.
        try
        {
            var files = new Dictionary<string, string>();
            foreach (var a in c.files)
            {
                string dest = Path.Combine(stage, a.name);
                // A local file is a reuse candidate only if the old state recorded exactly the
                // hash the channel now expects.
                string src = current?.files != null && current.files.TryGetValue(a.name, out string? oldHash) && string.Equals(oldHash, a.sha256, StringComparison.OrdinalIgnoreCase) ? Path.Combine(Managed(current.subfolder), a.name) : null;
                // The candidate is rechecked on disk by size and hash before it is copied instead
                // of downloaded.
                if (src != null && File.Exists(src) && new FileInfo(src).Length == a.bytes && string.Equals(Data.Hash(src), a.sha256, StringComparison.OrdinalIgnoreCase)) { File.Copy(src, dest, true); Log("Уже есть, не качаем: " + a.name); }
                else { Log("Загрузка " + a.name); Source.Download(a, c.tag, dest); }
                // Every staged asset, reused or downloaded, must match the declared size and
                // SHA-256; the recomputed hash is what the new state records.
                Data.Require(new FileInfo(dest).Length == a.bytes && Data.Hash(dest).Equals(a.sha256, StringComparison.OrdinalIgnoreCase), "Проверка загрузки не пройдена.");
                files[a.name] = Data.Hash(dest);
            }
            string deltaPath = Path.Combine(stage, c.registryDelta.name);
            Source.Download(c.registryDelta, c.tag, deltaPath);
            Data.Require(new FileInfo(deltaPath).Length == c.registryDelta.bytes && Data.Hash(deltaPath).Equals(c.registryDelta.sha256, StringComparison.OrdinalIgnoreCase), "Проверка дельты не пройдена.");
            Log("Проверка локальных PAK и сборка реестра…");
            string local = Path.Combine(stage, "local-registry");
            var extracted = RegistryReader.Extract(Game.Exe, Game.Paks, local);
            // Merging needs exactly one base registry and all PAKs verified, so any extraction
            // error or an extra registry (for example from another mod) stops the sync.
            Data.Require(extracted.Errors.Count == 0 && extracted.VerifiedPakCount == extracted.PakCount && extracted.Registries.Count == 1, "Нельзя однозначно получить исходный реестр: проверь файлы игры и наличие других модов.");
            byte[] merged = RegistryMerge.Merge(File.ReadAllBytes(Path.Combine(local, extracted.Registries[0].File)), Data.Read<RegistryDelta>(deltaPath));
            string registry = Path.Combine(stage, Data.RegistryName); RegistryPak.Write(registry, merged);
            // The registry PAK is tracked like any asset, so it is backed up, committed and rolled
            // back with them.
            files[Data.RegistryName] = Data.Hash(registry);
            // Preparation may take a while, so the stop, link and build checks are repeated just
            // before writing, and reopening the install re-reads the build id.
            StopCheck(); NoLinks(); Data.Require(GameInstall.Open(Game.Root).BuildId == Game.BuildId, "Steam изменил версию игры во время подготовки. Повтори проверку после обновления Steam.");
            // New installs always use the subfolder layout.
            Commit(stage, new InstalledState { subfolder = true, version = c.version, steamBuildId = Game.BuildId, files = files }, current);
            Log("Синхронизация завершена: " + c.version);
            return true;
        }
        finally { Directory.Delete(stage, true); }
    }
    public void Commit(string stage, InstalledState next, InstalledState? old)
    {
        NoLinks();
        Data.Require(old == null || old.subfolder == next.subfolder, "Сначала откатите старую установку.");
        string managed = Managed(next.subfolder); Directory.CreateDirectory(managed); Directory.CreateDirectory(Transactions);
        // The name starts with a UTC timestamp to the millisecond, followed by a GUID, so an
        // ordinal sort of folder names is chronological; Rollback depends on this.
        string tx = Path.Combine(Transactions, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tx);
        // The change set is the case-insensitive union of new and old names; a name found only in
        // the old state becomes a deletion.
        HashSet<string> names = new HashSet<string>(next.files.Keys, StringComparer.OrdinalIgnoreCase);
        if (old != null) foreach (string key in old.files.Keys) names.Add(key);
        var changes = new List<Change>();
        foreach (string name in names)
        {
            Data.Require(Data.Owned(name), "Недопустимый путь установки.");
            // An existing target must be a plain file whose hash equals the old state's record for
            // that name; any other file with that name counts as foreign and blocks the commit.
            string dst = Path.Combine(managed, name); bool had = File.Exists(dst); string oldHash = had ? Data.Hash(dst) : null; Data.Require(!had || (File.GetAttributes(dst) & FileAttributes.ReparsePoint) == 0, "Ссылка вместо файла PAK."); Data.Require(!had || old != null && old.files.ContainsKey(name) && old.files[name] == oldHash, "Файл с таким именем уже существует и не принадлежит этой установке лаунчера: " + name);
            string newHash; bool hasNew = next.files.TryGetValue(name, out newHash); if (hasNew) Data.Require(File.Exists(Path.Combine(stage, name)) && Data.Hash(Path.Combine(stage, name)) == newHash, "Staging checksum mismatch");
            // The old file is backed up into the transaction folder before anything is written.
            // Each change gets a temporary name of the form name.calbelio-<32 hex digits>, which
            // Restore later checks by pattern.
            if (had) File.Copy(dst, Path.Combine(tx, name)); changes.Add(new Change { name = name, oldExists = had, newExists = hasNew, oldHash = oldHash, newHash = newHash, temporary = name + ".calbelio-" + Guid.NewGuid().ToString("N") });
        }
        var journal = new Journal { subfolder = next.subfolder, status = "pending", version = next.version, changes = changes.ToArray(), oldState = old };
        // The journal is saved as pending before the first write, so a crash partway through
        // leaves a record that Recover rolls back.
        Data.Write(Path.Combine(tx, "journal.json"), journal);
        try
        {
            int n = 0;
            foreach (var change in journal.changes)
            {
                string dst = Path.Combine(managed, change.name);
                if (change.newExists)
                {
                    // The new content is copied to a temporary file in the same folder and then
                    // swapped in, so the target itself is never written in place.
                    string tmp = Path.Combine(managed, change.temporary); File.Copy(Path.Combine(stage, change.name), tmp, false);
                    if (File.Exists(dst)) File.Replace(tmp, dst, null); else File.Move(tmp, dst);
                }
                else File.Delete(dst);
                if (AfterWrite != null) AfterWrite(++n);
            }
            // State is written before the journal becomes applied; a failure between these two
            // steps still reaches the catch, which restores the old state.
            Data.Write(StatePath, next); journal.status = "applied"; Data.Write(Path.Combine(tx, "journal.json"), journal);
        }
        catch { Restore(tx, journal); throw; }
    }
    void Restore(string tx, Journal j)
    {
        string managed = Managed(j.subfolder);
        // Validation runs over every change before any file is touched. Each name must be owned,
        // each temporary name must match Commit's pattern, a present target must hash to the old
        // or new value, and each backup must exist with the old hash; any mismatch stops the
        // restore with nothing changed.
        foreach (var c in j.changes) { Data.Require(Data.Owned(c.name) && c.temporary != null && System.Text.RegularExpressions.Regex.IsMatch(c.temporary, "^" + System.Text.RegularExpressions.Regex.Escape(c.name) + "\\.calbelio-[a-f0-9]{32}$"), "Invalid recovery path"); string dst = Path.Combine(managed, c.name); if (File.Exists(dst)) { Data.Require((File.GetAttributes(dst) & FileAttributes.ReparsePoint) == 0, "Ссылка вместо PAK."); string h = Data.Hash(dst); Data.Require(h==c.newHash || h==c.oldHash, "Файл изменён после обновления; автоматический откат остановлен: " + c.name); } if (c.oldExists) { string backup = Path.Combine(tx, c.name); Data.Require(File.Exists(backup) && Data.Hash(backup)==c.oldHash, "Резервная копия повреждена."); } }
        foreach (var c in j.changes)
        {
            string dst = Path.Combine(managed, c.name);
            // Files that existed before are brought back through a temporary copy and swap; files
            // that did not exist are deleted.
            if (c.oldExists)
            {
                string tmp = dst + ".calbelio-restore-" + Guid.NewGuid().ToString("N");
                File.Copy(Path.Combine(tx, c.name), tmp);
                if (File.Exists(dst)) File.Replace(tmp, dst, null); else File.Move(tmp, dst);
            }
            else if (File.Exists(dst)) File.Delete(dst);
            // Removes a temporary file left by a write that was interrupted before its swap.
            string stale = Path.Combine(managed, c.temporary); if (File.Exists(stale)) File.Delete(stale);
        }
        // With no old state, the transaction was a first install, so the state file is deleted
        // rather than rewritten.
        if (j.oldState == null) { if (File.Exists(StatePath)) File.Delete(StatePath); }
        else Data.Write(StatePath, j.oldState);
        // Marking the journal rolled-back keeps Recover and Rollback from replaying it again.
        j.status = "rolled-back"; Data.Write(Path.Combine(tx, "journal.json"), j);
    }
    public string ParkedDir => Path.Combine(Work, "parked");
    string ParkedMarker => Path.Combine(Work, "parked.json");
    /// <summary>
    /// Parking is defined by the marker file alone, not by the contents of the parked folder.
    /// </summary>
    public bool Parked => File.Exists(ParkedMarker);
    public ParkedState? ParkedInfo() => Parked ? Data.Read<ParkedState>(ParkedMarker) : null;
    public bool Untouched(InstalledState s)
    {
        // Unlike Verify, missing files are accepted here; only a null file list, an unowned name
        // or a present file with a different hash makes the state count as touched.
        if (s.files == null) return false;
        foreach (var pair in s.files)
        {
            string p = Path.Combine(Managed(s.subfolder), pair.Key);
            if (!Data.Owned(pair.Key) || (File.Exists(p) && !string.Equals(Data.Hash(p), pair.Value, StringComparison.OrdinalIgnoreCase))) return false;
        }
        return true;
    }
    public bool AllMissing(InstalledState s)
    {
        // Also returns true for an empty file list.
        foreach (var name in s.files.Keys) if (File.Exists(Path.Combine(Managed(s.subfolder), name))) return false;
        return true;
    }
    public void Disable()
    {
        StopCheck(); NoLinks();
        Data.Require(Directory.Exists(Work) && State() != null, "Сборка ещё не установлена лаунчером.");
        using var lockFile = new FileStream(Path.Combine(Work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Recover(); DisableCore();
    }
    public void Enable()
    {
        StopCheck(); NoLinks();
        Data.Require(Parked, "Моды не отключены.");
        using var lockFile = new FileStream(Path.Combine(Work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        EnableCore();
    }
    void DisableCore()
    {
        // Calling Disable again while parked just logs and returns.
        if (Parked) { Log("Моды уже отключены."); return; }
        var s = State();
        Data.Require(s != null && s.subfolder, "Сборка не установлена лаунчером (или старая установка в корне Paks — сначала «Откатить версию»).");
        Data.Require(Untouched(s), "Файлы сборки изменены вне лаунчера. Нажмите «Синхронизировать», затем повторите.");
        Data.Require(!AllMissing(s!), "Файлов сборки в игре нет — отключать нечего.");
        string managed = Managed(true);
        Directory.CreateDirectory(ParkedDir);
        Data.Require((File.GetAttributes(ParkedDir) & FileAttributes.ReparsePoint) == 0, "Папка хранения — ссылка/junction.");
        // Clears copies left by an earlier park under the same names, so the moves below cannot
        // collide.
        foreach (var name in s!.files.Keys)
        {
            Data.Require(Data.Owned(name), "Недопустимое имя файла.");
            string leftover = Path.Combine(ParkedDir, name);
            if (File.Exists(leftover)) File.Delete(leftover);
        }
        var parked = new Dictionary<string, string>();
        // Only files present right now are parked, each with its recorded hash.
        foreach (var pair in s.files)
            if (File.Exists(Path.Combine(managed, pair.Key))) parked[pair.Key] = pair.Value;
        // The marker is written before any move, so an interrupted disable still leaves a record;
        // EnableCore accepts each file from either folder.
        Data.Write(ParkedMarker, new ParkedState { version = s.version, files = parked });
        foreach (var name in parked.Keys)
            File.Move(Path.Combine(managed, name), Path.Combine(ParkedDir, name));
        // The mods subfolder is removed only when it is left empty.
        if (Directory.Exists(managed) && Directory.GetFileSystemEntries(managed).Length == 0) Directory.Delete(managed);
        Log("Моды отключены: " + parked.Count + " файлов перенесено в " + ParkedDir);
    }
    void EnableCore()
    {
        var state = ParkedInfo();
        Data.Require(state != null && state.files != null, "Моды не отключены.");
        string managed = Managed(true);
        Directory.CreateDirectory(managed);
        // The first pass moves nothing: a file already in the game must match its hash, otherwise
        // the parked copy must exist and match.
        foreach (var pair in state!.files)
        {
            Data.Require(Data.Owned(pair.Key), "Недопустимое имя файла.");
            string src = Path.Combine(ParkedDir, pair.Key);
            string dst = Path.Combine(managed, pair.Key);
            if (File.Exists(dst))
                Data.Require(string.Equals(Data.Hash(dst), pair.Value, StringComparison.OrdinalIgnoreCase), "В папке игры уже лежит другой файл " + pair.Key + ". Нажмите «Синхронизировать».");
            else
                Data.Require(File.Exists(src) && string.Equals(Data.Hash(src), pair.Value, StringComparison.OrdinalIgnoreCase), "Сохранённый файл отсутствует или повреждён: " + pair.Key + ". Нажмите «Синхронизировать» — сборка загрузится заново.");
        }
        // Parked copies move back only where the game has none; when both exist, the parked
        // duplicate is deleted.
        foreach (var pair in state.files)
        {
            string src = Path.Combine(ParkedDir, pair.Key);
            string dst = Path.Combine(managed, pair.Key);
            if (!File.Exists(dst)) File.Move(src, dst);
            else if (File.Exists(src)) File.Delete(src);
        }
        // The marker is deleted last, so a failure earlier leaves the mods counted as parked.
        File.Delete(ParkedMarker);
        Log("Моды возвращены в игру: " + state.files.Count + " файлов.");
    }
    void DiscardParked()
    {
        ParkedState? state = null;
        // An unreadable marker is ignored here; the marker itself is still deleted below.
        try { state = ParkedInfo(); } catch { }
        if (state != null && state.files != null)
            foreach (var name in state.files.Keys)
                if (Data.Owned(name) && File.Exists(Path.Combine(ParkedDir, name))) File.Delete(Path.Combine(ParkedDir, name));
        if (File.Exists(ParkedMarker)) File.Delete(ParkedMarker);
    }
    public void Recover()
    {
        if (!Directory.Exists(Transactions)) return;
        // Every transaction folder is scanned; folders without a journal and journals not pending
        // are skipped, and the stopped check runs before each restore.
        foreach (string tx in Directory.GetDirectories(Transactions))
        {
            string j = Path.Combine(tx, "journal.json");
            if (File.Exists(j))
            {
                var journal = Data.Read<Journal>(j);
                if (journal.status == "pending") { StopCheck(); Restore(tx, journal); Log("Восстановлена незавершённая установка."); }
            }
        }
    }
    public void Rollback()
    {
        StopCheck(); NoLinks(); Data.Require(Directory.Exists(Work), "Нет установки для отката.");
        Data.Require(!Parked, "Моды сейчас отключены. Сначала нажмите «Вернуть моды».");
        using var lockFile = new FileStream(Path.Combine(Work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Recover();
        // Folders are sorted newest first by their timestamp prefix; the first applied journal is
        // restored and the method returns, so each call undoes only the newest applied commit.
        var transactions = Directory.GetDirectories(Transactions); Array.Sort(transactions, StringComparer.Ordinal); Array.Reverse(transactions);
        foreach (string folder in transactions)
        { string j = Path.Combine(folder, "journal.json"); if (!File.Exists(j)) continue; var tx = Data.Read<Journal>(j); if (tx.status == "applied") { Restore(folder, tx); Log("Предыдущие файлы восстановлены."); return; } }
        // Reached when no transaction is still marked applied.
        throw new InvalidOperationException("Нет резервной копии для отката.");
    }
}
