using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriTo.Core.Commerce;

/// <summary>What a visitor's browser may store as a tracked event: a plain name, a bounded JSON object, an http(s) page.</summary>
public static class VisitorEventRules
{
    public const int MaxPropertiesLength = 4000, MaxUrlLength = 500;

    /// <summary>How far back a browser may date an event it queued.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    private static readonly Regex NameShape = new("^[a-z][a-z0-9_]{0,39}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The stored name (trimmed, lower case) and properties (a compact JSON object; any other
    /// shape becomes {}), or the reason the event is refused.
    /// </summary>
    public static bool TryNormalize(string? rawName, JsonElement? rawProperties, out string name, out string properties, out string reason)
    {
        name = (rawName ?? "").Trim().ToLowerInvariant();
        properties = "{}";
        reason = "";
        if (name.Length == 0) { reason = "name is required."; return false; }
        if (!NameShape.IsMatch(name)) { reason = "name must be 1 to 40 letters, digits or underscores, starting with a letter."; return false; }
        if (rawProperties is { ValueKind: JsonValueKind.Object } p)
        {
            properties = JsonSerializer.Serialize(p);
            if (properties.Length > MaxPropertiesLength) { reason = $"properties must be at most {MaxPropertiesLength} characters of JSON."; return false; }
        }
        return true;
    }

    /// <summary>True for an absolute http or https address short enough to store.</summary>
    public static bool IsWebUrl(string? url)
        => !string.IsNullOrEmpty(url) && url.Length <= MaxUrlLength
           && Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>When the event happened: now less the age the browser reports, never in the future nor past <see cref="MaxAge"/>.</summary>
    public static DateTime OccurredAt(DateTime now, long? ageMs)
        => ageMs is > 0 ? now - TimeSpan.FromMilliseconds(Math.Min(ageMs.Value, (long)MaxAge.TotalMilliseconds)) : now;
}
