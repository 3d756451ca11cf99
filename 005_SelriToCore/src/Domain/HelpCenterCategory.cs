/*
 * Entity for one help-center category of a portal in one locale, with a name, slug, optional
 * description, icon and color, and an integer Position.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("HelpCenterCategory")]
public class HelpCenterCategory
{
    [Key] public int CategoryId { get; set; }
    public int PortalId { get; set; }
    [MaxLength(15)] public string Locale { get; set; } = "";
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(80)] public string Slug { get; set; } = "";
    [MaxLength(400)] public string? Description { get; set; }
    [MaxLength(16)] public string? Icon { get; set; }
    [MaxLength(9)] public string? Color { get; set; }
    public int Position { get; set; }
    /// <summary>
    /// CreatedAt and UpdatedAt both take the current UTC time when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
