/*
 * Entity storing one published version of a bot flow: the flow id, the version number, the graph
 * JSON, and who published it and when.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotFlowVersion")]
public class BotFlowVersion
{
    [Key] public int BotFlowVersionId { get; set; }
    public int BotFlowId { get; set; }
    public int Version { get; set; }
    public string GraphJson { get; set; } = "";
    public DateTime PublishedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(50)] public string? PublishedBy { get; set; }
}
