/*
 * Entity for one department, with a name, an optional description and its agents.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SupportDepartment")]
public class SupportDepartment
{
    [Key] public int DepartmentId { get; set; }
    [MaxLength(100)] public string DepartmentName { get; set; } = "";
    [MaxLength(500)] public string? Description { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new department's Agents is never null.
    /// </summary>
    public ICollection<SupportAgent> Agents { get; set; } = new List<SupportAgent>();
}
