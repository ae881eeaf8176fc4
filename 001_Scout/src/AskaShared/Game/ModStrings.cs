/*
 * Looks up the mod's text by key in a JSON table embedded in the assembly; the table maps each key
 * to its text in each language. Init must run first to supply the logger and the prefix, and the
 * table is loaded lazily on the first lookup. A lookup returns the current game language's text,
 * otherwise the English text, otherwise the key itself, warning once for each missing key or
 * key-and-language pair. The formatting overload fills in numbered placeholders and falls back to
 * the unformatted text if the format is bad.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using SandSailorStudio.Localization;

namespace AskaShared.Game;

/// <summary>Our own strings, one language at a time. The language is the game's current one, and a string that
/// language has no text for falls back to English rather than to the bare key.</summary>
public static class ModStrings
{
    private const string FallbackLanguage = "english";

    private static readonly Regex Placeholder = new(@"\{\d+\}");
    /// <summary>
    /// Holds the ids already warned about, either a key alone or key/language, so each gap is
    /// logged only once per session.
    /// </summary>
    private static readonly HashSet<string> _warned = new();
    private static ManualLogSource _log;
    private static string _prefix;
    private static Dictionary<string, Dictionary<string, string>> _table;
    /// <summary>
    /// This is set after a failed load so the resource is never read again, and Table keeps
    /// returning null.
    /// </summary>
    private static bool _loadFailed;

    /// <summary>The logger, and the prefix every message from here is logged under.</summary>
    public static void Init(ManualLogSource log, string logPrefix)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _prefix = logPrefix ?? throw new ArgumentNullException(nameof(logPrefix));
    }

    private static string Lookup(string key)
    {
        // Checking the logger catches a call made before Init, since every fallback below logs
        // through it.
        if (_log == null)
        {
            throw new InvalidOperationException("ModStrings.Get was called before ModStrings.Init.");
        }

        var table = Table();
        if (table == null)
        {
            return key;
        }

        // English is required: without English text, the key is shown even if the current language
        // has its own text.
        if (!table.TryGetValue(key, out var languages) || !languages.TryGetValue(FallbackLanguage, out var english) || string.IsNullOrEmpty(english))
        {
            WarnOnce(key, $"'{key}' has no english text; showing the key");
            return key;
        }

        var language = CurrentLanguage();
        // Empty translations count as missing; for example, if the current language's entry is
        // blank, the English text is returned with a one-time warning for that key and language.
        if (languages.TryGetValue(language, out var translated) && !string.IsNullOrEmpty(translated))
        {
            return translated;
        }

        WarnOnce(key + "/" + language, $"'{key}' has no {language} text; showing english");
        return english;
    }

    /// <summary>The text for <paramref name="key"/> in the current language.</summary>
    public static string Get(string key)
    {
        return Lookup(key);
    }

    /// <summary>The current language's name, the names the table's columns are written in. Without a localization
    /// manager the fallback language is used.</summary>
    private static string CurrentLanguage()
    {
        var localization = LocalizationManager.Instance;
        // Table columns are keyed by the Language enum value's name, and Unknown maps to the
        // fallback language.
        return localization == null ? FallbackLanguage : Name(localization.SystemLanguage);
    }

    private static string Name(Language language) => language == Language.Unknown ? FallbackLanguage : language.ToString();

    /// <summary>Logs a warning once per <paramref name="id"/>.</summary>
    private static void WarnOnce(string id, string message)
    {
        if (_warned.Add(id))
        {
            _log.LogWarning($"{_prefix} {message}");
        }
    }

    /// <summary><c>Get(key)</c>, with the placeholders filled in - <c>{0}</c>, <c>{1}</c>, and so on, the order
    /// <see cref="string.Format(string, object[])"/> reads them in. A string with a bad placeholder is logged and
    /// returned as <see cref="Get(string)"/> has it.</summary>
    public static string Get(string key, params object[] args)
    {
        var text = Lookup(key);
        // With no arguments, formatting is skipped, so braces in the text come back unchanged.
        if (args == null || args.Length == 0)
        {
            return text;
        }

        try
        {
            // A placeholder with no matching argument, or a stray brace, throws FormatException,
            // which is caught below.
            return string.Format(text, args);
        }
        catch (FormatException ex)
        {
            _log.LogWarning($"{_prefix} '{key}' has a bad placeholder: {ex.Message}");
            return text;
        }
    }

    /// <summary>The embedded file, read on the first <see cref="Get(string)"/> rather than in
    /// <see cref="Init(ManualLogSource, string)"/>: a read failure is logged once, and every string then shows its key.</summary>
    private static Dictionary<string, Dictionary<string, string>> Table()
    {
        // Returns the cached table, or null after a failed load, without reading the resource
        // again.
        if (_table is not null || _loadFailed)
        {
            return _table;
        }

        var assembly = Assembly.GetExecutingAssembly();
        // The resource name is the assembly name followed by .Strings.json.
        var resource = assembly.GetName().Name + ".Strings.json";
        try
        {
            using var stream = assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException("the embedded resource '" + resource + "' is missing");
            using var reader = new StreamReader(stream);
            _table = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            _log.LogError($"{_prefix} the string table could not be read, every string shows its key: {ex}");
        }

        return _table;
    }
}
