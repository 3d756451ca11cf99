/*
 * Entity with a single PortalName column of up to 100 characters and no [Key] attribute.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("Portal")]
public class Portal
{
    [MaxLength(100)] public string PortalName { get; set; } = "";
}
