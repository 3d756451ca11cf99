/*
 * Entity for a conversation label with a name of up to 40 characters, a 7-character color, an
 * optional description and a creation time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ConversationLabel")]
public class ConversationLabel
{
    [Key] public int LabelId { get; set; }
    [MaxLength(40)] public string Name { get; set; } = "";
    [MaxLength(7)] public string Color { get; set; } = "";
    [MaxLength(200)] public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
