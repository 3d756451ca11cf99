/*
 * Turns a JSON array of label/url objects into at most eight links and writes links back in the
 * same lowercase-key shape. Parse drops entries that are not objects, have an empty or over-long
 * trimmed label, or fail IsSafeUrl. Malformed JSON yields an empty list, since the whole text is
 * parsed before any entry is read.
 */
using System.Text.Json;

namespace SelriTo.Web.HelpCenter;

public static class HelpCenterLinks
{
    public const int MaxLinks = 8;
    public const int MaxLabelLength = 40;

    public static bool IsSafeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 400) return false;
        if (url.Any(ch => char.IsControl(ch) || char.IsWhiteSpace(ch))) return false;
        if (url.StartsWith('/'))
        {
            // A leading "//" is a protocol-relative link to another host, so it is refused.
            return !url.StartsWith("//", StringComparison.Ordinal) && !url.Contains('\\');
        }
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public static IReadOnlyList<Link> Parse(string? json)
    {
        var links = new List<Link>();
        if (string.IsNullOrWhiteSpace(json)) return links;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return links;
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                // The cap counts accepted links, not array elements, so skipped entries do not use
                // it up.
                if (links.Count >= MaxLinks) break;
                if (element.ValueKind != JsonValueKind.Object) continue;
                var label = element.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                    ? l.GetString()?.Trim() : null;
                var url = element.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                    ? u.GetString()?.Trim() : null;
                // A missing url reaches IsSafeUrl as null, which its first check rejects.
                if (string.IsNullOrEmpty(label) || label.Length > MaxLabelLength || !IsSafeUrl(url!)) continue;
                links.Add(new Link(label, url!));
            }
        }
        catch (JsonException)
        {
        }
        return links;
    }

    /// <summary>
    /// Nothing here is checked, so output re-read by Parse can lose entries.
    /// </summary>
    public static string Serialize(IEnumerable<Link> links)
        => JsonSerializer.Serialize(links.Select(l => new { label = l.Label, url = l.Url }));

    public sealed record Link(string Label, string Url);
}
