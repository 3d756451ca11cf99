/*
 * Token-authenticated endpoints let an external answering service post answers into a
 * conversation, hand it back, and read its recent messages. Each action first calls
 * AuthenticateAsync. That method reads the token from the Authorization header or the brand
 * header, hashes it to find the bot, and requires the bot to be enabled and licensed. Post passes
 * the parsed answer to AgentBotService.ApplyAnswerAsync and maps the outcome to a status code.
 * Handoff and Messages first check that the conversation row belongs to this bot.
 */
using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Controllers;

/// <summary>The API an answering service calls while it holds a conversation.</summary>
[ApiController]
[Route("api/v1/bot/conversations/{id:int}")]
[AllowAnonymous]
public class BotApiController(
    IAgentBotRepository bots, AgentBotService service, IFeatureGate gate) : ControllerBase
{
    /// <summary>
    /// The reason is optional; it is trimmed and cut to 200 characters before use.
    /// </summary>
    public sealed record HandoffRequest(string? Reason);

    /// <summary>Looks up the bot behind the bearer token, and checks it is enabled and licensed.</summary>
    private async Task<(AgentBot? Bot, IActionResult? Failure)> AuthenticateAsync(CancellationToken ct)
    {
        // This is set first so that the 401 and 403 responses also carry it.
        Response.Headers.CacheControl = "no-store";

        var token = AgentBotProtocol.ReadToken(
            Request.Headers.Authorization.ToString(),
            BrandHeaders.Read(name => Request.Headers[name].ToString(), "X-SelriTo-Bot-Token"));
        // Lookup goes by hash only, which matches how the admin controller stores tokens.
        var bot = token is null
            ? null
            : await bots.GetByTokenHashAsync(AgentBotProtocol.HashToken(token), ct);
        // The checks run in order: an unknown token gives 401, a disabled bot gives 403, and a
        // missing licence gives the gate's response.
        if (bot is null) return (null, Unauthorized(new { error = "Missing or unknown bot token." }));
        if (!bot.Enabled) return (null, StatusCode(403, new { error = "This bot is switched off." }));
        if (PaidFeatureResponse.Check(gate, PaidFeature.AgentBots) is { } blocked) return (null, blocked);
        return (bot, null);
    }

    [HttpPost("messages")]
    public async Task<IActionResult> Post(int id, [FromBody] JsonElement body, CancellationToken ct)
    {
        var (bot, failure) = await AuthenticateAsync(ct);
        if (failure != null) return failure;

        // An absent body has kind Undefined and is passed as null instead of calling GetRawText on
        // it.
        var answer = AgentBotProtocol.ParseAnswer(
            body.ValueKind == JsonValueKind.Undefined ? null : body.GetRawText(), out var error);
        if (answer is null) return BadRequest(new { error });
        // An answer must carry at least one of a reply, an interactive message or a handoff.
        if (answer.Reply is null && answer.Interactive is null && !answer.Handoff)
            return BadRequest(new { error = "Send content, an interactive message, or handoff." });

        var result = await service.ApplyAnswerAsync(bot!, id, answer, ct);
        // NotActive and Refused both return 409 and are told apart by code. Any other outcome
        // returns 200 and passes Error back as a warning.
        return result.Outcome switch
        {
            AgentBotService.AnswerOutcome.NotActive => Conflict(new { error = result.Error, code = "not_active" }),
            AgentBotService.AnswerOutcome.Refused => Conflict(new { error = result.Error, code = "refused" }),
            _ => Ok(new { messageId = result.MessageId, warning = result.Error }),
        };
    }

    [HttpPost("handoff")]
    public async Task<IActionResult> Handoff(
        int id, [FromBody] HandoffRequest? request, CancellationToken ct)
    {
        var (bot, failure) = await AuthenticateAsync(ct);
        if (failure != null) return failure;

        var row = await bots.GetConversationAsync(id, ct);
        // The conversation must be owned by this bot and still active; otherwise the reply uses
        // the same not_active code as Post.
        if (row == null || row.AgentBotId != bot!.AgentBotId || row.State != "active")
            return Conflict(new
            {
                error = "This conversation is not (or no longer) handled by this bot.", code = "not_active",
            });

        var reason = (request?.Reason ?? "the bot handed the conversation over").Trim();
        // True marks the handoff as asked for by the bot. A 250-character reason keeps its first
        // 200 characters.
        await service.HandOffAsync(id, reason.Length <= 200 ? reason : reason[..200], true, ct);
        return Ok(new { handedOff = true });
    }

    /// <summary>Reads back the latest messages of a conversation the bot has handled.</summary>
    [HttpGet("messages")]
    public async Task<IActionResult> Messages(int id, CancellationToken ct)
    {
        var (bot, failure) = await AuthenticateAsync(ct);
        if (failure != null) return failure;

        var row = await bots.GetConversationAsync(id, ct);
        // Unlike Handoff, this does not require the conversation to be active; any conversation
        // this bot has handled can be read.
        if (row == null || row.AgentBotId != bot!.AgentBotId)
            return NotFound(new { error = "This bot has not handled that conversation." });

        var sessions = HttpContext.RequestServices.GetRequiredService<ISessionRepository>();
        var session = await sessions.GetByIdAsync(id, ct);
        if (session is null) return NotFound();

        var messages = await HttpContext.RequestServices.GetRequiredService<IMessageRepository>()
            .GetBySessionIdAsync(id, 50, ct);
        return Ok(new
        {
            conversation = new { id, state = row.State },
            messages = messages.Select(m => new
            {
                m.MessageId,
                fromCustomer = m.SenderId == session.CustomerId,
                m.Sender,
                m.Text,
                MsgTime = DateTime.SpecifyKind(m.MsgTime, DateTimeKind.Utc),
            }),
        });
    }
}
