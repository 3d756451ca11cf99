/*
 * Entity for one push subscription of a login: the endpoint with an EndpointHash of up to 64
 * characters, the P256dh and Auth keys of a Web Push subscription, and delivery tracking.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("PushSubscription")]
public class PushSubscription
{
    [Key] public int PushSubscriptionId { get; set; }
    [MaxLength(50)] public string LoginName { get; set; } = "";
    [MaxLength(1000)] public string Endpoint { get; set; } = "";
    [MaxLength(64)] public string EndpointHash { get; set; } = "";
    [MaxLength(200)] public string P256dh { get; set; } = "";
    [MaxLength(100)] public string Auth { get; set; } = "";
    [MaxLength(200)] public string? UserAgent { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSuccessAt { get; set; }
    /// <summary>
    /// Starts at 0, and LastSuccessAt stays null until it is assigned.
    /// </summary>
    public int FailureCount { get; set; }
}
