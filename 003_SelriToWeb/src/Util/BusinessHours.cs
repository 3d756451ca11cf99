using System.Globalization;
using System.Text;
using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Util;

/// <summary>
/// Owns the <c>Widget.OperatingHours</c> setting: parsing and normalising the stored schedule JSON, cleaning the saved
/// away message, and resolving which schedule governs a session.
/// </summary>
public static class BusinessHours
{
    public const string GlobalScheduleSetting = "Widget.OperatingHours";
    public const string WidgetAwayEnabledSetting = "Widget.AwayEnabled";
    public const string WidgetAwayMessageSetting = "Widget.AwayMessage";
    public const string DefaultAwayMessage = "Thanks for your message, {name}. We're closed right now - we'll reply as soon as we're back.";

    public const int MaxAwayMessageLength = 1000;
    public const int MaxHolidays = 200;
    /// <summary>
    /// Caps the opening windows kept for one day; a day with more is rejected, not trimmed.
    /// </summary>
    public const int MaxWindowsPerDay = 4;
    public const int MaxScheduleLength = 8000;

    private static readonly string[] DayKeys =
    { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };

    /// <summary>
    /// The closure dates a parsed schedule lists. A missing or malformed list is empty; unparseable entries are
    /// skipped, and at most <see cref="MaxHolidays"/> dates are read.
    /// </summary>
    public static HashSet<DateOnly> ReadHolidays(JsonElement root)
    {
        var holidays = new HashSet<DateOnly>();
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("holidays", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return holidays;
        }

        foreach (var element in array.EnumerateArray())
        {
            // Entries are parsed exactly as given, with no trimming, so " 2024-01-01" is skipped
            // here although TryNormalize accepts it.
            if (element.ValueKind == JsonValueKind.String && DateOnly.TryParseExact(element.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                holidays.Add(date);
            }

            // The cap is checked after each element, so once 200 distinct dates are read the rest
            // of the list is never examined, even if later entries would parse.
            if (holidays.Count >= MaxHolidays)
            {
                break;
            }
        }

        return holidays;
    }

    /// <summary>
    /// Whether <paramref name="scheduleJson"/> is open at <paramref name="nowUtc"/>, by the widget's own rule.
    /// </summary>
    public static bool IsOpen(string? scheduleJson, DateTime nowUtc) => Controllers.WidgetController.IsWithinOperatingHours(scheduleJson, nowUtc);

    public static DateTime? ClosedSinceUtc(string? scheduleJson, DateTime nowUtc)
    {
        // Null means open now; a closed result is never null.
        if (IsOpen(scheduleJson, nowUtc)) return null;
        var schedule = SlaSchedule.Parse(scheduleJson);
        // DateTime.MinValue stands for "closed with no known start", used when the schedule
        // reports always open yet IsOpen said closed, or when no closing moment can be found.
        return schedule.IsAlwaysOpen ? DateTime.MinValue : schedule.ClosedSinceUtc(nowUtc) ?? DateTime.MinValue;
    }

    /// <summary>
    /// The inbox's own schedule when that inbox sets one, else the account-wide <paramref name="globalJson"/>.
    /// </summary>
    public static string? Effective(Inbox? inbox, string? globalJson) =>
        inbox is not null && !string.IsNullOrWhiteSpace(inbox.BusinessHoursJson) ? inbox.BusinessHoursJson : globalJson;

    /// <summary>The schedule JSON that governs <paramref name="session"/> - its inbox's own when it sets one, else the
    /// account-wide schedule.</summary>
    public static async Task<string?> ForSessionAsync(
        SupportSession session, ISettingsRepository settings, IChannelRepository? channels, CancellationToken ct)
    {
        var global = await settings.LoadSettingAsync(GlobalScheduleSetting, ct);
        // Without an inbox id or a channel repository only the account-wide schedule applies.
        if (session.InboxId is not { } inboxId || channels is null)
        {
            return global;
        }

        // An inbox that cannot be loaded, or sets only blank JSON, falls back to the global
        // schedule.
        return Effective(await channels.GetInboxAsync(inboxId, ct), global);
    }

    /// <summary>
    /// The SLA schedule governing each session - its inbox's own schedule, else the account-wide one - loaded once for a
    /// batch of sessions, so each distinct schedule is parsed once instead of per session.
    /// </summary>
    public static async Task<Func<SupportSession, SlaSchedule>> SlaResolverAsync(ISettingsRepository settings, IChannelRepository? channels, CancellationToken ct)
    {
        var global = SlaSchedule.Parse(await settings.LoadSettingAsync(GlobalScheduleSetting, ct));
        // Only inboxes with a non-blank schedule get an entry; every other session resolves to the
        // shared global instance.
        var custom = new Dictionary<int, SlaSchedule>();
        if (channels is not null)
        {
            foreach (var inbox in await channels.GetInboxesAsync(ct))
            {
                if (!string.IsNullOrWhiteSpace(inbox.BusinessHoursJson))
                {
                    custom[inbox.InboxId] = SlaSchedule.Parse(inbox.BusinessHoursJson);
                }
            }
        }

        // The returned resolver reads snapshots taken now, so schedules saved after this call are
        // not seen by it.
        return session => session.InboxId is { } id && custom.TryGetValue(id, out var schedule) ? schedule : global;
    }

    /// <summary>
    /// Validates a submitted schedule and returns its canonical JSON (what gets stored): the timezone offset is an
    /// integer of minutes from UTC, each day an ordered list of <c>open</c>/<c>close</c> times as <c>HH:mm</c>, and
    /// <c>holidays</c> an optional list of <c>YYYY-MM-DD</c> dates the business is closed on.
    /// <para>
    /// An empty string clears the schedule; False with an <paramref name="error"/> describes what is wrong.
    /// </para>
    /// </summary>
    public static bool TryNormalize(string? json, out string normalized, out string? error)
    {
        normalized = string.Empty;
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            // Blank input succeeds with an empty normalized string, which stores as "no schedule".
            return true;
        }

        // Checked on the raw text before parsing so oversized input is refused without building a
        // document.
        if (json.Length > MaxScheduleLength)
        {
            error = "The schedule is too long.";
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "The schedule must be a JSON object.";
                return false;
            }

            var timezoneOffsetMinutes = 0;
            // A missing offset stays 0; one present as a string, a fraction or outside -840..840
            // (fourteen hours either side of UTC) is rejected rather than defaulted.
            if (root.TryGetProperty("timezoneOffsetMinutes", out var timezoneElement)
                && (timezoneElement.ValueKind != JsonValueKind.Number || !timezoneElement.TryGetInt32(out timezoneOffsetMinutes) || timezoneOffsetMinutes is < -840 or > 840))
            {
                error = "timezoneOffsetMinutes must be a whole number between -840 and 840.";
                return false;
            }

            string? timezoneId = null;
            // A timezoneId that is absent, not a string or blank is silently dropped instead of
            // rejected.
            if (root.TryGetProperty("timezoneId", out var idElement) && idElement.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(idElement.GetString()))
            {
                timezoneId = idElement.GetString()!.Trim();
                // Only ids the clock resolves as daylight-aware zones are accepted.
                if (timezoneId.Length > 64 || !ScheduleClock.From(timezoneId, 0).IsDaylightAware)
                {
                    // The echoed id is cut to 64 characters so the message stays bounded.
                    error = $"Unknown time zone \"{Clamp(timezoneId, 64)}\"; use an IANA id such as Europe/London.";
                    return false;
                }
            }

            var days = new Dictionary<string, List<(string Open, string Close)>>();
            foreach (var key in DayKeys)
            {
                var windows = new List<(string Open, string Close)>();
                // A day left out of the input is written back as an empty list, so every stored
                // schedule names all seven days.
                if (root.TryGetProperty(key, out var dayElement))
                {
                    if (dayElement.ValueKind != JsonValueKind.Array)
                    {
                        error = $"{key} must be a list of opening windows.";
                        return false;
                    }

                    foreach (var window in dayElement.EnumerateArray())
                    {
                        // Any bad window fails the whole schedule; TryTime also rewrites "9:5" to
                        // "09:05".
                        if (window.ValueKind != JsonValueKind.Object || !window.TryGetProperty("open", out var openEl) || openEl.ValueKind != JsonValueKind.String
                            || !window.TryGetProperty("close", out var closeEl) || closeEl.ValueKind != JsonValueKind.String
                            || !TryTime(openEl.GetString(), out var open) || !TryTime(closeEl.GetString(), out var close))
                        {
                            error = $"Each {key} window needs open and close times as HH:mm.";
                            return false;
                        }

                        // A zero-length window is rejected rather than stored.
                        if (open == close)
                        {
                            error = $"A {key} window opens and closes at the same time.";
                            return false;
                        }

                        windows.Add((open, close));
                    }

                    // Counted after the whole array is read, so the error names the limit rather
                    // than the offending window.
                    if (windows.Count > MaxWindowsPerDay)
                    {
                        error = $"At most {MaxWindowsPerDay} opening windows per day.";
                        return false;
                    }
                }

                // Sorting by text works because TryTime always pads to HH:mm, so "09:00" sorts
                // before "13:30".
                days[key] = windows.OrderBy(w => w.Open, StringComparer.Ordinal).ToList();
            }

            // A SortedSet drops duplicate dates and writes them in date order, since yyyy-MM-dd
            // sorts lexically as it does in time.
            var holidays = new SortedSet<string>(StringComparer.Ordinal);
            if (root.TryGetProperty("holidays", out var holidaysElement))
            {
                if (holidaysElement.ValueKind != JsonValueKind.Array)
                {
                    error = "holidays must be a list of dates (YYYY-MM-DD).";
                    return false;
                }

                foreach (var element in holidaysElement.EnumerateArray())
                {
                    if (element.ValueKind != JsonValueKind.String || !DateOnly.TryParseExact(element.GetString()?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var closed))
                    {
                        error = "Holidays must be dates written YYYY-MM-DD.";
                        return false;
                    }

                    // Re-formatting the parsed date makes spelling uniform before duplicates are
                    // compared.
                    holidays.Add(closed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }

                // Counted after duplicates are removed, so repeats of one date do not use up the
                // limit.
                if (holidays.Count > MaxHolidays)
                {
                    error = $"At most {MaxHolidays} holidays.";
                    return false;
                }
            }

            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteNumber("timezoneOffsetMinutes", timezoneOffsetMinutes);
                if (timezoneId is not null)
                {
                    writer.WriteString("timezoneId", timezoneId);
                }

                foreach (var key in DayKeys)
                {
                    writer.WriteStartArray(key);
                    foreach (var (open, close) in days[key])
                    {
                        writer.WriteStartObject();
                        writer.WriteString("open", open);
                        writer.WriteString("close", close);
                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                }

                // The holidays key is written only when there are dates, keeping schedules without
                // holidays shorter.
                if (holidays.Count > 0)
                {
                    writer.WriteStartArray("holidays");
                    foreach (var date in holidays)
                    {
                        writer.WriteStringValue(date);
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndObject();
            }

            // The writer's using block must end first so its output is flushed into the buffer
            // before it is read.
            normalized = Encoding.UTF8.GetString(buffer.ToArray());
            return true;
        }
        catch (JsonException)
        {
            error = "The schedule is not valid JSON.";
            return false;
        }
    }

    /// <summary>
    /// Whitespace trimmed (null when blank - nothing saved); oversized messages rejected rather than silently cut.
    /// </summary>
    public static bool TryCleanAwayMessage(string? message, out string? cleaned, out string? error)
    {
        // A whitespace-only message becomes null and passes, so it clears the saved message
        // instead of storing blanks.
        cleaned = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        // The length limit applies after trimming, so surrounding whitespace does not count.
        error = cleaned?.Length > MaxAwayMessageLength ? $"The away message must be at most {MaxAwayMessageLength} characters." : null;
        return error is null;
    }

    private static bool TryTime(string? value, out string hhmm)
    {
        hhmm = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Trim().Split(':');
        // int.TryParse accepts signs and surrounding spaces in each part, so values such as
        // "+9:00" pass if in range.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var hour) || !int.TryParse(parts[1], out var minute)
            || hour is < 0 or > 23 || minute is < 0 or > 59)
        {
            return false;
        }

        hhmm = $"{hour:00}:{minute:00}";
        return true;
    }

    private static string Clamp(string v, int max) => v.Length > max ? v[..max] : v;
}
