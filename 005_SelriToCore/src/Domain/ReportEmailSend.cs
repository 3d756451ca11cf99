/*
 * Entity for one report email to an agent for a period key. ClaimedAt is stamped at construction,
 * and SentAt stays null until assigned; no property carries [Key].
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ReportEmailSend")]
public class ReportEmailSend
{
    [MaxLength(50)] public string AgentUserId { get; set; } = "";
    [MaxLength(40)] public string PeriodKey { get; set; } = "";
    public DateTime ClaimedAt { get; set; } = DateTime.UtcNow;
    public DateTime? SentAt { get; set; }
}
