using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// Spots links to signed chat attachment URLs inside a message and pulls out the
/// identifier, path and file name.
/// </summary>
public static class ConversationAttachments
{
    private static readonly Regex Link = new(
        @"(?:https?://[^/""'<>\s]+)?(?<path>/api/v1/attachments/chat/(?<id>[0-9a-fA-F]{32})/(?<token>[0-9a-fA-F]{32})/(?<name>[^""'<>\s]*))",
        RegexOptions.CultureInvariant);

    public static readonly Regex AnchorPattern = new(
        @"<a [^>]*href=""(?:https?://[^/""<>]+)?/api/v1/attachments/chat/[0-9a-fA-F]{32}/[0-9a-fA-F]{32}/[^""<>]*""[^>]*>[^<]*</a>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Every distinct attachment the two bodies point at; the first occurrence wins.
    /// </summary>
    public static IEnumerable<ConversationAttachmentLink> Find(string? html, string? text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in new[] { html, text })
        {
            if (string.IsNullOrEmpty(source))
            {
                continue;
            }

            foreach (Match match in Link.Matches(source))
            {
                // The id is lowercased so that the same attachment written in upper and lower case
                // counts once. The html body is searched first, so its match wins.
                var id = match.Groups["id"].Value.ToLowerInvariant();
                if (!seen.Add(id))
                {
                    continue;
                }

                // Links taken from HTML may carry entities such as &amp;. These are decoded before
                // the path and name are used.
                var path = System.Net.WebUtility.HtmlDecode(match.Groups["path"].Value);
                var encoded = System.Net.WebUtility.HtmlDecode(match.Groups["name"].Value);
                string name;
                try
                {
                    // A name with a malformed percent escape stays as decoded from HTML, not
                    // dropped.
                    name = Uri.UnescapeDataString(encoded);
                }
                catch (UriFormatException)
                {
                    name = encoded;
                }

                yield return new ConversationAttachmentLink(id, path, AttachmentFileName.Sanitize(name));
            }
        }
    }
}
