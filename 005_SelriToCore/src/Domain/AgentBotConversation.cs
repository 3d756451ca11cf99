/*
 * Maps one AgentBotConversation row: which bot a session is with, its state, and when it started,
 * began awaiting the bot or was handed off.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AgentBotConversation")]
public class AgentBotConversation
{
    /// <summary>
    /// The session id is the key, supplied by the code rather than generated.
    /// </summary>
    [Key] [DatabaseGenerated(DatabaseGeneratedOption.None)] public int SessionId { get; set; }
    public int AgentBotId { get; set; }
    [MaxLength(20)] public string State { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? AwaitingBotSince { get; set; }
    public DateTime? HandedOffAt { get; set; }
    [MaxLength(200)] public string? HandoffReason { get; set; }
}
