/*
 * Entity mapping one external record, identified by SourceKey, Kind and ExternalId, to the local
 * row id it was stored as and the job that stored it. Its LocalId and ImportJobId are the two
 * values that the ImportMapping record carries.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ImportedRecord")]
public class ImportedRecord
{
    [Key] public long ImportedRecordId { get; set; }
    [MaxLength(200)] public string SourceKey { get; set; } = "";
    [MaxLength(20)] public string Kind { get; set; } = "";
    [MaxLength(100)] public string ExternalId { get; set; } = "";
    public int LocalId { get; set; }
    public int ImportJobId { get; set; }
    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;
}
