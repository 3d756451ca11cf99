/*
 * Entity for one feedback entry: a title and content plus contact fields, page URL, referrer, IP
 * address and optional custom and OAuth data. FbTime is set to the UTC time at construction.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SupportFeedback")]
public class SupportFeedback
{
    [Key] public int FeedbackId { get; set; }
    public DateTime FbTime { get; set; } = DateTime.UtcNow;
    [MaxLength(100)] public string? CustomerId { get; set; }
    [MaxLength(100)] public string? DisplayName { get; set; }
    [MaxLength(100)] public string? Name { get; set; }
    [MaxLength(254)] public string? Email { get; set; }
    [MaxLength(200)] public string? Title { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// Allows 64 characters, the same cap used in SupportSession and SupportMissChat.
    /// </summary>
    [MaxLength(64)] public string? IPAddress { get; set; }
    [MaxLength(1000)] public string? PageUrl { get; set; }
    [MaxLength(1000)] public string? Referrer { get; set; }
    public string? CustomData { get; set; }
    public string? OAuthInfo { get; set; }
}
