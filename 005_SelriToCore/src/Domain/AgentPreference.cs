/*
 * Entity with one row per agent user id, holding an optional time zone id and a last-update
 * timestamp.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AgentPreference")]
public class AgentPreference
{
    [Key] [MaxLength(50)] public string AgentUserId { get; set; } = "";
    [MaxLength(64)] public string? TimeZoneId { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
