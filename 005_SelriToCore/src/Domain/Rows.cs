namespace SelriTo.Core.Domain;

/// <summary>Delivery counts of one web campaign.</summary>
public sealed record CampaignStats(int CampaignId, int Shown, int Opened, int Replied);

/// <summary>Offer and code counts of one commerce trigger.</summary>
public sealed record CommerceTriggerStats(int TriggerId, int Shown, int Opened, int CodesTotal, int CodesIssued);

/// <summary>Outbox state of one inbox: pending and held rows, rejected credentials, recent failures.</summary>
public sealed record ChannelDeliveryHealth(int InboxId, int Pending, int Held, bool CredentialsRejected,
    DateTime? OldestPendingAt, DateTime? NextAttemptAt, int Failed24h, string? LastError);

/// <summary>The local row an imported record was stored as.</summary>
public sealed record ImportMapping(int LocalId, int ImportJobId);

/// <summary>What one conversation purge removed.</summary>
public sealed record ConversationPurgeCounts(int Conversations, int Messages, int Related);

/// <summary>The report columns of one conversation.</summary>
public sealed record ReportSessionRow(int SessionId, DateTime BeginTime, string? Status, int? InboxId, int DepartmentId,
    string? AgentUserId, string? AssigneeId, string? Tags, DateTime? FirstAgentReplyAt, DateTime? ResolvedAt,
    int? FeedbackRating, int? TeamId, int? SiteId);

/// <summary>A recorded SLA breach with its conversation's department, for the SLA breach report.</summary>
public sealed class SlaBreachReportRow
{
    public int SessionId { get; init; }
    public string Kind { get; init; } = "";
    public DateTime DueAt { get; init; }
    public DateTime DetectedAt { get; init; }
    public string? PolicyName { get; init; }
    public DateTime BeginTime { get; init; }
    public string? AssigneeId { get; init; }
    public string? AgentUserId { get; init; }
    public int DepartmentId { get; init; }
    public int? InboxId { get; init; }
    public DateTime? ResolvedAt { get; init; }
}

/// <summary>The live inbox figures of the dashboard.</summary>
public sealed record LiveInboxCounts(int Open, int Pending, int Snoozed, int Unassigned, int AwaitingReply,
    int ResolvedSince, IReadOnlyDictionary<string, int> ByAssignee);

/// <summary>Everything that belongs to one data subject, for a privacy export or erase.</summary>
public sealed record PrivacyScope(IReadOnlyList<int> SessionIds, IReadOnlyList<string> VisitorIds,
    IReadOnlyList<int> ContactIds, IReadOnlyList<string> ToolLogKeys, IReadOnlyList<string> Needles);

/// <summary>Usage to add to one (Day, Feature, Provider) row of AiUsageDaily.</summary>
public sealed record AiUsageDelta(DateTime Day, string Feature, string Provider, int Calls, int Failures, long InputTokens, long OutputTokens);

/// <summary>The Status and hold texts of a ChannelOutbox row.</summary>
public static class ChannelOutboxState
{
    public const string Pending = "Pending";
    public const string Sent = "Sent";
    public const string Failed = "Failed";
    /// <summary>How long a claimed row stays leased to the worker that claimed it.</summary>
    public static readonly TimeSpan ClaimLease = TimeSpan.FromMinutes(2);
    public const string DeliveryInProgress = "Delivery in progress.";
    public const string EligibilityHeld = "Queued: waiting for an earlier reply in this conversation to go out first.";
    public const string EligibilityAwaitingAck = "Queued: waiting for the channel to confirm an earlier reply.";
    public const string EligibilityHeldCredentials = "Held: the provider rejected this inbox's credentials";
}

/// <summary>The states of a broadcast recipient.</summary>
public static class RecipientStatus
{
    public const string Queued = "queued";
    public const string Sent = "sent";
    public const string Failed = "failed";
    public const string Skipped = "skipped";
    public static readonly IReadOnlyList<string> All = new[] { Queued, Sent, Failed, Skipped };
}

/// <summary>The states of an AI action run.</summary>
public static class ActionRunStatus
{
    public const string Pending = "pending";
    public const string Executed = "executed";
    public const string Expired = "expired";
    /// <summary>The final states whose outcome is delivered back into the bot conversation.</summary>
    public static readonly string[] Decided = ["done", "failed", "rejected", "declined", Expired];
}
