using System;
using System.Linq;

namespace SelriTo.Web.Util;

public static class WebhookBackoff
{
	/// <summary>
	/// Seconds to wait before the next attempt. attemptCount is the count AFTER the failed
	/// attempt (so 1 means "we've just failed once; how long before the second?").
	/// </summary>
	public static readonly int[] DelaySchedule = { 30, 120, 600, 1800, 7200 };

	/// <summary>Number of attempts before the row is abandoned.</summary>
	public const int MaxAttempts = 6;

	/// <summary>
	/// Sum of the schedule, 30+120+600+1800+7200 = 9750 seconds, about 2.7 hours.
	/// </summary>
	public static readonly TimeSpan MaxPendingAge = TimeSpan.FromSeconds(DelaySchedule.Sum());

	/// <summary>
	/// With MaxAttempts 6 and five delays, every retry has its own delay slot.
	/// </summary>
	public static bool ShouldGiveUp(int attemptCount) => attemptCount >= MaxAttempts;

	public static int NextDelaySeconds(int attemptCount)
	{
		// Zero or negative counts get the first delay instead of indexing out of range.
		if (attemptCount < 1)
			return DelaySchedule[0];

		// Zero here means no further attempt; callers must check ShouldGiveUp rather than schedule
		// a 0-second retry.
		if (ShouldGiveUp(attemptCount))
			return 0;

		// After attempt 1 (failed) we wait DelaySchedule[0] = 30s for attempt 2.
		// After attempt 5 (failed) we wait DelaySchedule[4] = 7200s for attempt 6.
		var idx = Math.Min(attemptCount - 1, DelaySchedule.Length - 1);
		return DelaySchedule[idx];
	}
}
