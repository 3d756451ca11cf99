/*
 * Entity for one team, with a name, an optional icon and description, and a color.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Team")]
public class Team
{
    [Key] public int TeamId { get; set; }
    [MaxLength(50)] public string Name { get; set; } = "";
    [MaxLength(16)] public string? Icon { get; set; }
    /// <summary>
    /// The default "#64748b" is exactly 7 characters, filling the cap.
    /// </summary>
    [MaxLength(7)] public string Color { get; set; } = "#64748b";
    [MaxLength(255)] public string? Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
