/*
 * Entity recording one use of a source, identified by a key and a title each up to 300 characters,
 * with its time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("BotSourceUse")]
public class BotSourceUse
{
    [Key] public int BotSourceUseId { get; set; }
    public DateTime UsedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(300)] public string SourceKey { get; set; } = "";
    [MaxLength(300)] public string Title { get; set; } = "";
}
