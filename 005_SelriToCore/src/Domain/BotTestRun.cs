/*
 * Entity for one bot test run: start and finish times, who started it, a status that starts as
 * "running", total, passed and failed counts, and an optional error.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotTestRun")]
public class BotTestRun
{
    [Key] public int BotTestRunId { get; set; }
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAt { get; set; }
    [MaxLength(50)] public string? StartedBy { get; set; }
    [MaxLength(20)] public string Status { get; set; } = "running";
    public int Total { get; set; }
    public int Passed { get; set; }
    public int FailedCount { get; set; }
    [MaxLength(500)] public string? Error { get; set; }
}
