/*
 * Entity for one help-center portal, holding its name, slug, optional custom domain and branding
 * texts. A new portal starts unpublished, with "en" as both DefaultLocale and Locales.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("HelpCenterPortal")]
public class HelpCenterPortal
{
    [Key] public int PortalId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(60)] public string Slug { get; set; } = "";
    [MaxLength(200)] public string? CustomDomain { get; set; }
    [MaxLength(60)] public string? LogoText { get; set; }
    [MaxLength(9)] public string? BrandColor { get; set; }
    [MaxLength(200)] public string? HeaderText { get; set; }
    [MaxLength(400)] public string? HomepageUrl { get; set; }
    /// <summary>
    /// Unbounded text, unlike the capped fields around it.
    /// </summary>
    public string? LinksJson { get; set; }
    [MaxLength(15)] public string DefaultLocale { get; set; } = "en";
    [MaxLength(200)] public string Locales { get; set; } = "en";
    /// <summary>
    /// Set explicitly to false, which is also the default for a bool.
    /// </summary>
    public bool Published { get; set; } = false;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
