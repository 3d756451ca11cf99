/*
 * Entity defining an automation rule bound to an event name. Its conditions and actions are held
 * as JSON text, and it has an enabled flag, a sort order, a once-per-conversation flag and creator
 * data.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AutomationRule")]
public class AutomationRule
{
    [Key] public int RuleId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(300)] public string? Description { get; set; }
    [MaxLength(40)] public string EventName { get; set; } = "";
    /// <summary>
    /// Both JSON columns have no length cap, and they start as empty strings.
    /// </summary>
    public string ConditionsJson { get; set; } = "";
    public string ActionsJson { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
    public bool OncePerConversation { get; set; } = false;
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
