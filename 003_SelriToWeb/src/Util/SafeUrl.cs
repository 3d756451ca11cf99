/*
 * Reduces URL strings to forms fit for logging or display. Audit targets keep only scheme, host,
 * port and path. Visitor page URLs must be absolute http(s) and keep their query, with sensitive
 * parameter values replaced. Both paths clear user info and fragment through UriBuilder and finish
 * in Clamp, which truncates to the length cap.
 */
using System.Linq;
using System;

namespace SelriTo.Web.Util;

public static class SafeUrl
{
    public static string ForAuditTarget(string value, int maxLength = 120)
    {
        // Blank input gives an empty string here, whereas ForVisitorPageContext returns null.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        // Text that does not parse as an absolute URI is kept as typed: it is only trimmed and cut
        // to maxLength, and nothing is stripped from it.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return Clamp(trimmed, maxLength);

        var builder = new UriBuilder(uri)
        {
            UserName = string.Empty,
            Password = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty
        };

        var safe = builder.Uri.GetComponents(
            UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
            UriFormat.UriEscaped);
        return Clamp(safe, maxLength);
    }

    public static string ForVisitorPageContext(string value, int maxLength = 2048)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        // Absolute http(s) only: a javascript:, data: or relative value would render as a live link.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;

        var builder = new UriBuilder(uri)
        {
            UserName = string.Empty,
            Password = string.Empty,
            Fragment = string.Empty,
            Query = RedactSensitiveQuery(uri.Query)
        };
        return Clamp(builder.Uri.ToString(), maxLength);
    }

    private static string RedactSensitiveQuery(string query)
    {
        if (string.IsNullOrEmpty(query))
            return string.Empty;

        // The leading '?' of Uri.Query is dropped before splitting, and empty pairs vanish, so
        // "?a=1&&b=2" is rejoined as "a=1&b=2".
        var body = query[0] == '?' ? query[1..] : query;
        if (string.IsNullOrEmpty(body))
            return string.Empty;

        var pairs = body.Split('&', StringSplitOptions.RemoveEmptyEntries);
        var redacted = pairs.Select(pair =>
        {
            var split = pair.IndexOf('=');
            var rawName = split >= 0 ? pair[..split] : pair;
            // The name is matched in decoded form, with '+' read as a space, but the raw spelling
            // is kept in the output. So "api%5Fkey=abc" becomes "api%5Fkey=REDACTED", and a bare
            // "token" becomes "token=REDACTED".
            var name = Uri.UnescapeDataString(rawName.Replace("+", " "));
            return IsSensitiveQueryName(name) ? rawName + "=REDACTED" : pair;
        });

        return string.Join('&', redacted);
    }

    private static readonly string[] SensitiveQueryNameParts =
        ["token", "key", "password", "passwd", "secret", "auth", "session", "jwt", "code"];

    private static bool IsSensitiveQueryName(string name)
    {
        // This is a case-insensitive substring match, so names such as "zipcode" or "AuthState"
        // are also redacted.
        return SensitiveQueryNameParts.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase));
    }

    private static string Clamp(string value, int maxLength)
    {
        if (maxLength <= 0)
            return string.Empty;
        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
