/*
 * Holds the selected interface language and offers two lookups. L picks one of three literal
 * strings by Current. Tr turns Russian messages from the core into English or Spanish, trying the
 * table entries in order and then two build-number patterns. Current starts from the OS UI culture
 * through Default and can be reassigned; Valid checks a candidate code.
 */
using System;
using System.Globalization;

namespace Calbelio.Launcher;

/// <summary>
/// Three interface languages: ru, en, es. The UI uses L(ru, en, es); messages coming from the
/// core go through Tr. Start falls back to ru for system languages we ship no
/// translation for (uk/be/kk).
/// </summary>
public static class Lang
{
    /// <summary>
    /// Valid checks membership here, so matching is exact and "EN" is rejected.
    /// </summary>
    public static readonly string[] All = ["ru", "en", "es"];
    /// <summary>
    /// Read by every L and Tr call. Set it only to a value Valid accepts: L treats any other value
    /// as ru, while Tr's table treats it as en.
    /// </summary>
    public static string Current = Default();

    /// <summary>
    /// Examples: uk-UA gives "uk" and maps to ru, es-MX gives es, de-DE gives en; a failure to read
    /// the culture also yields en.
    /// </summary>
    public static string Default()
    {
        string two;
        try { two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; }
        catch { two = "en"; }
        return two switch
        {
            "ru" or "uk" or "be" or "kk" => "ru",
            "es" => "es",
            _ => "en",
        };
    }

    public static bool Valid(string l) => Array.IndexOf(All, l) >= 0;

    /// <summary>
    /// Arguments come in ru, en, es order; any Current other than en or es returns the Russian one.
    /// </summary>
    public static string L(string ru, string en, string es) =>
        Current switch
        {
            "en" => en,
            "es" => es,
            _ => ru,
        };

    // Exact-message / prefix translations of the strings the Core emits (Russian originals).
    // Prefix entries apply to messages built from the Russian stem plus a live suffix.
    private static readonly (string ru, string en, string es, bool prefix)[] core =
    [
        ("Нужна новая версия лаунчера.", "A newer launcher version is required.", "Se necesita una versión más nueva del launcher.", false),
        ("Выберите папку SCUM кнопкой «Выбрать…».", "Choose the SCUM folder with “Browse…”.", "Elige la carpeta de SCUM con «Elegir…».", false),
        ("Укажите полный путь к папке SCUM или выберите её кнопкой «Выбрать…».", "Enter the full path to the SCUM folder or pick it with “Browse…”.", "Escribe la ruta completa de SCUM o elígela con «Elegir…».", false),
        ("Не удалось прочитать путь. Выберите папку SCUM кнопкой «Выбрать…».", "Couldn't read the path. Choose the SCUM folder with “Browse…”.", "No se pudo leer la ruta. Elige la carpeta de SCUM con «Elegir…».", false),
        ("Этот путь не поддерживается. Выберите папку SCUM кнопкой «Выбрать…».", "This path isn't supported. Choose the SCUM folder with “Browse…”.", "Esta ruta no es compatible. Elige la carpeta de SCUM con «Elegir…».", false),
        ("Путь слишком длинный. Выберите корневую папку SCUM.", "The path is too long. Choose the SCUM root folder.", "La ruta es demasiado larga. Elige la carpeta raíz de SCUM.", false),
        ("Выбери папку SCUM, внутри которой находится SCUM\\Content\\Paks.", "Choose the SCUM folder that contains SCUM\\Content\\Paks.", "Elige la carpeta de SCUM que contiene SCUM\\Content\\Paks.", false),
        ("Не найден Steam appmanifest установленной игры (SCUM должна быть установлена через Steam на этом ПК).", "Steam's appmanifest for the installed game wasn't found (SCUM must be installed through Steam on this PC).", "No se encontró el appmanifest de Steam del juego instalado (SCUM debe estar instalado con Steam en este PC).", false),
        ("Steam Build ID не найден.", "Steam Build ID not found.", "No se encontró el Steam Build ID.", false),
        ("Steam ещё не завершил установку/обновление SCUM.", "Steam hasn't finished installing/updating SCUM yet.", "Steam aún no terminó de instalar/actualizar SCUM.", false),
        ("Закрой SCUM и сервер перед изменением файлов.", "Close SCUM before changing files.", "Cierra SCUM antes de cambiar archivos.", false),
        ("Папка синхронизации содержит ссылку/junction. Выбери фактическую папку.", "The game folder contains a link/junction. Choose the real folder.", "La carpeta del juego contiene un enlace/junction. Elige la carpeta real.", false),
        ("Подтверди установку экспериментальной сборки.", "Confirm installing the experimental build.", "Confirma la instalación de la versión experimental.", false),
        ("Обнаружена старая установка в корне Paks. Нажмите «Откатить версию», затем повторите синхронизацию.", "An old install was found in the Paks root. Press “Roll back”, then sync again.", "Hay una instalación antigua en la raíz de Paks. Pulsa «Revertir versión» y vuelve a sincronizar.", false),
        ("Установленные файлы изменены вне лаунчера. Обновление остановлено, чтобы сохранить изменения.", "Installed files were changed outside the launcher. The update stopped to keep the changes.", "Los archivos instalados se cambiaron fuera del launcher. La actualización se detuvo para conservar los cambios.", false),
        ("Нельзя однозначно получить исходный реестр: проверь файлы игры и наличие других модов.", "Can't read the original registry reliably: verify the game files in Steam and check for other mods.", "No se puede leer el registro original con seguridad: verifica los archivos del juego en Steam y revisa si hay otros mods.", false),
        ("Steam изменил версию игры во время подготовки. Повтори проверку после обновления Steam.", "Steam changed the game version during preparation. Try again after Steam finishes updating.", "Steam cambió la versión del juego durante la preparación. Reintenta cuando Steam termine de actualizar.", false),
        ("Подпись манифеста сборки не совпала — файл отклонён.", "The build manifest signature didn't match — file rejected.", "La firma del manifiesto no coincide: archivo rechazado.", false),
        ("Подпись настроек сервера не совпала — настройки отклонены.", "The server settings signature didn't match — settings rejected.", "La firma de los ajustes del servidor no coincide: ajustes rechazados.", false),
        ("Настройки сервера слишком большие.", "The server settings are too large.", "Los ajustes del servidor son demasiado grandes.", false),
        ("JSON слишком большой.", "The JSON data is too large.", "Los datos JSON son demasiado grandes.", false),
        ("Размер пакета интерфейса не совпал.", "The interface pack size didn't match.", "El tamaño del paquete de interfaz no coincide.", false),
        ("Контрольная сумма пакета интерфейса не совпала.", "The interface pack checksum didn't match.", "La suma de control del paquete de interfaz no coincide.", false),
        ("Пакет интерфейса содержит недопустимый путь.", "The interface pack contains an invalid path.", "El paquete de interfaz contiene una ruta no válida.", false),
        ("В пакете интерфейса нет index.html.", "The interface pack has no index.html.", "El paquete de interfaz no tiene index.html.", false),
        ("Проверка загрузки не пройдена.", "Download check failed.", "La comprobación de la descarga falló.", false),
        ("Проверка дельты не пройдена.", "Delta check failed.", "La comprobación del delta falló.", false),
        ("Сначала откатите старую установку.", "Roll back the old install first.", "Primero revierte la instalación antigua.", false),
        ("Сборка ещё не установлена лаунчером.", "The build isn't installed by the launcher yet.", "El launcher aún no instaló la versión.", false),
        ("Моды не отключены.", "Mods aren't removed.", "Los mods no están quitados.", false),
        ("Моды уже отключены.", "Mods are already removed.", "Los mods ya están quitados.", false),
        ("Файлы сборки изменены вне лаунчера. Нажмите «Синхронизировать», затем повторите.", "Mod files were changed outside the launcher. Press “Verify files”, then try again.", "Los archivos de mods se cambiaron fuera del launcher. Pulsa «Verificar archivos» y reintenta.", false),
        ("Файлов сборки в игре нет — отключать нечего.", "There are no mod files in the game — nothing to remove.", "No hay archivos de mods en el juego: nada que quitar.", false),
        ("Нет установки для отката.", "Nothing to roll back.", "No hay nada que revertir.", false),
        ("Нет резервной копии для отката.", "No backup to roll back to.", "No hay copia de seguridad para revertir.", false),
        ("Моды сейчас отключены. Сначала нажмите «Вернуть моды».", "Mods are removed right now. Restore them first.", "Los mods están quitados. Primero restáuralos.", false),
        ("Предыдущие файлы восстановлены.", "Previous files restored.", "Archivos anteriores restaurados.", false),
        ("Восстановлена незавершённая установка.", "An unfinished install was recovered.", "Se recuperó una instalación sin terminar.", false),
        ("Отключённые моды возвращены перед обновлением.", "Removed mods were restored before the update.", "Los mods quitados se restauraron antes de actualizar.", false),
        ("Файлы сборки не найдены в игре — устанавливаем заново.", "Mod files not found in the game — installing again.", "No se encontraron los mods en el juego: se instalan de nuevo.", false),
        ("Часть файлов сборки удалена — недостающее загрузится заново.", "Some mod files were deleted — the missing ones will download again.", "Faltan algunos archivos de mods: se descargarán de nuevo.", false),
        ("Проверка локальных PAK и сборка реестра…", "Checking local PAK files and building the registry…", "Comprobando los PAK locales y creando el registro…", false),
        ("Синхронизация завершена: ", "Sync finished: ", "Sincronización terminada: ", true),
        ("Уже есть, не качаем: ", "Already here, not downloading: ", "Ya está, no se descarga: ", true),
        ("Контрольная сумма загрузки не совпала: ", "Download checksum mismatch: ", "La suma de control de la descarga no coincide: ", true),
        ("Загрузка больше ожидаемого размера: ", "Download is larger than expected: ", "La descarga es mayor de lo esperado: ", true),
        ("Сохранённый файл отсутствует или повреждён: ", "A saved file is missing or damaged: ", "Falta un archivo guardado o está dañado: ", true),
        ("В папке игры уже лежит другой файл ", "The game folder already has a different file ", "La carpeta del juego ya tiene otro archivo ", true),
        ("Файл с таким именем уже существует и не принадлежит этой установке лаунчера: ", "A file with this name already exists and doesn't belong to this launcher install: ", "Ya existe un archivo con este nombre que no pertenece a esta instalación: ", true),
        ("Файл изменён после обновления; автоматический откат остановлен: ", "A file changed after the update; automatic rollback stopped: ", "Un archivo cambió tras la actualización; la reversión automática se detuvo: ", true),
        ("Моды отключены: ", "Mods removed: ", "Mods quitados: ", true),
        ("Моды возвращены в игру: ", "Mods restored: ", "Mods restaurados: ", true),
        ("Загружено из локальной сети: ", "Downloaded from the local network: ", "Descargado desde la red local: ", true),
        ("Загрузка ", "Downloading ", "Descargando ", true),
    ];

    /// <summary>
    /// Anchored at both ends, so only the complete sentence matches; group 1 is the build token up
    /// to the next whitespace.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex sameBuild =
        new("^Сборка (\\S+) уже установлена, файлы в порядке\\.$");
    /// <summary>
    /// Anchored only at the start; whatever follows the matched stem is dropped and replaced by the
    /// fixed translated sentence.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex unsupported =
        new("^Сборка SCUM (\\S+) не поддерживается этим релизом");

    /// <summary>
    /// Null, empty or Russian-mode input is returned unchanged; other text goes through the table,
    /// then the two patterns.
    /// </summary>
    public static string Tr(string text)
    {
        if (string.IsNullOrEmpty(text) || Current == "ru") return text;
        foreach (var (ru, en, es, prefix) in core)
        {
            // The first matching entry wins, so a longer stem must come before a shorter one it
            // starts with: "Загрузка больше ожидаемого размера: " sits above the bare "Загрузка ".
            // A prefix match keeps the suffix verbatim, so "Моды отключены: 3" becomes "Mods
            // removed: 3".
            if (prefix ? text.StartsWith(ru, StringComparison.Ordinal) : text == ru)
                return (Current == "es" ? es : en) + (prefix ? text[ru.Length..] : "");
        }
        // Messages with a build number inside them.
        var m = sameBuild.Match(text);
        // "Сборка 1.2.3 уже установлена, файлы в порядке." becomes "Build 1.2.3 is already
        // installed, files are fine."
        if (m.Success)
            return L("",
                "Build " + m.Groups[1].Value + " is already installed, files are fine.",
                "La versión " + m.Groups[1].Value + " ya está instalada, los archivos están bien.");
        var u = unsupported.Match(text);
        if (u.Success)
            return L("",
                "SCUM build " + u.Groups[1].Value + " isn't supported by this release. Update the game in Steam or wait for a compatible release.",
                "La build " + u.Groups[1].Value + " de SCUM no es compatible con esta versión. Actualiza el juego en Steam o espera una versión compatible.");
        // Text that matches nothing stays in Russian.
        return text;
    }
}
