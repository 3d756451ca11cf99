/*
 * Entity holding one key-value attribute for a company, with the value as text of up to 500
 * characters and an optional numeric form.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CompanyAttribute")]
public class CompanyAttribute
{
    [Key] public int CompanyAttributeId { get; set; }
    public int CompanyId { get; set; }
    [MaxLength(40)] public string AttrKey { get; set; } = "";
    [MaxLength(500)] public string Value { get; set; } = "";
    public double? NumValue { get; set; }
}
