using SelriTo.Core.Automation;
using SelriTo.Core.Conversations;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// Away-message fallback: when a customer writes outside business hours and no rule has
/// replied, the configured away message goes out - once per period of being away.
/// </summary>
public sealed class AwayResponder
{
    /// <summary>One claim at a time: two simultaneous pre-chat messages must not both pass
    /// the "already handled" check and send two away messages.</summary>
    private static readonly SemaphoreSlim ClaimGate = new(1, 1);

    private readonly ISessionRepository _sessions;
    private readonly ISettingsRepository _settings;
    private readonly IMessageRepository _messages;
    private readonly AuditLogService _audit;
    private readonly IServiceProvider _services;
    private readonly ILogger<AwayResponder> _logger;
    private readonly IChannelRepository? _channels;

    public AwayResponder(ISessionRepository sessions, ISettingsRepository settings, IMessageRepository messages,
        AuditLogService audit, IServiceProvider services, ILogger<AwayResponder> logger,
        IChannelRepository? channels = null)
    { _sessions = sessions; _settings = settings; _messages = messages; _audit = audit; _services = services; _logger = logger; _channels = channels; }

    public enum Outcome { Open, NotEnabled, AlreadyHandled, RuleReplied, Sent, Skipped }

    public async Task<Outcome> OnCustomerMessageAsync(int sessionId, DateTime nowUtc, CancellationToken ct = default)
    {
        var session = await _sessions.GetByIdAsync(sessionId, ct);
        // A missing conversation is reported as Open, so callers take no away action.
        if (session is null) return Outcome.Open; // nothing left to notify about

        var inbox = session.InboxId is int inboxId && _channels is not null
            ? await _channels.GetInboxAsync(inboxId, ct) : null;
        var storedHours = await _settings.LoadSettingAsync("Widget.OperatingHours", ct);
        // An inbox's own hours, when it has them, decide what counts as closed; otherwise the
        // stored widget hours apply.
        var effectiveHours = BusinessHours.Effective(inbox, storedHours);
        var closedSince = BusinessHours.ClosedSinceUtc(effectiveHours, nowUtc);
        if (closedSince is null) return Outcome.Open;   // still open - the normal wait applies

        // Maintained flag for "Closed now" rules. Cheap write, only done on the transition.
        if (session.OutsideHours != true)
            await _sessions.PatchAsync(sessionId, s =>
            {
                // The flag is checked again inside the patch, because the snapshot may be stale;
                // returning false means nothing is written.
                if (s.OutsideHours == true) return false;
                s.OutsideHours = true;
                return true;
            }, ct);

        bool enabled;
        string? template;
        if (session.InboxId is not null)
        {
            // A conversation tied to an inbox that can no longer be found sends nothing, rather
            // than falling back to the widget settings.
            if (inbox is null) return Outcome.NotEnabled;
            enabled = inbox.AwayEnabled;
            template = inbox.AwayMessage;
        }
        else
        {
            var raw = await _settings.LoadSettingAsync("Widget.AwayEnabled", ct);
            // Only the text "true", ignoring case and surrounding spaces, turns the widget away
            // message on.
            enabled = string.Equals(raw?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            template = await _settings.LoadSettingAsync("Widget.AwayMessage", ct);
        }
        if (!enabled) return Outcome.NotEnabled;

        // The claim check and the claim must not interleave: without this, two pre-chat
        // messages in the same second both pass the check and both send an away message.
        await ClaimGate.WaitAsync(ct);
        try
        {
        // Re-read: against a database, the snapshot above may be an instant old by now.
        var current = await _sessions.GetByIdAsync(sessionId, ct);
        // A reply stamped at or after the start of the current closed period means this period has
        // already been answered; a stamp from an earlier period does not count.
        if (current?.AwayReplyAt is { } at && at >= closedSince.Value)
            return Outcome.AlreadyHandled;

        // A rule may have replied in this same pass - don't pile an extra message on top.
        var rulesReplied = await _messages.HasMessageFromSinceAsync(sessionId, "automation", closedSince.Value, ct);
        if (rulesReplied)
        {
            // A rule's reply still claims the period, so later messages in the same closed spell
            // don't trigger the away message either.
            await MarkAsync(sessionId, nowUtc, ct);
            return Outcome.RuleReplied;
        }

        // Claim the period before sending, so a burst of closed-hours messages gets ONE
        // reply, not one per message.
        await MarkAsync(sessionId, nowUtc, ct);
        }
        finally
        {
            // The gate is released before rendering and sending, so a failed send leaves the
            // period claimed and it is not retried.
            ClaimGate.Release();
        }

        // A blank template falls back to the built-in text. Render fills {name}; the {{...}}
        // variables are handled next.
        var text = AutomationRules.Render(
            string.IsNullOrWhiteSpace(template) ? "Thanks for your message, {name}. We're closed right now - we'll reply as soon as we're back." : template,
            session.DisplayName, session.Email, sessionId);

        // Assignee and contact lookups happen only when the rendered text still contains
        // double-brace variables.
        if (text.Contains("{{", StringComparison.Ordinal))
        {
            // Template variables may refer to the assignee, so it is looked up before rendering.
            var assignee = ConversationState.EffectiveAssignee(session) is { Length: > 0 } login
                ? await _services.GetRequiredService<IUserRepository>().GetSampleUserByLoginAsync(login, ct)
                : null;
            var values = await TemplateVariables.ValuesForAsync(session, assignee,
                _services.GetService<IContactRepository>(), ct);
            text = TemplateVariables.Render(text, values, TemplateVariables.FormatFor(inbox?.ChannelType)).Text;
        }

        // The limit is 1000 UTF-16 code units, applied after all variables are filled in.
        if (text.Length > 1000) text = text[..1000];

        var executor = _services.GetService<AutomationActionExecutor>();
        // A null result from the send means it went out; any other value is the reason it was
        // skipped, recorded in the log and in the audit trail.
        var skip = executor is null
            ? "automation is not available"
            : await executor.SendAutomatedMessageAsync(session, text, ct);
        if (skip is null)
        {
            await _audit.RecordAsync("system", "conversation.away_reply", sessionId.ToString(),
                inbox is null ? "web chat" : $"inbox {inbox.InboxId}", null, ct);
            return Outcome.Sent;
        }

        _logger.LogInformation("Away reply not sent on conversation {SessionId}: {Reason}", sessionId, skip);
        await _audit.RecordAsync("system", "conversation.away_reply_skipped", sessionId.ToString(),
            skip.Length > 500 ? skip[..500] : skip, null, ct);
        return Outcome.Skipped;
    }

    private Task MarkAsync(int sessionId, DateTime nowUtc, CancellationToken ct)
        => _sessions.PatchAsync(sessionId, s => { s.AwayReplyAt = nowUtc; return true; }, ct);
}
