/*
 * Entity for one voice call on an inbox, optionally linked to a conversation. It stores the
 * CallSid, direction, numbers, status, agent and timing, and its recording and transcription
 * fields stay null until filled.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("VoiceCall")]
public class VoiceCall
{
    [Key] public int VoiceCallId { get; set; }
    public int InboxId { get; set; }
    public int? SessionId { get; set; }
    [MaxLength(64)] public string CallSid { get; set; } = "";
    [MaxLength(10)] public string Direction { get; set; } = "";
    [MaxLength(40)] public string? FromNumber { get; set; }
    [MaxLength(40)] public string? ToNumber { get; set; }
    [MaxLength(20)] public string Status { get; set; } = "";
    [MaxLength(60)] public string? AgentUserId { get; set; }
    /// <summary>
    /// StartedAt is set at construction, while AnsweredAt, EndedAt and DurationSeconds stay null
    /// until assigned.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? AnsweredAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int? DurationSeconds { get; set; }
    [MaxLength(500)] public string? RecordingUrl { get; set; }
    public int? RecordingSeconds { get; set; }
    [MaxLength(500)] public string? TranscriptionUrl { get; set; }
    public string? TranscriptionText { get; set; }
}
