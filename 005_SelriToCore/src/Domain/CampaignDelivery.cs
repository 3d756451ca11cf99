/*
 * Entity recording one showing of a campaign to a visitor id, with an optional contact id, the
 * shown time and optional opened and replied times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CampaignDelivery")]
public class CampaignDelivery
{
    [Key] public int DeliveryId { get; set; }
    public int CampaignId { get; set; }
    [MaxLength(60)] public string VisitorId { get; set; } = "";
    public int? ContactId { get; set; }
    public DateTime ShownAt { get; set; } = DateTime.UtcNow;
    public DateTime? OpenedAt { get; set; }
    public DateTime? RepliedAt { get; set; }
}
