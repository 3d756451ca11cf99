/*
 * Entity holding one test case's result within a test run: the question asked, pass and handoff
 * flags, and the answer, citations and failures as uncapped text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotTestResult")]
public class BotTestResult
{
    [Key] public int BotTestResultId { get; set; }
    public int BotTestRunId { get; set; }
    public int BotTestCaseId { get; set; }
    [MaxLength(2000)] public string Question { get; set; } = "";
    public bool Passed { get; set; }
    public bool HandedOff { get; set; } = false;
    public string? Answer { get; set; }
    public string? Citations { get; set; }
    public string? Failures { get; set; }
}
