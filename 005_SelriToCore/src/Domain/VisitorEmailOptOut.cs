/*
 * Entity for one opted-out address. EmailNormalized is the key, so each normalized address appears
 * at most once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("VisitorEmailOptOut")]
public class VisitorEmailOptOut
{
    [Key] [MaxLength(254)] public string EmailNormalized { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
