/*
 * Entity for a note on a session, with an author id and optional name, a body of up to 4000
 * characters and a creation time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ConversationNote")]
public class ConversationNote
{
    [Key] public int NoteId { get; set; }
    public int SessionId { get; set; }
    [MaxLength(50)] public string AuthorId { get; set; } = "";
    [MaxLength(50)] public string? AuthorName { get; set; }
    [MaxLength(4000)] public string Body { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
