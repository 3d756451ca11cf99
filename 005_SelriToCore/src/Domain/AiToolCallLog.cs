/*
 * Entity logging one tool call: an optional tool id and conversation key, arguments capped at 2000
 * characters, an optional status code, a success flag, a short error, the duration in milliseconds
 * and the response size in bytes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AiToolCallLog")]
public class AiToolCallLog
{
    [Key] public int AiToolCallLogId { get; set; }
    public int? AiToolId { get; set; }
    [MaxLength(64)] public string ToolName { get; set; } = "";
    [MaxLength(64)] public string? ConversationKey { get; set; }
    [MaxLength(2000)] public string? Arguments { get; set; }
    public int? StatusCode { get; set; }
    public bool Success { get; set; } = false;
    [MaxLength(300)] public string? Error { get; set; }
    public int DurationMs { get; set; }
    public int ResponseBytes { get; set; }
    public DateTime CalledAt { get; set; } = DateTime.UtcNow;
}
