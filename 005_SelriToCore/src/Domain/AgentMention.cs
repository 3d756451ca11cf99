/*
 * Entity linking an agent user to a note in a session, with who made the mention, a UTC creation
 * time set on construction, and an optional read time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AgentMention")]
public class AgentMention
{
    [Key] public int MentionId { get; set; }
    public int NoteId { get; set; }
    public int SessionId { get; set; }
    [MaxLength(50)] public string AgentUserId { get; set; } = "";
    [MaxLength(50)] public string MentionedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ReadAt { get; set; }
}
