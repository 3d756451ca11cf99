/*
 * Entity linking a company to one domain name of up to 253 characters, the DNS name length limit.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CompanyDomain")]
public class CompanyDomain
{
    [Key] public int CompanyDomainId { get; set; }
    public int CompanyId { get; set; }
    [MaxLength(253)] public string Domain { get; set; } = "";
}
