using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Channels;
using SelriTo.Web.Integrations.Slack;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The Slack integration: its settings and connection test (admins), and the events endpoint Slack
/// calls with the replies written in a conversation's thread, which go to the customer through
/// their channel or into the web conversation.
/// </summary>
[ApiController]
[Route("api/v1/integrations/slack")]
public class SlackController : ControllerBase
{
    private static readonly Regex ChannelPattern = new("^[A-Z0-9]{6,20}$", RegexOptions.CultureInvariant);

    private readonly ISettingsRepository _settings;
    private readonly ChannelSecretProtector _protector;
    private readonly IFeatureGate _gate;
    private readonly SlackApi _api;
    private readonly AuditLogService _audit;

    public SlackController(ISettingsRepository settings, ChannelSecretProtector protector, IFeatureGate gate,
        SlackApi api, AuditLogService audit)
    {
        _settings = settings;
        _protector = protector;
        _gate = gate;
        _api = api;
        _audit = audit;
    }

    private Task<SlackSettings.Loaded> LoadAsync(CancellationToken ct) => SlackSettings.LoadAsync(_settings, _protector, ct);

    private bool Licensed => _gate.IsEnabled(PaidFeature.SlackIntegration);

    [HttpGet("settings")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetSettings(CancellationToken ct)
    {
        var s = await LoadAsync(ct);
        var origin = HttpContext.RequestServices.GetService<ChannelService>() is { } channels ? await channels.GetPublicBaseAsync(ct) : null;
        return Ok(new
        {
            settings = s.Settings,
            active = s.IsComplete && Licensed,
            licensed = Licensed,
            hasBotToken = !string.IsNullOrEmpty(s.BotToken),
            hasSigningSecret = !string.IsNullOrEmpty(s.SigningSecret),
            eventsUrl = (origin ?? $"{Request.Scheme}://{Request.Host}{Request.PathBase}").TrimEnd('/') + "/api/v1/integrations/slack/events",
        });
    }

    /// <summary>Blank secrets keep the stored ones. Switching on needs the licence and a complete connection.</summary>
    [HttpPut("settings")]
    [Authorize(Roles = "Admin")]
    [Auth.DenyAccessTokens]
    public async Task<IActionResult> SaveSettings([FromBody] SaveRequest? request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });
        if (request.Enabled && PaidFeatureResponse.Check(_gate, PaidFeature.SlackIntegration) is { } locked) return locked;
        var channel = string.IsNullOrWhiteSpace(request.ChannelId) ? null : request.ChannelId.Trim().ToUpperInvariant();
        if (channel is not null && !ChannelPattern.IsMatch(channel))
            return BadRequest(new { error = "The channel ID looks like C0123ABCDEF (open the channel's details in Slack to copy it)." });
        var dashboard = string.IsNullOrWhiteSpace(request.DashboardBaseUrl) ? null : request.DashboardBaseUrl.Trim().TrimEnd('/');
        if (dashboard is not null && (dashboard.Length > 300 || !Uri.TryCreate(dashboard, UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)))
            return BadRequest(new { error = "The dashboard address must be an absolute http(s) URL." });
        if (request.BotToken?.Length > 500 || request.SigningSecret?.Length > 500)
            return BadRequest(new { error = "The token or the signing secret is too long." });

        if (!string.IsNullOrWhiteSpace(request.BotToken))
            await _settings.SaveSettingAsync(SlackSettings.BotTokenSetting, _protector.Protect(request.BotToken.Trim()), ct);
        if (!string.IsNullOrWhiteSpace(request.SigningSecret))
            await _settings.SaveSettingAsync(SlackSettings.SigningSecretSetting, _protector.Protect(request.SigningSecret.Trim()), ct);

        var previous = await LoadAsync(ct);
        // Switching on starts the clock: conversations begun before it are not posted.
        var settings = new SlackSettings
        {
            Enabled = request.Enabled,
            ChannelId = channel,
            DashboardBaseUrl = dashboard,
            SinceUtc = !request.Enabled ? null : previous.Settings.Enabled ? previous.Settings.SinceUtc ?? DateTime.UtcNow : DateTime.UtcNow,
        };
        var saved = previous with { Settings = settings };
        if (settings.Enabled && !saved.IsComplete)
            return BadRequest(new { error = "To switch Slack on, paste the bot token, the signing secret and the channel ID." });

        await _settings.SaveSettingAsync(SlackSettings.SettingName, settings.Serialize(), ct);
        await _audit.RecordAsync(HttpContext, "slack.settings", "slack", $"enabled={settings.Enabled} channel={channel}", ct);
        return Ok(new { saved = true, active = saved.IsComplete && Licensed });
    }

    /// <summary>Checks the saved token (auth.test) and, with a channel, posts a line there.</summary>
    [HttpPost("test")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Test(CancellationToken ct)
    {
        var s = await LoadAsync(ct);
        if (string.IsNullOrEmpty(s.BotToken)) return BadRequest(new { error = "Save a Slack bot token first." });
        var (team, error) = await _api.AuthTestAsync(s.BotToken, ct);
        if (error is not null) return Ok(new { ok = false, posted = false, team, error });
        var posted = false;
        if (!string.IsNullOrEmpty(s.Settings.ChannelId))
        {
            (var ts, error) = await _api.PostAsync(s.BotToken, s.Settings.ChannelId, "SelriTo is connected to this channel.", null, ct);
            posted = ts is not null;
        }
        return Ok(new { ok = error is null, posted, team, error });
    }

    /// <summary>
    /// Slack's Events API: the URL check, and messages in the channel. A reply in a conversation's
    /// thread is sent to the customer; anything else is acknowledged and left.
    /// </summary>
    [HttpPost("events")]
    [AllowAnonymous]
    [RawBody]
    [RequestSizeLimit(1024 * 1024)]
    public async Task<IActionResult> Events([FromServices] ISlackThreadRepository threads,
        [FromServices] ISessionRepository sessions, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        await Request.Body.CopyToAsync(buffer, ct);
        var body = buffer.ToArray();
        var s = await LoadAsync(ct);
        if (!SlackApi.VerifySignature(s.SigningSecret ?? "", Request.Headers["X-Slack-Request-Timestamp"], body,
                Request.Headers["X-Slack-Signature"], DateTimeOffset.UtcNow))
            return Unauthorized();

        JsonDocument doc;
        try { doc = JsonDocument.Parse(body); }
        catch (JsonException) { return BadRequest(); }
        using var _ = doc;
        var root = doc.RootElement;
        string? Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        if (Str(root, "type") == "url_verification") return Ok(new { challenge = Str(root, "challenge") });
        // A retry comes when the first answer was slow; the first delivery is being handled.
        if (Request.Headers.ContainsKey("X-Slack-Retry-Num") || !s.IsComplete || !Licensed) return Ok();

        var ev = root.TryGetProperty("event", out var e) ? e : default;
        var channel = Str(ev, "channel");
        var threadTs = Str(ev, "thread_ts");
        var user = Str(ev, "user");
        // Only people's replies inside a thread: no bot posts (ours included), no edits or joins.
        if (Str(ev, "type") != "message" || Str(ev, "subtype") is not null || Str(ev, "bot_id") is not null
            || channel is null || threadTs is null || user is null || Str(ev, "ts") == threadTs)
            return Ok();
        var thread = await threads.GetByThreadAsync(channel, threadTs, ct);
        var session = thread is null ? null : await sessions.GetByIdAsync(thread.SessionId, ct);
        var text = WebUtility.HtmlDecode(Str(ev, "text") ?? "").Trim();
        if (session is null || text.Length == 0) return Ok();

        var name = await _api.UserNameAsync(s.BotToken!, user, ct) ?? "Slack";
        var agentId = SlackRelay.SenderPrefix + user;
        var services = HttpContext.RequestServices;
        string? refusal;
        if (session.InboxId is not null)
        {
            var r = await services.GetRequiredService<ChannelService>().ReplyAsync(session, agentId, name, text, null, true, ct);
            refusal = r.Outcome is ChannelService.ReplyOutcome.Sent or ChannelService.ReplyOutcome.SentByEmail ? null : r.Error ?? r.Status;
        }
        else
        {
            var r = await services.GetRequiredService<WebConversationService>().AgentReplyAsync(session, agentId, name, text,
                null, null, await SlackRelay.DashboardBaseAsync(s.Settings, services, ct), ct);
            refusal = r.Outcome == WebConversationService.ReplyOutcome.Refused ? r.Detail : null;
        }
        // The thread learns when a reply did not reach the customer.
        if (refusal is not null)
            await _api.PostAsync(s.BotToken!, channel, "Not sent to the customer: " + refusal, threadTs, ct);
        return Ok();
    }

    public sealed class SaveRequest
    {
        public bool Enabled { get; set; }
        public string? ChannelId { get; set; }
        public string? DashboardBaseUrl { get; set; }
        public string? BotToken { get; set; }
        public string? SigningSecret { get; set; }
    }
}
