/*
 * Entity for a contact with a name, an optional email and normalized email, phone, company text,
 * location, country and labels. It also holds creation, update and last-seen times, an optional
 * erasure time and an optional company id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Contact")]
public class Contact
{
    [Key] public int ContactId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(254)] public string? Email { get; set; }
    /// <summary>
    /// EmailNormalized sits beside Email and has the same 254-character cap.
    /// </summary>
    [MaxLength(254)] public string? EmailNormalized { get; set; }
    [MaxLength(40)] public string? Phone { get; set; }
    [MaxLength(120)] public string? Company { get; set; }
    [MaxLength(120)] public string? Location { get; set; }
    [MaxLength(60)] public string? Country { get; set; }
    [MaxLength(255)] public string? Labels { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeenAt { get; set; }
    public DateTime? ErasedAt { get; set; }
    public int? CompanyId { get; set; }
}
