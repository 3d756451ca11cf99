/*
 * Maps language codes, tags, names and a model's detection answers onto the fixed set of supported
 * ISO 639-1 codes. Table is the single source: Names, ByName and NameWord are all built from it
 * when the type initializes, and static initializers run in textual order, so Table must stay
 * declared above them. Normalize does every lookup, and ParseDetection first reduces a free-text
 * answer to something Normalize can read.
 */
using System.Text.RegularExpressions;

namespace SelriTo.Core.AI;

/// <summary>The languages the copilot translates and detects, by ISO 639-1 code.</summary>
public static class AiLanguages
{
    // code, English name, native name
    private static readonly (string Code, string Name, string Native)[] Table =
    [
        ("en", "English", "English"), ("de", "German", "Deutsch"), ("fr", "French", "Français"),
        ("es", "Spanish", "Español"), ("it", "Italian", "Italiano"), ("pt", "Portuguese", "Português"),
        ("nl", "Dutch", "Nederlands"), ("pl", "Polish", "Polski"), ("sv", "Swedish", "Svenska"),
        ("da", "Danish", "Dansk"), ("no", "Norwegian", "Norsk"), ("fi", "Finnish", "Suomi"),
        ("cs", "Czech", "Čeština"), ("sk", "Slovak", "Slovenčina"), ("hu", "Hungarian", "Magyar"),
        ("ro", "Romanian", "Română"), ("bg", "Bulgarian", "Български"), ("hr", "Croatian", "Hrvatski"),
        ("sr", "Serbian", "Српски"), ("sl", "Slovenian", "Slovenščina"), ("el", "Greek", "Ελληνικά"),
        ("tr", "Turkish", "Türkçe"), ("ru", "Russian", "Русский"), ("uk", "Ukrainian", "Українська"),
        ("lt", "Lithuanian", "Lietuvių"), ("lv", "Latvian", "Latviešu"), ("et", "Estonian", "Eesti"),
        ("ca", "Catalan", "Català"), ("ar", "Arabic", "العربية"), ("he", "Hebrew", "עברית"),
        ("fa", "Persian", "فارسی"), ("hi", "Hindi", "हिन्दी"), ("bn", "Bengali", "বাংলা"),
        ("ur", "Urdu", "اردو"), ("th", "Thai", "ไทย"), ("vi", "Vietnamese", "Tiếng Việt"),
        ("id", "Indonesian", "Bahasa Indonesia"), ("ms", "Malay", "Bahasa Melayu"), ("tl", "Filipino", "Filipino"),
        ("sw", "Swahili", "Kiswahili"), ("zh", "Chinese", "中文"), ("ja", "Japanese", "日本語"), ("ko", "Korean", "한국어"),
    ];

    /// <summary>
    /// Variant codes folded onto table codes; applied only to the primary subtag, after the name
    /// lookup has failed.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["nb"] = "no", ["nn"] = "no", ["iw"] = "he", ["in"] = "id", ["fil"] = "tl", ["jw"] = "id",
    };

    /// <summary>Supported languages: code → English name.</summary>
    public static IReadOnlyDictionary<string, string> Names { get; } =
        Table.ToDictionary(t => t.Code, t => t.Name, StringComparer.Ordinal);

    /// <summary>
    /// English and native names, lowered, both point to the code; where the two are the same word
    /// ("english", "filipino"), DistinctBy keeps one key so ToDictionary does not throw on the
    /// repeat.
    /// </summary>
    private static readonly Dictionary<string, string> ByName = Table
        .SelectMany(t => new[] { (Key: t.Name.ToLowerInvariant(), t.Code), (Key: t.Native.ToLowerInvariant(), t.Code) })
        .DistinctBy(x => x.Key)
        .ToDictionary(x => x.Key, x => x.Code, StringComparer.Ordinal);

    /// <summary>
    /// A supported code for a code, tag, culture or Accept-Language value ("de", "pt_BR",
    /// "en-US,en;q=0.9") or a language name ("German", "Deutsch"); null when not supported.
    /// </summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var v = value.Trim().ToLowerInvariant();
        // Only the first Accept-Language entry counts: "en-US,en;q=0.9" becomes "en-us".
        var cut = v.IndexOfAny([',', ';']);
        if (cut >= 0) v = v[..cut].Trim();
        if (v.Length == 0) return null;
        // Names are tried before codes, so "deutsch" gives "de".
        if (ByName.TryGetValue(v, out var named)) return named;

        // "pt_br" becomes "pt-br", then "pt"; "nb-no" gives "nb", which the alias turns into "no".
        var primary = v.Replace('_', '-').Split('-')[0];
        if (Aliases.TryGetValue(primary, out var alias)) primary = alias;
        return Names.ContainsKey(primary) ? primary : null;
    }

    /// <summary>The English name of a supported code; an unknown code is returned as it is.</summary>
    public static string NameOf(string code)
        => Names.TryGetValue(code, out var name) ? name : code;

    /// <summary>
    /// English names only, each as a whole word; native names are left to ByName.
    /// </summary>
    private static readonly Regex NameWord = new(
        @"\b(" + string.Join("|", Table.Select(t => Regex.Escape(t.Name.ToLowerInvariant()))) + @")\b",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures a two- or three-letter word after "code" or "language": "language: es" gives "es",
    /// while "language is german" fails, because "ger" is followed by a letter rather than a word
    /// boundary.
    /// </summary>
    private static readonly Regex CodeAfterLabel = new(
        @"\b(?:code|language)\s*(?:is|:|=)?\s*[""'`]?([a-z]{2,3})\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads the model's answer to a detection prompt ("de", "`fr`", "Language: es",
    /// "The text is German."); null for "unknown" or anything unsupported.
    /// </summary>
    public static string? ParseDetection(string? output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        // Only the first non-empty line is read.
        var line = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        var cleaned = line.Trim('"', '\'', '`', '*', '.', ' ', '[', ']', '(', ')').ToLowerInvariant();
        if (cleaned.Length == 0 || cleaned.Contains("unknown") || cleaned is "und" or "none") return null;

        // A single word goes straight to Normalize, for example "`fr`" trimmed to "fr".
        if (!cleaned.Contains(' ')) return Normalize(cleaned);

        var label = CodeAfterLabel.Match(cleaned);
        if (label.Success && Normalize(label.Groups[1].Value) is { } code) return code;
        var name = NameWord.Match(cleaned);
        // "the text is german" falls through to NameWord and gives "de"; the last try, the whole
        // line, catches multi-word native names such as "bahasa indonesia".
        return name.Success ? Normalize(name.Groups[1].Value) : Normalize(cleaned);
    }
}
