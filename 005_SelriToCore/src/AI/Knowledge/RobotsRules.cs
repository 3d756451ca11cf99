namespace SelriTo.Core.AI.Knowledge;

/// <summary>
/// A site's robots.txt as the knowledge crawler applies it (RFC 9309): the group naming this
/// crawler, else the "*" group; the longest matching rule decides, allow winning a tie;
/// <c>*</c> and a closing <c>$</c> work as patterns. Sitemap lines are collected whatever group
/// they sit in.
/// </summary>
public sealed class RobotsRules
{
    private const int MaxRules = 2000;

    /// <summary>The product tokens this crawler answers to (the bot's old name included).</summary>
    public static readonly IReadOnlyList<string> UserAgents = new[] { "SelriToBot", "ZChatBot" };

    /// <summary>No rules: everything may be read.</summary>
    public static readonly RobotsRules AllowAll = new(new List<(bool, string)>(), new List<string>());

    private readonly List<(bool Allow, string Pattern)> _rules;

    private RobotsRules(List<(bool Allow, string Pattern)> rules, List<string> sitemaps)
    {
        _rules = rules;
        Sitemaps = sitemaps;
    }

    /// <summary>The sitemap URLs the file names, as written.</summary>
    public IReadOnlyList<string> Sitemaps { get; }

    public static RobotsRules Parse(string? text)
    {
        var mine = new List<(bool, string)>();
        var any = new List<(bool, string)>();
        var sitemaps = new List<string>();
        var agents = new List<string>();
        var inRules = false;
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Split('#')[0].Trim();
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var field = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim();
            switch (field)
            {
                case "user-agent":
                    if (inRules) { agents.Clear(); inRules = false; }
                    agents.Add(value);
                    break;
                case "allow" or "disallow":
                    inRules = true;
                    // An empty Disallow allows everything, which is no rule at all.
                    if (value.Length == 0) break;
                    var rule = (field == "allow", value);
                    if (agents.Any(a => UserAgents.Any(u => u.Equals(a, StringComparison.OrdinalIgnoreCase))))
                    { if (mine.Count < MaxRules) mine.Add(rule); }
                    else if (agents.Contains("*") && any.Count < MaxRules) any.Add(rule);
                    break;
                case "sitemap":
                    if (value.Length > 0 && sitemaps.Count < 50) sitemaps.Add(value);
                    break;
            }
        }
        return new RobotsRules(mine.Count > 0 ? mine : any, sitemaps);
    }

    /// <summary>Whether the crawler may read <paramref name="pathAndQuery"/>.</summary>
    public bool IsAllowed(string pathAndQuery)
    {
        if (pathAndQuery == "/robots.txt") return true;
        (bool Allow, int Length)? best = null;
        foreach (var (allow, pattern) in _rules)
        {
            if (!Matches(pattern, pathAndQuery)) continue;
            if (best is not { } b || pattern.Length > b.Length || pattern.Length == b.Length && allow)
                best = (allow, pattern.Length);
        }
        return best?.Allow ?? true;
    }

    private static bool Matches(string pattern, string path)
    {
        var anchored = pattern.EndsWith('$');
        if (anchored) pattern = pattern[..^1];
        var parts = pattern.Split('*');
        if (!path.StartsWith(parts[0], StringComparison.Ordinal)) return false;
        var pos = parts[0].Length;
        if (parts.Length == 1) return !anchored || pos == path.Length;
        for (var i = 1; i < parts.Length; i++)
        {
            if (i == parts.Length - 1 && anchored)
                return path.Length - parts[i].Length >= pos && path.EndsWith(parts[i], StringComparison.Ordinal);
            var at = path.IndexOf(parts[i], pos, StringComparison.Ordinal);
            if (at < 0) return false;
            pos = at + parts[i].Length;
        }
        return true;
    }
}
