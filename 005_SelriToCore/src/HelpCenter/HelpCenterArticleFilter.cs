namespace SelriTo.Core.HelpCenter;

/// <summary>Filters of an article list; Limit caps the rows returned.</summary>
public sealed record HelpCenterArticleFilter(int PortalId, string? Status = null, string? Locale = null,
    int? CategoryId = null, bool Uncategorized = false, string? Search = null, int Limit = 200);
