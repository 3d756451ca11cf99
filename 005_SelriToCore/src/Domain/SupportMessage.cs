/*
 * Entity for one line in a conversation, linked by SessionId, with Session as its navigation and
 * SupportSession.Messages as the collection side. It holds sender and target ids and names, plain
 * and HTML text, a message type, an optional inbox and an external message id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SupportMessage")]
public class SupportMessage
{
    [Key] public int MessageId { get; set; }
    public int SessionId { get; set; }
    public SupportSession? Session { get; set; }
    public DateTime MsgTime { get; set; } = DateTime.UtcNow;
    [MaxLength(100)] public string? SenderId { get; set; }
    [MaxLength(100)] public string? TargetId { get; set; }
    [MaxLength(100)] public string? Sender { get; set; }
    /// <summary>The one user a private (whispered) line was for; null for everyone.</summary>
    [MaxLength(100)] public string? Target { get; set; }
    public string? Text { get; set; }
    public string? Html { get; set; }
    [MaxLength(10)] public string? MsgType { get; set; }
    public int? InboxId { get; set; }
    [MaxLength(200)] public string? ExternalMessageId { get; set; }
    /// <summary>
    /// Unbounded optional text, like Text and Html.
    /// </summary>
    public string? Interactive { get; set; }
}
