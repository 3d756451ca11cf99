/*
 * Entity for a campaign sent through an inbox to a contact segment. It holds an optional message
 * text or template id with template variables as JSON, and a status string that starts as "draft".
 * It also holds schedule, confirmation, start and completion data and an optional held reason.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChannelCampaign")]
public class ChannelCampaign
{
    [Key] public int CampaignId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    public int InboxId { get; set; }
    public int SegmentId { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Both the message and the template id are nullable, so this type itself requires neither.
    /// </summary>
    public int? TemplateId { get; set; }
    public string? TemplateVariablesJson { get; set; }
    [MaxLength(20)] public string Status { get; set; } = "draft";
    public DateTime? ScheduledAt { get; set; }
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(50)] public string? ConfirmedBy { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public int? ConfirmedCount { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    [MaxLength(300)] public string? HeldReason { get; set; }
}
