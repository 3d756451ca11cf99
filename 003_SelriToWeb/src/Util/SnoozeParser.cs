using System.Globalization;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// Reads a typed snooze ("until reply", "in 2 hours", "30m", "tomorrow 9am", "monday", "next week",
/// "tonight", "5pm", "2025-03-01 14:00") in the agent's time zone. A day without a time means
/// 9:00; a bare time already past today means tomorrow. Pure: the clock and zone come in.
/// </summary>
public static partial class SnoozeParser
{
    public const int MaxTextLength = 100;
    private static readonly TimeSpan DefaultTime = TimeSpan.FromHours(9);
    private static readonly TimeSpan MaxAhead = TimeSpan.FromDays(366);

    public sealed record Result(bool Ok, string? Error, bool UntilReply, DateTime? UntilUtc, DateTime? UntilLocal);

    [GeneratedRegex(@"^(?:in\s+)?(\d{1,4})\s*(m|min|mins|minutes?|h|hr|hrs|hours?|d|days?|w|wk|weeks?)$")]
    private static partial Regex Relative();
    [GeneratedRegex(@"^(.*?)(?:\s+at)?\s+(\d{1,2}(?::\d{2})?\s*(?:am|pm)?)$")]
    private static partial Regex DayAndTime();
    [GeneratedRegex(@"^(\d{1,2})(?::(\d{2}))?\s*(am|pm)?$")]
    private static partial Regex TimeOfDay();

    public static Result Parse(string? text, DateTime utcNow, TimeZoneInfo zone)
    {
        var t = Regex.Replace((text ?? "").Trim().ToLowerInvariant(), @"\s+", " ");
        if (t.Length == 0) return Fail("Type when to wake the conversation, e.g. \"tomorrow 9am\".");
        if (t.Length > MaxTextLength) return Fail("That is too long to read as a time.");
        if (t is "reply" or "until reply" or "until they reply" or "until the customer replies" or "until customer replies")
            return new Result(true, null, true, null, null);

        var nowLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), zone);
        DateTime? local = null, elapsedUtc = null;
        if (Relative().Match(t) is { Success: true } rel)
        {
            var n = int.Parse(rel.Groups[1].Value, CultureInfo.InvariantCulture);
            var unit = rel.Groups[2].Value[0];
            // Minutes and hours are elapsed time, so a clock change in between does not shift them;
            // days and weeks keep the time of day.
            if (unit is 'm' or 'h')
            {
                elapsedUtc = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc) + (unit == 'm' ? TimeSpan.FromMinutes(n) : TimeSpan.FromHours(n));
                local = TimeZoneInfo.ConvertTimeFromUtc(elapsedUtc.Value, zone);
            }
            else local = nowLocal + (unit == 'd' ? TimeSpan.FromDays(n) : TimeSpan.FromDays(7 * n));
        }
        else if (DateTime.TryParseExact(t, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd H:mm" },
                     CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
            local = exact.TimeOfDay == TimeSpan.Zero && t.Length == 10 ? exact.Date + DefaultTime : exact;
        else if (Day(t, nowLocal) is { } dayOnly)
            local = dayOnly.Date + (t == "tonight" ? TimeSpan.FromHours(20) : DefaultTime);
        else if (Time(t) is { } timeOnly)
            local = nowLocal.Date + timeOnly > nowLocal ? nowLocal.Date + timeOnly : nowLocal.Date.AddDays(1) + timeOnly;
        else if (DayAndTime().Match(t) is { Success: true } dt && Day(dt.Groups[1].Value, nowLocal) is { } day
                 && Time(dt.Groups[2].Value) is { } time)
            local = day.Date + time;

        if (local is not { } wake) return Fail($"Could not read \"{text!.Trim()}\" as a time.");
        wake = DateTime.SpecifyKind(wake, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(wake)) wake = wake.AddHours(1);
        // Converting back would read a wall-clock time the clock shows twice as standard time.
        var utc = elapsedUtc ?? TimeZoneInfo.ConvertTimeToUtc(wake, zone);
        if (utc <= utcNow) return Fail("That time has already passed.");
        if (utc - utcNow > MaxAhead) return Fail("A snooze can last at most a year.");
        return new Result(true, null, false, utc, wake);
    }

    private static Result Fail(string error) => new(false, error, false, null, null);

    /// <summary>A named day: today, tonight, tomorrow, a weekday (its next occurrence) or next week (Monday).</summary>
    private static DateTime? Day(string t, DateTime nowLocal)
    {
        switch (t.Trim())
        {
            case "today" or "tonight": return nowLocal.Date;
            case "tomorrow" or "tmr" or "tmrw": return nowLocal.Date.AddDays(1);
            case "next week": return NextWeekday(nowLocal, DayOfWeek.Monday);
        }
        var name = t.Trim().StartsWith("next ") ? t.Trim()[5..] : t.Trim();
        foreach (DayOfWeek d in Enum.GetValues<DayOfWeek>())
        {
            var full = d.ToString().ToLowerInvariant();
            if (name == full || name.Length >= 3 && full.StartsWith(name)) return NextWeekday(nowLocal, d);
        }
        return null;
    }

    private static DateTime NextWeekday(DateTime nowLocal, DayOfWeek day)
    {
        var ahead = ((int)day - (int)nowLocal.DayOfWeek + 7) % 7;
        return nowLocal.Date.AddDays(ahead == 0 ? 7 : ahead);
    }

    /// <summary>"9", "9am", "9:30pm", "17:00" as a time of day; null when it is none.</summary>
    private static TimeSpan? Time(string t)
    {
        var m = TimeOfDay().Match(t.Trim());
        if (!m.Success) return null;
        var hour = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var minute = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        var half = m.Groups[3].Value;
        if (half.Length > 0)
        {
            if (hour is < 1 or > 12) return null;
            hour = hour % 12 + (half == "pm" ? 12 : 0);
        }
        else if (!m.Groups[2].Success) return null; // a bare number is not a time
        return hour <= 23 && minute <= 59 ? new TimeSpan(hour, minute, 0) : null;
    }
}
