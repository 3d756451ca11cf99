namespace SelriTo.Web.Util;

/// <summary>Resolves an agent's saved time-zone id (IANA, e.g. Europe/London, or Windows).</summary>
public static class AgentTimeZone
{
    /// <summary>The zone of that id; null for a blank or unknown id.</summary>
    public static TimeZoneInfo? Resolve(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return TimeZoneInfo.TryFindSystemTimeZoneById(id.Trim(), out var zone) ? zone : null;
    }
}
