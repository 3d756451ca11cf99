/*
 * Entity for a chat trigger that holds a message of up to 500 characters and its matching
 * settings. These are optional URL, referrer and language matches, an optional department, a
 * minimum visit count and a dwell time that defaults to 30 seconds.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChatTrigger")]
public class ChatTrigger
{
    [Key] public int TriggerId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int DwellSeconds { get; set; } = 30;
    [MaxLength(400)] public string? UrlMatch { get; set; }
    [MaxLength(500)] public string Message { get; set; } = "";
    [MaxLength(120)] public string? Department { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(400)] public string? ReferrerMatch { get; set; }
    [MaxLength(10)] public string? LanguageMatch { get; set; }
    public int MinVisitCount { get; set; }
}
