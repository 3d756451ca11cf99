/*
 * Stores help-center portals, their categories and articles per locale, with slug checks and
 * translation groups. It also offers the public reads for published articles: single article,
 * lists, popular, recent, search and sitemap. View counts and helpful votes are recorded here too.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.HelpCenter;

namespace SelriTo.Core.Interfaces;

public interface IHelpCenterRepository
{
    Task<IReadOnlyList<HelpCenterPortal>> GetPortalsAsync(CancellationToken ct = default);
    Task<HelpCenterPortal?> GetPortalAsync(int portalId, CancellationToken ct = default);
    Task<HelpCenterPortal?> GetPortalBySlugAsync(string slug, CancellationToken ct = default);
    Task<HelpCenterPortal> AddPortalAsync(HelpCenterPortal portal, CancellationToken ct = default);
    Task UpdatePortalAsync(HelpCenterPortal portal, CancellationToken ct = default);
    Task DeletePortalAsync(int portalId, CancellationToken ct = default);
    /// <summary>
    /// The locale is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyList<HelpCenterCategory>> GetCategoriesAsync( int portalId, string? locale = null, CancellationToken ct = default);
    Task<HelpCenterCategory?> GetCategoryAsync(int categoryId, CancellationToken ct = default);
    /// <summary>
    /// A category slug is looked up within one portal and one locale.
    /// </summary>
    Task<HelpCenterCategory?> GetCategoryBySlugAsync( int portalId, string locale, string slug, CancellationToken ct = default);
    Task<HelpCenterCategory> AddCategoryAsync(HelpCenterCategory category, CancellationToken ct = default);
    Task UpdateCategoryAsync(HelpCenterCategory category, CancellationToken ct = default);
    Task DeleteCategoryAsync(int categoryId, CancellationToken ct = default);
    /// <summary>
    /// A slug check is scoped to a portal and locale. It can leave out one category through
    /// exceptCategoryId.
    /// </summary>
    Task<bool> CategorySlugTakenAsync( int portalId, string locale, string slug, int? exceptCategoryId, CancellationToken ct = default);
    /// <summary>
    /// Article listing is driven by a filter object rather than separate parameters.
    /// </summary>
    Task<IReadOnlyList<HelpCenterArticle>> ListArticlesAsync( HelpCenterArticleFilter filter, CancellationToken ct = default);
    Task<HelpCenterArticle?> GetArticleAsync(int articleId, CancellationToken ct = default);
    Task<HelpCenterArticle> AddArticleAsync(HelpCenterArticle article, CancellationToken ct = default);
    Task UpdateArticleAsync(HelpCenterArticle article, CancellationToken ct = default);
    Task DeleteArticleAsync(int articleId, CancellationToken ct = default);
    /// <summary>
    /// Same kind of check as CategorySlugTakenAsync, but for articles.
    /// </summary>
    Task<bool> ArticleSlugTakenAsync( int portalId, string locale, string slug, int? exceptArticleId, CancellationToken ct = default);
    /// <summary>
    /// Translations are grouped by a string group id within one portal.
    /// </summary>
    Task<IReadOnlyList<HelpCenterArticle>> GetTranslationsAsync( int portalId, string translationGroupId, CancellationToken ct = default);
    /// <summary>
    /// Status and category id are both nullable, and clearing the category is its own flag. The
    /// call returns an int count.
    /// </summary>
    Task<int> BulkUpdateAsync( int portalId, IReadOnlyCollection<int> articleIds, string? status, int? categoryId, bool clearCategory, CancellationToken ct = default);
    Task<HelpCenterArticle?> GetPublishedArticleAsync( int portalId, string locale, string slug, CancellationToken ct = default);
    Task<IReadOnlyList<HelpCenterArticle>> GetPublishedListAsync( int portalId, string locale, int? categoryId, int max, CancellationToken ct = default);
    Task<IReadOnlyList<HelpCenterArticle>> GetPopularAsync( int portalId, string locale, int max, CancellationToken ct = default);
    Task<IReadOnlyList<HelpCenterArticle>> GetRecentAsync( int portalId, string locale, int max, CancellationToken ct = default);
    /// <summary>
    /// Search takes a list of terms and caps the candidate articles at maxCandidates.
    /// </summary>
    Task<IReadOnlyList<HelpCenterArticle>> SearchPublishedAsync( int portalId, string locale, IReadOnlyList<string> terms, int maxCandidates, CancellationToken ct = default);
    Task<IReadOnlyList<HelpCenterArticle>> GetPublishedForSitemapAsync( int portalId, CancellationToken ct = default);
    /// <summary>
    /// Returns portal and article pairs across portals, capped at max.
    /// </summary>
    Task<IReadOnlyList<(HelpCenterPortal Portal, HelpCenterArticle Article)>> GetAllPublishedAsync( int max, CancellationToken ct = default);
    /// <summary>
    /// Maps category id to its count of published articles for one portal and locale.
    /// </summary>
    Task<IReadOnlyDictionary<int, int>> CountPublishedByCategoryAsync( int portalId, string locale, CancellationToken ct = default);
    /// <summary>
    /// Adds views in one batch, keyed by article id.
    /// </summary>
    Task AddViewsAsync(IReadOnlyDictionary<int, int> viewsByArticle, CancellationToken ct = default);
    /// <summary>
    /// Takes a helpful yes-or-no vote and returns a bool.
    /// </summary>
    Task<bool> AddFeedbackAsync(int articleId, bool helpful, CancellationToken ct = default);
}
