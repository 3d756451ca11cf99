using System.Collections.Generic;
using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Working hours and the away message, globally and per inbox. The global value is the default
/// every inbox inherits. <para/>
/// <c>Schedule</c> is optional: null leaves it alone and an hours object sets it. <c>AlwaysOpen</c>
/// stores "" for the global schedule, which means always open.
/// </summary>
[ApiController]
[Route("api/v1/business-hours")]
[Authorize(Roles = "Admin")]
public class BusinessHoursController : ControllerBase
{
    private readonly ISettingsRepository _settings;
    private readonly IChannelRepository _channels;
    private readonly AuditLogService _audit;

    public sealed class HoursRequest
    {
        /// <summary>Optional so a save can change the away message without also overwriting a schedule it never saw.</summary>
        public JsonElement? Schedule { get; set; }
        /// <summary>True to make the global schedule "" — always open.</summary>
        public bool? AlwaysOpen { get; set; }
        /// <summary>On an inbox it removes that inbox's own hours so it follows the global ones.</summary>
        public bool? Inherit { get; set; }
        public bool? AwayEnabled { get; set; }
        public string? AwayMessage { get; set; }
    }

    public BusinessHoursController(
        ISettingsRepository settings, IChannelRepository channels, AuditLogService audit)
    {
        _settings = settings;
        _channels = channels;
        _audit = audit;
    }

    /// <summary>The global defaults plus every inbox and where it stands after inheritance.</summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        DateTime now = DateTime.UtcNow;
        // An empty or blank global value means always open, and it is what every inbox without its
        // own hours falls back to.
        string @global = await _settings.LoadSettingAsync("Widget.OperatingHours", ct);
        IReadOnlyList<Inbox> inboxes = await _channels.GetInboxesAsync(ct);

        return Ok(new
        {
            defaultAwayMessage = "Thanks for your message, {name}. We're closed right now - we'll reply as soon as we're back.",
            global = new
            {
                schedule = AsObject(@global),
                alwaysOpen = string.IsNullOrWhiteSpace(@global),
                openNow = BusinessHours.IsOpen(@global, now),
                awayEnabled = IsTrue(await _settings.LoadSettingAsync("Widget.AwayEnabled", ct)),
                awayMessage = NullIfBlank(await _settings.LoadSettingAsync("Widget.AwayMessage", ct)),
            },
            inboxes = inboxes.Select(i => InboxView(i, @global, now)),
        });
    }

    /// <summary>Saves the global schedule and/or the away message.</summary>
    [HttpPut]
    public async Task<IActionResult> SaveGlobal([FromBody] HoursRequest? request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        // Null means the schedule is left alone. The empty string is a real value meaning always
        // open, so the two must stay distinct.
        string? schedule = null;
        if (request.AlwaysOpen == true)
        {
            // AlwaysOpen wins over a Schedule sent in the same body.
            schedule = string.Empty;
        }
        else if (request.Schedule is { } element && element.ValueKind != JsonValueKind.Null)
        {
            // Normalizing can yield "", which here is saved as always open, the same as
            // AlwaysOpen.
            if (!BusinessHours.TryNormalize(element.GetRawText(), out string normalized, out string error))
                return BadRequest(new { error });
            schedule = normalized;
        }

        // Validated before any save, so a bad away message rejects the whole request rather than
        // saving the schedule and then failing.
        if (!BusinessHours.TryCleanAwayMessage(request.AwayMessage, out string? message, out string? messageError))
            return BadRequest(new { error = messageError });

        var changed = new List<string>();
        // This tests for null rather than empty so that "" (always open) is still written.
        if (schedule is not null)
        {
            await _settings.SaveSettingAsync("Widget.OperatingHours", schedule, ct);
            changed.Add(schedule.Length == 0 ? "always open" : "schedule");
        }
        if (request.AwayEnabled is { } enabled)
        {
            await _settings.SaveSettingAsync("Widget.AwayEnabled", enabled ? "true" : "false", ct);
            changed.Add("away=" + (enabled ? "on" : "off"));
        }
        // This keys on the raw field, not the cleaned one. A message that cleans to null still
        // saves, as "", which Get reads back as null.
        if (request.AwayMessage is not null)
        {
            await _settings.SaveSettingAsync("Widget.AwayMessage", message ?? string.Empty, ct);
            changed.Add("away message");
        }

        // The audit entry is written even when nothing changed. Its detail is then empty.
        await _audit.RecordAsync(HttpContext, "business_hours.update", "global",
            string.Join(", ", changed), ct);

        // Returns the full view so the client sees the stored result, including openNow.
        return await Get(ct);
    }

    /// <summary>Sets one inbox's own hours, or makes it follow the global ones again.</summary>
    [HttpPut("inboxes/{id:int}")]
    public async Task<IActionResult> SaveInbox(int id, [FromBody] HoursRequest? request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        Inbox? inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null) return NotFound();

        var changed = new List<string>();

        // "inherit" takes precedence over a schedule sent alongside it.
        if (request.Inherit == true)
        {
            // Null, not "": InboxView treats any blank value as having no own hours.
            inbox.BusinessHoursJson = null;
            changed.Add("inherits global hours");
        }
        else if (request.Schedule is { } element && element.ValueKind != JsonValueKind.Null)
        {
            if (!BusinessHours.TryNormalize(element.GetRawText(), out string normalized, out string error))
                return BadRequest(new { error });
            // An inbox with no hours of its own is what inherit is for.
            if (normalized.Length == 0)
                return BadRequest(new { error = "Send a schedule, or inherit: true to follow the global hours." });
            inbox.BusinessHoursJson = normalized;
            changed.Add("own schedule");
        }

        // Returning here skips UpdateInboxAsync, so the changes made above are not saved by this
        // method.
        if (!BusinessHours.TryCleanAwayMessage(request.AwayMessage, out string? message, out string? messageError))
            return BadRequest(new { error = messageError });

        if (request.AwayEnabled is { } awayEnabled)
        {
            inbox.AwayEnabled = awayEnabled;
            changed.Add("away=" + (inbox.AwayEnabled ? "on" : "off"));
        }
        if (request.AwayMessage is not null)
        {
            // A message that cleans to null clears the inbox's own message.
            inbox.AwayMessage = message;
            changed.Add("away message");
        }

        // Stamped on every successful save, even one that changed nothing.
        inbox.UpdatedAt = DateTime.UtcNow;
        await _channels.UpdateInboxAsync(inbox, ct);

        await _audit.RecordAsync(HttpContext, "business_hours.update",
            $"inbox {id}", string.Join(", ", changed), ct);

        // Global hours are read again so openNow uses the current effective schedule.
        string globalSchedule = await _settings.LoadSettingAsync("Widget.OperatingHours", ct);
        return Ok(InboxView(inbox, globalSchedule, DateTime.UtcNow));
    }

    private static object InboxView(Inbox i, string @global, DateTime now)
    {
        // Whitespace-only hours count as inherited, the same as null.
        bool hasOwn = !string.IsNullOrWhiteSpace(i.BusinessHoursJson);
        string effective = BusinessHours.Effective(i, @global);
        return new
        {
            id = i.InboxId,
            name = i.Name,
            channelType = i.ChannelType,
            inherited = !hasOwn,
            schedule = hasOwn ? AsObject(i.BusinessHoursJson) : null,
            openNow = BusinessHours.IsOpen(effective, now),
            awayEnabled = i.AwayEnabled,
            awayMessage = i.AwayMessage,
        };
    }

    /// <summary>Surfaces the stored schedule as structured JSON, or null if it is unset or unreadable.</summary>
    private static JsonElement? AsObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Clone is needed because the document is disposed when this method returns. JSON that
            // parses but is not an object, such as an array, shows as null.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive and trimmed, so " TRUE " is true. Null and anything else are false.
    /// </summary>
    private static bool IsTrue(string? v) => string.Equals(v?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;
}
