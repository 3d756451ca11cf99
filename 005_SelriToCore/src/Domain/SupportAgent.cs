/*
 * Entity placing one agent in one department. Department is the navigation for DepartmentId, with
 * SupportDepartment.Agents as the other side; no property carries [Key].
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SupportAgent")]
public class SupportAgent
{
    public int DepartmentId { get; set; }
    [MaxLength(50)] public string AgentUserId { get; set; } = "";
    public SupportDepartment? Department { get; set; }
}
