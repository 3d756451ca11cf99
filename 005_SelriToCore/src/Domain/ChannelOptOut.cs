/*
 * Entity keyed by a phone hash that records the opt-out source (default "stop_keyword"), an
 * optional inbox id and the creation time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChannelOptOut")]
public class ChannelOptOut
{
    [Key] [MaxLength(64)] public string PhoneHash { get; set; } = "";
    [MaxLength(30)] public string Source { get; set; } = "stop_keyword";
    public int? InboxId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
