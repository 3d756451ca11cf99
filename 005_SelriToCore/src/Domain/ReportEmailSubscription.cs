/*
 * Entity for one agent's report email settings. AgentUserId is the key, so each agent has at most
 * one row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ReportEmailSubscription")]
public class ReportEmailSubscription
{
    [Key] [MaxLength(50)] public string AgentUserId { get; set; } = "";
    /// <summary>
    /// Defaults are "daily", hour 8 and weekday 1.
    /// </summary>
    [MaxLength(10)] public string Frequency { get; set; } = "daily";
    public int SendHour { get; set; } = 8;
    public int Weekday { get; set; } = 1;
    [MaxLength(50)] public string? UpdatedBy { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
