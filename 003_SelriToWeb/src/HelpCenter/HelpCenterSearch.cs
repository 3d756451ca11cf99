using SelriTo.Core.Domain;
using SelriTo.Core.HelpCenter;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.HelpCenter;

/// <summary>
/// Search execution plus the ranking model.
///
/// <para>
/// <b>Ranking.</b> The repository supplies a bounded candidate pool. Each candidate is scored
/// against its title and plain-text body; hits without a score are dropped, and the rest are
/// ordered by score, then by views, then by title.
/// </para>
///
/// <para>
/// <b>Excerpt</b> is plain text computed from the article body.
/// </para>
/// </summary>
public static class HelpCenterSearch
{
    /// <summary>
    /// RunAsync fetches up to 200 candidates. SuggestAsync fetches 200 / 4 = 50 for each term.
    /// </summary>
    private const int MaxCandidates = 200;

    public sealed record Hit(HelpCenterArticle Article, double Score, string Excerpt);

    public static async Task<IReadOnlyList<Hit>> RunAsync(
        IHelpCenterRepository repo, int portalId, string locale, string query, int max, CancellationToken ct)
    {
        var terms = HelpCenterRules.SearchTerms(query);
        // When the query yields no usable terms, the result is empty and the repository is never
        // called.
        if (terms.Count == 0)
            return Array.Empty<Hit>();

        var candidates = await repo.SearchPublishedAsync(portalId, locale, terms, MaxCandidates, ct);
        // Ranking only sees the bounded pool, so max trims the ranked pool and never reaches
        // beyond it.
        return Rank(candidates, terms, query).Take(max).ToList();
    }

    /// <summary>
    /// Type-ahead predictions while the visitor is still typing. Differs from <see cref="RunAsync"/> by
    /// dropping terms shorter than three characters (unless they hold CJK text) and by fetching a
    /// separate candidate pool for each term.
    /// </summary>
    public static async Task<IReadOnlyList<Hit>> SuggestAsync(
        IHelpCenterRepository repo, int portalId, string locale, string query, int max, CancellationToken ct)
    {
        // A single CJK character already names a whole concept, so the Latin 3-character floor must not
        // apply to it — otherwise no Chinese suggestion could ever fire.
        var terms = HelpCenterRules.SearchTerms(query)
                                   .Where(t => t.Length >= 3 || t.Any(c => c > '\u2E80'))
                                   .ToList();
        if (terms.Count == 0)
            return Array.Empty<Hit>();

        // Each term gets its own bounded fetch and the pools are merged, so one misspelled term
        // cannot veto the other terms' candidates.
        var candidates = new Dictionary<int, HelpCenterArticle>();
        foreach (var term in terms)
        {
            // Example: three terms fetch up to 3 × 50 = 150 articles. TryAdd keeps the first copy
            // of each ArticleId, so an article hit by several terms counts once.
            foreach (var article in await repo.SearchPublishedAsync(portalId, locale, new[] { term }, MaxCandidates / 4, ct))
                candidates.TryAdd(article.ArticleId, article);
        }
        // Every merged candidate is scored against all terms, not only the term that fetched it.
        return Rank(candidates.Values, terms, query).Take(max).ToList();
    }

    // Score first, then views, then title.
    public static IEnumerable<Hit> Rank(IEnumerable<HelpCenterArticle> candidates, IReadOnlyList<string> terms, string query)
    {
        return candidates
            .Select(a =>
            {
                // The plain-text body is built once per candidate and shared by scoring and the
                // excerpt.
                var body = HelpCenterMarkdown.ToPlainText(a.Body);
                return new Hit(a,
                    HelpCenterRules.Score(a.Title, body, terms, query),
                    HelpCenterRules.Excerpt(body, terms, 180));
            })
            .Where(h => h.Score > 0)
            .OrderByDescending(h => h.Score)
            .ThenByDescending(h => h.Article.Views)
            .ThenBy(h => h.Article.Title, StringComparer.OrdinalIgnoreCase);
    }

}
