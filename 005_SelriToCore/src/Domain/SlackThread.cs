/*
 * Entity tying one conversation to a ChannelId and ThreadTs, together with the last message id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SlackThread")]
public class SlackThread
{
    /// <summary>
    /// The database does not generate this key, so code supplies it. Because it is the key, each
    /// SessionId has at most one row.
    /// </summary>
    [Key] [DatabaseGenerated(DatabaseGeneratedOption.None)] public int SessionId { get; set; }
    [MaxLength(40)] public string ChannelId { get; set; } = "";
    [MaxLength(40)] public string ThreadTs { get; set; } = "";
    public int LastMessageId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
