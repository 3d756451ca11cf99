/*
 * Handles agent replies to a support session: free text, an uploaded file or an interactive draft,
 * plus listing and sending message templates. Each action loads the session by its route id,
 * returns 404 when it is missing, and returns Forbid unless the caller's access is Full. Sessions
 * with no inbox take the web-chat path through a WebConversationService resolved per request.
 * Other sessions go through ChannelService, with paid channel types checked against the feature
 * gate first. Uploads are buffered in memory and saved through the media store before sending, and
 * sends that are not refused are written to the audit log.
 */
using SelriTo.Core.Conversations;
using SelriTo.Core.Licensing;
using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Controllers;

/// <summary>Agent replies to conversations, on external channels and on the
/// web chat, under <c>/api/v1/sessions/{id}/reply</c>.</summary>
[ApiController]
[Route("api/v1/sessions/{id:int}/reply")]
[Authorize]
public class ChannelRepliesController : ControllerBase
{
    /// <summary>
    /// Injected dependencies; the bot service and web conversation service are not among them and
    /// are resolved from the request's services inside the actions.
    /// </summary>
    private readonly ISessionRepository _sessions;
    private readonly IChannelRepository _channels;
    private readonly IUserRepository _users;
    private readonly ConversationService _conversations;
    private readonly ChannelService _service;
    private readonly ChannelMediaStore _media;
    private readonly IFeatureGate _gate;
    private readonly AuditLogService _audit;

    public ChannelRepliesController(ISessionRepository sessions, IChannelRepository channels,
        IUserRepository users, ConversationService conversations, ChannelService service,
        ChannelMediaStore media, IFeatureGate gate, AuditLogService audit)
    {
        _sessions = sessions;
        _channels = channels;
        _users = users;
        _conversations = conversations;
        _service = service;
        _media = media;
        _gate = gate;
        _audit = audit;
    }

    [HttpPost]
    [RequestSizeLimit(26476544L)]
    public async Task<IActionResult> Reply(int id, [FromForm] string? text,
        IFormFile? file, [FromForm] string? interactive, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();

        if (await _conversations.GetAccessAsync(User, session, ct) != ConversationAccess.Full)
            return Forbid();

        // Interactive draft (WhatsApp buttons/list — keys, not labels)
        InteractiveMessage? draft = null;
        // A whitespace-only interactive field is ignored, so the draft stays null and the request
        // is treated as a plain reply.
        if (!string.IsNullOrWhiteSpace(interactive))
        {
            // Parse returns null and sets an error message when the payload is malformed, so a bad
            // draft is rejected with 400 before the web-chat branch is chosen.
            draft = InteractiveMessage.Parse(interactive, out var parseError);
            if (draft == null) return BadRequest(new { error = parseError });
        }

        // A conversation without an inbox is a web chat
        if (session.InboxId == null)
            return await ReplyToWebAsync(session, text, file, draft, ct);

        // If the inbox lookup returns null, the paid-type check is skipped and the reply still
        // goes to ChannelService below.
        var inbox = await _channels.GetInboxAsync(session.InboxId.Value, ct);
        // Paid channel types need the licensed feature
        if (inbox != null && ChannelTypes.IsPaid(inbox.ChannelType)
            && PaidFeatureResponse.Check(_gate, PaidFeature.MultipleChannels) is { } locked)
            return locked;

        // Trimming makes whitespace-only text count as empty for the check that follows.
        text = (text ?? string.Empty).Trim();
        // A draft replaces any typed text with its fallback text, so the empty and length checks
        // below apply to that fallback.
        if (draft != null) text = draft.FallbackText();
        if (text.Length == 0 && file == null)
            return BadRequest(new { error = "Write a message or attach a file." });
        // The limit counts UTF-16 characters of the trimmed text, so 4000 passes and 4001 is
        // rejected.
        if (text.Length > 4000)
            return BadRequest(new { error = "Messages are limited to 4000 characters." });

        StoredAttachment? attachment = null;
        if (file != null)
        {
            // The size limit depends on the client-reported content type, and the error message
            // names the limit for that type.
            if (file.Length > ChannelMediaStore.MaxUploadBytes(file.ContentType))
                return BadRequest(new
                {
                    error = "That file must be "
                        + Util.AttachmentTypes.MaxLabel(file.ContentType) + " or smaller."
                });

            // The whole upload is held in memory, and ToArray makes a second copy for SaveAsync.
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            var (stored, reason) = await _media.SaveAsync(
                buffer.ToArray(), file.ContentType, file.FileName, ct);
            // A null stored attachment means the store refused the file, and its reason is echoed
            // to the caller.
            if (stored == null)
                return BadRequest(new { error = $"File refused: {reason}." });
            attachment = stored;
        }

        // The login comes from the NameIdentifier claim, with the literal "agent" used when the
        // claim is absent.
        var agentLogin = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "agent";
        var agent = await _users.GetSampleUserByLoginAsync(agentLogin, ct);
        // The display name is the user's NickName unless it is null or blank; with no matching
        // user, login "jdoe" is used as the name.
        var agentName = string.IsNullOrWhiteSpace(agent?.NickName) ? agentLogin : agent!.NickName;

        // A human's reply stops the bot from auto-replying to the customer's
        // next message on the same conversation — they've taken over
        var bot = HttpContext.RequestServices.GetService<AgentBotService>();
        // The bot service is optional here, and the hand-off runs before the send, so it still
        // happens when the send is then refused.
        if (bot != null)
            await bot.HandOffAsync(session.SessionId, agentName + " replied", false, ct);

        // The draft, if any, is passed as its JSON form alongside the fallback text.
        var result = await _service.ReplyAsync(session, agentLogin, agentName, text, attachment,
            true, ct, draft?.ToJson());

        // Only Locked, Refused and Closed are turned into error responses; any other outcome
        // returns 200, where error may still be set.
        if (result.Outcome == ChannelService.ReplyOutcome.Locked)
            return PaidFeatureResponse.Locked(PaidFeature.MultipleChannels, _gate.CurrentTier);
        if (result.Outcome is ChannelService.ReplyOutcome.Refused or ChannelService.ReplyOutcome.Closed)
            return Conflict(new { error = result.Error });

        // Audits the send against the route id and the inbox id, with the outcome's status.
        await _audit.RecordAsync(HttpContext, "conversation.reply", id.ToString(),
            $"via inbox {session.InboxId}: {result.Status}", ct);

        return Ok(new { messageId = result.MessageId, status = result.Status, error = result.Error });
    }

    /// <summary>Replies on a web-chat conversation through the web conversation
    /// service. No external channel and no paid gate.</summary>
    private async Task<IActionResult> ReplyToWebAsync(SupportSession session, string? text,
        IFormFile? file, InteractiveMessage? interactive, CancellationToken ct)
    {
        // Unlike the channel path, an interactive draft alone is enough here, and the text is not
        // replaced by a fallback.
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0 && file == null && interactive == null)
            return BadRequest(new { error = "Write a message or attach a file." });
        if (text.Length > 4000)
            return BadRequest(new { error = "Messages are limited to 4000 characters." });

        StoredAttachment? attachment = null;
        if (file != null)
        {
            // Same per-type size limit as the channel path, but with a generic message.
            if (file.Length > ChannelMediaStore.MaxUploadBytes(file.ContentType))
                return BadRequest(new { error = "That file is too large." });

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            var (stored, reason) = await _media.SaveAsync(
                buffer.ToArray(), file.ContentType, file.FileName, ct);
            if (stored == null)
                return BadRequest(new { error = $"File refused: {reason}." });
            attachment = stored;
        }
        // A bare attachment gets a labelled filename note
        if (text.Length == 0 && attachment != null)
            text = "Attachment: " + attachment.FileName;

        var agentLogin = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "agent";
        var agent = await _users.GetSampleUserByLoginAsync(agentLogin, ct);
        var agentName = string.IsNullOrWhiteSpace(agent?.NickName) ? agentLogin : agent!.NickName;

        // GetRequiredService throws if the web conversation service is not registered.
        var webChat = HttpContext.RequestServices.GetRequiredService<WebConversationService>();
        // The request's scheme, host and path base are combined into a base URL for the service.
        var result = await webChat.AgentReplyAsync(session, agentLogin, agentName,
            text, attachment, interactive,
            $"{Request.Scheme}://{Request.Host}{Request.PathBase}", ct);

        if (result.Outcome == WebConversationService.ReplyOutcome.Refused)
            return Conflict(new { error = result.Detail });

        // Any outcome other than Delivered or Emailed is reported as "stored".
        var status = result.Outcome switch
        {
            WebConversationService.ReplyOutcome.Delivered => "delivered",
            WebConversationService.ReplyOutcome.Emailed => "emailed",
            _ => "stored"
        };
        // The audit target here is the session's SessionId rather than the route id.
        await _audit.RecordAsync(HttpContext, "conversation.reply", session.SessionId.ToString(),
            $"web: {status}", ct);
        return Ok(new { messageId = result.MessageId, status, error = result.Detail });
    }

    /// <summary>The inbox's approved message templates and whether the
    /// 24-hour window is open. The front end uses this to decide between a
    /// plain reply box and the template chooser.</summary>
    [HttpGet("templates")]
    public async Task<IActionResult> Templates(int id, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        if (await _conversations.GetAccessAsync(User, session, ct) != ConversationAccess.Full)
            return Forbid();

        // A web chat has no templates; it reports unsupported with the window open and an empty
        // list.
        if (session.InboxId is not { } inboxId)
            return Ok(new { supported = false, windowOpen = true, templates = Array.Empty<object>() });
        var inbox = await _channels.GetInboxAsync(inboxId, ct);
        // A missing inbox gives 404 here, whereas Reply proceeds without one.
        if (inbox == null) return NotFound();

        // The window state, last inbound time and closing time are returned as they come from
        // ChannelService.
        var (open, last, closes) = await _service.ReplyWindowAsync(session, inbox, ct);
        // Templates only make sense on WhatsApp
        var supported = WhatsAppTemplates.Supports(inbox.ChannelType);

        // Keeps templates whose status equals "approved" ignoring case, mapped through the shared
        // DTO projection.
        var templates = supported
            ? (await _channels.GetTemplatesAsync(inboxId, ct))
                .Where(t => t.Status.Equals("approved", StringComparison.OrdinalIgnoreCase))
                .Select(InboxesController.TemplateDto).ToList()
            : new List<object>();

        // interactiveLocked is true only for a supported channel type whose multiple-channels
        // feature is not enabled.
        return Ok(new
        {
            supported,
            windowOpen = open,
            lastInbound = last,
            windowCloses = closes,
            interactiveLocked = supported && !_gate.IsEnabled(PaidFeature.MultipleChannels),
            templates
        });
    }

    /// <summary>
    /// JSON body for SendTemplate: the template id and optional positional variable values.
    /// </summary>
    public sealed class TemplateRequest
    {
        public int TemplateId { get; set; }
        public List<string>? Variables { get; set; }
    }

    /// <summary>Send an approved template outside the 24-hour window.</summary>
    [HttpPost("template")]
    public async Task<IActionResult> SendTemplate(int id, [FromBody] TemplateRequest request,
        CancellationToken ct)
    {
        // The body is validated before the session is loaded, so an invalid request gets 400 even
        // for an unknown session id.
        if (request == null || request.TemplateId <= 0)
            return BadRequest(new { error = "templateId is required." });
        // A null list counts as zero values; 20 values pass and 21 are rejected.
        if ((request.Variables?.Count ?? 0) > 20)
            return BadRequest(new { error = "Too many template values." });

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        if (await _conversations.GetAccessAsync(User, session, ct) != ConversationAccess.Full)
            return Forbid();
        // Templates need an inbox, so web-chat sessions get 400 here.
        if (session.InboxId is not { } inboxId)
            return BadRequest(new { error = "This is a web chat; templates are for WhatsApp conversations." });

        var agentLogin = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "agent";
        var agent = await _users.GetSampleUserByLoginAsync(agentLogin, ct);
        var agentName = string.IsNullOrWhiteSpace(agent?.NickName) ? agentLogin : agent!.NickName;

        // Unlike Reply, no bot hand-off is made before sending the template.
        var result = await _service.SendTemplateAsync(session, agentLogin, agentName,
            request.TemplateId, request.Variables, ct);

        // Outcomes map to responses the same way as in Reply.
        if (result.Outcome == ChannelService.ReplyOutcome.Locked)
            return PaidFeatureResponse.Locked(PaidFeature.MultipleChannels, _gate.CurrentTier);
        if (result.Outcome is ChannelService.ReplyOutcome.Refused or ChannelService.ReplyOutcome.Closed)
            return Conflict(new { error = result.Error });

        // Audits with a separate action name and records both the template id and inbox id.
        await _audit.RecordAsync(HttpContext, "conversation.template", id.ToString(),
            $"template {request.TemplateId} via inbox {inboxId}: {result.Status}", ct);
        return Ok(new { messageId = result.MessageId, status = result.Status, error = result.Error });
    }
}
