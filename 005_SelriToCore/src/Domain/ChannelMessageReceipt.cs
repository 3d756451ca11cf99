/*
 * Entity keyed by an external message id of up to 200 characters, mapping it to an internal
 * message id and an optional inbox.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChannelMessageReceipt")]
public class ChannelMessageReceipt
{
    [Key] [MaxLength(200)] public string ExternalMessageId { get; set; } = "";
    public int MessageId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int? InboxId { get; set; }
}
