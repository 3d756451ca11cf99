/*
 * Builds the subject and HTML body of an email that forwards an agent's chat reply, with a
 * continue link and an unsubscribe link. The subject is delegated to MissChatReply.Subject. Every
 * caller-supplied value goes through Encode before it is placed in the fixed markup, so an
 * ampersand in a URL appears as &amp; and reply text cannot add tags.
 */
using System.Net;

namespace SelriTo.Web.Services;

/// <summary>
/// Subject and HTML body builders for follow-up emails.
/// </summary>
public static class WebFollowUpEmail
{
    public static string Subject(string question, string siteName)
        => Util.MissChatReply.Subject(question, siteName);

    public static string Html(string agentName, string reply, string? fileName, string? fileUrl, string continueUrl, string unsubscribeUrl)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html><body style=\"font-family: -apple-system, Segoe UI, Roboto, sans-serif; color: #1a1a1a;\">");
        sb.Append("<p style=\"color:#6b7280;margin:0 0 8px\">").Append(Encode(agentName)).Append(":</p>");
        // pre-wrap keeps the reply's own line breaks and spacing, because the encoded text
        // contains no br tags.
        sb.Append("<div style=\"white-space: pre-wrap;\">").Append(Encode(reply)).Append("</div>");
        // The file link appears only when both the name and the URL are non-null; empty strings
        // still produce a link.
        if (fileName != null && fileUrl != null)
            sb.Append("<p><a href=\"").Append(Encode(fileUrl)).Append("\">").Append(Encode(fileName)).Append("</a></p>");
        sb.Append("<p style=\"margin:20px 0\"><a href=\"").Append(Encode(continueUrl)).Append("\" style=\"background:#2563eb;color:#fff;padding:10px 16px;border-radius:6px;text-decoration:none;display:inline-block\">Continue the conversation</a></p>");
        sb.Append("<p style=\"color:#6b7280;font-size:12px\">You can also just reply to this email. ")
          .Append("You received it because you left this address in a chat. ")
          .Append("<a href=\"").Append(Encode(unsubscribeUrl)).Append("\" style=\"color:#6b7280\">Stop emailing me replies</a>.</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string first, so a null argument adds nothing to the body.
    /// </summary>
    internal static string Encode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
