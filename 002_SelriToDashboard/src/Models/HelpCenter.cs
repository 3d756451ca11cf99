/*
 * Shapes for the help-center API: portals with their links and locales, categories, articles with
 * their translations, import results and the widget setting. The types only hold data.
 * JsonPropertyName sends two URL keys into properties named PublicPath. Lists and nested objects
 * start empty, so an omitted key leaves them empty rather than null.
 */
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

public sealed class HcPortal
{
    public int PortalId { get; set; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string? CustomDomain { get; set; }
    public string? LogoText { get; set; }
    public string? BrandColor { get; set; }
    public string? HeaderText { get; set; }
    public string? HomepageUrl { get; set; }
    public List<HcLink> Links { get; set; } = new();
    /// <summary>
    /// Defaults to "en" when the portal sends no default locale.
    /// </summary>
    public string DefaultLocale { get; set; } = "en";
    public List<string> Locales { get; set; } = new();
    public bool Published { get; set; }
    /// <summary>
    /// Mapped from "publicUrl".
    /// </summary>
    [JsonPropertyName("publicUrl")] public string PublicPath { get; set; } = "";
    public int ArticleCount { get; set; }
}

public sealed class HcLink
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class HcCategory
{
    public int CategoryId { get; set; }
    public int PortalId { get; set; }
    public string Locale { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Position is a plain integer; ordering by it is left to whoever reads the list.
    /// </summary>
    public int Position { get; set; }
}

public sealed class HcArticle
{
    public int ArticleId { get; set; }
    public int PortalId { get; set; }
    public string Title { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Locale { get; set; } = "";
    public int? CategoryId { get; set; }
    public string? Description { get; set; }
    public string? Body { get; set; }
    public int Position { get; set; }
    public string Status { get; set; } = "";
    public int Views { get; set; }
    public int HelpfulYes { get; set; }
    public int HelpfulNo { get; set; }
    public string? Author { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class HcArticleDetail
{
    /// <summary>
    /// Starts as an empty article, so the detail can be read even when the key is missing.
    /// </summary>
    public HcArticle Article { get; set; } = new();
    public List<HcTranslation> Translations { get; set; } = new();
    /// <summary>
    /// Mapped from "previewUrl", which gives it the same property name as HcPortal.PublicPath for a
    /// different key.
    /// </summary>
    [JsonPropertyName("previewUrl")] public string? PublicPath { get; set; }
}

public sealed class HcTranslation
{
    public int ArticleId { get; set; }
    public string Locale { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "";
}

public sealed class HcImportResult
{
    public int Imported { get; set; }
    /// <summary>
    /// Each skipped file carries its name and a reason, beside the count of imported ones.
    /// </summary>
    public List<HcImportSkip> Skipped { get; set; } = new();
}

public sealed class HcImportSkip
{
    public string File { get; set; } = "";
    public string Reason { get; set; } = "";
}

public sealed class HcSettings
{
    /// <summary>
    /// Nullable: null when the response sets no widget portal.
    /// </summary>
    public int? WidgetPortalId { get; set; }
}
