/*
 * Entity for a company with a name of up to 120 characters and creation and update times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Company")]
public class Company
{
    [Key] public int CompanyId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
