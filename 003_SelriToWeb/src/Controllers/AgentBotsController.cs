/*
 * Admin-only HTTP endpoints list, create, edit, rotate and delete answering bots kept in
 * IAgentBotRepository. Create and Update share Apply, which checks a request and copies its
 * supplied fields onto the entity, returning an error text or null. Create and Rotate both mint a
 * new secret, stored only in protected form, and a token, stored only as a hash plus its last four
 * characters. The plain secret and token go back once in that response. Switching a bot off or
 * deleting it first hands the sessions the repository reports as active back through
 * AgentBotService, and each change is then written to the audit log.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Controllers;

/// <summary>Administration of the external answering bots.</summary>
[ApiController]
[Route("api/v1/agent-bots")]
[Authorize(Roles = "Admin")]
public class AgentBotsController(
    IAgentBotRepository bots, ChannelSecretProtector protector, IFeatureGate gate,
    IConfiguration config, AuditLogService audit)
    : ControllerBase
{
    /// <summary>
    /// Every field is nullable so that a PUT can carry only what it changes; Apply treats null as
    /// "keep the current value", except Name and WebhookUrl on create.
    /// </summary>
    public sealed record BotRequest(
        string? Name, string? WebhookUrl, bool? Enabled, bool? WebChat,
        IReadOnlyList<int>? DepartmentIds, IReadOnlyList<int>? InboxIds,
        int? ReplyTimeoutSeconds);

    /// <summary>
    /// The projection leaves out SecretProtected and TokenHash, and turns the joined id strings
    /// back into lists.
    /// </summary>
    private static object View(AgentBot b) => new
    {
        b.AgentBotId,
        b.Name,
        b.WebhookUrl,
        b.Enabled,
        b.WebChat,
        DepartmentIds = AgentBotProtocol.ParseIds(b.DepartmentIds),
        InboxIds = AgentBotProtocol.ParseIds(b.InboxIds),
        b.ReplyTimeoutSeconds,
        b.TokenHint,
        b.LastEventAt,
        b.LastError,
        b.CreatedAt,
    };

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        // Listing is allowed without the licence; the flag tells the client whether the gated
        // actions will be refused.
        var enabled = gate.IsEnabled(PaidFeature.AgentBots);
        var all = await bots.GetAllAsync(ct);
        return Ok(new { enabled, bots = all.Select(View) });
    }

    [HttpPost]
    [DenyAccessTokens]
    public async Task<IActionResult> Create([FromBody] BotRequest request, CancellationToken ct)
    {
        // The licence is checked before the body, so an unlicensed install gets the blocked
        // response even when the body is empty.
        if (PaidFeatureResponse.Check(gate, PaidFeature.AgentBots) is { } blocked) return blocked;
        if (request is null) return BadRequest(new { error = "Request body is required." });

        var bot = new AgentBot { CreatedAt = DateTime.UtcNow };
        // Apply may change some fields before it returns an error; the entity is then dropped
        // unsaved.
        var error = Apply(bot, request, creating: true);
        if (error != null) return BadRequest(new { error });

        // Only the protected secret and the token hash are stored, so later reads through View
        // cannot show either value again.
        var secret = ChannelSecretProtector.NewToken(32);
        var token = AgentBotProtocol.NewToken();
        bot.SecretProtected = protector.Protect(secret);
        bot.TokenHash = AgentBotProtocol.HashToken(token);
        bot.TokenHint = token[^4..];
        bot.UpdatedAt = DateTime.UtcNow;
        await bots.AddAsync(bot, ct);
        await audit.RecordAsync(HttpContext, "agent-bot.create", bot.AgentBotId.ToString(), bot.Name, ct);
        return Ok(new { bot = View(bot), secret, token });
    }

    [HttpPut("{id:int}")]
    [DenyAccessTokens]
    public async Task<IActionResult> Update(int id, [FromBody] BotRequest request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });
        var bot = await bots.GetAsync(id, ct);
        if (bot is null) return NotFound();

        // A body whose only field is Enabled=false skips the licence check, so an unlicensed
        // install can still switch a bot off. For example, {"enabled": false} gives true, but
        // {"enabled": false, "name": "x"} gives false.
        var structural = request is { Name: null, WebhookUrl: null, WebChat: null, DepartmentIds: null, InboxIds: null }
                         && request.Enabled == false && request.ReplyTimeoutSeconds is null;
        if (!structural && PaidFeatureResponse.Check(gate, PaidFeature.AgentBots) is { } blocked) return blocked;

        // A failed Apply returns before UpdateAsync, so any fields it changed are not stored.
        var error = Apply(bot, request, creating: false);
        if (error != null) return BadRequest(new { error });
        bot.UpdatedAt = DateTime.UtcNow;
        await bots.UpdateAsync(bot, ct);

        // This runs on every update that leaves the bot off, including one that was already off.
        if (!bot.Enabled) await HandOffAllAsync(id, "the bot was switched off", ct);
        await audit.RecordAsync(HttpContext, "agent-bot.update", id.ToString(), bot.Name, ct);
        return Ok(new { bot = View(bot) });
    }

    [HttpPost("{id:int}/rotate")]
    [DenyAccessTokens]
    public async Task<IActionResult> Rotate(int id, CancellationToken ct)
    {
        if (PaidFeatureResponse.Check(gate, PaidFeature.AgentBots) is { } blocked) return blocked;
        var bot = await bots.GetAsync(id, ct);
        if (bot is null) return NotFound();

        // Replacing the stored hash cuts the old token off at once; there is no grace period.
        var secret = ChannelSecretProtector.NewToken(32);
        var token = AgentBotProtocol.NewToken();
        bot.SecretProtected = protector.Protect(secret);
        bot.TokenHash = AgentBotProtocol.HashToken(token);
        bot.TokenHint = token[^4..];
        bot.UpdatedAt = DateTime.UtcNow;
        await bots.UpdateAsync(bot, ct);
        await audit.RecordAsync(HttpContext, "agent-bot.rotate", id.ToString(), bot.Name, ct);
        return Ok(new { bot = View(bot), secret, token });
    }

    [HttpDelete("{id:int}")]
    [DenyAccessTokens]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var bot = await bots.GetAsync(id, ct);
        if (bot is null) return NotFound();

        // Sessions are handed off while the bot row still exists, since they are looked up by its
        // id.
        await HandOffAllAsync(id, "the bot was deleted", ct);
        await bots.DeleteAsync(id, ct);
        await audit.RecordAsync(HttpContext, "agent-bot.delete", id.ToString(), bot.Name, ct);
        return Ok(new { deleted = true });
    }

    private async Task HandOffAllAsync(int botId, string reason, CancellationToken ct)
    {
        var service = HttpContext.RequestServices.GetRequiredService<AgentBotService>();
        // Handoffs run one after another. The false flag differs from the true that
        // BotApiController passes when the bot itself asks for a handoff.
        foreach (var sessionId in await bots.GetActiveSessionIdsAsync(botId, ct))
            await service.HandOffAsync(sessionId, reason, false, ct);
    }

    /// <summary>Copies the supplied fields onto the bot. Null means "leave it alone".</summary>
    private string? Apply(AgentBot bot, BotRequest request, bool creating)
    {
        // On create, a missing name becomes empty and fails the length check, so a name is
        // required there.
        if (creating || request.Name != null)
        {
            var name = (request.Name ?? string.Empty).Trim();
            // The length is measured after trimming, so "   " counts as 0 and is refused.
            if (name.Length is > 80 or 0) return "Give the bot a name of 1 to 80 characters.";
            bot.Name = name;
        }
        if (creating || request.WebhookUrl != null)
        {
            var url = (request.WebhookUrl ?? string.Empty).Trim();
            if (url.Length > 2000) return "The webhook URL is too long.";
            // A missing Webhooks:AllowPrivateTargets key reads as false.
            if (!WebhookTarget.Validate(
                    url, config.GetValue<bool>("Webhooks:AllowPrivateTargets"), out var why))
            {
                return $"Webhook URL refused: it {why}. Set Webhooks:AllowPrivateTargets if the "
                       + "bot is deliberately internal.";
            }
            bot.WebhookUrl = url;
        }

        // Enabled and WebChat change only when supplied; on create they otherwise keep the
        // entity's defaults.
        if (request.Enabled is { } enabled) bot.Enabled = enabled;
        if (request.WebChat is { } webChat) bot.WebChat = webChat;

        if (request.DepartmentIds != null)
        {
            if (request.DepartmentIds.Count > 50) return "At most 50 departments.";
            bot.DepartmentIds = AgentBotProtocol.JoinIds(request.DepartmentIds);
        }
        if (request.InboxIds != null)
        {
            if (request.InboxIds.Count > 50) return "At most 50 inboxes.";
            bot.InboxIds = AgentBotProtocol.JoinIds(request.InboxIds);
        }

        if (request.ReplyTimeoutSeconds is { } timeout)
        {
            // For example, 5 or 4000 is refused and 60 is accepted. A missing value defaults to 60
            // on create and is left as it is on update.
            if (timeout is < 10 or > 3600) return "The reply timeout is 10 to 3600 seconds.";
            bot.ReplyTimeoutSeconds = timeout;
        }
        else if (creating) bot.ReplyTimeoutSeconds = 60;
        return null;
    }
}
