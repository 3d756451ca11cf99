/*
 * Entity for one suggested FAQ question and answer, mapped to the FaqSuggestion table, with review
 * fields that stay null until someone reviews it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("FaqSuggestion")]
public class FaqSuggestion
{
    [Key] public int FaqSuggestionId { get; set; }
    [MaxLength(300)] public string Question { get; set; } = "";
    public string Answer { get; set; } = "";
    [MaxLength(20)] public string Status { get; set; } = "";
    [MaxLength(20)] public string Source { get; set; } = "";
    [MaxLength(200)] public string? SessionIds { get; set; }
    /// <summary>
    /// Starts at 1, so a new suggestion counts its own first occurrence.
    /// </summary>
    public int Occurrences { get; set; } = 1;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(60)] public string? CreatedBy { get; set; }
    public DateTime? ReviewedAt { get; set; }
    [MaxLength(60)] public string? ReviewedBy { get; set; }
    /// <summary>
    /// Nullable, so it holds an article id only once one is linked.
    /// </summary>
    public int? ArticleId { get; set; }
}
