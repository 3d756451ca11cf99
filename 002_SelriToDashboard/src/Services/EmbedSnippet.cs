using System.Net;

namespace SelriTo.Dashboard.Services;

/// <summary>The paste-ready embed snippets shown by the admin dashboard's install panel.</summary>
public static class EmbedSnippet
{
    /// <summary>
    /// The SelriTo server origin — the management dashboard's base URL with its trailing "/dashboard"
    /// route stripped, so the snippet can point the embed script at the widget path on the same host.
    /// </summary>
    public static string ServerOrigin(string baseUri)
    {
        var origin = baseUri.TrimEnd('/');
        // Case-insensitive match; only one trailing "/dashboard" segment is removed.
        if (origin.EndsWith("/dashboard", StringComparison.OrdinalIgnoreCase))
            origin = origin[..^"/dashboard".Length];
        // A base URI without the suffix is returned as is, minus trailing slashes.
        return origin;
    }

    /// <summary>HTML-attribute encoding for embedding a value ("&amp;" becomes "&amp;amp;").</summary>
    public static string Attr(string value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>JavaScript string-literal escaping that also defuses HTML/script breakout inside an inline &lt;script&gt;.</summary>
    private static string Js(string value) =>
        (value ?? string.Empty)
            .Replace("\\", "\\\\")
            .Replace("'", "\\'")
            .Replace("<", "\\u003c")
            .Replace(">", "\\u003e");

    /// <summary>The asynchronous embed snippet — script tag with the data-* attributes.</summary>
    public static string ForSite(string serverOrigin, string siteKey) =>
        "<script src=\"" + Attr(serverOrigin) + "/widget/selrito.iife.js\"\n" +
        "  data-server-url=\"" + Attr(serverOrigin) + "\"\n" +
        "  data-site-id=\"" + Attr(siteKey) + "\">\n" +
        "</script>";

    /// <summary>The programmatic snippet — the same script followed by an explicit SelriTo.init call.</summary>
    public static string Init(string serverOrigin, string siteKey) =>
        "<script src=\"" + Attr(serverOrigin) + "/widget/selrito.iife.js\"></script>\n" +
        "<script>\n" +
        "  SelriTo.init({ serverUrl: '" + Js(serverOrigin) + "', siteId: '" + Js(siteKey) + "' });\n" +
        "</script>";
}
