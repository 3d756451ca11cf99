using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Inbound email channel. An email provider's webhook (SendGrid /
/// Postmark / generic relay) POSTs a normalized JSON shape here. The endpoint is
/// authenticated by a shared secret header — service-to-service, never a user JWT.
///
/// Behaviour:
///   - fully fail-closed without a configured+valid secret (ignored until set up);
///   - a message the evaluator marks as ignored (e.g. a loop) is dropped;
///   - everything else is handed to the shared email intake for storage/threading.
/// </summary>
[ApiController]
[Route("api/v1/email")]
[AllowAnonymous] // authenticated by secret header, not a user JWT
public class EmailController : ControllerBase
{
    private const string SecretHeader = "X-SelriTo-Inbound-Secret";
    private const string SecretSetting = "Email:InboundSecret";

    private readonly IMissChatRepository _missChats;
    private readonly IConfiguration _config;
    private readonly ILogger<EmailController> _logger;
    // Optional: nothing is notified unless ChatApi is configured.
    private readonly ChatApiNotificationService? _notifier;

    public EmailController(
        IMissChatRepository missChats, IConfiguration config, ILogger<EmailController> logger,
        ChatApiNotificationService? notifier = null)
    {
        _missChats = missChats;
        _config = config;
        _logger = logger;
        _notifier = notifier;
    }

    // Ping ChatApi that a new email arrived (so it can notify Web Push
    // fans). Detached + best-effort.
    private void NotifyInboundEmail(string? displayName, string? email, string? question)
    {
        if (_notifier is null) return;
        var data = new { displayName, email, question };
        // Fire-and-forget: the response does not wait, and a notifier failure is only logged,
        // never surfaced to the relay.
        _ = Task.Run(async () =>
        {
            try { await _notifier.NotifyAsync("EMAIL_RECEIVED", data, true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Inbound email notification failed"); }
        });
    }

    /// <summary>
    /// Normalized relay shape; Spf, Dkim and Dmarc are passed through to the evaluator as given.
    /// </summary>
    public record InboundRequest(
        string From,
        string Subject,
        string Text,
        string? MessageId = null,
        string? InReplyTo = null,
        string? References = null,
        Dictionary<string, string>? Headers = null,
        string? Spf = null,
        string? Dkim = null,
        string? Dmarc = null);

    /// <summary>POST /api/v1/email/inbound — receive a relayed inbound email.</summary>
    [HttpPost("inbound")]
    [RequestSizeLimit(1 * 1024 * 1024)] // a single email body; 1 MB headroom
    public async Task<IActionResult> Inbound([FromBody] InboundRequest? request, CancellationToken ct)
    {
        Response.Headers.CacheControl = "no-store";
        var expected = _config[SecretSetting];
        // A missing or whitespace-only setting answers 404 before the secret header is even read,
        // so an unconfigured instance looks as if the route does not exist.
        if (string.IsNullOrWhiteSpace(expected))
        {
            // Fully fail-closed: the whole channel stays off until a secret is set.
            _logger.LogWarning(
                "Inbound email received but {Setting} is not configured; ignoring.", SecretSetting);
            return NotFound(new { message = "Inbound email is not enabled." });
        }

        // The header is read through BrandHeaders rather than Request.Headers directly; only the
        // first value of a repeated header is passed to it.
        var actual = BrandHeaders.Read(name => Request.Headers[name].FirstOrDefault(), SecretHeader);
        if (!InboundEmail.SecretMatches(expected, actual))
            return Unauthorized(new { message = "Invalid inbound secret." });

        // The secret is checked before the body, so an unauthenticated caller gets 401 even with
        // an empty or malformed body.
        if (request is null)
            return BadRequest(new { message = "Request body is required" });

        // Decide what the email means (from / warnings / body / reply-threading).
        var parsed = new InboundEmailPayload(
            request.From, request.Subject, request.Text, request.MessageId,
            request.InReplyTo, request.References, request.Headers,
            request.Spf, request.Dkim, request.Dmarc);
        var res = InboundEmail.Evaluate(parsed);

        // Ignored answers 200 with success false so the relay treats it as delivered and does not
        // retry; Rejected answers 400 instead.
        if (res.Outcome == InboundEmailOutcome.Ignored)
        {
            _logger.LogInformation("Inbound email ignored: {Reason}", res.Reason);
            return Ok(new { success = false, reason = res.Reason });
        }
        if (res.Outcome == InboundEmailOutcome.Rejected)
            return BadRequest(new { message = res.Reason });

        // Fields is only dereferenced after both Ignored and Rejected have returned, so any other
        // outcome is expected to carry it.
        var f = res.Fields!;

        // Store + thread via the shared email intake. The gating above
        // (disabled / fail-closed / ignored / rejected) stays here.
        var intake = await EmailIntake.StoreAsync(HttpContext.RequestServices, _missChats, f, _logger, ct);
        // When intake resolves the email as a reply to an existing session, it returns early and
        // skips the notifier, so no push is sent for in-session replies.
        if (intake.SessionId is int replySessionId)
        {
            return Ok(new { success = true, sessionId = replySessionId, suppressed = true });
        }

        // Ping ChatApi AFTER the message is saved (detached, best-effort).
        NotifyInboundEmail(f.DisplayName, f.FromAddress, f.Subject);

        // A sender that failed verification still answers 200 with success true so the relay stops
        // retrying; the body reports stored false.
        if (f.Verification == SenderVerification.Fail)
            return Ok(new { success = true, missChatId = intake.MissChatId, stored = false });

        return intake.Threaded
            ? Ok(new { success = true, missChatId = intake.MissChatId, threaded = true })
            : Ok(new { success = true, missChatId = intake.MissChatId });
    }
}
