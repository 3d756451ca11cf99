/*
 * Entity for one blocked IP pattern of up to 64 characters, with an optional reason and creator.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("IpBlock")]
public class IpBlock
{
    [Key] public int IpBlockId { get; set; }
    [MaxLength(64)] public string Pattern { get; set; } = "";
    [MaxLength(255)] public string? Reason { get; set; }
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null means that no expiry time is set.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}
