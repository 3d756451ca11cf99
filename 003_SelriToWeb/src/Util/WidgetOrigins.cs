namespace SelriTo.Web.Util;

/// <summary>
/// The allowed-domains lists of the widget (global <c>Widget.AllowedDomains</c> and each site's
/// own): one entry per line, each a bare host (<c>shop.example.com</c>), a wildcard for its
/// subdomains (<c>*.example.com</c>), a host with a port, or an explicit origin
/// (<c>https://shop.example.com</c>), which also pins the scheme.
/// </summary>
public static class WidgetOrigins
{
    public enum Verdict { Allowed, Refused, Unidentified }

    /// <summary>One allowed entry. Scheme and Port are null when the entry did not name them (any).</summary>
    public sealed record Entry(string? Scheme, string Host, bool Wildcard, int? Port)
    {
        public override string ToString() =>
            (Scheme is null ? "" : Scheme + "://") + (Wildcard ? "*." : "") + Host + (Port is { } p ? ":" + p : "");

        /// <summary>Whether a request's origin falls under this entry.</summary>
        public bool Matches(Uri origin)
        {
            if (Scheme is not null && !string.Equals(Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase)) return false;
            if (Port is { } p && p != origin.Port) return false;
            var host = origin.IdnHost.TrimEnd('.').ToLowerInvariant();
            // A wildcard covers the subdomains, not the bare domain itself.
            return Wildcard ? host.EndsWith("." + Host, StringComparison.Ordinal) : host == Host;
        }
    }

    /// <summary>One written entry, or null when it is not a usable host or origin.</summary>
    public static Entry? ParseEntry(string? raw)
    {
        var text = (raw ?? "").Trim().TrimEnd('/');
        if (text.Length == 0 || text.Length > 300 || text.Any(char.IsWhiteSpace)) return null;
        string? scheme = null;
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0)
        {
            scheme = text[..schemeEnd].ToLowerInvariant();
            if (scheme is not ("http" or "https")) return null;
            text = text[(schemeEnd + 3)..];
        }
        var wildcard = text.StartsWith("*.", StringComparison.Ordinal);
        if (wildcard) text = text[2..];
        // What is left must be exactly a host with an optional port: no path, query, user or second wildcard.
        if (text.IndexOfAny(['/', '?', '#', '@', '*']) >= 0) return null;
        if (!Uri.TryCreate("http://" + text, UriKind.Absolute, out var uri) || uri.HostNameType is UriHostNameType.Unknown) return null;
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host.Length == 0 || (wildcard && uri.HostNameType != UriHostNameType.Dns)) return null;
        int? port = text.EndsWith(":" + uri.Port, StringComparison.Ordinal) ? uri.Port : null;
        return new Entry(scheme, host, wildcard, port);
    }

    /// <summary>A stored list (newline or comma separated); unusable entries are left out.</summary>
    public static IReadOnlyList<Entry> Parse(string? stored) => Normalize(stored ?? "").Entries;

    /// <summary>A written list as entries, without repeats, and the lines that could not be used.</summary>
    public static (List<Entry> Entries, List<string> Rejected) Normalize(string text)
    {
        var entries = new List<Entry>();
        var rejected = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in (text ?? "").Split(['\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (ParseEntry(line) is { } entry)
            {
                if (seen.Add(entry.ToString())) entries.Add(entry);
            }
            else rejected.Add(line.Length <= 100 ? line : line[..100]);
        }
        return (entries, rejected);
    }

    /// <summary>The stored form: one entry per line; an empty list is the empty string.</summary>
    public static string Serialize(IEnumerable<Entry> entries) => string.Join("\n", entries.Select(e => e.ToString()));

    /// <summary>
    /// A request's verdict: an empty list allows everyone; otherwise the Origin header (else the
    /// Referer's origin) must be this server itself or fall under an entry. With neither header
    /// the caller cannot be told, and is not allowed.
    /// </summary>
    public static Verdict Decide(IReadOnlyList<Entry> entries, string? originHeader, string? refererHeader, string? selfOrigin)
    {
        if (entries.Count == 0) return Verdict.Allowed;
        var origin = OriginOf(originHeader) ?? OriginOf(refererHeader);
        if (origin is null) return Verdict.Unidentified;
        if (OriginOf(selfOrigin) is { } self && Uri.Compare(origin, self, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
            return Verdict.Allowed;
        return entries.Any(e => e.Matches(origin)) ? Verdict.Allowed : Verdict.Refused;
    }

    private static Uri? OriginOf(string? header) =>
        !string.IsNullOrWhiteSpace(header) && Uri.TryCreate(header.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
}
