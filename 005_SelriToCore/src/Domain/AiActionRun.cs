/*
 * Entity recording one run of an AI tool for a visitor. It holds the tool id and name, approval
 * mode and status strings, the arguments in two forms, the result text and an error flag. It also
 * holds creation, expiry and decision times, an optional trigger message id and a delivered flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AiActionRun")]
public class AiActionRun
{
    [Key] public int AiActionRunId { get; set; }
    public int AiToolId { get; set; }
    [MaxLength(64)] public string ToolName { get; set; } = "";
    [MaxLength(64)] public string VisitorKey { get; set; } = "";
    [MaxLength(100)] public string? VisitorName { get; set; }
    [MaxLength(10)] public string ApprovalMode { get; set; } = "";
    [MaxLength(12)] public string Status { get; set; } = "";
    public string? ArgumentsProtected { get; set; }
    /// <summary>
    /// The redacted arguments are capped at 2000 characters, while the protected form above has no
    /// length cap.
    /// </summary>
    [MaxLength(2000)] public string? ArgumentsRedacted { get; set; }
    public string? ResultText { get; set; }
    public bool IsError { get; set; } = false;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; set; }
    public DateTime? DecidedAt { get; set; }
    [MaxLength(60)] public string? DecidedBy { get; set; }
    public int? TriggerMessageId { get; set; }
    public bool Delivered { get; set; } = false;
}
