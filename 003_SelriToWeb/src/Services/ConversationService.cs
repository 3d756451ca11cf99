/*
 * Applies agent and system changes to support conversations, such as status, priority, assignee,
 * department, labels and mute, and decides what access a user has to one conversation. Each change
 * edits the stored session inside a _sessions.PatchAsync callback, which records what it saw in
 * captured locals and reports whether it changed anything. After a real change the code writes an
 * audit row. Status changes also fan out through AfterStatusChangeAsync to a webhook, an agent
 * push, automation rules and, on resolve, a satisfaction survey. The notifier, hub and service
 * provider are optional, so each is null-checked before use.
 */
using System.Security.Claims;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Web.Services.Push;

namespace SelriTo.Web.Services;

/// <summary>
/// Conversation lifecycle service; every mutating method returns a "not found" shape when
/// PatchAsync yields no session rather than throwing.
/// </summary>
public sealed class ConversationService : IConversationLifecycle
{
    private readonly ISessionRepository _sessions;
    private readonly IConversationRepository _conversations;
    private readonly AuditLogService _audit;
    /// <summary>
    /// Optional dependency: may hold null despite the non-nullable type, so every use checks it
    /// first.
    /// </summary>
    private readonly ChatApiNotificationService _notifier;
    private readonly IHubContext<Hubs.ChatHub> _hub;
    private readonly IServiceProvider _services;
    private readonly ILogger<ConversationService> _logger;

    /// <summary>
    /// The last three parameters default to null, so the service still works when the webhook
    /// notifier, the SignalR hub or the service provider is absent.
    /// </summary>
    public ConversationService(ISessionRepository sessions, IConversationRepository conversations, AuditLogService audit,
        ILogger<ConversationService> logger, ChatApiNotificationService? notifier = null,
        IHubContext<Hubs.ChatHub>? hub = null, IServiceProvider? services = null)
    {
        _sessions = sessions;
        _conversations = conversations;
        _audit = audit;
        _logger = logger;
        // The null-forgiving operator only silences the compiler; these three fields can still be
        // null at runtime.
        _notifier = notifier!;
        _hub = hub!;
        _services = services!;
    }

    /// <summary>What the caller may do with THIS conversation.</summary>
    public async Task<ConversationAccess> GetAccessAsync(ClaimsPrincipal user, SupportSession session, CancellationToken ct = default)
    {
        // The merge downgrade keeps None as None and turns anything else into ReadOnly; for
        // example, Full or Consult on a merged conversation becomes ReadOnly.
        var own = await GetOwnAccessAsync(user, session, ct);
        // A merged-away conversation is a tombstone: its truth moved to the target.
        return session.MergedIntoId is not null && own != ConversationAccess.None ? ConversationAccess.ReadOnly : own;
    }

    private async Task<ConversationAccess> GetOwnAccessAsync(ClaimsPrincipal user, SupportSession session, CancellationToken ct)
    {
        // Holders of the manage permission get Full on every conversation, whoever owns or is
        // assigned to it.
        if (Permissions.Can(user, "conversations.manage"))
        {
            return ConversationAccess.Full;
        }

        var login = user.FindFirstValue(ClaimTypes.NameIdentifier);
        // Without a name-identifier claim there is no login to compare against, so there is no
        // access.
        if (string.IsNullOrWhiteSpace(login))
        {
            return ConversationAccess.None;
        }
        // Both the agent and the effective assignee match case-insensitively, so "Agent1" and
        // "agent1" are the same login.
        if (string.Equals(session.AgentUserId, login, StringComparison.OrdinalIgnoreCase)
            || string.Equals(ConversationState.EffectiveAssignee(session), login, StringComparison.OrdinalIgnoreCase))
        {
            return ConversationAccess.Full;
        }
        // A mention lets the agent consult (read, answer in a note) only; anyone else gets none.
        return await _conversations.IsMentionedInAsync(session.SessionId, login, ct) ? ConversationAccess.Consult : ConversationAccess.None;
    }

    public async Task<Result> SetStatusAsync(int sessionId, string? status, DateTime? snoozeUntilUtc, HttpContext? http,
        CancellationToken ct = default, bool untilReply = false)
    {
        // These locals are filled inside the PatchAsync callback and read once the patch returns.
        string? previous = null;
        string? error = null;
        bool changed = false;
        var session = await _sessions.PatchAsync(sessionId, s =>
        {
            previous = ConversationState.EffectiveStatus(s);
            // TryApplyStatus returns an error message or null and sets changed through ref. The
            // callback asks to save only when there is no error and something actually changed.
            error = ConversationState.TryApplyStatus(s, status, snoozeUntilUtc, DateTime.UtcNow, ref changed, untilReply);
            return error is null && changed;
        }, ct);
        if (session is null)
        {
            // Null session with a null error makes Result.NotFound true.
            return new Result(null, false, null);
        }
        if (error is not null)
        {
            // A rejected status still returns the loaded session so the caller can show its
            // current state next to the error.
            return new Result(session, false, error);
        }
        if (changed)
        {
            // The audit detail is "previous->new". It adds " until <u-format time>" when
            // SnoozedUntil is set, or " until the customer replies" for a snooze with no end time.
            await AuditAsync(http, "conversation.status", sessionId.ToString(), $"{previous}->{session.Status}" +
                (session.SnoozedUntil?.ToString("u") is { } until ? $" until {until}" : session.Status == ConversationState.Snoozed ? " until the customer replies" : ""), ct);
            await AfterStatusChangeAsync(session, previous!, Actor(http), "agent");
        }
        return new Result(session, changed, null);
    }

    public async Task<Result> SetPriorityAsync(int sessionId, string? priority, HttpContext? http, CancellationToken ct = default)
    {
        // An unrecognised priority yields a Result with a null session but an error, so NotFound
        // is false and the caller sees a validation failure.
        var normalized = ConversationState.NormalizePriority(priority);
        if (normalized is null)
        {
            return new Result(null, false, $"priority must be one of: {string.Join(", ", ConversationState.Priorities)}.");
        }
        string? previous = null;
        var session = await _sessions.PatchAsync(sessionId, s =>
        {
            previous = ConversationState.EffectivePriority(s);
            // Comparing against the effective priority turns setting the same priority into a
            // no-op that writes nothing.
            if (previous == normalized)
            {
                return false;
            }
            // The "none" priority is stored as null rather than as its name.
            s.Priority = normalized == ConversationState.PriorityNone ? null : normalized;
            return true;
        }, ct);
        if (session is null)
        {
            return new Result(null, false, null);
        }
        // The change flag is recomputed from the captured previous value, because the callback
        // itself sets no flag.
        var changed = previous != normalized;
        if (changed)
        {
            await AuditAsync(http, "conversation.priority", sessionId.ToString(), $"{previous}->{normalized}", ct);
        }
        return new Result(session, changed, null);
    }

    public async Task<Result> AssignAsync(int sessionId, string? assignee, HttpContext? http, CancellationToken ct = default)
    {
        // A null or blank assignee becomes the empty string, which means unassigned and is stored
        // as an empty string, not null.
        var target = string.IsNullOrWhiteSpace(assignee) ? string.Empty : assignee.Trim();
        string? previous = null;
        var session = await _sessions.PatchAsync(sessionId, s =>
        {
            previous = ConversationState.EffectiveAssignee(s);
            // The early exit needs AssigneeId to be set. If AssigneeId is null but the effective
            // assignee already equals target, target is still written so the assignment becomes
            // explicit. changed at the next check then stays false, so no audit or push follows.
            if (string.Equals(previous ?? string.Empty, target, StringComparison.OrdinalIgnoreCase) && s.AssigneeId is not null)
            {
                return false;
            }
            s.AssigneeId = target;
            return true;
        }, ct);
        if (session is null)
        {
            return new Result(null, false, null);
        }
        var changed = !string.Equals(previous ?? string.Empty, target, StringComparison.OrdinalIgnoreCase);
        if (changed)
        {
            // Blank sides are written as "(unassigned)", e.g. "(unassigned)->agent1" for a first
            // assignment.
            await AuditAsync(http, "conversation.assign", sessionId.ToString(), $"{previous ?? "(unassigned)"}->{(target.Length == 0 ? "(unassigned)" : target)}", ct);
            // No toast when unassigning, when agents assign themselves, or when the conversation
            // is muted.
            if (target.Length > 0 && !string.Equals(target, Actor(http), StringComparison.OrdinalIgnoreCase)
                && session.Muted != true)  // a muted conversation silences its assignment toasts too
            {
                await PushToAgentAsync(target, "ConversationAssigned",
                    new { sessionId, displayName = session.DisplayName, by = Actor(http) });
            }
        }
        return new Result(session, changed, null);
    }

    /// <summary>Moves the conversation to another department. The caller decides whether the assignee must be cleared;
    /// this only flips the department and never touches the assignee.</summary>
    public async Task<bool> SetDepartmentAsync(int sessionId, int departmentId, CancellationToken ct = default)
    {
        // Returns false both when the department is already the same and when the session does not
        // exist; callers cannot tell these apart.
        var changed = false;
        await _sessions.PatchAsync(sessionId, s =>
        {
            if (s.DepartmentId == departmentId)
            {
                return false;
            }
            s.DepartmentId = departmentId;
            changed = true;
            return true;
        }, ct);
        return changed;
    }

    /// <summary>
    /// Result of a label edit; TooLong means the new tag string was rejected and nothing was
    /// stored.
    /// </summary>
    public enum LabelOutcome { NotFound, Unchanged, Changed, TooLong }

    public async Task<LabelOutcome> ChangeLabelAsync(int sessionId, string op, string label, HttpContext? http, CancellationToken ct = default)
    {
        var outcome = LabelOutcome.Unchanged;
        var session = await _sessions.PatchAsync(sessionId, r =>
        {
            // SessionTags.Apply interprets op against the current tag string and returns the
            // resulting string, which may be null.
            var next = SessionTags.Apply(r.Tags, op, label);
            // An identical result is Unchanged, checked before the length limit. So an edit that
            // changes nothing is never reported as TooLong, even on an already-long tag string.
            if (string.Equals(r.Tags, next, StringComparison.Ordinal))
            {
                return false;
            }
            // A resulting tag string over 500 characters is refused without saving.
            if (next?.Length > 500)
            {
                outcome = LabelOutcome.TooLong;
                return false;
            }
            r.Tags = next;
            outcome = LabelOutcome.Changed;
            return true;
        }, ct);
        if (session is null)
        {
            return LabelOutcome.NotFound;
        }
        if (outcome == LabelOutcome.Changed)
        {
            await AuditAsync(http, "conversation.label", sessionId.ToString(), $"{op} {label}", ct);
        }
        return outcome;
    }

    public async Task<Result> SetMutedAsync(int sessionId, bool muted, HttpContext? http, CancellationToken ct = default)
    {
        var changed = false;
        var session = await _sessions.PatchAsync(sessionId, s =>
        {
            // Null and false both count as unmuted, so muting false onto a null field is a no-op.
            if ((s.Muted == true) == muted)
            {
                return false;
            }
            // Unmuting stores null instead of false, so only true is ever persisted.
            s.Muted = muted ? true : null;
            changed = true;
            return true;
        }, ct);
        if (session is null)
        {
            return new Result(null, false, null);
        }
        if (changed)
        {
            await AuditAsync(http, muted ? "conversation.mute" : "conversation.unmute", sessionId.ToString(), null, ct);
        }
        return new Result(session, changed, null);
    }

    /// <summary>Called after a visitor message: wakes a conversation that was waiting on them (resolved/pending/snoozed).</summary>
    public async Task OnVisitorMessageAsync(int sessionId, CancellationToken ct = default, string? text = null)
    {
        string? previous = null;
        var reopened = false;
        var session = await _sessions.PatchAsync(sessionId, s =>
        {
            // The status is captured before ReopenOnVisitorMessage decides whether this visitor
            // message wakes the conversation.
            previous = ConversationState.EffectiveStatus(s);
            reopened = ConversationState.ReopenOnVisitorMessage(s);
            return reopened;
        }, ct);
        if (session is null)
        {
            return;
        }
        if (reopened)
        {
            // System-initiated reopens are audited under the system actor with the cause in the
            // detail text.
            await _audit.RecordAsync(AuditLogService.SystemActor, "conversation.status", sessionId.ToString(), $"{previous}->open (visitor wrote)", null, ct);
            await AfterStatusChangeAsync(session, previous!, AuditLogService.SystemActor, "visitor-message");
        }
        // message_created rules run on every visitor message, whether or not it reopened the
        // conversation.
        await RunRulesAsync("message_created", sessionId, text, ct);
        // After the rules: a rule may have routed the conversation, and the
        // away reply speaks for the department that owns it.
        if (_services?.GetService<AwayResponder>() is { } away)
        {
            try
            {
                await away.OnCustomerMessageAsync(sessionId, DateTime.UtcNow, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Never let the away path take the customer's own send down.
                _logger.LogWarning(ex, "Away reply on session {SessionId} failed", sessionId);
            }
        }
    }

    /// <summary>
    /// Fires conversation_created rules with no message text; failures are swallowed inside
    /// RunRulesAsync.
    /// </summary>
    public Task OnConversationCreatedAsync(int sessionId, CancellationToken ct = default) =>
        RunRulesAsync("conversation_created", sessionId, null, ct);

    /// <summary>Runs the event's enabled rules through the engine, which fires
    /// the webhook for every action that did something and writes its own
    /// audit rows. The engine lives in the service provider, not behind this
    /// constructor, so a disabled automation costs nothing.</summary>
    private async Task RunRulesAsync(string eventName, int sessionId, string? text, CancellationToken ct)
    {
        // No registered engine means rules are silently skipped.
        if (_services?.GetService<AutomationRuleEngine>() is not { } engine)
        {
            return;
        }
        try
        {
            await engine.RunAsync(eventName, sessionId, text, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Rule failures are logged and swallowed so the caller's operation still completes;
            // cancellation alone propagates.
            _logger.LogWarning(ex, "Automation rules for {Event} on session {SessionId} failed", eventName, sessionId);
        }
    }

    public async Task OnChatEndedAsync(int sessionId, string endedBy, CancellationToken ct = default)
    {
        string? previous = null;
        var resolved = false;
        var session = await _sessions.PatchAsync(sessionId, s =>
        {
            previous = ConversationState.EffectiveStatus(s);
            resolved = ConversationState.ResolveOnChatEnd(s);
            return resolved;
        }, ct);
        // A missing session or an end that did not change the status produces no audit and no
        // fan-out.
        if (session is null || !resolved)
        {
            return;
        }
        await _audit.RecordAsync(AuditLogService.SystemActor, "conversation.status", sessionId.ToString(), $"{previous}->resolved (chat ended by {endedBy})", null, ct);
        await AfterStatusChangeAsync(session, previous!, AuditLogService.SystemActor, "chat-ended");
    }

    public async Task<int> WakeDueSnoozesAsync(CancellationToken ct = default)
    {
        var woken = 0;
        // Handles at most 200 due snoozes per call; any further due snoozes wait for a later call.
        foreach (var id in await _sessions.GetDueSnoozedIdsAsync(DateTime.UtcNow, 200, ct))
        {
            var didWake = false;
            var session = await _sessions.PatchAsync(id, s =>
            {
                // Due time is checked again inside the patch with a fresh clock, since the session
                // may have changed between the query and the patch.
                didWake = ConversationState.WakeIfDue(s, DateTime.UtcNow);
                return didWake;
            }, ct);
            if (session is null || !didWake)
            {
                continue;
            }
            woken++;
            await _audit.RecordAsync(AuditLogService.SystemActor, "conversation.status", id.ToString(), $"{ConversationState.Snoozed}->open (snooze ended)", null, ct);
            // The previous status is the constant Snoozed, because only due snoozed sessions reach
            // this point.
            await AfterStatusChangeAsync(session, ConversationState.Snoozed, AuditLogService.SystemActor, "snooze-ended");
        }
        return woken;
    }

    private async Task AfterStatusChangeAsync(SupportSession session, string previous, string actor, string? reason = null)
    {
        // Status and assignee are read from the patched session, so every downstream consumer sees
        // the post-change values.
        var status = ConversationState.EffectiveStatus(session);
        var assignee = ConversationState.EffectiveAssignee(session);

        if (_notifier is not null)
        {
            try
            {
                await _notifier.NotifyAsync("CONVERSATION_STATUS_CHANGED", new
                {
                    sessionId = session.SessionId,
                    status,
                    previousStatus = previous,
                    snoozedUntil = session.SnoozedUntil,
                    assignee,
                    actor,
                    reason,
                    visitorName = session.DisplayName
                }, true);
            }
            catch (Exception ex)
            {
                // Any webhook failure is logged and swallowed so the status change itself still
                // stands.
                _logger.LogWarning(ex, "Status webhook failed for session {SessionId}", session.SessionId);
            }
        }

        // The reopen toast goes only to an assignee other than the actor, only when the new status
        // is Open, and never for a muted conversation.
        if (status == ConversationState.Open && assignee is not null && session.Muted != true
            && !string.Equals(assignee, actor, StringComparison.OrdinalIgnoreCase))
        {
            await PushToAgentAsync(assignee, "ConversationReopened",
                new { sessionId = session.SessionId, displayName = session.DisplayName, reason });
        }

        // Rules for the status change itself, and a second event for the moment a
        // conversation resolves. Reopen-on-visitor-message and snooze-wake are
        // system moves and keep the same event; the reason carries the cause.
        await RunRulesAsync("conversation_status_changed", session.SessionId, null, CancellationToken.None);
        // Rule runs here use CancellationToken.None, so they run to completion even when the
        // request that caused the change is cancelled.
        if (status == ConversationState.Resolved)
        {
            await RunRulesAsync("conversation_resolved", session.SessionId, null, CancellationToken.None);

            // Satisfaction survey for an omnichannel conversation. Ordered after the
            // rules on purpose, so the rules have landed before this decides whether to ask.
            if (session.InboxId is not null && _services?.GetService<Channels.ChannelSurveyService>() is { } surveys)
            {
                // Only conversations with an InboxId get a survey; a survey failure is logged and
                // does not fail the status change.
                try { await surveys.OnResolvedAsync(session.SessionId, CancellationToken.None); }
                catch (Exception ex) { _logger.LogWarning(ex, "Satisfaction survey for session {SessionId} failed", session.SessionId); }
            }
        }
    }

    /// <summary>Pushes an event to every connection of one agent (all their devices) over SignalR, and enqueues a
    /// durable Web Push so a closed tab / another app still gets it.</summary>
    public async Task PushToAgentAsync(string agentLogin, string method, object payload)
    {
        // The Web Push is enqueued first and independently of the hub, so it is still queued when
        // no hub is available or SignalR sending fails.
        _services?.GetService<WebPushService>()?.Enqueue(PushNotifications.ForAgentEvent(agentLogin, method, payload));

        if (_hub is null)
        {
            return;
        }
        try
        {
            // Clients.User targets every connection whose SignalR user identifier equals
            // agentLogin.
            await _hub.Clients.User(agentLogin).SendAsync(method, payload);
        }
        catch (Exception ex)
        {
            // SignalR delivery failures are logged only at debug level; the queued Web Push is the
            // durable path.
            _logger.LogDebug(ex, "SignalR push {Method} to {Agent} failed", method, agentLogin);
        }
    }

    /// <summary>
    /// Actor resolution order: the request user's name identifier, then the ambient
    /// AutomationContext.Actor, then the system actor.
    /// </summary>
    private static string Actor(HttpContext? http) => http?.User?.FindFirstValue(ClaimTypes.NameIdentifier) ?? AutomationContext.Actor ?? AuditLogService.SystemActor;

    /// <summary>
    /// Without an HTTP context the audit row is attributed through Actor(null), that is an
    /// automation actor or the system actor.
    /// </summary>
    private Task AuditAsync(HttpContext? http, string action, string? target = null, string? details = null, CancellationToken ct = default) =>
        http is null ? _audit.RecordAsync(Actor(null), action, target, details, null, ct) : _audit.RecordAsync(http, action, target, details, ct);

    public sealed record Result(SupportSession? Session, bool Changed, string? Error)
    {
        /// <summary>
        /// NotFound is derived rather than stored: no session and no error means the id matched
        /// nothing.
        /// </summary>
        public bool NotFound => Session is null && Error is null;
    }
}
