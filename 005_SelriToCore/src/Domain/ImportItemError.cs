/*
 * Entity recording one failed item of an import job, linked by ImportJobId, with the item's kind,
 * an optional external id and a message capped at 500 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ImportItemError")]
public class ImportItemError
{
    [Key] public long ImportItemErrorId { get; set; }
    public int ImportJobId { get; set; }
    [MaxLength(20)] public string Kind { get; set; } = "";
    [MaxLength(100)] public string? ExternalId { get; set; }
    [MaxLength(500)] public string Message { get; set; } = "";
    /// <summary>
    /// Stamped with the UTC time at construction.
    /// </summary>
    public DateTime At { get; set; } = DateTime.UtcNow;
}
