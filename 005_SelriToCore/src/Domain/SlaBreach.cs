/*
 * Entity recording one SLA breach of a conversation: its kind, due time, detection time and
 * optional policy and assignee. SlaBreachReportRow carries these fields plus conversation columns
 * for the breach report.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SlaBreach")]
public class SlaBreach
{
    [Key] public int BreachId { get; set; }
    public int SessionId { get; set; }
    [MaxLength(20)] public string Kind { get; set; } = "";
    public DateTime DueAt { get; set; }
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(100)] public string? PolicyName { get; set; }
    [MaxLength(50)] public string? AssigneeId { get; set; }
}
