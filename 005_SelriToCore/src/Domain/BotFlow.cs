/*
 * Entity for a bot flow holding a draft as JSON text, an optional published version number, an
 * active flag that starts false, and update tracking.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotFlow")]
public class BotFlow
{
    [Key] public int BotFlowId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    public string DraftJson { get; set; } = "";
    public int? PublishedVersion { get; set; }
    public bool IsActive { get; set; } = false;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(50)] public string? UpdatedBy { get; set; }
}
