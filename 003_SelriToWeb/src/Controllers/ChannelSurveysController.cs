/*
 * Reads and saves one inbox's customer-rating settings, which are kept as a JSON string on the
 * inbox. Get loads the inbox and returns View. Save checks the channel and the values with
 * ChannelSurveyRules, serialises the settings into SurveyJson, persists the inbox, writes an audit
 * entry and then returns the same View. View parses the stored JSON on every call and adds how the
 * channel renders each survey, along with the defaults for the UI.
 */
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// How one inbox asks its customers for a rating — whether it is enabled, the
/// question wording and when it may be sent.
/// </summary>
[ApiController]
[Route("api/v1/inboxes/{id:int}/survey")]
[Authorize(Roles = "Admin")]
public class ChannelSurveysController : ControllerBase
{
    private readonly IChannelRepository _channels;
    private readonly AuditLogService _audit;

    public ChannelSurveysController(IChannelRepository channels, AuditLogService audit)
    {
        _channels = channels;
        _audit = audit;
    }

    [HttpGet]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        var inbox = await _channels.GetInboxAsync(id, ct);
        return inbox == null ? NotFound() : Ok(View(inbox));
    }

    [HttpPut]
    public async Task<IActionResult> Save(int id, [FromBody] SurveyRequest request, CancellationToken ct)
    {
        if (request == null) return BadRequest(new { error = "Request body is required." });

        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox == null) return NotFound();
        // Channel types that cannot carry a survey are refused before any value is checked, even
        // when the request turns both surveys off.
        if (!ChannelSurveyRules.Supports(inbox.ChannelType))
            return BadRequest(new { error = "This inbox has no conversation to send a survey through." });

        // A missing window or interval falls back to 24 hours and 90 days, the same defaults View
        // reports; values that are sent go to Validate unchanged.
        var window = request.WindowHours ?? 24;
        var interval = request.NpsIntervalDays ?? 90;
        // Validate returns null when the values pass and a message otherwise, which becomes the
        // 400 body; the questions are checked as sent, before Blank trims them.
        var invalid = ChannelSurveyRules.Validate(window, interval, request.Question, request.NpsQuestion);
        if (invalid != null) return BadRequest(new { error = invalid });

        var settings = new SurveySettings(
            request.Enabled,
            Blank(request.Question),
            window,
            request.NpsEnabled,
            interval,
            Blank(request.NpsQuestion));

        // The serialised settings replace the whole SurveyJson, so nothing left out of this
        // request carries over from the previous settings.
        inbox.SurveyJson = ChannelSurveyRules.Serialize(settings);
        inbox.UpdatedAt = DateTime.UtcNow;
        await _channels.UpdateInboxAsync(inbox, ct);
        // The audit detail summarises the change, for example "csat=on window=24h nps=on every
        // 90d", or "nps=off" when NPS is disabled.
        await _audit.RecordAsync(HttpContext, "inbox.survey", id.ToString(),
            $"csat={(settings.Enabled ? "on" : "off")} window={settings.WindowHours}h " +
            $"nps={(settings.NpsEnabled ? $"on every {settings.NpsIntervalDays}d" : "off")}", ct);

        // View parses the JSON that was just written, so the reply shows what was stored rather
        // than echoing the request.
        return Ok(View(inbox));
    }

    /// <summary>
    /// Whitespace-only or empty text becomes null and other text is trimmed, so "  Hi " is stored
    /// as "Hi" and "   " is stored as no question at all.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static object View(Core.Domain.Inbox inbox)
    {
        var s = ChannelSurveyRules.Parse(inbox.SurveyJson);
        return new
        {
            inboxId = inbox.InboxId,
            supported = ChannelSurveyRules.Supports(inbox.ChannelType),
            enabled = s.Enabled,
            question = s.Question,
            windowHours = s.WindowHours,
            npsEnabled = s.NpsEnabled,
            npsIntervalDays = s.NpsIntervalDays,
            npsQuestion = s.NpsQuestion,
            // How each channel renders them, so the UI can say what a customer
            // will actually see. Email comes out as links.
            csatStyle = Style(inbox.ChannelType, "csat"),
            npsStyle = Style(inbox.ChannelType, "nps"),
            hasReplyWindow = ChannelTypes.HasReplyWindow(inbox.ChannelType),
            defaults = new
            {
                csatQuestion = "How would you rate the help you received?",
                npsQuestion = "How likely are you to recommend us to a friend or colleague?",
                windowHours = 24,
                npsIntervalDays = 90,
            },
        };
    }

    private static string Style(string channelType, string kind)
    {
        // Email is checked first, so an email inbox reports "link" for both CSAT and NPS whatever
        // HasButtons would say.
        if (channelType == "email") return "link";
        return ChannelSurveyRules.HasButtons(channelType, kind) ? "buttons" : "text";
    }

    /// <summary>Save payload.</summary>
    public sealed class SurveyRequest
    {
        public bool Enabled { get; set; }
        public string? Question { get; set; }
        public int? WindowHours { get; set; }
        public bool NpsEnabled { get; set; }
        public int? NpsIntervalDays { get; set; }
        public string? NpsQuestion { get; set; }
    }
}
