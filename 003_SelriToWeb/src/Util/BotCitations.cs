using SelriTo.Core.Domain;
using SelriTo.Infrastructure.AI;

namespace SelriTo.Web.Util;

/// <summary>
/// Turns the retriever's internal citations into what visitors and
/// agents actually see.
///
/// The retriever's Citation.Url may be an internal storage locator rather
/// than a link. Only a real http(s) URL (or a "/hc/" path on this
/// deployment's own server base) is published; everything else is carried
/// as title only.
/// </summary>
public static class BotCitations
{
    public const int MaxShown = 3;
    public const int MaxTitle = 120;

    /// <summary>
    /// The public link for a citation, or null. A path beginning "/hc/"
    /// resolves against <paramref name="serverBase"/>.
    /// </summary>
    public static string? PublicUrl(string? url, string serverBase)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 1000) return null;
        // Resolve before validating: the base is this product's own
        // configured URL, so anything it serves is a normal http(s) link
        // and must never be refused merely for not being absolute.
        if (url.StartsWith("/hc/", StringComparison.Ordinal) && !url.Contains("//", StringComparison.Ordinal))
        {
            url = serverBase.TrimEnd('/') + url;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            return null;
        }
        // https://expected.example@evil.example passes a scheme/host check
        // with any Host-based comparison while browsers treat the text
        // before "@" as credentials rather than the destination.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return null;
        // The returned text is the parsed URI, which may differ from the input in form.
        return uri.ToString();
    }

    /// <summary>What goes into the embedded widget config: title always,
    /// a public url only when PublicUrl accepts it.</summary>
    public static IReadOnlyList<(string title, string? url)> ForWidget(
        IEnumerable<KnowledgeCitation> citations,
        string serverBase)
    {
        // Only the first three citations are shown. Each is kept for its title even when its url
        // is null.
        return citations.Take(MaxShown)
            .Select(c => (Clip(c.Title), PublicUrl(c.Url, serverBase)))
            .ToList();
    }

    /// <summary>
    /// One usage record per cited source document, keyed by the source
    /// rather than its URL, with key and title clipped to 300 characters.
    /// </summary>
    public static IReadOnlyList<BotSourceUse> Uses(IEnumerable<KnowledgeCitation> citations, DateTime nowUtc)
    {
        return citations
            .GroupBy(c => c.Source, StringComparer.Ordinal)
            .Select(g => new BotSourceUse
            {
                UsedAt = nowUtc,
                SourceKey = g.Key.Length > 300 ? g.Key[..300] : g.Key,
                Title = Clip(g.First().Title, 300),
            })
            .ToList();
    }

    private static string Clip(string? title, int max = MaxTitle)
    {
        var t = (title ?? "").Trim();
        // The ellipsis counts toward the limit: a 130-character title becomes 117 characters plus
        // "...", giving 120.
        return t.Length > max ? t[..(max - 3)] + "..." : t;
    }
}
