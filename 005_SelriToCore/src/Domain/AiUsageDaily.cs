/*
 * Entity holding one day's AI usage totals for a feature and provider: call and failure counts,
 * and input and output token sums.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AiUsageDaily")]
public class AiUsageDaily
{
    [Key] public int AiUsageDailyId { get; set; }
    /// <summary>
    /// This maps to a date column, so only the day part of the value is stored.
    /// </summary>
    [Column(TypeName = "date")] public DateTime Day { get; set; }
    [MaxLength(40)] public string Feature { get; set; } = "";
    [MaxLength(20)] public string Provider { get; set; } = "";
    public int Calls { get; set; }
    public int Failures { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
}
