namespace SelriTo.Web.Util;

/// The decision behind the daily digest, kept pure so it can be covered by a test.
public static class DigestSchedule
{
    /// Whether the scheduler should send today's digest now.
    ///
    /// `configuredHourUtc` is the UTC hour the admin picked, clamped to 0..23 so an out-of-range setting still yields a
    /// valid hour.
    ///
    /// `lastSentDate` comparing by calendar day is what makes this once a day even though the loop polls.
    public static bool ShouldSend(DateTime nowUtc, int configuredHourUtc, DateTime lastSentDate)
    {
        // Examples: an hour of 30 becomes 23, and -4 becomes 0.
        var hour = Math.Clamp(configuredHourUtc, 0, 23);
        if (nowUtc.Hour < hour) return false; // not the hour yet today
        // Comparing by date means that after a send at 09:00, every later poll that day returns
        // false until midnight UTC.
        return lastSentDate.Date < nowUtc.Date; // not already sent today
    }
}
