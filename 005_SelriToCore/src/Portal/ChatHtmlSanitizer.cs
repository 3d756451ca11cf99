using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SelriTo.Core.Portal;

/// <summary>
/// Cleans chat message HTML down to inline formatting, links and images. Every other tag is
/// dropped and its text kept; script and style bodies, comments and every attribute outside the
/// allow-list go. Links open in a new tab; images must come from this server.
/// </summary>
public static class ChatHtmlSanitizer
{
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
        { "a", "b", "strong", "i", "em", "u", "s", "strike", "del", "sub", "sup", "code", "span", "br", "img" };
    private static readonly HashSet<string> Void = new(StringComparer.OrdinalIgnoreCase) { "br", "img" };

    private static readonly Regex Token = new(
        @"<!--.*?(-->|$)|<(script|style|iframe|object|textarea|title)\b[^>]*>.*?(</\2\s*>|$)|<(/?)([a-zA-Z][a-zA-Z0-9]*)((?:[^>""']|""[^""]*""|'[^']*')*)>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    private static readonly Regex Attribute = new(
        @"([a-zA-Z_:][-a-zA-Z0-9_:.]*)\s*(?:=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'=<>`]+)))?",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    private static readonly Regex Entity = new(@"^&(#[0-9]{1,7}|#[xX][0-9a-fA-F]{1,6}|[a-zA-Z][a-zA-Z0-9]{1,31});",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The safe form of <paramref name="html"/>. <paramref name="host"/> is this server's host name:
    /// images there are kept, and links to it open in the same tab.
    /// </summary>
    public static string Sanitize(string? html, string? host = null)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var output = new StringBuilder(html.Length);
        var open = new List<string>();
        var last = 0;
        foreach (Match m in Token.Matches(html))
        {
            Text(output, html, last, m.Index);
            last = m.Index + m.Length;
            if (!m.Groups[5].Success) continue; // comment or a dropped body
            var name = m.Groups[5].Value.ToLowerInvariant();
            if (!Allowed.Contains(name)) continue;
            if (m.Groups[4].Value == "/")
            {
                var at = open.LastIndexOf(name);
                if (at < 0) continue;
                for (var i = open.Count - 1; i >= at; i--) output.Append("</").Append(open[i]).Append('>');
                open.RemoveRange(at, open.Count - at);
                continue;
            }
            var tag = OpenTag(name, m.Groups[6].Value, host);
            if (tag == null) continue;
            output.Append(tag);
            if (!Void.Contains(name)) open.Add(name);
        }
        Text(output, html, last, html.Length);
        for (var i = open.Count - 1; i >= 0; i--) output.Append("</").Append(open[i]).Append('>');
        return output.ToString();
    }

    private static string? OpenTag(string name, string attributes, string? host)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match a in Attribute.Matches(attributes))
        {
            var value = a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value;
            values.TryAdd(a.Groups[1].Value, WebUtility.HtmlDecode(value).Trim());
        }

        var sb = new StringBuilder("<").Append(name);
        if (name == "a")
        {
            if (!values.TryGetValue("href", out var href) || SafeUrl(href, host, out var own) is not { } url) return "<a>";
            Attr(sb, "href", url);
            if (!own) sb.Append(" target=\"_blank\" rel=\"noopener noreferrer nofollow\"");
            if (values.TryGetValue("title", out var title)) Attr(sb, "title", title);
        }
        else if (name == "img")
        {
            if (!values.TryGetValue("src", out var src) || SafeUrl(src, host, out var own) is not { } url || !own || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return null;
            Attr(sb, "src", url);
            foreach (var key in new[] { "alt", "width", "height" })
                if (values.TryGetValue(key, out var v) && (key == "alt" || int.TryParse(v, out _))) Attr(sb, key, v);
        }
        return sb.Append('>').ToString();
    }

    /// <summary>
    /// http(s), mailto or a path on this server; <paramref name="own"/> tells whether it stays on
    /// this server.
    /// </summary>
    private static string? SafeUrl(string value, string? host, out bool own)
    {
        own = false;
        if (value.Length == 0 || value.Any(char.IsControl)) return null;
        if (value.StartsWith('/') && !value.StartsWith("//") && !value.StartsWith("/\\"))
        {
            own = true;
            return value;
        }
        if (value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        own = !string.IsNullOrEmpty(host) && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
        return uri.AbsoluteUri;
    }

    private static void Attr(StringBuilder sb, string name, string value) =>
        sb.Append(' ').Append(name).Append("=\"").Append(WebUtility.HtmlEncode(value)).Append('"');

    /// <summary>Text between tags: stray angle brackets and ampersands are encoded, entities kept.</summary>
    private static void Text(StringBuilder output, string html, int from, int to)
    {
        for (var i = from; i < to; i++)
        {
            var c = html[i];
            if (c == '<') output.Append("&lt;");
            else if (c == '>') output.Append("&gt;");
            else if (c == '&' && !Entity.IsMatch(html.AsSpan(i, Math.Min(40, to - i)).ToString())) output.Append("&amp;");
            else output.Append(c);
        }
    }
}
