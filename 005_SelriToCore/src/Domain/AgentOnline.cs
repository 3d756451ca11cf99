/*
 * Entity whose only column is an agent user id, which is also its key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AgentOnline")]
public class AgentOnline
{
    [Key, MaxLength(50)] public string AgentUserId { get; set; } = "";
}
