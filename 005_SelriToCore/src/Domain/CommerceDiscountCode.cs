/*
 * Entity for one discount code that belongs to a commerce trigger; the visitor id and issue time
 * stay null until they are set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CommerceDiscountCode")]
public class CommerceDiscountCode
{
    [Key] public int CodeId { get; set; }
    public int TriggerId { get; set; }
    [MaxLength(40)] public string Code { get; set; } = "";
    [MaxLength(60)] public string? VisitorId { get; set; }
    public DateTime? IssuedAt { get; set; }
}
