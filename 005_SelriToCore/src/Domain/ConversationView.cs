/*
 * Entity for a saved conversation view: a name, an owner id, a shared flag that defaults to false,
 * and filters as JSON text of up to 2000 characters, with timestamps.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ConversationView")]
public class ConversationView
{
    [Key] public int ViewId { get; set; }
    [MaxLength(60)] public string Name { get; set; } = "";
    [MaxLength(50)] public string OwnerId { get; set; } = "";
    public bool Shared { get; set; } = false;
    [MaxLength(2000)] public string FiltersJson { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
