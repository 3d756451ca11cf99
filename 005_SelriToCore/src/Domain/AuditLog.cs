/*
 * Entity for one audit entry: its UTC time, actor, action, optional target, details up to 2000
 * characters and IP address. Its key is a long rather than an int.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("AuditLog")]
public class AuditLog
{
    [Key] public long AuditLogId { get; set; }
    public DateTime At { get; set; } = DateTime.UtcNow;
    [MaxLength(50)] public string Actor { get; set; } = "";
    [MaxLength(60)] public string Action { get; set; } = "";
    [MaxLength(120)] public string? Target { get; set; }
    [MaxLength(2000)] public string? Details { get; set; }
    [MaxLength(64)] public string? IpAddress { get; set; }
}
