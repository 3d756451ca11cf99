using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>A team's name, icon and colour as <see cref="TeamRules.Validate"/> normalised them.</summary>
public sealed record CleanTeam(string Name, string? Icon, string Color);

/// <summary>
/// Constraints on a shared team: a short name, an optional emoji or glyph icon, a
/// display colour, and an owner plus members that are agents of the company.
///
/// A team is for routing and tagging, so these are deliberately tight rather than generous.
/// </summary>
public static partial class TeamRules
{
    /// <summary>The longest a team name may be.</summary>
    public const int MaxNameLength = 50;

    /// <summary>The most teams one company may have.</summary>
    public const int MaxTeams = 100;

    /// <summary>The most members one team may have.</summary>
    public const int MaxMembers = 500;

    /// <summary>Shown when a team is created without choosing a colour.</summary>
    public const string DefaultColor = "#64748b";

    /// <summary>A display colour is a full CSS hex colour.</summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex ColorPattern();

    /// <summary>
    /// Validate the text fields of a team before it is saved, returning the message the dashboard
    /// shows and the normalised values. Null <paramref name="icon"/> and <paramref name="color"/>
    /// are allowed and fall back to a sensible default rather than being rejected.
    /// </summary>
    public static string? Validate(string name, string? icon, string? color, out CleanTeam clean)
    {
        // Set before any check so the out parameter is assigned on every return. It holds its
        // values only when the return value is null.
        clean = new CleanTeam("", null, DefaultColor);

        var cleanName = (name ?? "").Trim();
        if (cleanName.Length == 0) return "Give the team a name.";
        if (cleanName.Length > MaxNameLength) return $"The team name must be {MaxNameLength} characters or fewer.";
        // Checked after trimming, so control characters inside the name are rejected but those at
        // either end are removed by the trim.
        if (cleanName.Any(char.IsControl)) return "The team name cannot contain control characters.";

        // The icon is an emoji or a short glyph: never a link to fetch, never markup. The length
        // cap is what keeps it to that — no emoji occupies more than a few UTF-16 units.
        var cleanIcon = string.IsNullOrWhiteSpace(icon) ? null : icon.Trim();
        if (cleanIcon is not null)
        {
            // Both limits apply. A limit of at most two text elements allows one emoji sequence or
            // two characters, and the UTF-16 cap limits long joined sequences that still count as
            // one text element.
            if (new System.Globalization.StringInfo(cleanIcon).LengthInTextElements > 2
                || cleanIcon.Length > 16
                || cleanIcon.Any(char.IsControl))
                return "The icon is one emoji or up to two characters.";
        }

        // A blank colour becomes the default before the pattern check, so the default itself must
        // match the pattern.
        var cleanColor = string.IsNullOrWhiteSpace(color) ? DefaultColor : color.Trim();
        if (!ColorPattern().IsMatch(cleanColor)) return "The colour must look like #1a2b3c.";

        // The colour is lowercased so the same colour is always stored in one form.
        clean = new CleanTeam(cleanName, cleanIcon, cleanColor.ToLowerInvariant());
        return null;
    }

    /// <summary>
    /// Split the requested member list into the ones that are agents of the company (which become a
    /// real <c>selrito_agent_team</c> join) and the ones that are not, so a typo reads as a typo
    /// instead of vanishing. Matching is by agent key, case-insensitively.
    /// </summary>
    public static (List<string> KnownAgents, List<string> UnknownKeys) Members(IEnumerable<string> requested, ISet<string> knownAgents)
    {
        // One canonical spelling per key, because the roster may keep case-distinct agents
        // that collide case-insensitively.
        var canonical = knownAgents
            .GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var known = new List<string>();
        var unknown = new List<string>();
        // Case-insensitive, so "Ann" and "ann" in the request produce one entry. The first
        // spelling met is the one kept for unknown keys.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in requested)
        {
            var key = raw?.Trim();
            if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;
            // Known agents are stored in their roster spelling, not the spelling that was
            // requested.
            if (canonical.TryGetValue(key, out var resolved)) known.Add(resolved);
            else unknown.Add(key);
        }
        return (known, unknown);
    }
}
