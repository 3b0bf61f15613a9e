namespace Calbelio.Launcher;

// Плоский файл-лог для поддержки: один файл на сутки, файлы старше 7 суток удаляем
public static class FileLog
{
    private static readonly object gate = new();
    private static string dir;

    // Вызывать один раз при старте, до первой записи, каталог создаст сам
    public static void Init(string folder)
    {
        dir = folder;
        Directory.CreateDirectory(dir);
        try
        {
            // Files are pruned by last write time, so any log untouched for over 7 days is
            // removed.
            foreach (string f in Directory.GetFiles(dir, "launcher-*.log"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-7))
                    File.Delete(f);
        }
        catch { /* чистка прошлого не должна ронять запуск */ }
    }

    /// <summary>
    /// Before Init this points at the temp folder, though Write drops the entry anyway.
    /// </summary>
    public static string Current
        => Path.Combine(dir ?? Path.GetTempPath(),
            "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

    public static void Write(string text)
    {
        // Writes made before Init are silently discarded.
        if (dir == null) return;
        lock (gate)
        {
            try { File.AppendAllText(Current, DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine); }
            catch { /* лог не главное: нет файла, занят - не мешаем основному коду */ }
        }
    }

    // Хвост логов до maxBytes для «скопировать отчёт»
    public static string Tail(int maxBytes)
    {
        if (dir == null) return "";
        string[] files = Directory.GetFiles(dir, "launcher-*.log");
        // Names carry yyyyMMdd, so an ordinal sort is chronological and the loop below walks
        // newest first.
        Array.Sort(files, StringComparer.Ordinal);
        var parts = new List<string>();
        int left = maxBytes;
        for (int i = files.Length - 1; i >= 0 && left > 0; i--)
        {
            string text;
            lock (gate)
            {
                try { text = File.ReadAllText(files[i]); }
                catch { continue; }
            }
            // Keeps the end of the file, where the latest lines are.
            if (text.Length > left)
                text = text.Substring(text.Length - left);
            // Inserting at the front keeps the report in oldest-to-newest order.
            parts.Insert(0, "=== " + Path.GetFileName(files[i]) + "\n" + text);
            left -= text.Length;
        }
        return string.Join("\n", parts);
    }
}
