/*
 * Entity for one inbox: a channel type with its configuration stored as unbounded JSON text, an
 * optional department, and business-hours, away and survey settings. A new inbox starts enabled,
 * with the away reply off.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Inbox")]
public class Inbox
{
    [Key] public int InboxId { get; set; }
    [MaxLength(100)] public string Name { get; set; } = "";
    [MaxLength(30)] public string ChannelType { get; set; } = "";
    public string ConfigJson { get; set; } = "";
    public int? DepartmentId { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? BusinessHoursJson { get; set; }
    public bool AwayEnabled { get; set; } = false;
    /// <summary>
    /// Capped at 1000 characters, and null when no away text is set.
    /// </summary>
    [MaxLength(1000)] public string? AwayMessage { get; set; }
    public string? SurveyJson { get; set; }
}
