/*
 * Entity defining a bot test case: a question, optional expected facts, whether a handoff or
 * citation is required, optional page and department context, and the last run's time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotTestCase")]
public class BotTestCase
{
    [Key] public int BotTestCaseId { get; set; }
    [MaxLength(2000)] public string Question { get; set; } = "";
    [MaxLength(2000)] public string? ExpectedFacts { get; set; }
    public bool ExpectHandoff { get; set; } = false;
    public bool RequireCitation { get; set; } = false;
    [MaxLength(500)] public string? Page { get; set; }
    [MaxLength(100)] public string? Department { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime? LastRunAt { get; set; }
    /// <summary>
    /// A null LastPassed means no run result has been recorded for this case.
    /// </summary>
    public bool? LastPassed { get; set; }
}
