/*
 * Entity linking a contact to an identifier for a channel kind, optionally tied to an inbox, with
 * a display name, a creation time and a last-seen time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ContactChannelIdentity")]
public class ContactChannelIdentity
{
    [Key] public int IdentityId { get; set; }
    public int ContactId { get; set; }
    [MaxLength(40)] public string Kind { get; set; } = "";
    [MaxLength(200)] public string Identifier { get; set; } = "";
    public int? InboxId { get; set; }
    [MaxLength(100)] public string? DisplayName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeenAt { get; set; }
}
