using SelriTo.Web.Util;

namespace SelriTo.Web.Controllers;

/// <summary>Caps how many transcript e-mails one agent may send within a sliding window.</summary>
public sealed class TranscriptEmailLimiter
{
    public const int MaxPerWindow = 10;

    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private readonly SlidingWindowRateLimiter _limiter;

    public TranscriptEmailLimiter(Func<DateTime>? utcNow = null)
    {
        // The third argument is passed as 5000; its meaning is set by SlidingWindowRateLimiter.
        _limiter = new SlidingWindowRateLimiter(MaxPerWindow, Window, 5000, utcNow);
    }

    /// <summary>
    /// Lower-casing makes "Ann" and "ann" share one allowance of 10 e-mails per 10 minutes.
    /// </summary>
    public bool TryAcquire(string agent) => !_limiter.IsLimited(agent.ToLowerInvariant());
}
