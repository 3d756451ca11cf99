/*
 * Entity marking a session as held, with an optional reason, who held it and when; the session id
 * key is set by the caller, not by the database.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ConversationLegalHold")]
public class ConversationLegalHold
{
    [Key] [DatabaseGenerated(DatabaseGeneratedOption.None)] public int SessionId { get; set; }
    [MaxLength(200)] public string? Reason { get; set; }
    [MaxLength(50)] public string HeldBy { get; set; } = "";
    public DateTime HeldAt { get; set; } = DateTime.UtcNow;
}
