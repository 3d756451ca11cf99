using System.Text.Json;

namespace SelriTo.Web.Util;

/// <summary>
/// Working-hours calendar used to turn business-minute SLAs into absolute deadlines.
/// The schedule blob is the `working hours` JSON —
/// `{ timezoneOffsetMinutes | timezoneId, monday: [{ open, close }], …, holidays: […] }`.
/// Intervals strictly within a local day; an empty day is closed;
/// a schedule with no day arrays at all behaves as **always open** so teams that never configured
/// hours don't suddenly breach on first event.
///
/// The clock itself lives in <see cref="ScheduleClock"/>, shared with <see cref="BusinessHours"/>.
/// Immutable and thread-safe; cheap to construct per request.
/// </summary>
public sealed class SlaSchedule
{
    /// <summary>
    /// The walk limit shared by the deadline, elapsed-minutes and closed-since loops. A deadline
    /// needing more than 400 local days of open time comes back as null.
    /// </summary>
    private const int MaxDaysToWalk = 400; // ~13 months — a deadline beyond this is effectively "never".

    private readonly Dictionary<DayOfWeek, List<(int Open, int Close)>> _windows = new();
    private readonly HashSet<DateOnly> _holidays = new();
    private readonly ScheduleClock _clock;

    /// <summary>
    /// The clock defaults to the ScheduleClock default value, which is what AlwaysOpen gets. The
    /// always-open paths return before converting any time, so they never use that clock.
    /// </summary>
    private SlaSchedule(bool alwaysOpen, ScheduleClock clock = default)
    {
        IsAlwaysOpen = alwaysOpen;
        _clock = clock;
    }

    /// <summary>True when no working hours are configured and every moment counts.</summary>
    public bool IsAlwaysOpen { get; }

    /// <summary>No working-hours configured — every moment counts.</summary>
    public static SlaSchedule AlwaysOpen() => new(true);

    /// <summary>
    /// Parse a schedule JSON blob. Empty / unparseable / no day arrays → <see cref="AlwaysOpen"/>.
    /// Days that appear with an empty array (`"saturday": []`) are recorded as closed-all-day; days
    /// missing from the JSON entirely also count as closed once at least one day array is present.
    /// </summary>
    public static SlaSchedule Parse(string? scheduleJson)
    {
        if (string.IsNullOrWhiteSpace(scheduleJson)) return AlwaysOpen();

        try
        {
            using var doc = JsonDocument.Parse(scheduleJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return AlwaysOpen();

            var offset = 0;
            if (root.TryGetProperty("timezoneOffsetMinutes", out var off) && off.ValueKind == JsonValueKind.Number)
                offset = off.GetInt32();

            // An IANA `timezoneId` makes the clock DST-correct ("3 PM New York"
            // follows EDT/EST); blobs without one keep the stored offset, DST-blind.
            string? timezoneId = null;
            if (root.TryGetProperty("timezoneId", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                timezoneId = idEl.GetString();

            // The schedule is built before the day loop so holidays and windows can go straight
            // into its private collections. After Parse returns, they are never changed again.
            var schedule = new SlaSchedule(false, ScheduleClock.From(timezoneId, offset));
            schedule._holidays.UnionWith(BusinessHours.ReadHolidays(root));

            // Set only when at least one usable interval is read. Day keys that are present but
            // hold nothing usable still leave it false.
            var anyDay = false;
            foreach (var day in Enum.GetValues<DayOfWeek>())
            {
                var list = new List<(int Open, int Close)>();
                if (root.TryGetProperty(day.ToString().ToLowerInvariant(), out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var interval in arr.EnumerateArray())
                    {
                        if (!interval.TryGetProperty("open", out var openEl) || !interval.TryGetProperty("close", out var closeEl)) continue;
                        if (!TryParseMinutes(openEl.GetString(), out var open) || !TryParseMinutes(closeEl.GetString(), out var close)) continue;
                        // An interval such as 22:00–02:00 becomes 1320–1560, so the window runs on
                        // into the next local day. Equal times such as 09:00–09:00 become
                        // 540–1980, a full 24 hours, so the check on the next line never fires for
                        // parsed input.
                        if (close <= open) close += 24 * 60; // wrap across midnight
                        if (close == open) continue;
                        list.Add((open, close));
                        anyDay = true;
                    }
                }
                // The deadline walk uses the windows in order of opening time. WindowsFor sorts
                // them again after mapping them to dates.
                list.Sort((a, b) => a.Open.CompareTo(b.Open));
                // Every weekday gets an entry, even an empty list, so a day missing from the JSON
                // reads as closed and not as unknown.
                schedule._windows[day] = list;
            }

            // No recognised day at all with no valid weekly intervals → treat as "never configured"
            // so an empty schedule behaves like no schedule (don't breach work just because hours are absent).
            if (!anyDay && !root.EnumerateObject().Any(p => !p.NameEquals("timezoneOffsetMinutes") && !p.NameEquals("timezoneId") && !p.NameEquals("holidays")))
                return AlwaysOpen();

            return schedule;
        }
        catch (JsonException)
        {
            return AlwaysOpen();
        }
    }

    /// <summary>
    /// The absolute UTC instant by which <paramref name="budgetMinutes"/> of business time from
    /// <paramref name="startUtc"/> will have elapsed; <c>null</c> if the budget cannot be satisfied
    /// within a reasonable horizon (e.g. every day closed). Always-open: start + budget exactly.
    /// </summary>
    public DateTime? DeadlineUtc(DateTime startUtc, int budgetMinutes)
    {
        if (budgetMinutes <= 0) return startUtc;
        if (IsAlwaysOpen) return startUtc.AddMinutes(budgetMinutes);

        var local = ToLocal(startUtc);
        var remaining = (double)budgetMinutes;
        // A window that opened yesterday and runs past midnight, for example Monday 22:00 to
        // Tuesday 02:00, must be able to cover a start time on Tuesday.
        var day = local.Date.AddDays(-1); // start a day early so an overnight window from yesterday counts

        for (var step = 0; step < MaxDaysToWalk; step++)
        {
            foreach (var (winStart, winEnd) in WindowsFor(day))
            {
                // Windows that ended before the cursor are skipped. Because local moves to the end
                // of each window it uses up, overlapping windows are not counted twice.
                if (winEnd <= local) continue;                       // already elapsed today
                var startCursor = winStart > local ? winStart : local;
                var available = (winEnd - startCursor).TotalMinutes;
                // For example, with 30 minutes left and a cursor at 09:10 in a window open until
                // 17:00, the result is 09:40 local, converted back to UTC.
                if (available >= remaining) return ToUtc(startCursor.AddMinutes(remaining));
                remaining -= available;
                local = winEnd;                                       // consumed to end of window
            }
            day = day.AddDays(1);
        }
        return null;
    }

    /// <summary>Business minutes elapsed between two UTC instants (handles pauses and off-hours).</summary>
    public int BusinessMinutesBetween(DateTime fromUtc, DateTime toUtc)
    {
        if (toUtc <= fromUtc) return 0;
        if (IsAlwaysOpen) return (int)Math.Round((toUtc - fromUtc).TotalMinutes);

        var from = ToLocal(fromUtc);
        var to = ToLocal(toUtc);
        double minutes = 0;
        var day = from.Date.AddDays(-1);
        // The range runs from the day before from to the day after to, so overnight windows at
        // either end are included. Each window is clipped to the range [from, to].
        for (var step = 0; step < MaxDaysToWalk && day <= to.Date.AddDays(1); step++, day = day.AddDays(1))
        {
            foreach (var (winStart, winEnd) in WindowsFor(day))
            {
                var s = winStart > from ? winStart : from;
                var e = winEnd < to ? winEnd : to;
                if (e > s) minutes += (e - s).TotalMinutes;
            }
        }
        return (int)Math.Round(minutes);
    }

    /// <summary>
    /// The band to show on the chip as-of <paramref name="nowUtc"/>. <paramref name="respondedUtc"/>
    /// freezes the band once the first reply landed: met if it came by the deadline, breached if
    /// after it. Without a response, At-risk kicks in once no more than
    /// <paramref name="atRiskFraction"/> of the budget remains.
    /// </summary>
    public SlaEvaluation Evaluate(DateTime startUtc, int budgetMinutes, DateTime nowUtc, DateTime? respondedUtc = null, double atRiskFraction = 0.25)
    {
        var deadline = DeadlineUtc(startUtc, budgetMinutes);
        if (respondedUtc is DateTime responded)
        {
            // When no deadline can be reached within the horizon, a response counts as Met, never
            // Breached.
            var late = deadline is not null && responded > deadline.Value;
            return new SlaEvaluation(late ? SlaState.Breached : SlaState.Met, deadline, 0);
        }
        // Having no reachable deadline means the budget can never run out, so the state stays
        // OnTrack and the remaining count is the largest int.
        if (deadline is null) return new SlaEvaluation(SlaState.OnTrack, null, int.MaxValue);
        if (nowUtc >= deadline.Value) return new SlaEvaluation(SlaState.Breached, deadline, 0);
        var remaining = BusinessMinutesBetween(nowUtc, deadline.Value);
        // At least one minute, so a small budget or a zero fraction still shows AtRisk in the last
        // minute. For example, 60 × 0.25 gives an at-risk point at 15 minutes remaining.
        var atRisk = Math.Max(1, (int)Math.Round(budgetMinutes * atRiskFraction));
        return new SlaEvaluation(remaining <= atRisk ? SlaState.AtRisk : SlaState.OnTrack, deadline, remaining);
    }

    /// <summary>Is the schedule open at this instant (for the dispatch board's "closed" label)?</summary>
    public bool IsOpenAt(DateTime nowUtc)
    {
        if (IsAlwaysOpen) return true;
        var local = ToLocal(nowUtc);
        // Yesterday is checked as well so that the tail of an overnight window still counts as
        // open.
        for (var day = local.Date.AddDays(-1); day <= local.Date; day = day.AddDays(1))
            foreach (var (winStart, winEnd) in WindowsFor(day))
                if (winStart <= local && local < winEnd) return true;
        return false;
    }

    /// <summary>
    /// UTC instant the schedule most recently closed as-of <paramref name="nowUtc"/>; <c>null</c> if
    /// the schedule is open right now, <see cref="DateTime.MinValue"/> if no window closed within the
    /// walk horizon. Used to pause the SLA clock while the team is off-hours so a thread that arrives
    /// at 11pm doesn't blow its 30-minute response SLA before the team comes back online next morning.
    /// </summary>
    public DateTime? ClosedSinceUtc(DateTime nowUtc)
    {
        // The open check must come first. Otherwise the most recent window end before now could
        // belong to a window that has since reopened.
        if (IsOpenAt(nowUtc)) return null;
        var local = ToLocal(nowUtc);
        DateTime? latestClose = null;
        int? firstHit = null; // earliest step that found a close
        for (var step = 0; step < MaxDaysToWalk; step++)
        {
            var day = local.Date.AddDays(-step);
            foreach (var (_, winEnd) in WindowsFor(day))
            {
                if (winEnd > local) continue; // hasn't happened yet
                if (latestClose is null || winEnd > latestClose) latestClose = winEnd;
            }
            if (latestClose is not null) firstHit ??= step;
            // Once we've found a close and looked one day further back (an overnight window from the
            // day before can still end later), older windows can't be more recent than what we have.
            if (firstHit.HasValue && step > firstHit.Value) break;
        }
        return latestClose is null ? DateTime.MinValue : ToUtc(latestClose.Value);
    }

    private IEnumerable<(DateTime Start, DateTime End)> WindowsFor(DateTime localDate)
    {
        if (!_windows.TryGetValue(localDate.DayOfWeek, out var list)) return Array.Empty<(DateTime, DateTime)>();
        // A holiday empties only the windows that start on that date. Yesterday's overnight window
        // that runs into the holiday is kept.
        if (_holidays.Contains(DateOnly.FromDateTime(localDate))) return Array.Empty<(DateTime, DateTime)>();
        return list.Select(w => (localDate.AddMinutes(w.Open), localDate.AddMinutes(w.Close))).OrderBy(w => w.Item1).ToList();
    }

    private DateTime ToLocal(DateTime utc) => _clock.ToLocal(utc);

    private DateTime ToUtc(DateTime local) => _clock.ToUtc(local);

    private static bool TryParseMinutes(string? hhmm, out int minutes)
    {
        minutes = 0;
        if (string.IsNullOrWhiteSpace(hhmm)) return false;
        var parts = hhmm.Split(':');
        if (parts.Length != 2) return false;
        // Hours must be 0–23, so "24:00" is rejected. To close at midnight, write "00:00"; it
        // wraps to 1440.
        if (!int.TryParse(parts[0], out var h) || h is < 0 or > 23) return false;
        if (!int.TryParse(parts[1], out var m) || m is < 0 or > 59) return false;
        minutes = h * 60 + m;
        return true;
    }
}
