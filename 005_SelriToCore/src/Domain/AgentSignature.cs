/*
 * Entity with one signature body per agent user id, capped at 1000 characters, plus an update
 * timestamp.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AgentSignature")]
public class AgentSignature
{
    [Key] [MaxLength(50)] public string AgentUserId { get; set; } = "";
    [MaxLength(1000)] public string Body { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
