/*
 * Entity mapping an email message id to the conversation and address it belongs to. MessageId is
 * the key, so each id maps to one session.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("WebChatEmailThread")]
public class WebChatEmailThread
{
    [Key] [MaxLength(250)] public string MessageId { get; set; } = "";
    public int SessionId { get; set; }
    [MaxLength(254)] public string Email { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
