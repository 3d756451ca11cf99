using System.Globalization;

namespace SelriTo.Web.Util;

/// <summary>
/// When a scheduled report is due and what it covers, in the recipient's own time zone. A daily
/// report covers the previous local day and is sent at the chosen hour; a weekly one covers the seven
/// local days before the chosen weekday, sent on that weekday at the chosen hour.
/// </summary>
public static class ReportEmailSchedule
{
    public const string Daily = "daily";
    public const string Weekly = "weekly";

    /// <summary>One report window: the idempotency key (local dates, so the same for every zone), its UTC bounds and its local days.</summary>
    public sealed record Period(string Key, DateTime FromUtc, DateTime ToUtc, string Frequency, string Label,
        DateOnly FirstDay, DateOnly LastDay);

    public static bool IsFrequency(string? frequency) => frequency is Daily or Weekly;

    /// <summary>
    /// The latest period whose send time has arrived at <paramref name="nowUtc"/>; null for any frequency
    /// other than daily or weekly. The caller's claim ledger keeps a period from being sent twice.
    /// </summary>
    public static Period? Due(DateTime nowUtc, string? frequency, int sendHour, DayOfWeek weekday, TimeZoneInfo zone)
    {
        if (!IsFrequency(frequency)) return null;
        var hour = Math.Clamp(sendHour, 0, 23);
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone);
        var sendDay = DateOnly.FromDateTime(local);
        // Before today's send hour, the last send was on an earlier day.
        if (local.TimeOfDay < TimeSpan.FromHours(hour)) sendDay = sendDay.AddDays(-1);
        var days = 1;
        if (frequency == Weekly)
        {
            days = 7;
            while (sendDay.DayOfWeek != weekday) sendDay = sendDay.AddDays(-1);
        }
        var first = sendDay.AddDays(-days);
        var last = sendDay.AddDays(-1);
        var label = days == 1
            ? first.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture)
            : $"{first.ToString("d MMMM", CultureInfo.InvariantCulture)} - {last.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)}";
        var key = (days == 1 ? "d:" : "w:") + first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new Period(key, ToUtc(first, zone), ToUtc(sendDay, zone), frequency!, label, first, last);
    }

    /// <summary>Local midnight of a day as UTC; a midnight skipped by a clock change moves to the first valid hour.</summary>
    private static DateTime ToUtc(DateOnly day, TimeZoneInfo zone)
    {
        var t = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        for (var i = 0; i < 4 && zone.IsInvalidTime(t); i++) t = t.AddHours(1);
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(t, zone), DateTimeKind.Utc);
    }
}
