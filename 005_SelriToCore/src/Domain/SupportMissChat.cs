/*
 * Entity for one missed chat: the visitor's question and identity; page, browser and platform
 * details; optional custom, context and OAuth data; and an optional email with its EmailMessageId.
 * Many of its columns match SupportSession's, with the same caps, such as 1000 for PageUrl and
 * Referrer and 500 for PageTitle.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SupportMissChat")]
public class SupportMissChat
{
    [Key] public int MissChatId { get; set; }
    public DateTime BeginTime { get; set; } = DateTime.UtcNow;
    [MaxLength(100)] public string? CustomerId { get; set; }
    [MaxLength(50)] public string? AgentUserId { get; set; }
    /// <summary>
    /// A non-nullable int, so it is 0 unless assigned.
    /// </summary>
    public int DepartmentId { get; set; }
    [MaxLength(100)] public string? DisplayName { get; set; }
    public string? Question { get; set; }
    [MaxLength(64)] public string? IPAddress { get; set; }
    [MaxLength(1000)] public string? PageUrl { get; set; }
    [MaxLength(1000)] public string? Referrer { get; set; }
    [MaxLength(200)] public string? Browser { get; set; }
    [MaxLength(20)] public string? Culture { get; set; }
    [MaxLength(200)] public string? Platform { get; set; }
    public string? CustomData { get; set; }
    public string? ContextData { get; set; }
    [MaxLength(500)] public string? PageTitle { get; set; }
    public string? OAuthKey { get; set; }
    public string? OAuthInfo { get; set; }
    [MaxLength(255)] public string? EmailMessageId { get; set; }
    [MaxLength(254)] public string? Email { get; set; }
}
