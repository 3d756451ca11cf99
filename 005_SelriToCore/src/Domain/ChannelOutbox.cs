/*
 * Entity for a queued outbound channel message: inbox, session and message ids, a JSON payload, a
 * status that starts as "Pending", an attempt count, send results and the last error.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChannelOutbox")]
public class ChannelOutbox
{
    [Key] public long ChannelOutboxId { get; set; }
    public int InboxId { get; set; }
    public int SessionId { get; set; }
    public int MessageId { get; set; }
    public string PayloadJson { get; set; } = "";
    [MaxLength(20)] public string Status { get; set; } = "Pending";
    public int AttemptCount { get; set; }
    /// <summary>
    /// NextAttemptAt defaults to construction time, so a new row is due at once.
    /// </summary>
    public DateTime NextAttemptAt { get; set; } = DateTime.UtcNow;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? SentAt { get; set; }
    [MaxLength(200)] public string? ExternalMessageId { get; set; }
    [MaxLength(1000)] public string? LastError { get; set; }
    public DateTime? DeliveryStartedAt { get; set; }
    public byte[]? RowVersion { get; set; }
}
