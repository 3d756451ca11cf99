/*
 * Entity for a survey sent in a session through an inbox. It holds the channel type, a kind of at
 * most four characters that defaults to "csat", an optional contact key hash, a nonce of up to 32
 * characters, and send and expiry times. The score, source, comment and their times are stored
 * once the survey is answered.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChannelSurvey")]
public class ChannelSurvey
{
    [Key] public int SurveyId { get; set; }
    public int SessionId { get; set; }
    public int InboxId { get; set; }
    [MaxLength(30)] public string ChannelType { get; set; } = "";
    [MaxLength(4)] public string Kind { get; set; } = "csat";
    [MaxLength(64)] public string? ContactKeyHash { get; set; }
    [MaxLength(32)] public string Nonce { get; set; } = "";
    public DateTime SentAt { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; set; }
    public int? MessageId { get; set; }
    public int? Score { get; set; }
    public DateTime? RespondedAt { get; set; }
    [MaxLength(10)] public string? Source { get; set; }
    [MaxLength(1000)] public string? Comment { get; set; }
    public DateTime? CommentAt { get; set; }
}
