/*
 * Entity tracking a bot conversation with a visitor: start and last-turn times, a turn count, and
 * an optional handoff time and reason. Helpful is null until feedback is recorded, with its own
 * feedback time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotConversation")]
public class BotConversation
{
    [Key] public int BotConversationId { get; set; }
    [MaxLength(100)] public string VisitorId { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastTurnAt { get; set; } = DateTime.UtcNow;
    public int Turns { get; set; }
    public DateTime? HandedOffAt { get; set; }
    [MaxLength(200)] public string? HandoffReason { get; set; }
    public bool? Helpful { get; set; }
    public DateTime? FeedbackAt { get; set; }
}
