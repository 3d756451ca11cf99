/*
 * Entity recording one email in a session's thread: the inbox, an optional linked message id, a
 * header message id of up to 250 characters, a direction that defaults to "in", the sender
 * address, participants and creation time. Its key is a long.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("EmailThreadMessage")]
public class EmailThreadMessage
{
    [Key] public long EmailThreadMessageId { get; set; }
    public int InboxId { get; set; }
    public int SessionId { get; set; }
    public int? MessageId { get; set; }
    [MaxLength(250)] public string HeaderMessageId { get; set; } = "";
    [MaxLength(3)] public string Direction { get; set; } = "in";
    [MaxLength(254)] public string? FromAddress { get; set; }
    [MaxLength(1000)] public string? Participants { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
