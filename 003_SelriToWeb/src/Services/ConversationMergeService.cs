/*
 * Merges a source conversation into a target by running guard checks in a fixed order: same id,
 * existence, access, merge rules, full access, live chat, then contact match. Each check can stop
 * the merge with a Result and no side effects. Only after all checks pass does the repository
 * merge run, using ConversationMergeRules.Apply as its callback. The steps after that are
 * best-effort: audit, portal redirect, system notes on both conversations, webhook and realtime
 * pushes. Failures in notes, webhook or realtime are logged and do not change the Merged result.
 */
using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Http;

namespace SelriTo.Web.Services;

/// <summary>
/// Merges one conversation ("source") into another ("target"): both must be fully accessible to the
/// caller, neither may be a live chat, and a merge across different contacts needs an explicit
/// confirmation. The merge is audited, noted on both conversations and announced to webhooks and
/// realtime listeners.
/// </summary>
public sealed class ConversationMergeService
{
    private readonly ISessionRepository _sessions;
    private readonly IConversationRepository _conversations;
    private readonly ConversationService _conversationService;
    private readonly AuditLogService _audit;
    private readonly ChatPortalService? _portal;
    private readonly ChatApiNotificationService? _notifier;
    private readonly ConversationRealtime? _realtime;
    private readonly IContactRepository? _contacts;
    private readonly ILogger<ConversationMergeService> _logger;

    /// <summary>
    /// The last four dependencies are optional. Passing null skips the step that uses them:
    /// live-chat checks and portal redirect, the webhook, realtime pushes, or contact lookups.
    /// </summary>
    public ConversationMergeService(ISessionRepository sessions, IConversationRepository conversations,
        ConversationService conversationService, AuditLogService audit, ILogger<ConversationMergeService> logger,
        ChatPortalService? portal = null, ChatApiNotificationService? notifier = null,
        ConversationRealtime? realtime = null, IContactRepository? contacts = null)
    {
        _sessions = sessions;
        _conversations = conversations;
        _conversationService = conversationService;
        _audit = audit;
        _logger = logger;
        _portal = portal;
        _notifier = notifier;
        _realtime = realtime;
        _contacts = contacts;
    }

    /// <summary>
    /// Checks run in the order shown, and the first failing one decides the Result. The None-access
    /// check comes before the merge rules and the Full-access check comes after them. So a caller
    /// with partial access to both still learns a rule refusal before being refused for access.
    /// </summary>
    public async Task<Result> MergeAsync(
        ClaimsPrincipal user, HttpContext? http, int targetId, int sourceId,
        bool confirmDifferentContact, CancellationToken ct = default)
    {
        // Rejected before any lookup, so merging #5 into #5 never reaches the repository.
        if (targetId == sourceId)
            return new Result(Status.BadRequest, "A conversation cannot be merged into itself.", "same_conversation");

        // Both ids are loaded before checking. NotFound does not say which of the two was missing.
        var target = await _sessions.GetByIdAsync(targetId, ct);
        var source = await _sessions.GetByIdAsync(sourceId, ct);
        if (target is null || source is null)
            return new Result(Status.NotFound, "Conversation not found.");

        // Access is resolved for each conversation separately.
        var targetAccess = await _conversationService.GetAccessAsync(user, target, ct);
        var sourceAccess = await _conversationService.GetAccessAsync(user, source, ct);
        if (targetAccess == ConversationAccess.None || sourceAccess == ConversationAccess.None)
            return new Result(Status.Forbidden, "You need full access to both conversations to merge them.");

        // A refusal is a pair: Item1 becomes the Result code and Item2 the message shown to the
        // caller.
        var refused = ConversationMergeRules.Refusal(target, source);
        if (refused is { } refusedValue)
            return new Result(Status.Conflict, refusedValue.Item2, refusedValue.Item1);

        // Reached only with access that is neither None nor Full. This gives the same Forbidden
        // message as the None case.
        if (targetAccess != ConversationAccess.Full || sourceAccess != ConversationAccess.Full)
            return new Result(Status.Forbidden, "You need full access to both conversations to merge them.");

        // A live chat must end before its history is moved.
        if (_portal is not null)
            foreach (var s in new[] { target, source })
                if (_portal.IsLiveSession(s.SessionId))
                    return new Result(Status.Conflict,
                        $"Conversation #{s.SessionId} is a live chat still in progress. End the chat first, then merge - moving its history while the chat is running would split what the agent sees from what is saved.",
                        LiveChatCode, new { id = s.SessionId });

        // Merging conversations of different contacts needs an explicit confirmation.
        if (!ConversationMergeRules.SameContact(target, source) && !confirmDifferentContact)
        {
            // The message is built from the loaded sessions before the contact lookups, so it uses
            // session display names even when the contact record has a different name.
            var refuseMessage = $"#{target.SessionId} ({target.DisplayName}) and #{source.SessionId} ({source.DisplayName}) belong to different contacts. Confirm to merge them anyway.";
            // Contact details come from the repository when the conversation is linked to a contact.
            var meTarget = await ContactSummaryAsync(target, ct);
            var meSource = await ContactSummaryAsync(source, ct);
            return new Result(Status.Conflict, refuseMessage, DifferentContactCode, new { target = meTarget, source = meSource });
        }

        // With no NameIdentifier claim the actor is "unknown", and the display name falls back to
        // that id.
        var actor = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "unknown";
        var actorName = user.FindFirstValue(ClaimTypes.Name) ?? actor;
        // One timestamp is captured so every change made inside Apply shares the same time.
        var now = DateTime.UtcNow;
        // The repository applies the changes through the callback. A null outcome means a
        // conversation vanished after the checks. An Error means it was already merged and maps to
        // Conflict with "already_merged".
        var outcome = await _conversations.MergeAsync(targetId, sourceId,
            (t, s) => ConversationMergeRules.Apply(t, s, actor, now), ct);
        if (outcome is null)
            return new Result(Status.NotFound, "Conversation not found.");
        if (outcome.Error is not null)
            return new Result(Status.Conflict, outcome.Error, "already_merged");

        // The customer's portal session for the source now points at the target.
        _portal?.RedirectMergedSession(sourceId, targetId);

        // Computed from the sessions as loaded before the merge, matching the confirmation check
        // above.
        var differentContact = !ConversationMergeRules.SameContact(target, source);
        var detail = $"#{sourceId} into #{targetId}: messages={outcome.Messages}, notes={outcome.Notes}, attributes={outcome.Attributes}"
            + (differentContact ? ", different contacts (confirmed)" : "");
        // With an HTTP context the audit entry is recorded from the request. Otherwise it is
        // recorded under the actor id alone.
        if (http is not null)
            await _audit.RecordAsync(http, "conversation.merge", targetId.ToString(), detail, ct);
        else
            await _audit.RecordAsync(actor, "conversation.merge", targetId.ToString(), detail, null, ct);

        // Notes are written after the merge has committed. AddSystemNoteAsync swallows failures,
        // so a missing note never undoes or fails the merge.
        await AddSystemNoteAsync(targetId,
            $"Conversation #{sourceId} ({source.DisplayName}) was merged into this one by {actorName}: {outcome.Messages} message(s) and {outcome.Notes} note(s) moved here.", ct);
        await AddSystemNoteAsync(sourceId,
            $"Merged into conversation #{targetId} by {actorName}. Its messages and notes are there now; this conversation is read-only.", ct);

        // A webhook failure is logged as a warning only, because the merge is already saved.
        if (_notifier is not null)
        {
            try
            {
                await _notifier.NotifyAsync("CONVERSATION_MERGED",
                    new
                    {
                        conversationId = targetId,
                        mergedConversationId = sourceId,
                        mergedBy = actor,
                        messagesMoved = outcome.Messages,
                        notesMoved = outcome.Notes,
                        attributesCopied = outcome.Attributes,
                        contactMismatch = differentContact,
                        subject = target.DisplayName
                    }, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Merge webhook failed for {Source} into {Target}", sourceId, targetId);
            }
        }

        // Queues are told about both conversations so they refresh.
        if (_realtime is not null)
        {
            try
            {
                // Each session is reloaded so the push reflects the merged state. An id that no
                // longer loads is skipped, and the other is still published.
                foreach (var id in new[] { targetId, sourceId })
                    if (await _sessions.GetByIdAsync(id, ct) is { } s)
                        await _realtime.PublishActivityAsync(s, "merged", null, actorName);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Merge realtime notice failed"); }
        }

        // The counts come from the repository outcome, for example 12 messages, 3 notes and 2
        // attributes moved.
        return new Result(Status.Merged, Messages: outcome.Messages, Notes: outcome.Notes, Attributes: outcome.Attributes);
    }

    /// <summary>
    /// Bodies longer than 4000 characters are cut to their first 4000. Cancellation still
    /// propagates, while any other failure is only logged.
    /// </summary>
    private async Task AddSystemNoteAsync(int sessionId, string body, CancellationToken ct)
    {
        try
        {
            await _conversations.AddNoteAsync(new ConversationNote
            {
                SessionId = sessionId,
                AuthorId = "system",
                AuthorName = "SelriTo",
                Body = body.Length <= 4000 ? body : body[..4000],
                CreatedAt = DateTime.UtcNow
            }, [], ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not add the merge note to conversation {SessionId}", sessionId);
        }
    }

    /// <summary>
    /// Name and email come from the contact only when the session has a ContactId and a contact
    /// repository is registered. Otherwise they come from the session itself.
    /// </summary>
    private async Task<object> ContactSummaryAsync(SupportSession s, CancellationToken ct)
    {
        var c = s.ContactId is { } id && _contacts is not null ? await _contacts.GetAsync(id, ct) : null;
        return new { id = s.SessionId, contactId = s.ContactId, name = c?.Name ?? s.DisplayName, email = c?.Email ?? s.Email };
    }

    /// <summary>Outcome of a merge attempt.</summary>
    public sealed record Result(Status Status, string? Error = null, string? Code = null,
        object? Detail = null, int Messages = 0, int Notes = 0, int Attributes = 0);

    /// <summary>
    /// Merged is the only success value. The other values map to request failures, and Conflict
    /// carries a Code telling callers why.
    /// </summary>
    public enum Status { Merged, NotFound, Forbidden, BadRequest, Conflict }

    /// <summary>
    /// Returned together with Detail { id } naming the conversation that is still live.
    /// </summary>
    public const string LiveChatCode = "live_chat";
    /// <summary>
    /// Returned with Detail holding target and source contact summaries, so the caller can show
    /// both before re-sending with confirmation.
    /// </summary>
    public const string DifferentContactCode = "different_contact";
}
