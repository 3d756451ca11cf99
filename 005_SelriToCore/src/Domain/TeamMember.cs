/*
 * Entity pairing one TeamId with one AgentUserId; no property carries [Key].
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("TeamMember")]
public class TeamMember
{
    public int TeamId { get; set; }
    [MaxLength(50)] public string AgentUserId { get; set; } = "";
}
