/*
 * Entity for one customer id of up to 100 characters with unbounded optional data; no property
 * carries [Key].
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SupportCustomer")]
public class SupportCustomer
{
    [MaxLength(100)] public string CustomerId { get; set; } = "";
    public string? CustomerData { get; set; }
}
