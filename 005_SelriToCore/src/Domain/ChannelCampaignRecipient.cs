/*
 * Entity for one recipient of a channel campaign: the contact and phone number, a status that
 * starts as "queued", an optional error, and the session, message and send time once these are
 * set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChannelCampaignRecipient")]
public class ChannelCampaignRecipient
{
    [Key] public int RecipientId { get; set; }
    public int CampaignId { get; set; }
    public int ContactId { get; set; }
    [MaxLength(32)] public string Phone { get; set; } = "";
    [MaxLength(20)] public string Status { get; set; } = "queued";
    [MaxLength(300)] public string? Error { get; set; }
    public int? SessionId { get; set; }
    public int? MessageId { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
