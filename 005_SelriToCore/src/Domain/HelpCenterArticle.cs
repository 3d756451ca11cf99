/*
 * Entity for one help-center article in one locale, tied to a portal by PortalId and optionally to
 * a category by CategoryId. A new article starts as "draft" with a null PublishedAt and zero views
 * and feedback counts.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("HelpCenterArticle")]
public class HelpCenterArticle
{
    [Key] public int ArticleId { get; set; }
    public int PortalId { get; set; }
    public int? CategoryId { get; set; }
    [MaxLength(15)] public string Locale { get; set; } = "";
    [MaxLength(200)] public string Title { get; set; } = "";
    [MaxLength(120)] public string Slug { get; set; } = "";
    [MaxLength(300)] public string? Description { get; set; }
    public string Body { get; set; } = "";
    /// <summary>
    /// The default "draft" is 5 characters, well under the 12-character cap.
    /// </summary>
    [MaxLength(12)] public string Status { get; set; } = "draft";
    [MaxLength(50)] public string? Author { get; set; }
    public int Position { get; set; }
    public int Views { get; set; }
    /// <summary>
    /// HelpfulYes and HelpfulNo are separate counters, and both start at 0.
    /// </summary>
    public int HelpfulYes { get; set; }
    public int HelpfulNo { get; set; }
    [MaxLength(36)] public string? TranslationGroupId { get; set; }
    public DateTime? PublishedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
