/*
 * Entity for one named event of a visitor, optionally tied to a contact, with its properties
 * stored as JSON text of up to 4000 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("VisitorEvent")]
public class VisitorEvent
{
    [Key] public long EventId { get; set; }
    [MaxLength(60)] public string VisitorId { get; set; } = "";
    public int? ContactId { get; set; }
    [MaxLength(40)] public string Name { get; set; } = "";
    [MaxLength(4000)] public string PropertiesJson { get; set; } = "";
    [MaxLength(500)] public string? PageUrl { get; set; }
    /// <summary>
    /// Has no initializer, so it is DateTime.MinValue until assigned.
    /// </summary>
    public DateTime OccurredAt { get; set; }
}
