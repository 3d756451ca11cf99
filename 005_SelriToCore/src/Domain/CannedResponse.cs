/*
 * Entity for a saved reply with a title, an uncapped body, an optional agent user id and an
 * optional shortcut of up to 40 characters, plus creation and update times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("CannedResponse")]
public class CannedResponse
{
    [Key] public int CannedResponseId { get; set; }
    [MaxLength(120)] public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    [MaxLength(50)] public string? AgentUserId { get; set; }
    [MaxLength(40)] public string? Shortcut { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
