/*
 * Entity logging one evaluation of an automation rule for a session and event. It stores the rule
 * name alongside the rule id, with a timestamp, a short outcome and optional details.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AutomationRuleRun")]
public class AutomationRuleRun
{
    [Key] public long RunId { get; set; }
    public int RuleId { get; set; }
    [MaxLength(100)] public string RuleName { get; set; } = "";
    public int SessionId { get; set; }
    [MaxLength(40)] public string EventName { get; set; } = "";
    public DateTime At { get; set; } = DateTime.UtcNow;
    [MaxLength(20)] public string Outcome { get; set; } = "";
    [MaxLength(1000)] public string? Details { get; set; }
}
