using SelriTo.Core.Domain;

namespace SelriTo.Core.Conversations;

/// <summary>
/// The workflow state of a conversation: its status (open, pending, snoozed, resolved), priority
/// and assignee as stored, and the moves the system makes on its own.
/// </summary>
public static class ConversationState
{
    public const string Open = "open";
    public const string Pending = "pending";
    public const string Snoozed = "snoozed";
    public const string Resolved = "resolved";
    public const string PriorityNone = "none";

    public static readonly IReadOnlyList<string> Statuses = [Open, Pending, Snoozed, Resolved];
    /// <summary>The priorities that can be set; "none" clears one.</summary>
    public static readonly IReadOnlyList<string> Priorities = ["low", "medium", "high", "urgent"];

    /// <summary>How far ahead a snooze may run.</summary>
    public static readonly TimeSpan MaxSnooze = TimeSpan.FromDays(366);

    /// <summary>A known status in its stored form, or null.</summary>
    public static string? NormalizeStatus(string? status)
    {
        var s = status?.Trim().ToLowerInvariant();
        return s != null && Statuses.Contains(s) ? s : null;
    }

    /// <summary>A known priority (or "none") in its stored form, or null.</summary>
    public static string? NormalizePriority(string? priority)
    {
        var p = priority?.Trim().ToLowerInvariant();
        return p == PriorityNone || p != null && Priorities.Contains(p) ? p : null;
    }

    /// <summary>The status; a conversation stored without one (older chats) counts as resolved.</summary>
    public static string EffectiveStatus(SupportSession s) => NormalizeStatus(s.Status) ?? Resolved;

    public static string EffectivePriority(SupportSession s) => NormalizePriority(s.Priority) ?? PriorityNone;

    /// <summary>
    /// Who owns the conversation: the assignee when one was set, nobody when it was explicitly
    /// unassigned (an empty assignee), else the agent who took the chat.
    /// </summary>
    public static string? EffectiveAssignee(SupportSession s) =>
        s.AssigneeId == null
            ? string.IsNullOrWhiteSpace(s.AgentUserId) ? null : s.AgentUserId
            : s.AssigneeId.Length == 0 ? null : s.AssigneeId;

    /// <summary>
    /// Applies a status an agent or rule chose. A snooze runs to <paramref name="snoozeUntilUtc"/>,
    /// or (without one, or with <paramref name="untilReply"/>) until the customer writes.
    /// Returns an error, or null with <paramref name="changed"/> telling whether anything moved.
    /// </summary>
    public static string? TryApplyStatus(SupportSession s, string? status, DateTime? snoozeUntilUtc, DateTime nowUtc,
        ref bool changed, bool untilReply = false)
    {
        var next = NormalizeStatus(status);
        if (next == null) return $"status must be one of: {string.Join(", ", Statuses)}.";

        DateTime? until = null;
        if (next == Snoozed && !untilReply && snoozeUntilUtc is { } u)
        {
            u = u.Kind == DateTimeKind.Local ? u.ToUniversalTime() : u;
            if (u <= nowUtc) return "The snooze must end in the future.";
            if (u - nowUtc > MaxSnooze) return "A snooze can last at most a year.";
            until = u;
        }

        if (EffectiveStatus(s) == next && s.SnoozedUntil == until) return null;
        s.Status = next;
        s.SnoozedUntil = until;
        s.ResolvedAt = next == Resolved ? nowUtc : null;
        changed = true;
        return null;
    }

    /// <summary>A visitor's message reopens a conversation that was pending, snoozed or resolved (not a merged-away one).</summary>
    public static bool ReopenOnVisitorMessage(SupportSession s)
    {
        if (s.MergedIntoId != null || EffectiveStatus(s) == Open) return false;
        s.Status = Open;
        s.SnoozedUntil = null;
        s.ResolvedAt = null;
        return true;
    }

    /// <summary>A live chat that ends resolves its conversation, unless an agent parked it as pending or snoozed.</summary>
    public static bool ResolveOnChatEnd(SupportSession s)
    {
        if (EffectiveStatus(s) != Open) return false;
        s.Status = Resolved;
        s.ResolvedAt = DateTime.UtcNow;
        s.SnoozedUntil = null;
        return true;
    }

    /// <summary>Reopens a snooze whose time has come.</summary>
    public static bool WakeIfDue(SupportSession s, DateTime nowUtc)
    {
        if (s.Status != Snoozed || s.SnoozedUntil is not { } until || until > nowUtc) return false;
        s.Status = Open;
        s.SnoozedUntil = null;
        return true;
    }
}
