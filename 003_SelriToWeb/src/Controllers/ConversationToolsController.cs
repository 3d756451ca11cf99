using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Infrastructure.Email;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Web.Auth;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Conversation maintenance tools: merging duplicate records, transcripts,
/// attachment lists and snooze parsing.
/// </summary>
[ApiController]
[Authorize]
public class ConversationToolsController : ControllerBase
{
    /// <summary>Cap on a transcript, so an exported file stays a sensible size.</summary>
    private const int MaxTranscriptMessages = 5000;

    /// <summary>Cap on the merge-candidate list returned to the UI.</summary>
    private const int MaxMergeCandidates = 50;

    /// <summary>How many conversations to consider when looking for duplicates.</summary>
    private const int MaxContactConversations = 200;

    private readonly ISessionRepository _sessions;
    private readonly IMessageRepository _messages;
    private readonly IConversationRepository _conversationData;
    private readonly ConversationService _conversations;
    private readonly AuditLogService _audit;

    public ConversationToolsController(
        ISessionRepository sessions,
        IMessageRepository messages,
        IConversationRepository conversationData,
        ConversationService conversations,
        AuditLogService audit)
    {
        _sessions = sessions;
        _messages = messages;
        _conversationData = conversationData;
        _conversations = conversations;
        _audit = audit;
    }

    /// <summary>Fold one conversation into another.</summary>
    [HttpPost("api/v1/sessions/{id:int}/merge")]
    public async Task<IActionResult> Merge(
        int id,
        [FromBody] MergeRequest request,
        [FromServices] ConversationMergeService merger,
        CancellationToken ct)
    {
        // Zero and negative ids are rejected here. Everything else, including merging a
        // conversation into itself, is left to the merge service.
        if (request == null || request.SourceSessionId <= 0)
            return BadRequest(new { error = "sourceSessionId is required." });

        var result = await merger.MergeAsync(
            User, HttpContext, id, request.SourceSessionId, request.ConfirmDifferentContact, ct);

        // Any status not listed here, such as a contact mismatch awaiting confirmation, becomes a
        // 409 carrying code and detail so the client can ask the user again.
        return result.Status switch
        {
            ConversationMergeService.Status.Merged => Ok(new
            {
                targetSessionId = id,
                sourceSessionId = request.SourceSessionId,
                movedMessages = result.Messages,
                movedNotes = result.Notes,
                movedAttributes = result.Attributes
            }),
            ConversationMergeService.Status.NotFound => NotFound(new { error = result.Error }),
            ConversationMergeService.Status.Forbidden => StatusCode(403, new { error = result.Error }),
            ConversationMergeService.Status.BadRequest => BadRequest(new { error = result.Error, code = result.Code }),
            _ => Conflict(new { error = result.Error, code = result.Code, detail = result.Detail })
        };
    }

    /// <summary>
    /// Conversations that look like they belong together with this one — same
    /// contact record, or (failing that) the same customer identity. Returned
    /// only if the caller can act on them; the merge itself re-checks both ends.
    /// </summary>
    [HttpGet("api/v1/sessions/{id:int}/merge-candidates")]
    public async Task<IActionResult> MergeCandidates(
        int id,
        [FromServices] IContactRepository contacts,
        CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        var access = await _conversations.GetAccessAsync(User, session, ct);
        // None gives a 403. Partial access gives an empty list, so a caller who can read the
        // conversation does not see an error.
        if (access == ConversationAccess.None)
            return Forbid();

        // Only someone allowed to merge gets a list to merge from.
        if (access != ConversationAccess.Full)
            return Ok(Array.Empty<object>());

        // A contact record gives a capped lookup of up to 200 conversations. Without one, every
        // session with the same CustomerId is fetched with no cap.
        IReadOnlyList<SupportSession> related = session.ContactId is { } contactId
            ? await contacts.GetSessionsAsync(contactId, null, MaxContactConversations, ct)
            : await _sessions.GetByCustomerIdAsync(session.CustomerId, ct);

        var result = new List<object>();
        // Conversations already merged elsewhere are skipped, because merging into or out of them
        // again would split the history.
        foreach (var s in related.Where(s => s.SessionId != id && s.MergedIntoId == null)
                                 .OrderByDescending(s => s.BeginTime))
        {
            // Each candidate is checked on its own because sharing a contact or customer id does
            // not mean the caller can reach that conversation's inbox.
            if (await _conversations.GetAccessAsync(User, s, ct) != ConversationAccess.Full) continue;
            result.Add(new
            {
                id = s.SessionId,
                time = s.BeginTime,
                name = s.DisplayName,
                email = s.Email,
                question = s.Question,
                status = ConversationState.EffectiveStatus(s),
                inboxId = s.InboxId
            });
            // The limit is counted after the access filter, so up to 50 usable rows come back even
            // when earlier related conversations are hidden.
            if (result.Count >= MaxMergeCandidates) break;
        }
        return Ok(result);
    }

    /// <summary>
    /// The conversation as a plain text or HTML document to save, optionally
    /// with its private notes.
    /// </summary>
    [HttpGet("api/v1/sessions/{id:int}/transcript")]
    public async Task<IActionResult> Transcript(
        int id,
        [FromQuery] string? format,
        [FromQuery] bool includeNotes,
        [FromQuery] string? tz,
        [FromServices] IConversationViewRepository prefs,
        CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        if (await _conversations.GetAccessAsync(User, session, ct) == ConversationAccess.None) return Forbid();

        // A missing format means text. Case and surrounding spaces are ignored, so " HTML " is
        // accepted.
        var fmt = (format ?? "text").Trim().ToLowerInvariant();
        if (fmt is not ("text" or "html"))
            return BadRequest(new { error = "format must be text or html." });

        var zone = await ZoneForAsync(tz, prefs, ct);
        if (zone == null) return BadRequest(new { error = "Unknown time zone." });

        var entries = await EntriesAsync(session, includeNotes, ct);
        // The request's own scheme, host and base path give absolute links inside the downloaded
        // file. The emailed copy passes null for the origin instead.
        var origin = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var body = fmt == "html"
            ? ConversationTranscript.ToHtml(session, entries, zone, includeNotes, origin)
            : ConversationTranscript.ToText(session, entries, zone, includeNotes, origin);

        // The audit record is written before the response body is sent. It notes whether notes
        // were included, because notes are internal data.
        await _audit.RecordAsync(HttpContext, "conversation.transcript.download",
            id.ToString(), $"format={fmt},notes={includeNotes}", ct);

        // The transcript may carry private notes and customer data, so it is not cached, and the
        // browser must not sniff the HTML variant into something else.
        Response.Headers.CacheControl = "no-store";
        Response.Headers.XContentTypeOptions = "nosniff";

        // Prefix a UTF-8 byte-order mark so editors open the file as UTF-8
        // rather than as the system code page.
        var bytes = System.Text.Encoding.UTF8.GetPreamble()
            .Concat(System.Text.Encoding.UTF8.GetBytes(body)).ToArray();
        var type = fmt == "html" ? "text/html; charset=utf-8" : "text/plain; charset=utf-8";
        return File(bytes, type, $"conversation-{id}-transcript.{(fmt == "html" ? "html" : "txt")}");
    }

    /// <summary>
    /// Email the transcript to an address the caller typed. Personal API
    /// tokens are refused (DenyAccessTokens): a stolen or over-shared token
    /// must not be able to push data out of the workspace.
    /// </summary>
    [HttpPost("api/v1/sessions/{id:int}/transcript/email")]
    [DenyAccessTokens]
    public async Task<IActionResult> EmailTranscript(
        int id,
        [FromBody] EmailTranscriptRequest request,
        [FromServices] TranscriptEmailService mailer,
        [FromServices] TranscriptEmailLimiter limiter,
        [FromServices] IConversationViewRepository prefs,
        CancellationToken ct)
    {
        if (request == null) return BadRequest(new { error = "Request body is required." });

        // The address is normalized before the length and character checks, so the checks apply to
        // the exact value that is mailed and audited. A null result means the input was not a
        // usable address.
        var to = ContactRules.NormalizeEmail(request.To);
        // One recipient per request, and no header injection: refuse anything
        // that isn't a single plain address.
        if (to == null || to.Length > 254 || to.IndexOfAny(new[] { '\r', '\n', ',', ';' }) >= 0)
            return BadRequest(new { error = "Enter one valid email address." });

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        var access = await _conversations.GetAccessAsync(User, session, ct);
        if (access == ConversationAccess.None) return Forbid();

        // Only full or read-only access may send a transcript out.
        if (access != ConversationAccess.Full && access != ConversationAccess.ReadOnly)
            return StatusCode(403, new { error = "Emailing a transcript needs full access to the conversation." });

        // Private notes are internal by design: taking them out requires the
        // permission to see every conversation, not merely access to this one.
        if (request.IncludeNotes && !Permissions.Can(User, "conversations.manage"))
            return StatusCode(403, new
            {
                error = "Sending private notes outside the team needs the 'All conversations' permission.",
                code = "notes_not_allowed"
            });

        var me = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "unknown";

        if (!await mailer.IsConfiguredAsync(ct))
            return Conflict(new
            {
                error = "Email is not set up: an administrator must fill in the SMTP settings first.",
                code = "smtp_not_configured"
            });
        // The limit is keyed on the caller's user id and is checked only after SMTP is known to be
        // configured, so a workspace without mail does not use up the caller's quota. All callers
        // with no NameIdentifier claim share the one "unknown" key.
        if (!limiter.TryAcquire(me))
            return StatusCode(429, new
            {
                error = $"You can email at most {TranscriptEmailLimiter.MaxPerWindow} transcripts " +
                        $"every {TranscriptEmailLimiter.Window.TotalMinutes:0} minutes. Try again shortly."
            });

        // A time zone that does not resolve falls back to UTC here instead of returning 400 as the
        // download does, so an email still goes out with UTC times.
        var zone = await ZoneForAsync(request.TimeZone, prefs, ct) ?? TimeZoneInfo.Utc;
        var entries = await EntriesAsync(session, request.IncludeNotes, ct);
        var html = ConversationTranscript.ToHtml(session, entries, zone, request.IncludeNotes, null);
        var subject = ConversationTranscript.OneLine(
            "Transcript: " + ConversationTranscript.Title(session));
        // Subjects are cut to 200 characters. OneLine has already flattened the title to a single
        // line, so no line break reaches the mail header.
        var sent = await mailer.SendHtmlAsync(to, subject[..Math.Min(subject.Length, 200)],
            html, ct);

        // The send is audited whether or not it succeeded; sent=false records an attempted export
        // to that address.
        await _audit.RecordAsync(HttpContext, "conversation.transcript.email",
            id.ToString(), $"to={to},notes={request.IncludeNotes},sent={sent}", ct);

        if (!sent)
            return StatusCode(502, new
            {
                error = "The mail server did not accept the message. Check the SMTP settings and try again."
            });
        return Ok(new { ok = true, sentTo = to });
    }

    /// <summary>
    /// Files a conversation carries as a link, with the sender and when. Built
    /// from the stored messages.
    /// </summary>
    [HttpGet("api/v1/sessions/{id:int}/attachments")]
    public async Task<IActionResult> Attachments(
        int id,
        [FromServices] ChannelMediaStore store,
        CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        if (await _conversations.GetAccessAsync(User, session, ct) == ConversationAccess.None) return Forbid();

        return Ok(await ListAttachmentsAsync(new[] { session }, store, ct));
    }

    /// <summary>
    /// Files from every conversation a contact owns, so support staff can see
    /// the history of what someone has sent without opening each conversation.
    /// Conversations the caller cannot read are left out rather than refused.
    /// </summary>
    [HttpGet("api/v1/contacts/{id:int}/attachments")]
    public async Task<IActionResult> ContactAttachments(
        int id,
        [FromServices] IContactRepository contacts,
        [FromServices] ContactService contactService,
        [FromServices] ChannelMediaStore store,
        CancellationToken ct)
    {
        var contact = await contacts.GetAsync(id, ct);
        if (contact == null) return NotFound();
        if (!await contactService.CanViewAsync(User, id, ct)) return Forbid();

        var (scope, scopeAgent) = ContactService.ScopeFor(User);
        // Callers scoped to their own conversations only get those. The per-conversation
        // access check below still applies to everyone.
        IReadOnlyList<SupportSession> all = await contacts.GetSessionsAsync(id,
            scope == ContactScope.Assigned ? scopeAgent : null, MaxContactConversations, ct);

        // Unreadable conversations are left out silently, so the response does not show how many
        // hidden conversations the contact has.
        var visible = new List<SupportSession>();
        foreach (var session in all)
            if (await _conversations.GetAccessAsync(User, session, ct) != ConversationAccess.None)
                visible.Add(session);

        return Ok(await ListAttachmentsAsync(visible, store, ct));
    }

    private async Task<List<object>> ListAttachmentsAsync(
        IEnumerable<SupportSession> sessions,
        ChannelMediaStore store,
        CancellationToken ct)
    {
        var rows = new List<(System.DateTime When, object Row)>();

        foreach (var session in sessions)
        {
            IReadOnlyList<SupportMessage> messages =
                await _messages.GetBySessionIdAsync(session.SessionId, MaxTranscriptMessages, ct);

            foreach (var message in messages)
            foreach (var link in ConversationAttachments.Find(message.Html, message.Text))
            {
                // A link that does not resolve to a stored file is still listed, under its own
                // name, with url null and downloadable false.
                StoredAttachment? stored = store.Resolve(link.RelativeUrl);
                long? size = null;
                if (stored != null)
                {
                    // The file can disappear between Resolve and the size read. In that case the
                    // row keeps a null size instead of failing the whole list.
                    try { size = new System.IO.FileInfo(stored.FilePath).Length; }
                    catch (System.IO.IOException) { size = null; }
                }

                // fromContact is true only when the sender id matches the conversation's
                // CustomerId, compared case-insensitively. An empty sender id is never the
                // contact.
                rows.Add((message.MsgTime, new
                {
                    sessionId = session.SessionId,
                    messageId = message.MessageId,
                    name = stored?.FileName ?? link.Name,
                    type = stored?.ContentType,
                    size,
                    url = stored != null ? stored.RelativeUrl : null,
                    downloadable = stored != null,
                    from = string.IsNullOrWhiteSpace(message.Sender) ? "System" : message.Sender,
                    fromContact = !string.IsNullOrEmpty(message.SenderId)
                                  && string.Equals(message.SenderId, session.CustomerId,
                                      StringComparison.OrdinalIgnoreCase),
                    at = message.MsgTime
                }));
            }
        }

        // Rows from all conversations are merged and sorted newest first by message time. The sort
        // is stable, so rows from the same message keep their order.
        return rows.OrderByDescending(r => r.When).Select(r => r.Row).ToList();
    }

    /// <summary>
    /// Parse a free-text snooze phrase so the client can show the resulting
    /// time before the agent confirms. Stateless and read-only.
    /// </summary>
    [HttpPost("api/v1/sessions/snooze/parse")]
    public async Task<IActionResult> ParseSnooze(
        [FromBody] SnoozeParseRequest request,
        [FromServices] IConversationViewRepository prefs,
        CancellationToken ct)
    {
        if (request == null) return BadRequest(new { error = "Request body is required." });

        var zone = await ZoneForAsync(request.TimeZone, prefs, ct);
        if (zone == null) return BadRequest(new { error = "Unknown time zone." });

        // The current UTC time is passed in, so the parse depends only on its inputs and the zone.
        var result = SnoozeParser.Parse(request.Text, DateTime.UtcNow, zone);
        if (!result.Ok) return BadRequest(new { error = result.Error });

        // Report the local target as a wall-time, together with the zone it
        // belongs to.
        return Ok(new
        {
            untilReply = result.UntilReply,
            untilUtc = result.UntilUtc,
            untilLocal = result.UntilLocal?.ToString("yyyy-MM-ddTHH:mm:ss"),
            timeZone = ReferenceEquals(zone, TimeZoneInfo.Utc) ? "UTC" : zone.Id
        });
    }

    private async Task<List<TranscriptEntry>> EntriesAsync(SupportSession session, bool includeNotes, CancellationToken ct)
    {
        // Both transcripts and attachment lists read at most 5000 messages per conversation.
        var messages = await _messages.GetBySessionIdAsync(session.SessionId, MaxTranscriptMessages, ct);
        // Notes are fetched only when asked for, and Build receives null otherwise.
        var notes = includeNotes
            ? await _conversationData.GetNotesAsync(session.SessionId, ct)
            : null;
        return ConversationTranscript.Build(session, messages, notes);
    }

    private async Task<TimeZoneInfo?> ZoneForAsync(string? requested, IConversationViewRepository prefs, CancellationToken ct)
    {
        // An explicit zone wins even if it does not resolve; it then yields null, and callers
        // treat that as a bad request. Only a blank value falls through to the saved preference
        // and then to UTC.
        if (!string.IsNullOrWhiteSpace(requested)) return AgentTimeZone.Resolve(requested);
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (!string.IsNullOrEmpty(userId))
        {
            var pref = await prefs.GetPreferenceAsync(userId, ct);
            var fromPref = AgentTimeZone.Resolve(pref?.TimeZoneId);
            // A saved preference that no longer resolves is ignored, not reported, and UTC is used
            // instead.
            if (fromPref != null) return fromPref;
        }
        return TimeZoneInfo.Utc;
    }

    public sealed record MergeRequest(int SourceSessionId, bool ConfirmDifferentContact = false);
    public sealed record EmailTranscriptRequest(string To, bool IncludeNotes = false, string? TimeZone = null);

    /// <summary>Snooze phrase plus the time zone to read it in (the agent's preference otherwise).</summary>
    public sealed record SnoozeParseRequest(string Text, string? TimeZone);
}
