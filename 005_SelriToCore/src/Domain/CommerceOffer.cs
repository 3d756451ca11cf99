/*
 * Entity tracking a commerce trigger's offer to one visitor: a shown count that starts at 1, the
 * first and last shown times, and an optional opened time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CommerceOffer")]
public class CommerceOffer
{
    [Key] public int OfferId { get; set; }
    public int TriggerId { get; set; }
    [MaxLength(60)] public string VisitorId { get; set; } = "";
    public int ShownCount { get; set; } = 1;
    public DateTime FirstShownAt { get; set; }
    public DateTime LastShownAt { get; set; }
    public DateTime? OpenedAt { get; set; }
}
