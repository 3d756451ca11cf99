/*
 * Entity defining a commerce trigger. It holds a condition string with an optional cart value
 * threshold and currency, a delay that defaults to 600 seconds, exit-intent and product matching,
 * and the message and sender. It also has a discount mode that defaults to "none" with an optional
 * static code, plus repeat limits.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CommerceTrigger")]
public class CommerceTrigger
{
    [Key] public int TriggerId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    [MaxLength(30)] public string Condition { get; set; } = "";
    /// <summary>
    /// This is stored as decimal(18,2), so amounts keep two decimal places, for example 49.99.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")] public decimal? CartValueAbove { get; set; }
    [MaxLength(3)] public string? Currency { get; set; }
    public int DelaySeconds { get; set; } = 600;
    public bool OnExitIntent { get; set; } = false;
    [MaxLength(200)] public string? ProductMatch { get; set; }
    [MaxLength(1000)] public string Message { get; set; } = "";
    [MaxLength(50)] public string? SenderName { get; set; }
    [MaxLength(10)] public string DiscountMode { get; set; } = "none";
    [MaxLength(40)] public string? StaticCode { get; set; }
    [MaxLength(120)] public string? Department { get; set; }
    /// <summary>
    /// A new trigger is set to once per visitor, with a 24 hour gap between showings.
    /// </summary>
    public bool OncePerVisitor { get; set; } = true;
    public int MinHoursBetween { get; set; } = 24;
    /// <summary>Showings per visitor before the offer stops; 0 means no cap.</summary>
    public int MaxTotalCount { get; set; }
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
