/*
 * Entity for a named contact segment whose filter is JSON text of up to 4000 characters, with an
 * optional creator and creation and update times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ContactSegment")]
public class ContactSegment
{
    [Key] public int SegmentId { get; set; }
    [MaxLength(80)] public string Name { get; set; } = "";
    [MaxLength(4000)] public string FilterJson { get; set; } = "";
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
