/*
 * Entity for one queued webhook delivery: its event type, target URL, payload, timestamp and
 * signatures, plus attempt tracking and the last error.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("WebhookOutbox")]
public class WebhookOutbox
{
    [Key] public long WebhookOutboxId { get; set; }
    [MaxLength(60)] public string EventType { get; set; } = "";
    [MaxLength(2048)] public string Url { get; set; } = "";
    public string Payload { get; set; } = "";
    [MaxLength(32)] public string Timestamp { get; set; } = "";
    [MaxLength(128)] public string LegacySignature { get; set; } = "";
    /// <summary>
    /// LegacySignature defaults to an empty string, while BodySignature may be null.
    /// </summary>
    [MaxLength(200)] public string? BodySignature { get; set; }
    public int AttemptCount { get; set; }
    /// <summary>
    /// A new row starts "Pending" with zero attempts and a NextAttemptAt equal to its construction
    /// time, so it is due at once.
    /// </summary>
    [MaxLength(20)] public string Status { get; set; } = "Pending";
    public DateTime NextAttemptAt { get; set; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? DeliveredAt { get; set; }
    [MaxLength(1000)] public string? LastError { get; set; }
}
