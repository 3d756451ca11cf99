/*
 * Converts between UTC and a schedule's local time. It uses a system time zone when the id
 * resolves and a fixed minute offset otherwise.
 */
using System;

namespace SelriTo.Web.Util;

public readonly struct ScheduleClock
{
    private readonly TimeZoneInfo _tz;
    private readonly int _offsetMinutes;

    private ScheduleClock(TimeZoneInfo tz, int offsetMinutes)
    {
        _tz = tz;
        _offsetMinutes = offsetMinutes;
    }

    public static ScheduleClock From(string? timezoneId, int offsetMinutes)
    {
        if (!string.IsNullOrWhiteSpace(timezoneId))
        {
            try
            {
                // A resolved zone wins and the offset is discarded. An unknown or invalid id falls
                // through to the fixed offset.
                return new ScheduleClock(TimeZoneInfo.FindSystemTimeZoneById(timezoneId.Trim()), 0);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
            }
        }
        return new ScheduleClock(null!, offsetMinutes);
    }

    public bool IsDaylightAware => _tz is not null;

    public DateTime ToLocal(DateTime utc)
    {
        // Fixed-offset mode only shifts the value: an offset of 330 turns 10:00 UTC into 15:30,
        // and ToUtc subtracts it back.
        if (_tz is null)
            return utc.AddMinutes(_offsetMinutes);
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), _tz);
    }

    public DateTime ToUtc(DateTime local)
    {
        if (_tz is null)
            return local.AddMinutes(-_offsetMinutes);
        // The value is relabelled Unspecified so that _tz, not the incoming Kind, decides the
        // offset.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), _tz);
    }
}
