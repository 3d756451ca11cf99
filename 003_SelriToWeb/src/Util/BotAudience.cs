using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// Chatbot audience rules (Chatbot.Audience setting): who the bot answers
/// in the widget, page, department and trigger-mode dimensions.
///
/// Pages are URL patterns with a terminal "/*": "/hc/en-us/*" matches the
/// folder and everything below it — a path that merely starts with the
/// same characters does not. "*" alone matches all pages.
///
/// Stored as JSON in the settings store.
/// </summary>
public static class BotAudience
{
    public const string SettingName = "Chatbot.Audience";
    public const string NoAgents = "no_agents";
    public const string All = "all";
    public const string OutsideHours = "outside_hours";

    public const int MaxPatterns = 50;
    public const int MaxPatternLength = 200;

    public sealed record Config(string Mode, IReadOnlyList<string> Pages, IReadOnlyList<string> Departments)
    {
        /// <summary>Nothing stored: the default behaviour.</summary>
        public static readonly Config Default = new(NoAgents, Array.Empty<string>(), Array.Empty<string>());
    }

    public sealed record Decision(bool Offer, bool First);

    /// <summary>Parses the stored JSON; anything malformed or missing is the
    /// default, never an empty lockout.</summary>
    public static Config Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Config.Default;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Config.Default;
            var mode = root.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            // An unknown or missing mode becomes no_agents, while pages and departments are still
            // kept.
            if (mode is not (NoAgents or All or OutsideHours)) mode = NoAgents;
            return new Config(mode!, Strings(root, "pages"), Strings(root, "departments"));
        }
        catch (JsonException)
        {
            return Config.Default;
        }
    }

    /// <summary>Validates an admin submission before storing it. Null when
    /// accepted, otherwise the message for the operator.</summary>
    public static string? Validate(string? mode, IReadOnlyList<string>? pages, IReadOnlyList<string>? departments)
    {
        if (mode is not (NoAgents or All or OutsideHours))
            return "mode must be no_agents, all or outside_hours.";
        // A null list counts as empty. Both lists share the one limit of 50.
        if ((pages?.Count ?? 0) > MaxPatterns || (departments?.Count ?? 0) > MaxPatterns)
            return $"At most {MaxPatterns} pages and {MaxPatterns} departments.";

        foreach (var p in pages ?? Array.Empty<string>())
            if (string.IsNullOrWhiteSpace(p) || p.Length > MaxPatternLength)
                return $"Each page pattern must be 1 to {MaxPatternLength} characters.";

        foreach (var d in departments ?? Array.Empty<string>())
            if (string.IsNullOrWhiteSpace(d) || d.Length > 100)
                return "Each department must be 1 to 100 characters.";

        return null;
    }

    public static string Serialize(string mode, IReadOnlyList<string>? pages, IReadOnlyList<string>? departments)
        => JsonSerializer.Serialize(new
        {
            mode,
            pages = (pages ?? Array.Empty<string>()).Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToArray(),
            departments = (departments ?? Array.Empty<string>()).Select(d => d.Trim()).Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
        });

    /// <summary>
    /// The gate itself. <paramref name="page"/> and
    /// <paramref name="department"/> are whatever the widget declared;
    /// <paramref name="withinHours"/> is whether the current time falls
    /// within business hours.
    /// </summary>
    public static Decision Decide(Config config, bool withinHours, string? page, string? department)
    {
        // An empty list means no restriction. A non-empty list refuses any page that matches none
        // of its patterns, including a missing page.
        if (config.Pages.Count > 0 && !config.Pages.Any(p => PageMatches(p, page)))
            return new Decision(false, false);

        // When departments are configured, a visitor declaring none is refused.
        if (config.Departments.Count > 0 &&
            (string.IsNullOrWhiteSpace(department) ||
             !config.Departments.Any(d => string.Equals(d.Trim(), department.Trim(), StringComparison.OrdinalIgnoreCase))))
            return new Decision(false, false);

        return config.Mode switch
        {
            All => new Decision(true, true),
            OutsideHours => new Decision(!withinHours, false),
            _ => new Decision(true, false),
        };
    }

    public static bool PageMatches(string pattern, string? page)
    {
        if (string.IsNullOrWhiteSpace(page)) return false;
        page = page.Trim();
        // A full http(s) URL is reduced to its path, so a pattern applies on any host.
        if (Uri.TryCreate(page, UriKind.Absolute, out var parsed) &&
            parsed.Scheme is "http" or "https")
        {
            page = parsed.AbsolutePath;
        }

        var path = page;
        var cut = path.IndexOfAny(['?', '#']);
        if (cut >= 0) path = path[..cut];
        var pat = pattern.Trim();
        if (Uri.TryCreate(pat, UriKind.Absolute, out parsed) &&
            parsed.Scheme is "http" or "https")
        {
            pat = parsed.AbsolutePath;
        }
        if (!pat.StartsWith('/') && !pat.StartsWith('*')) pat = "/" + pat;

        path = Normalize(path);
        pat = pat.EndsWith("/*", StringComparison.Ordinal) ? pat : Normalize(pat);

        var regex = "^" + string.Join(".*", pat.Split('*').Select(Regex.Escape)) + "$";
        if (Regex.IsMatch(path, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)))
            return true;

        // "/hc/*" also covers the folder itself ("/hc").
        return pat.EndsWith("/*", StringComparison.Ordinal) &&
               string.Equals(path, Normalize(pat[..^2]), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The root "/" is kept, and trailing slashes are otherwise dropped, so "/hc/" and "/hc"
    /// compare equal.
    /// </summary>
    private static string Normalize(string path)
        => path.Length <= 1 ? path : path.TrimEnd('/');

    private static IReadOnlyList<string> Strings(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return arr.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!.Trim())
            .Where(s => s.Length > 0 && s.Length <= MaxPatternLength)
            .Take(MaxPatterns)
            .ToList();
    }
}
