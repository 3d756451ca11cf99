/*
 * Maps one row of the AgentBot table: a bot's name, webhook address, credential columns, on/off
 * and web-chat switches, department and inbox scope, reply timeout, and its latest event or error.
 * Each MaxLength bounds its text column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AgentBot")]
public class AgentBot
{
    [Key] public int AgentBotId { get; set; }
    [MaxLength(80)] public string Name { get; set; } = "";
    [MaxLength(2000)] public string WebhookUrl { get; set; } = "";
    [MaxLength(600)] public string SecretProtected { get; set; } = "";
    [MaxLength(64)] public string TokenHash { get; set; } = "";
    [MaxLength(8)] public string? TokenHint { get; set; }
    public bool Enabled { get; set; } = true;
    public bool WebChat { get; set; } = false;
    [MaxLength(500)] public string? DepartmentIds { get; set; }
    [MaxLength(500)] public string? InboxIds { get; set; }
    /// <summary>
    /// Defaults to 60 seconds; new rows also start enabled, with web chat off.
    /// </summary>
    public int ReplyTimeoutSeconds { get; set; } = 60;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastEventAt { get; set; }
    [MaxLength(500)] public string? LastError { get; set; }
}
