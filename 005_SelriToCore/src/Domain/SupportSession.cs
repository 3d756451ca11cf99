/*
 * Entity for one conversation, the row that SupportMessage lines point to through SessionId. It
 * holds the visitor's identity and page context, feedback and CSAT review, assignment and workflow
 * state (Status, Priority, AssigneeId, snooze and resolution), merge fields, and the channel
 * fields InboxId and ExternalThreadId. ReportSessionRow and SlaBreachReportRow read subsets of
 * these columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("SupportSession")]
public class SupportSession
{
    [Key] public int SessionId { get; set; }
    [MaxLength(100)] public string? CustomerId { get; set; }
    [MaxLength(50)] public string? AgentUserId { get; set; }
    public int DepartmentId { get; set; }
    public DateTime BeginTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Has no initializer, unlike BeginTime, so a new instance holds DateTime.MinValue until it is
    /// set.
    /// </summary>
    public DateTime ActiveTime { get; set; }
    [MaxLength(100)] public string? DisplayName { get; set; }
    [MaxLength(254)] public string? Email { get; set; }
    [MaxLength(64)] public string? IPAddress { get; set; }
    [MaxLength(20)] public string? Culture { get; set; }
    [MaxLength(1000)] public string? PageUrl { get; set; }
    [MaxLength(500)] public string? PageTitle { get; set; }
    [MaxLength(1000)] public string? Referrer { get; set; }
    [MaxLength(200)] public string? Browser { get; set; }
    [MaxLength(200)] public string? Platform { get; set; }
    public string? Question { get; set; }
    public string? CustomData { get; set; }
    public string? OAuthInfo { get; set; }
    public string? OAuthKey { get; set; }
    public string? ContextData { get; set; }
    /// <summary>
    /// FeedbackRating and AgentRating are nullable ints, and ReportSessionRow carries
    /// FeedbackRating.
    /// </summary>
    public int? FeedbackRating { get; set; }
    /// <summary>Set to 1 once the visitor rated the chat.</summary>
    public int? FeedbackFlag { get; set; }
    public string? FeedbackMessage { get; set; }
    [MaxLength(254)] public string? FeedbackEmail { get; set; }
    public int? AgentRating { get; set; }
    public string? SessionData { get; set; }
    public int? CompanyId { get; set; }
    public DateTime? AwayReplyAt { get; set; }
    public DateTime? MergedAt { get; set; }
    [MaxLength(50)] public string? MergedBy { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new session's Messages is never null.
    /// </summary>
    public ICollection<SupportMessage> Messages { get; set; } = new List<SupportMessage>();
    public DateTime? FirstAgentReplyAt { get; set; }
    public string? InternalNotes { get; set; }
    [MaxLength(500)] public string? Tags { get; set; }
    [MaxLength(20)] public string? Status { get; set; }
    [MaxLength(10)] public string? Priority { get; set; }
    [MaxLength(50)] public string? AssigneeId { get; set; }
    public DateTime? SnoozedUntil { get; set; }
    public int? ContactId { get; set; }
    public DateTime? AwaitingReplySince { get; set; }
    public DateTime? ResolvedAt { get; set; }
    /// <summary>
    /// A single string capped at 60 characters.
    /// </summary>
    [MaxLength(60)] public string? SlaBreaches { get; set; }
    /// <summary>
    /// Muted and OutsideHours are nullable bools, so null is distinct from false.
    /// </summary>
    public bool? Muted { get; set; }
    [MaxLength(2000)] public string? CsatReviewNote { get; set; }
    [MaxLength(50)] public string? CsatReviewedBy { get; set; }
    public DateTime? CsatReviewedAt { get; set; }
    public int? InboxId { get; set; }
    [MaxLength(200)] public string? ExternalThreadId { get; set; }
    public bool? OutsideHours { get; set; }
    public int? MergedIntoId { get; set; }
    public int? TeamId { get; set; }
    public int? SiteId { get; set; }
}
