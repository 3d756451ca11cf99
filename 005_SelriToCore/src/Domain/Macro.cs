/*
 * Entity for one named macro, owned by OwnerId, whose actions are stored as unbounded JSON text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Macro")]
public class Macro
{
    [Key] public int MacroId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    public string ActionsJson { get; set; } = "";
    /// <summary>
    /// The default "personal" is 8 characters, within the cap of 10.
    /// </summary>
    [MaxLength(10)] public string Visibility { get; set; } = "personal";
    [MaxLength(50)] public string OwnerId { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
