using System.Collections.Concurrent;

namespace SelriTo.Web.Services.Ai;

/// <summary>
/// Per-agent spend limits for agent-initiated AI calls.
///
/// Two buckets per agent:
///   - per minute: a burst guard
///   - per day: the bill guard
///
/// The counts are held in memory, per server instance.
/// </summary>
public sealed class AgentAiRateLimiter
{
    public const int DefaultPerMinute = 20;
    public const int DefaultPerDay = 500;

    /// <summary>
    /// Keys ignore case, so one agent under differently cased logins shares a window. A null agent
    /// shares the empty-key window.
    /// </summary>
    private readonly ConcurrentDictionary<string, Window> _windows = new(StringComparer.OrdinalIgnoreCase);

    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public AgentAiRateLimiter(int perMinute = DefaultPerMinute, int perDay = DefaultPerDay)
    {
        // Zero or negative limits fall back to the defaults instead of blocking every call.
        PerMinute = perMinute > 0 ? perMinute : DefaultPerMinute;
        PerDay = perDay > 0 ? perDay : DefaultPerDay;
    }

    public int PerMinute { get; }
    public int PerDay { get; }

    /// <summary>
    /// Try to spend <paramref name="cost"/> calls. Returns false, and how long until the
    /// bucket refills, when this one fits neither window.
    /// </summary>
    public bool TryTake(string agent, int cost, out TimeSpan retryAfter)
    {
        retryAfter = TimeSpan.Zero;
        // A zero or negative cost always succeeds and charges nothing.
        if (cost <= 0) return true;

        var now = Clock();
        var w = _windows.GetOrAdd(agent ?? "", _ => new Window { MinuteStart = now, Day = now.Date });
        lock (w)
        {
            // The minute window starts at the first call after the last one expired, not on a
            // clock-minute boundary. A first call at 10:00:30 opens a window until 10:01:30.
            if (now - w.MinuteStart >= TimeSpan.FromMinutes(1))
            {
                w.MinuteStart = now;
                w.MinuteCount = 0;
            }
            // The day rolls over at midnight of whatever Clock returns, which is UTC by default.
            if (w.Day != now.Date)
            {
                w.Day = now.Date;
                w.DayCount = 0;
            }

            // Checked before the minute bucket, so when both are full the longer wait is reported.
            // At 18:00 that wait is 6 hours.
            if (w.DayCount + cost > PerDay)
            {
                retryAfter = w.Day.AddDays(1) - now;
                return false;
            }
            // A rejected call charges neither bucket.
            if (w.MinuteCount + cost > PerMinute)
            {
                retryAfter = w.MinuteStart.AddMinutes(1) - now;
                return false;
            }

            w.MinuteCount += cost;
            w.DayCount += cost;
            return true;
        }
    }

    /// <summary>
    /// Only the per-day half of the spend limit.
    /// </summary>
    public bool TryTakeDaily(string agent, int cost, out TimeSpan retryAfter)
    {
        retryAfter = TimeSpan.Zero;
        if (cost <= 0) return true;

        var now = Clock();
        var w = _windows.GetOrAdd(agent ?? "", _ => new Window { MinuteStart = now, Day = now.Date });
        lock (w)
        {
            // This path never reads or adds to the minute count, so these calls use no burst
            // budget.
            if (w.Day != now.Date)
            {
                w.Day = now.Date;
                w.DayCount = 0;
            }
            if (w.DayCount + cost > PerDay)
            {
                retryAfter = w.Day.AddDays(1) - now;
                return false;
            }
            w.DayCount += cost;
            return true;
        }
    }

    private sealed class Window
    {
        public DateTime MinuteStart;
        public int MinuteCount;
        public DateTime Day;
        public int DayCount;
    }
}
