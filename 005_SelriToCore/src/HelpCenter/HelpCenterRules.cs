using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SelriTo.Core.HelpCenter;

/// <summary>Rules of the help center shared by the server and the dashboard.</summary>
public static partial class HelpCenterRules
{
    private const int MaxSearchTerms = 8;

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "as", "at", "be", "by", "can", "do", "for", "from", "how", "i", "in", "is",
        "it", "my", "of", "on", "or", "the", "to", "what", "with", "you",
    };

    /// <summary>
    /// The lower-cased words of a search text, without punctuation, stop-words and repeats,
    /// at most eight. An empty list means there is nothing to search for.
    /// </summary>
    public static IReadOnlyList<string> SearchTerms(string? text)
    {
        var terms = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return terms;
        var word = new StringBuilder();
        void Flush()
        {
            if (word.Length == 0) return;
            var w = word.ToString();
            word.Clear();
            if (!StopWords.Contains(w) && !terms.Contains(w) && terms.Count < MaxSearchTerms) terms.Add(w);
        }
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) word.Append(ch);
            else Flush();
        }
        Flush();
        return terms;
    }

    private const int MaxLocales = 12;

    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex SlugPattern();

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex ColorPattern();

    /// <summary>Article statuses: only published articles are public.</summary>
    public static bool IsValidStatus(string? status) => status is "draft" or "published" or "archived";

    /// <summary>A colour written as #rrggbb (either case).</summary>
    public static bool IsValidColor(string? color) => color != null && ColorPattern().IsMatch(color);

    /// <summary>Lowercase ASCII letters and digits in runs joined by single hyphens, 1 to
    /// <paramref name="max"/> characters.</summary>
    public static bool IsValidSlug(string? slug, int max) =>
        !string.IsNullOrEmpty(slug) && slug.Length <= max && SlugPattern().IsMatch(slug);

    /// <summary>
    /// A slug made from a title: accents dropped, lowercased, every run of other characters one
    /// hyphen, cut to <paramref name="max"/>. Null when nothing usable is left (for example a title
    /// written only in a non-Latin script).
    /// </summary>
    public static string? Slugify(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text) || max < 1) return null;
        var sb = new StringBuilder();
        foreach (var ch in text.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(ch);
            else if (ch is 'ß') sb.Append("ss");
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var slug = sb.ToString().Trim('-');
        if (slug.Length > max) slug = slug[..max].TrimEnd('-');
        return slug.Length == 0 ? null : slug;
    }

    /// <summary>
    /// A locale code in its usual spelling ("EN" → "en", "pt_br" → "pt-BR", "zh-hant" → "zh-Hant"):
    /// a 2–3 letter language, then script (4 letters) or region (2 letters or 3 digits) parts.
    /// Null when the text is not such a code.
    /// </summary>
    public static string? NormalizeLocale(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var parts = code.Trim().Replace('_', '-').Split('-');
        if (parts[0].Length is < 2 or > 3 || !parts[0].All(char.IsAsciiLetter)) return null;
        var sb = new StringBuilder(parts[0].ToLowerInvariant());
        foreach (var part in parts.Skip(1))
        {
            if (part.Length == 4 && part.All(char.IsAsciiLetter))
                sb.Append('-').Append(char.ToUpperInvariant(part[0])).Append(part[1..].ToLowerInvariant());
            else if (part.Length == 2 && part.All(char.IsAsciiLetter)) sb.Append('-').Append(part.ToUpperInvariant());
            else if (part.Length == 3 && part.All(char.IsAsciiDigit)) sb.Append('-').Append(part);
            else return null;
        }
        return sb.Length <= 15 ? sb.ToString() : null;
    }

    /// <summary>
    /// A portal's locales from its stored list (separated by commas, semicolons or spaces): the
    /// default first, then the others in order, normalised, without invalid codes or repeats,
    /// at most twelve.
    /// </summary>
    public static IReadOnlyList<string> ParseLocales(string? locales, string? defaultLocale)
    {
        var list = new List<string>();
        var candidates = new[] { defaultLocale ?? "" }
            .Concat((locales ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        foreach (var code in candidates)
        {
            if (NormalizeLocale(code) is { } locale && !list.Contains(locale) && list.Count < MaxLocales)
                list.Add(locale);
        }
        return list;
    }

    /// <summary>
    /// The locale to serve for a requested one: the requested locale when the portal has it,
    /// else the portal's first locale in the same language ("fr-CA" → "fr"), else the default.
    /// </summary>
    public static string ResolveLocale(string? requested, IReadOnlyList<string> locales, string defaultLocale)
    {
        if (NormalizeLocale(requested) is not { } wanted) return defaultLocale;
        if (locales.Contains(wanted)) return wanted;
        var language = wanted.Split('-')[0];
        return locales.FirstOrDefault(l => l.Split('-')[0] == language) ?? defaultLocale;
    }

    /// <summary>
    /// A custom domain as a bare, lowercase host name ("Help.Example.com." → "help.example.com"),
    /// or null when the text carries a scheme, port, path or anything else that is not a DNS
    /// name with at least two labels. IP addresses and single-label names are refused.
    /// </summary>
    public static string? NormalizeHost(string? text)
    {
        var host = text?.Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(host)) return null;
        try { host = new IdnMapping().GetAscii(host); }
        catch (ArgumentException) { return null; }
        if (host.Length > 200) return null;
        var labels = host.Split('.');
        if (labels.Length < 2 || labels[^1].All(char.IsAsciiDigit)) return null;
        foreach (var label in labels)
        {
            if (label.Length is < 1 or > 63 || label[0] == '-' || label[^1] == '-') return null;
            if (!label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')) return null;
        }
        return host;
    }

    /// <summary>
    /// How well an article matches a search: a title hit weighs most, body hits add with
    /// diminishing returns, and the whole query appearing as written adds a bonus. Zero when no
    /// term appears at all.
    /// </summary>
    public static double Score(string? title, string? body, IReadOnlyList<string> terms, string? query)
    {
        var t = (title ?? "").ToLowerInvariant();
        var b = (body ?? "").ToLowerInvariant();
        double score = 0;
        foreach (var term in terms)
        {
            if (t.Contains(term, StringComparison.Ordinal)) score += 3;
            var hits = Occurrences(b, term, 20);
            if (hits > 0) score += 1 + Math.Log(hits);
        }
        if (score == 0) return 0;
        var phrase = (query ?? "").Trim().ToLowerInvariant();
        if (terms.Count > 1 && phrase.Length > 0)
        {
            if (t.Contains(phrase, StringComparison.Ordinal)) score += 4;
            else if (b.Contains(phrase, StringComparison.Ordinal)) score += 2;
        }
        return score;
    }

    private static int Occurrences(string text, string term, int cap)
    {
        var n = 0;
        for (var i = text.IndexOf(term, StringComparison.Ordinal); i >= 0 && n < cap;
             i = text.IndexOf(term, i + term.Length, StringComparison.Ordinal))
            n++;
        return n;
    }

    /// <summary>
    /// Up to <paramref name="max"/> characters of plain text around the first term found (the
    /// start of the text when none is), cut at word boundaries and marked with "…" where cut.
    /// </summary>
    public static string Excerpt(string? text, IReadOnlyList<string> terms, int max)
    {
        var plain = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (plain.Length <= max) return plain;
        var first = terms.Select(term => plain.IndexOf(term, StringComparison.OrdinalIgnoreCase))
                         .Where(i => i >= 0).DefaultIfEmpty(0).Min();
        var start = Math.Max(0, Math.Min(first - max / 3, plain.Length - max));
        if (start > 0 && plain.IndexOf(' ', start) is var space and >= 0 && space < first) start = space + 1;
        var end = Math.Min(plain.Length, start + max);
        if (end < plain.Length && plain.LastIndexOf(' ', end - 1, end - start) is var cut and > 0 && cut > start) end = cut;
        return (start > 0 ? "…" : "") + plain[start..end].Trim() + (end < plain.Length ? "…" : "");
    }
}
