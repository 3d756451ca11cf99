/*
 * Stores and reads help-center portals, categories and articles through one EF Core context, for
 * agent editing and public reading. Reads run without tracking, and each Add or Update detaches
 * its entity after a successful save, so the shared context keeps no entity from one call to the
 * next. Deletes, bulk edits and counter increments are single set-based statements, with the
 * arithmetic done in the database. Every public article read starts from the Published filter.
 * List reads end with the WithoutBody projection. Text search turns each term into an escaped LIKE
 * pattern and requires every term to match.
 */
using System.Linq.Expressions;
using SelriTo.Core.Domain;
using SelriTo.Core.HelpCenter;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// EF Core-backed Help Center store. Status/locale stay plain strings.
///
/// Read choices worth knowing:
///   - <b>Body is deferred only on the list paths</b> (ListArticlesAsync and the public lists) —
///     the typical listing never pays for the big body. <c>GetArticleAsync</c> (the agent editor)
///     and <c>GetPublishedArticleAsync</c> (the public article view) DO load the body; they are
///     single-article reads, not listing scans.
///   - <b>Search is Like-probe prefiltered</b>.
///   - <b>Bulk update is ExecuteUpdate</b> (one set-based statement).
/// </summary>
public class HelpCenterRepository : IHelpCenterRepository
{
    /// <summary>
    /// Every method goes through this one context. Because reads are no-tracking and writes detach
    /// after a successful save, a later Attach or Update of an article, portal or category with the
    /// same key does not collide with an instance the context is still tracking.
    /// </summary>
    private readonly SelriToDbContext _db;

    // Projection that skips ONLY the Body column, which can be large. Applied by the list
    // queries, NOT by GetArticleAsync.
    private static readonly Expression<Func<HelpCenterArticle, HelpCenterArticle>> WithoutBody = a => new HelpCenterArticle
    {
        ArticleId = a.ArticleId,
        PortalId = a.PortalId,
        CategoryId = a.CategoryId,
        Locale = a.Locale,
        Title = a.Title,
        Slug = a.Slug,
        Description = a.Description,
        Body = "",
        Status = a.Status,
        Author = a.Author,
        Position = a.Position,
        Views = a.Views,
        HelpfulYes = a.HelpfulYes,
        HelpfulNo = a.HelpfulNo,
        TranslationGroupId = a.TranslationGroupId,
        PublishedAt = a.PublishedAt,
        CreatedAt = a.CreatedAt,
        UpdatedAt = a.UpdatedAt,
    };

    /// <summary>
    /// Passed as the escape character to every Like call, so the backslashes that ContainsPattern
    /// inserts are read as escapes; the two must stay in step.
    /// </summary>
    private const string LikeEscape = "\\";

    public HelpCenterRepository(SelriToDbContext db) => _db = db;

    /// <summary>
    /// Backslash is escaped first, so the backslashes added for %, _ and [ are not doubled
    /// afterwards. Example: "50%_off" becomes "50\%\_off" and is then wrapped as "%50\%\_off%". An
    /// empty term yields "%%", which matches every non-null value.
    /// </summary>
    public static string ContainsPattern(string term) =>
        "%" + term
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_")
            .Replace("[", "\\[") + "%";

    /// <summary>The shared public reach filter: published, this portal, this locale.
    /// Used by every public read.</summary>
    private IQueryable<HelpCenterArticle> Published(int portalId, string locale)
    {
        // Returns a composable, untracked query and executes nothing. The literal "published" is
        // repeated in the sitemap, all-portals and category-count queries, so a change to the
        // status value must be made in all four places.
        return _db.HelpCenterArticles.AsNoTracking()
            .Where(a => a.PortalId == portalId && a.Locale == locale && a.Status == "published");
    }

    // ── Portals ──────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<HelpCenterPortal>> GetPortalsAsync(CancellationToken ct = default)
        => await _db.HelpCenterPortals.AsNoTracking()
            .OrderBy(p => p.Name)
            .ThenBy(p => p.PortalId)
            .ToListAsync(ct);

    /// <summary>
    /// Returns null when no portal has this id.
    /// </summary>
    public async Task<HelpCenterPortal?> GetPortalAsync(int portalId, CancellationToken ct = default)
        => await _db.HelpCenterPortals.AsNoTracking().FirstOrDefaultAsync(p => p.PortalId == portalId, ct);

    /// <summary>
    /// No ordering is applied, so if two portals ever shared a slug, the database decides which row
    /// comes back.
    /// </summary>
    public async Task<HelpCenterPortal?> GetPortalBySlugAsync(string slug, CancellationToken ct = default)
        => await _db.HelpCenterPortals.AsNoTracking().FirstOrDefaultAsync(p => p.Slug == slug, ct);

    public async Task<HelpCenterPortal> AddPortalAsync(HelpCenterPortal portal, CancellationToken ct = default)
    {
        // Adding and saving lets EF Core write the database-generated key back into this instance,
        // so the returned portal carries its new PortalId.
        _db.HelpCenterPortals.Add(portal);
        await _db.SaveChangesAsync(ct);
        _db.Entry(portal).State = EntityState.Detached;
        return portal;
    }

    public async Task UpdatePortalAsync(HelpCenterPortal portal, CancellationToken ct = default)
    {
        // Update marks every property as modified, so the whole row is overwritten with the values
        // passed in.
        _db.HelpCenterPortals.Update(portal);
        await _db.SaveChangesAsync(ct);
        _db.Entry(portal).State = EntityState.Detached;
    }

    public async Task DeletePortalAsync(int portalId, CancellationToken ct = default)
    {
        // Cascade by hand: the portal's articles and categories go first, inside one transaction.
        // ExecuteDeleteAsync is a single set-based statement per table — no tracked-entity
        // working set across a portal's whole content.
        var tx = _db.Database.IsRelational()
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;
        // If any delete throws, the finally block disposes the transaction without a commit, which
        // rolls back the deletes that already ran.
        try
        {
            // Articles go first because they can point at categories, and both go before the
            // portal row they belong to.
            await _db.HelpCenterArticles.Where(a => a.PortalId == portalId).ExecuteDeleteAsync(ct);
            await _db.HelpCenterCategories.Where(c => c.PortalId == portalId).ExecuteDeleteAsync(ct);
            await _db.HelpCenterPortals.Where(p => p.PortalId == portalId).ExecuteDeleteAsync(ct);

            // The commit is reached only after all three deletes have succeeded.
            if (tx is not null)
                await tx.CommitAsync(ct);
        }
        finally
        {
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }

    // ── Categories ───────────────────────────────────────────────────────

    public async Task<IReadOnlyList<HelpCenterCategory>> GetCategoriesAsync(
        int portalId, string? locale = null, CancellationToken ct = default)
    {
        // A null or empty locale returns the categories of every locale, grouped by locale and
        // then ordered by Position and Name.
        var q = _db.HelpCenterCategories.AsNoTracking().Where(c => c.PortalId == portalId);
        if (!string.IsNullOrEmpty(locale))
            q = q.Where(c => c.Locale == locale);
        return await q.OrderBy(c => c.Locale).ThenBy(c => c.Position).ThenBy(c => c.Name).ToListAsync(ct);
    }

    public async Task<HelpCenterCategory?> GetCategoryAsync(int categoryId, CancellationToken ct = default)
        => await _db.HelpCenterCategories.AsNoTracking().FirstOrDefaultAsync(c => c.CategoryId == categoryId, ct);

    /// <summary>
    /// A category slug is looked up within one portal and one locale, so the same slug can exist in
    /// other locales.
    /// </summary>
    public async Task<HelpCenterCategory?> GetCategoryBySlugAsync(
        int portalId, string locale, string slug, CancellationToken ct = default)
        => await _db.HelpCenterCategories.AsNoTracking()
            .FirstOrDefaultAsync(c => c.PortalId == portalId && c.Locale == locale && c.Slug == slug, ct);

    public async Task<HelpCenterCategory> AddCategoryAsync(HelpCenterCategory category, CancellationToken ct = default)
    {
        _db.HelpCenterCategories.Add(category);
        await _db.SaveChangesAsync(ct);
        _db.Entry(category).State = EntityState.Detached;
        return category;
    }

    public async Task UpdateCategoryAsync(HelpCenterCategory category, CancellationToken ct = default)
    {
        _db.HelpCenterCategories.Update(category);
        await _db.SaveChangesAsync(ct);
        _db.Entry(category).State = EntityState.Detached;
    }

    /// <summary>
    /// The articles are cleared first, so no article is left pointing at the removed category id.
    /// </summary>
    public async Task DeleteCategoryAsync(int categoryId, CancellationToken ct = default)
    {
        // The articles themselves are kept: one set-based UPDATE leaves them uncategorized,
        // then the category row goes.
        await _db.HelpCenterArticles.Where(a => a.CategoryId == categoryId)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.CategoryId, (int?)null), ct);

        await _db.HelpCenterCategories.Where(c => c.CategoryId == categoryId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// exceptCategoryId lets an edit skip its own row. For example, category 7 keeping the slug
    /// "billing" passes 7 and is not reported as taken by itself. Passing null checks every
    /// category.
    /// </summary>
    public async Task<bool> CategorySlugTakenAsync(
        int portalId, string locale, string slug, int? exceptCategoryId, CancellationToken ct = default)
        => await _db.HelpCenterCategories.AsNoTracking().AnyAsync(c =>
               c.PortalId == portalId
               && c.Locale == locale
               && c.Slug == slug
               && (exceptCategoryId == null || c.CategoryId != exceptCategoryId), ct);

    // ── Articles & translations ──────────────────────────────────────────

    public async Task<IReadOnlyList<HelpCenterArticle>> ListArticlesAsync(
        HelpCenterArticleFilter filter, CancellationToken ct = default)
    {
        // All filters are combined with AND. The result is newest first, capped by a Limit clamped
        // to 1..1000 (0 becomes 1, 5000 becomes 1000), and projected without Body. The body LIKE
        // probe still runs in the database before the projection drops the column.
        var q = _db.HelpCenterArticles.AsNoTracking().Where(a => a.PortalId == filter.PortalId);

        if (!string.IsNullOrEmpty(filter.Status))
            q = q.Where(a => a.Status == filter.Status);
        if (!string.IsNullOrEmpty(filter.Locale))
            q = q.Where(a => a.Locale == filter.Locale);
        // Uncategorized takes precedence, and CategoryId is ignored whenever it is set.
        if (filter.Uncategorized)
            q = q.Where(a => a.CategoryId == null);
        else if (filter.CategoryId is { } categoryId)
            q = q.Where(a => a.CategoryId == categoryId);

        // AND-of-terms, each term a Like probe over title/slug/body.
        foreach (var term in SelriTo.Core.HelpCenter.HelpCenterRules.SearchTerms(filter.Search))
        {
            // Each term adds another Where, so a row must match every term. For example, if
            // SearchTerms yields "reset" and "password", both must appear in the title, slug or
            // body. Each loop iteration has its own pat, so every closure keeps its own pattern.
            var pat = ContainsPattern(term);
            // Terms are lower-cased and PostgreSQL's LIKE is case-sensitive, so the columns are too.
            q = q.Where(a => EF.Functions.Like(a.Title.ToLower(), pat, LikeEscape)
                || EF.Functions.Like(a.Slug, pat, LikeEscape)
                || EF.Functions.Like(a.Body.ToLower(), pat, LikeEscape));
        }

        // Newest first, ArticleId as tie-breaker so the order is deterministic.
        return await q.OrderByDescending(a => a.UpdatedAt)
                      .ThenByDescending(a => a.ArticleId)
                      .Take(Math.Clamp(filter.Limit, 1, 1000))
                      .Select(WithoutBody)
                      .ToListAsync(ct);
    }

    /// <summary>
    /// Loads the full row including Body. This is the shape UpdateArticleAsync needs, because a row
    /// from a list path carries an empty Body.
    /// </summary>
    public async Task<HelpCenterArticle?> GetArticleAsync(int articleId, CancellationToken ct = default)
        => await _db.HelpCenterArticles.AsNoTracking().FirstOrDefaultAsync(a => a.ArticleId == articleId, ct);

    /// <summary>
    /// The new ArticleId is filled in by the save, and the entity is then detached so the returned
    /// instance can later be passed to UpdateArticleAsync.
    /// </summary>
    public async Task<HelpCenterArticle> AddArticleAsync(HelpCenterArticle article, CancellationToken ct = default)
    {
        _db.HelpCenterArticles.Add(article);
        await _db.SaveChangesAsync(ct);
        _db.Entry(article).State = EntityState.Detached;
        return article;
    }

    public async Task UpdateArticleAsync(HelpCenterArticle article, CancellationToken ct = default)
    {
        // Attach-as-modified: Views, HelpfulYes, HelpfulNo are excluded from the UPDATE's SET
        // list so a concurrent anonymous helpful-vote increment isn't clobbered by an editor's
        // save (which carries a pre-increment snapshot of the counters). CreatedAt excluded as
        // well — immutable.
        var entry = _db.HelpCenterArticles.Attach(article);
        // Modified marks every column for writing, including Body. A caller must therefore pass a
        // complete article, because one projected by WithoutBody would write an empty body.
        entry.State = EntityState.Modified;
        entry.Property(a => a.Views).IsModified = false;
        entry.Property(a => a.HelpfulYes).IsModified = false;
        entry.Property(a => a.HelpfulNo).IsModified = false;
        entry.Property(a => a.CreatedAt).IsModified = false;
        // If no row has this ArticleId, the update affects nothing and EF Core raises
        // DbUpdateConcurrencyException.
        await _db.SaveChangesAsync(ct);
        _db.Entry(article).State = EntityState.Detached;
    }

    public async Task DeleteArticleAsync(int articleId, CancellationToken ct = default)
    {
        // Deleting an id that does not exist affects no row and raises no error.
        await _db.HelpCenterArticles.Where(a => a.ArticleId == articleId).ExecuteDeleteAsync(ct);
    }

    public async Task<bool> ArticleSlugTakenAsync(
        int portalId, string locale, string slug, int? exceptArticleId, CancellationToken ct = default)
        => await _db.HelpCenterArticles.AsNoTracking().AnyAsync(a =>
               a.PortalId == portalId
               && a.Locale == locale
               && a.Slug == slug
               && (exceptArticleId == null || a.ArticleId != exceptArticleId), ct);

    /// <summary>
    /// Returns every language version in the group, ordered by locale, without bodies.
    /// </summary>
    public async Task<IReadOnlyList<HelpCenterArticle>> GetTranslationsAsync(
        int portalId, string translationGroupId, CancellationToken ct = default)
        => await _db.HelpCenterArticles.AsNoTracking()
            .Where(a => a.PortalId == portalId && a.TranslationGroupId == translationGroupId)
            .OrderBy(a => a.Locale)
            .Select(WithoutBody)
            .ToListAsync(ct);

    /// <summary>
    /// A status or category change applies only to rows matching both the portal and the ids. For
    /// example, ids [4, 9, 12], where 12 belongs to another portal, return 2. An empty id list
    /// matches nothing and returns 0.
    /// </summary>
    public async Task<int> BulkUpdateAsync(
        int portalId,
        IReadOnlyCollection<int> articleIds,
        string? status,
        int? categoryId,
        bool clearCategory,
        CancellationToken ct = default)
    {
        // The portal filter stays in the statement, so a selection that straddles portals can
        // only touch this portal's rows.
        var ids = articleIds.ToList();
        var q = _db.HelpCenterArticles.Where(a => a.PortalId == portalId && ids.Contains(a.ArticleId));

        // The time is captured once, so every row in the statement gets an identical UpdatedAt.
        var now = DateTime.UtcNow;
        int affected;
        if (status is not null)
        {
            // clearCategory wins over a categoryId passed in the same call.
            if (clearCategory)
            {
                affected = await q.ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.Status, status)
                    .SetProperty(a => a.CategoryId, (int?)null)
                    .SetProperty(a => a.UpdatedAt, now), ct);
            }
            else if (categoryId is not null)
            {
                affected = await q.ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.Status, status)
                    .SetProperty(a => a.CategoryId, categoryId)
                    .SetProperty(a => a.UpdatedAt, now), ct);
            }
            else
            {
                affected = await q.ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.Status, status)
                    .SetProperty(a => a.UpdatedAt, now), ct);
            }
        }
        else if (clearCategory)
        {
            affected = await q.ExecuteUpdateAsync(s => s
                .SetProperty(a => a.CategoryId, (int?)null)
                .SetProperty(a => a.UpdatedAt, now), ct);
        }
        else if (categoryId is not null)
        {
            affected = await q.ExecuteUpdateAsync(s => s
                .SetProperty(a => a.CategoryId, categoryId)
                .SetProperty(a => a.UpdatedAt, now), ct);
        }
        else
        {
            // Nothing was requested, so no statement is sent.
            affected = 0;
        }

        return affected;
    }

    // ── Public read side ─────────────────────────────────────────────────

    public async Task<HelpCenterArticle?> GetPublishedArticleAsync(
        int portalId, string locale, string slug, CancellationToken ct = default)
        => await Published(portalId, locale).FirstOrDefaultAsync(a => a.Slug == slug, ct);

    /// <summary>
    /// A null categoryId lists every category. max is passed to Take as given, with no clamp, so 0
    /// returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<HelpCenterArticle>> GetPublishedListAsync(
        int portalId, string locale, int? categoryId, int max, CancellationToken ct = default)
    {
        var q = Published(portalId, locale);
        if (categoryId is { } id)
            q = q.Where(a => a.CategoryId == id);

        return await q.OrderBy(a => a.Position).ThenBy(a => a.Title).Take(max).Select(WithoutBody).ToListAsync(ct);
    }

    /// <summary>
    /// Title breaks ties between equal view counts, so the order stays stable.
    /// </summary>
    public async Task<IReadOnlyList<HelpCenterArticle>> GetPopularAsync(
        int portalId, string locale, int max, CancellationToken ct = default)
        => await Published(portalId, locale)
            .OrderByDescending(a => a.Views)
            .ThenBy(a => a.Title)
            .Take(max)
            .Select(WithoutBody)
            .ToListAsync(ct);

    /// <summary>
    /// ArticleId breaks ties between equal UpdatedAt values, as in ListArticlesAsync.
    /// </summary>
    public async Task<IReadOnlyList<HelpCenterArticle>> GetRecentAsync(
        int portalId, string locale, int max, CancellationToken ct = default)
        => await Published(portalId, locale)
            .OrderByDescending(a => a.UpdatedAt)
            .ThenByDescending(a => a.ArticleId)
            .Take(max)
            .Select(WithoutBody)
            .ToListAsync(ct);

    /// <summary>
    /// Unlike ListArticlesAsync, this neither searches Slug nor drops Body, and it orders only by
    /// Views, with no tie-breaker.
    /// </summary>
    public async Task<IReadOnlyList<HelpCenterArticle>> SearchPublishedAsync(
        int portalId, string locale, IReadOnlyList<string> terms, int maxCandidates, CancellationToken ct = default)
    {
        // With no terms, the result is empty rather than every published article.
        if (terms.Count == 0)
            return Array.Empty<HelpCenterArticle>();

        var q = Published(portalId, locale);
        foreach (var term in terms)
        {
            // Terms are used as given; only the columns are lower-cased in the query.
            var pat = ContainsPattern(term);
            q = q.Where(a => EF.Functions.Like(a.Title.ToLower(), pat, LikeEscape)
                             || EF.Functions.Like(a.Body.ToLower(), pat, LikeEscape));
        }

        return await q.OrderByDescending(a => a.Views).Take(maxCandidates).ToListAsync(ct);
    }

    /// <summary>
    /// Covers every locale of the portal, ordered by locale and then slug.
    /// </summary>
    public async Task<IReadOnlyList<HelpCenterArticle>> GetPublishedForSitemapAsync(
        int portalId, CancellationToken ct = default)
    {
        // Capped at the sitemap protocol's 50k-URL ceiling.
        return await _db.HelpCenterArticles.AsNoTracking()
            .Where(a => a.PortalId == portalId && a.Status == "published")
            .OrderBy(a => a.Locale)
            .ThenBy(a => a.Slug)
            .Take(50_000)
            .Select(WithoutBody)
            .ToListAsync(ct);
    }

    /// <summary>
    /// max caps the total across all published portals, not the count per portal, and the articles
    /// keep their bodies.
    /// </summary>
    public async Task<IReadOnlyList<(HelpCenterPortal Portal, HelpCenterArticle Article)>> GetAllPublishedAsync(
        int max, CancellationToken ct = default)
    {
        // Two-step rather than a join: published portals first (usually a handful), then one
        // set-based query over every live article across them, each paired with its portal.
        var portals = await _db.HelpCenterPortals.AsNoTracking()
            .Where(p => p.Published)
            .ToListAsync(ct);

        // An early return skips the article query when no portal is published.
        if (portals.Count == 0)
            return Array.Empty<(HelpCenterPortal, HelpCenterArticle)>();

        var ids = portals.Select(p => p.PortalId).ToList();

        var articles = await _db.HelpCenterArticles.AsNoTracking()
            .Where(a => ids.Contains(a.PortalId) && a.Status == "published")
            .OrderByDescending(a => a.Views)
            .ThenBy(a => a.ArticleId)
            .Take(max)
            .ToListAsync(ct);

        // The lookup below cannot miss, because every article was filtered to a PortalId taken
        // from this same portal list.
        var byId = portals.ToDictionary(p => p.PortalId);

        return articles.Select(a => (byId[a.PortalId], a)).ToList();
    }

    // ── Counters ─────────────────────────────────────────────────────────

    public async Task<IReadOnlyDictionary<int, int>> CountPublishedByCategoryAsync(
        int portalId, string locale, CancellationToken ct = default)
    {
        // Grouped and counted in the database; only the per-category totals come back.
        return await _db.HelpCenterArticles.AsNoTracking()
            .Where(a => a.PortalId == portalId && a.Locale == locale
                && a.CategoryId != null && a.Status == "published")
            .GroupBy(a => a.CategoryId!.Value)
            .Select(g => new { CategoryId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CategoryId, x => x.Count, ct);
    }

    /// <summary>
    /// Each entry is its own statement with no transaction around them, so increments made before a
    /// failure stay applied. For example, {5: 3, 8: 1} sends two updates. An unknown id changes
    /// nothing, and an empty dictionary sends no statement. The sum is computed in the database, so
    /// concurrent callers add up instead of overwriting each other.
    /// </summary>
    public async Task AddViewsAsync(IReadOnlyDictionary<int, int> viewsByArticle, CancellationToken ct = default)
    {
        // One set-based ExecuteUpdateAsync per article. No UpdatedAt bump: a view isn't a
        // content edit.
        foreach (var (articleId, delta) in viewsByArticle)
            await _db.HelpCenterArticles.Where(a => a.ArticleId == articleId).ExecuteUpdateAsync(s => s
                .SetProperty(a => a.Views, a => a.Views + delta), ct);
    }

    public async Task<bool> AddFeedbackAsync(int articleId, bool helpful, CancellationToken ct = default)
    {
        // ExecuteUpdateAsync returns the affected-row count: 0 means "article doesn't exist",
        // 1 means "increment landed".
        var articles = _db.HelpCenterArticles.Where(a => a.ArticleId == articleId);
        // The +1 is evaluated inside the UPDATE, so simultaneous votes each count, and UpdatedAt
        // is left unchanged.
        var rows = helpful
            ? await articles.ExecuteUpdateAsync(s => s.SetProperty(a => a.HelpfulYes, a => a.HelpfulYes + 1), ct)
            : await articles.ExecuteUpdateAsync(s => s.SetProperty(a => a.HelpfulNo, a => a.HelpfulNo + 1), ct);

        // Greater than zero rather than equal to one, since the filter is on the key and at most
        // one row can match.
        return rows > 0;
    }
}
