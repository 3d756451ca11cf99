/*
 * Entity for a message template synced for an inbox: name, language, optional category, status
 * text, the body and its variable count, an optional provider reference, and the sync time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("ChannelTemplate")]
public class ChannelTemplate
{
    [Key] public int ChannelTemplateId { get; set; }
    public int InboxId { get; set; }
    [MaxLength(200)] public string Name { get; set; } = "";
    [MaxLength(20)] public string Language { get; set; } = "";
    [MaxLength(40)] public string? Category { get; set; }
    [MaxLength(30)] public string Status { get; set; } = "";
    public string Body { get; set; } = "";
    public int VariableCount { get; set; }
    [MaxLength(100)] public string? ProviderRef { get; set; }
    public DateTime SyncedAt { get; set; } = DateTime.UtcNow;
}
