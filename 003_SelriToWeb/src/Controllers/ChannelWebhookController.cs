using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The endpoints external providers call — WhatsApp, Messenger, Instagram,
/// Twilio and email — each addressed by its own inbox id. They are talked to
/// by servers, not by logged-in staff, so there is no cookie and no CSRF: the
/// delivery's own signature is the authentication, which is why the raw body
/// matters.
/// </summary>
[ApiController]
[Route("api/v1/channels")]
[AllowAnonymous]
public class ChannelWebhookController : ControllerBase
{
    /// <summary>Largest delivery body accepted.</summary>
    private const int MaxBodyBytes = 1024 * 1024;

    private readonly IChannelRepository _channels;
    private readonly ChannelService _service;
    private readonly IMissChatRepository _missChats;
    private readonly ILogger<ChannelWebhookController> _logger;

    public ChannelWebhookController(IChannelRepository channels, ChannelService service, IMissChatRepository missChats, ILogger<ChannelWebhookController> logger)
    {
        _channels = channels;
        _service = service;
        _missChats = missChats;
        _logger = logger;
    }

    /// <summary>
    /// Meta's handshake. A GET with <c>hub.mode=subscribe</c>,
    /// <c>hub.verify_token</c> and a <c>hub.challenge</c>; the right token earns
    /// the challenge echoed back as a bare string. An inbox that is not a Meta
    /// channel answers <b>404</b>, a wrong token <b>403</b>.
    /// </summary>
    [HttpGet("{inboxId:int}/webhook")]
    public async Task<IActionResult> Challenge(int inboxId, CancellationToken ct)
    {
        Response.Headers.CacheControl = "no-store";

        var inbox = await _channels.GetInboxAsync(inboxId, ct);
        // Only Meta channels use this handshake; other types answer 404 as if the inbox did not
        // exist.
        if (inbox is null || inbox.ChannelType is not ("whatsapp" or "messenger" or "instagram"))
            return NotFound();

        // Repeated query keys are joined into one comma-separated string by StringValues.ToString.
        var query = Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        var echo = MetaWebhook.Challenge(query, _service.Settings(inbox));
        if (echo is null)
        {
            _logger.LogWarning("Webhook verification for inbox {InboxId} refused: wrong verify token", inboxId);
            return StatusCode(StatusCodes.Status403Forbidden);
        }

        return Content(echo, "text/plain");
    }

    /// <summary>
    /// Where the platforms deliver. The body is read raw and verified against
    /// the signature header before it is parsed.
    /// </summary>
    [HttpPost("{inboxId:int}/webhook")]
    [RequestSizeLimit(MaxBodyBytes)]
    [RawBody]
    public async Task<IActionResult> Receive(int inboxId, CancellationToken ct)
    {
        Response.Headers.CacheControl = "no-store";

        // Unknown id and disabled inbox are the same answer to the outside world.
        var inbox = await _channels.GetInboxAsync(inboxId, ct);
        // A disabled inbox returns the same 404 body as an unknown one, so the endpoint does not
        // reveal which ids exist.
        if (inbox is null || !inbox.Enabled) return NotFound(new { error = "No such inbox." });

        var provider = ChannelService.ProviderFor(inbox.ChannelType);
        // A channel type with no provider also looks like a missing inbox.
        if (provider is null) return NotFound(new { error = "No such inbox." });

        byte[] body;
        using (var buffer = new MemoryStream())
        {
            // RequestSizeLimit can be lifted by the server, so the length is checked again after
            // reading; the whole body is buffered because signature checks need the exact bytes.
            await Request.Body.CopyToAsync(buffer, ct);
            if (buffer.Length > MaxBodyBytes) return StatusCode(StatusCodes.Status413PayloadTooLarge);
            body = buffer.ToArray();
        }

        // Signatures are checked against each candidate URL.
        var candidates = await CandidateUrlsAsync(inboxId, ct);
        var request = new ChannelInboundRequest(
            "POST",
            candidates,
            Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase),
            body,
            Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()));

        var settings = _service.Settings(inbox);
        // Nothing is parsed or stored before verification passes; the refusal reason is logged but
        // not returned to the caller.
        if (!provider.Verify(request, settings, out var reason))
        {
            _logger.LogWarning("Inbox {InboxId} ({Type}) webhook refused: {Reason}", inboxId, inbox.ChannelType, reason);
            return Unauthorized(new { error = "Signature verification failed." });
        }

        // Missed-chat email inboxes bypass threading and provider parsing entirely.
        if (inbox.ChannelType == "email" && EmailChannel.Mode(settings) == "missed_chat")
            return await AsMissedChatAsync(request, ct);

        // A reply to one of our outbound emails threads onto its customer's
        // existing conversation.
        if (inbox.ChannelType == "email")
        {
            var payload = EmailChannel.ReadPayload(request);
            if (payload.HasValue)
            {
                var accepted = InboundEmail.Evaluate(payload.Value);
                // Threading is tried only for accepted mail and only when the web conversation
                // service is registered; any other case falls through to normal parsing.
                if (accepted.Outcome == InboundEmailOutcome.Accepted
                    && HttpContext.RequestServices.GetService<Services.WebConversationService>() is { } web
                    && await web.TryThreadInboundEmailAsync(accepted.Fields, ct) is { } conversationId)
                    return Ok(new { accepted = true, sessionId = conversationId, directToQueue = true });
            }
        }

        var parsed = provider.Parse(request, settings);
        // A verified but malformed delivery is a 400, not an acknowledgement.
        if (parsed.Error is not null) return BadRequest(new { error = parsed.Error });

        // Deliveries carrying only statuses, or noise we have no use for, are
        // acknowledged so the platform stops retrying.
        if (parsed.Messages.Count == 0) return Acknowledge(inbox, new { accepted = false, ignored = parsed.Ignored });

        // IngestAsync reports duplicates separately, so a provider retry of an already stored
        // message is acknowledged without storing it twice.
        var result = await _service.IngestAsync(inbox, settings, parsed.Messages, ct);
        _logger.LogInformation(
            "Inbox {InboxId} webhook: {Stored} stored, {Duplicates} duplicate(s), {Answers} survey answer(s)",
            inboxId, result.Stored, result.Duplicates, result.SurveyAnswers);

        return Acknowledge(inbox, new { accepted = true, result.Stored, result.Duplicates, result.SurveyAnswers });
    }

    /// <summary>
    /// What to answer the sender with. Twilio expects TwiML in the response, so
    /// its acknowledgement is an empty TwiML document rather than the JSON the
    /// other providers accept.
    /// </summary>
    private IActionResult Acknowledge(Core.Domain.Inbox inbox, object json)
    {
        return inbox.ChannelType is "twilio_sms" or "twilio_whatsapp"
            ? Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Response></Response>", "text/xml")
            : Ok(json);
    }

    /// <summary>
    /// Every URL a signature may have been computed over: the configured public
    /// base first, when there is one, then the URL this request arrived on.
    /// </summary>
    private async Task<IReadOnlyList<string>> CandidateUrlsAsync(int inboxId, CancellationToken ct)
    {
        var urls = new List<string>();
        // The configured public base is tried first; the query string is appended to both
        // candidates because signatures may cover it.
        if (await _service.GetPublicBaseAsync(ct) is { } base_)
            urls.Add(base_ + ChannelService.WebhookPath(inboxId) + Request.QueryString);

        // PathBase is included so an app hosted under a sub-path reproduces the URL the provider
        // called.
        urls.Add($"{Request.Scheme}://{Request.Host}{Request.PathBase}{Request.Path}{Request.QueryString}");
        return urls;
    }

    /// <summary>
    /// Stores an email delivered to a missed-chat inbox as a missed chat, or
    /// places it straight in the queue when it carries enough to do so.
    /// </summary>
    private async Task<IActionResult> AsMissedChatAsync(ChannelInboundRequest request, CancellationToken ct)
    {
        var payload = EmailChannel.ReadPayload(request);
        if (payload is null) return BadRequest(new { error = "Request body is required" });

        var evaluated = InboundEmail.Evaluate(payload.Value);
        // Rejected mail is a 400; ignored mail is a 200 so it is not retried.
        if (evaluated.Outcome == InboundEmailOutcome.Rejected)
            return BadRequest(new { error = evaluated.Reason });
        // Acknowledged so the sender does not resend a message we deliberately
        // did not import.
        if (evaluated.Outcome == InboundEmailOutcome.Ignored)
            return Ok(new { accepted = false, ignored = evaluated.Reason });

        var intake = await EmailIntake.StoreAsync(HttpContext.RequestServices, _missChats, evaluated.Fields, _logger, ct);
        // When the missed chat went straight to the queue, say so.
        if (intake.SessionId is { } sessionId) return Ok(new { accepted = true, sessionId, directToQueue = true });
        // Otherwise the result reports the stored missed chat and whether it was threaded.
        return Ok(new { accepted = true, intake.MissChatId, intake.Threaded});
    }
}
