using SelriTo.Core.Contacts;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The public, conversation-first side of the chat: a visitor whose site has a bot
/// starts by talking to it, and a live agent takes over only if they ask for one.
///
/// Anonymous, like every other external endpoint, and on the widget's token -- so the
/// thread is reachable only by whoever holds the unguessable id. Every write goes through
/// <see cref="WebConversationService"/>.
/// </summary>
[ApiController]
[AllowAnonymous]
[EnableCors("Widget")]
public class WidgetConversationController(
    WebConversationService web, AgentBotService bots, ChatPortalService portal) : ControllerBase
{
    const int MaxNameLength = 50;
    const int MaxMessageLength = 4000;

    /// <summary>
    /// Visitor ids are 4 to 50 letters, digits, underscores or hyphens, e.g. "ab_1".
    /// </summary>
    static readonly Regex VisitorIdShape = new("^[A-Za-z0-9_-]{4,50}$", RegexOptions.CultureInvariant);

    /// <summary>Start a conversation; the bot's answer is already in the reply.</summary>
    [HttpPost("api/v1/widget/conversations")]
    public async Task<IActionResult> Start([FromBody] StartRequest request, CancellationToken ct)
    {
        // Runs before any check so that error replies also carry the no-cache headers.
        NoStore();
        if (request is null) return BadRequest(new { error = "Request body is required." });
        if (string.IsNullOrWhiteSpace(request.VisitorId) || !VisitorIdShape.IsMatch(request.VisitorId))
            return BadRequest(new { error = "A valid visitor id is required." });

        // Trimmed before the length check, so "  Ann  " counts as 3 characters and a
        // whitespace-only name is refused.
        var name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0 || name.Length > MaxNameLength)
            return BadRequest(new { error = "Name is required (at most 50 characters)." });
        var message = (request.Message ?? string.Empty).Trim();
        if (message.Length == 0)
            return BadRequest(new { error = "Write a message to start the conversation." });
        if (message.Length > MaxMessageLength)
            return BadRequest(new { error = "The message is too long." });

        string? email = null;
        // Email is optional here: blank means none. A non-blank value that fails normalisation is
        // refused rather than dropped.
        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            email = ContactRules.NormalizeEmail(request.Email);
            if (email is null || email.Length > MaxNameLength)
                return BadRequest(new { error = "Email is invalid." });
        }

        // Blank means no department; otherwise it is trimmed and capped at 100 characters.
        var department = string.IsNullOrWhiteSpace(request.Department) ? null : request.Department.Trim();
        if (department is not null && department.Length > 100)
            return BadRequest(new { error = "Department is too long." });

        // The bot is resolved before anything is stored, so a widget without one gets 409 "no_bot"
        // and no conversation is created.
        var bot = await bots.WebBotForAsync(department, ct);
        if (bot is null)
            return Conflict(new { error = "No bot answers this widget; start a live chat instead.", code = "no_bot" });

        var (session, token) = await web.StartAsync(
            new WebConversationService.StartRequest(
                request.VisitorId, name, email, department, message,
                SafeUrl.ForVisitorPageContext(request.PageUrl, 2048), ClientIp.Get(HttpContext)),
            bot, ct);

        // So the follow-up poll that arrives a moment later does not count another visit.
        WebConversationService.MarkPresent(session.SessionId);
        return Ok(new { token, sessionId = session.SessionId, bot = new { name = bot.Name } });
    }

    /// <summary>Read the mixed thread the visitor sees: the transcript, oldest first.</summary>
    [HttpGet("api/v1/widget/conversation")]
    public async Task<IActionResult> Read([FromQuery] string? t, [FromQuery] int after, CancellationToken ct)
    {
        NoStore();
        // A null, unknown or expired token gives the same 404 "invalid_token" as every other token
        // endpoint.
        var session = await web.FromTokenAsync(t, ct);
        if (session is null)
            return NotFound(new { error = "This conversation link is not valid or has expired.", code = "invalid_token" });

        WebConversationService.MarkPresent(session.SessionId);
        var messages = await web.ReadAsync(session, after, ct);

        // Whether a bot answers, and its name -- so the widget can word a message that
        // found no answer accordingly.
        var botRow = await bots.ActiveAsync(session.SessionId, ct);
        // Looked up only when a bot row is active. If the lookup finds nothing, bot is still sent
        // with a null name, so the widget knows a bot answers.
        var activeBot = botRow is null ? null : await HttpContext.RequestServices
            .GetRequiredService<SelriTo.Core.Interfaces.IAgentBotRepository>().GetAsync(botRow.AgentBotId, ct);

        return Ok(new
        {
            sessionId = session.SessionId,
            status = SelriTo.Core.Conversations.ConversationState.EffectiveStatus(session),
            name = session.DisplayName,
            emailKnown = !string.IsNullOrEmpty(session.Email),
            bot = botRow is null ? null : new { name = activeBot?.Name },
            human = portal.IsLiveSession(session.SessionId),
            messages = messages.Select(m => new
            {
                id = m.Id,
                sender = m.Sender,
                senderId = m.SenderId,
                visitor = m.FromVisitor,
                text = m.Text,
                html = m.Html,
                interactive = m.Interactive is null
                    ? (System.Text.Json.JsonElement?)null
                    : System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(m.Interactive),
                time = m.Time,
            }),
        });
    }

    /// <summary>The visitor's next message to the bot.</summary>
    [HttpPost("api/v1/widget/conversation/messages")]
    public async Task<IActionResult> Send([FromBody] MessageRequest request, CancellationToken ct)
    {
        NoStore();
        if (request is null) return BadRequest(new { error = "Request body is required." });
        var session = await web.FromTokenAsync(request.T, ct);
        if (session is null)
            return NotFound(new { error = "This conversation link is not valid or has expired.", code = "invalid_token" });

        var text = (request.Text ?? string.Empty).Trim();
        if (text.Length == 0) return BadRequest(new { error = "Write a message." });
        if (text.Length > MaxMessageLength) return BadRequest(new { error = "The message is too long." });

        // A live chat has its own posting path; once the visitor is with a human the bot
        // must not answer over the top of them.
        if (portal.IsLiveSession(session.SessionId))
            return Conflict(new { error = "This conversation is in a live chat now.", code = "live" });

        WebConversationService.MarkPresent(session.SessionId);
        var saved = await web.AddVisitorMessageAsync(session.SessionId, text, ct);
        // A null save result is answered like an empty message.
        return saved is null ? BadRequest(new { error = "Write a message." }) : Ok(new { messageId = saved.MessageId });
    }

    /// <summary>The visitor asks for a person.</summary>
    [HttpPost("api/v1/widget/conversation/handoff")]
    public async Task<IActionResult> Handoff([FromBody] HandoffRequest request, CancellationToken ct)
    {
        NoStore();
        // A missing body is treated like a missing token and answered 404, not 400.
        var session = await web.FromTokenAsync(request?.T, ct);
        if (session is null)
            return NotFound(new { error = "This conversation link is not valid or has expired.", code = "invalid_token" });

        await bots.HandOffAsync(session.SessionId, "the visitor asked for a person", viaPanel: false, ct);
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Take a visitor's email -- from a bot conversation, a live chat, or the widget's
    /// pre-chat form while the visitor waits in the queue.
    /// </summary>
    [HttpPost("api/v1/widget/email")]
    public async Task<IActionResult> LeaveEmail([FromBody] EmailRequest request, CancellationToken ct)
    {
        NoStore();
        if (request is null) return BadRequest(new { error = "Request body is required." });

        // One check for all three paths below: the address is normalised first, then refused if
        // longer than 50 characters (the name limit) or not accepted by MailAddress.
        var email = ContactRules.NormalizeEmail(request.Email);
        if (email is null || email.Length > MaxNameLength || !System.Net.Mail.MailAddress.TryCreate(email, out _))
            return BadRequest(new { error = "Email is invalid." });

        // The paths are tried in a fixed order: token, then live chat place, then waiting visitor
        // id. The first field present decides, and the fields after it are ignored.
        var sessions = HttpContext.RequestServices.GetRequiredService<SelriTo.Core.Interfaces.ISessionRepository>();

        // A conversation the widget already holds a token for: the address goes on its row.
        if (!string.IsNullOrEmpty(request.T))
        {
            var conversation = await web.FromTokenAsync(request.T, ct);
            if (conversation is null)
                return NotFound(new { error = "This conversation link is not valid or has expired.", code = "invalid_token" });

            await SetEmailAsync(sessions, conversation.SessionId, email, ct);
            return Ok(new { emailSaved = true });
        }

        // A live chat already in the wire: the answer is with the operator at once, and
        // the journal row gets the address too so a later reload keeps it.
        if (!string.IsNullOrEmpty(request.PlaceName))
        {
            // A missing or malformed key gets the same reply as a wrong one, so the answer does
            // not tell which part failed.
            if (!Guid.TryParse(request.ConnectionKey, out var connectionKey))
                return Unauthorized(new { error = "Invalid chat session." });

            var place = portal.Portal.GetPlace(request.PlaceName!) as SelriTo.Core.Portal.LiveSupport.SupportSessionChannel;
            var connection = place?.FindConnection(request.ConnectionId ?? string.Empty);
            // The key must equal the connection's own, and the connection must not be an agent's.
            // A place name and connection id alone cannot attach an address.
            if (place is null || connection is null || connection.ConnectionKey != connectionKey
                || (connection.PlaceUser?.IsAgent ?? false))
            {
                return Unauthorized(new { error = "Invalid chat session." });
            }

            // Same first-wins rule on the live customer record. The journal row is still offered
            // the new address and applies it only if it has none.
            if (string.IsNullOrEmpty(place.Customer.Email)) place.Customer.Email = email;
            var linked = place.Session;
            if (linked is not null) await SetEmailAsync(sessions, linked.SessionId, email, ct);
            return Ok(new { emailSaved = true });
        }

        // The email asked at the very start, while the visitor waits in the queue: the
        // address is noted on the waiting-room row and becomes the visitor's card when
        // the conversation starts.
        if (string.IsNullOrWhiteSpace(request.VisitorId) || !VisitorIdShape.IsMatch(request.VisitorId))
            return BadRequest(new { error = "A valid visitor id is required." });

        var home = portal.AgentChannel.FindCustomer(request.VisitorId);
        // Only a customer still in WAIT can take an address here. Any other status, or an unknown
        // visitor id, gets 404.
        if (home is null || home.Status != "WAIT")
            return NotFound(new { error = "There is no waiting chat to attach the address to." });

        if (string.IsNullOrEmpty(home.Email)) home.Email = email;

        // A conversation already started from the queue gets the address on its row.
        if (home.ResumeSessionId is { } started)
        {
            await SetEmailAsync(sessions, started, email, ct);
            // The conversation was already started from the queue, so a token for it is returned
            // rather than starting another.
            var token = await web.TokenAsync(started, "w", ct);
            return Ok(new { emailSaved = true, token });
        }

        // If home.Email already held an earlier address, that one starts the conversation instead
        // of the address just sent.
        var (session, token2) = await web.StartFromQueueAsync(home, home.Email ?? email, ct);
        return Ok(new { emailSaved = true, token = token2, sessionId = session.SessionId });
    }

    /// <summary>
    /// Writes the address only onto a row with no email yet, so the first address given wins. The
    /// callback answers false when it leaves the row as it was.
    /// </summary>
    static async Task SetEmailAsync(
        SelriTo.Core.Interfaces.ISessionRepository sessions, int sessionId, string email, CancellationToken ct)
        => await sessions.PatchAsync(sessionId, row =>
        {
            if (!string.IsNullOrEmpty(row.Email)) return false; // asked for, told once
            row.Email = email;
            return true;
        }, ct);

    void NoStore()
    {
        // Keeps tokens and transcripts out of browser and proxy caches; nosniff stops the browser
        // from guessing another content type for the JSON.
        Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        Response.Headers.XContentTypeOptions = "nosniff";
    }

    public sealed record StartRequest(
        string? VisitorId, string? Name, string? Email, string? Department, string? Message, string? PageUrl);

    public sealed record MessageRequest(string? T, string? Text);

    public sealed record HandoffRequest(string? T);

    public sealed record EmailRequest(
        string? Email, string? VisitorId, string? PlaceName, string? ConnectionId, string? ConnectionKey, string? T);
}
