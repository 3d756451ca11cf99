/*
 * Entity holding one language and its source for each session, with an update time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ConversationLanguage")]
public class ConversationLanguage
{
    /// <summary>
    /// The key is the session id, which the caller supplies because the database does not generate
    /// it.
    /// </summary>
    [Key] [DatabaseGenerated(DatabaseGeneratedOption.None)] public int SessionId { get; set; }
    [MaxLength(10)] public string Language { get; set; } = "";
    [MaxLength(10)] public string Source { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
