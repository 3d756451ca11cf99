/*
 * Entity recording an asked question with a short reason and optional detail, the ask time, an
 * optional FAQ suggestion id, and a dismissed flag that starts false.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AiContentGap")]
public class AiContentGap
{
    [Key] public int AiContentGapId { get; set; }
    [MaxLength(500)] public string Question { get; set; } = "";
    [MaxLength(20)] public string Reason { get; set; } = "";
    [MaxLength(200)] public string? Detail { get; set; }
    public DateTime AskedAt { get; set; } = DateTime.UtcNow;
    public int? FaqSuggestionId { get; set; }
    public bool Dismissed { get; set; } = false;
}
