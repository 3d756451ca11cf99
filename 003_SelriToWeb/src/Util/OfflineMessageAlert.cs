/*
 * Builds the subject and HTML body of the alert e-mail for an offline visitor message,
 * HTML-encoding every visitor-supplied value before it enters the markup.
 */
using System.Net;

namespace SelriTo.Web.Util;

/// <summary>The e-mail that tells the support address a visitor left a message while the chat was offline.</summary>
public static class OfflineMessageAlert
{
    /// <summary>
    /// Splitting on a null separator breaks on any whitespace, so "  Ann \n Lee " becomes "Ann Lee"
    /// and the subject stays on one line.
    /// </summary>
    public static string Subject(string? name) =>
        "New offline message from " + (string.IsNullOrWhiteSpace(name) ? "a visitor"
            : string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)));

    public static string Html(string? name, string? email, string? department, string? question, string? pageUrl)
    {
        // Null becomes empty before encoding, so a missing name or email still gives an empty
        // cell.
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new System.Text.StringBuilder("<!doctype html><html><body style=\"font-family: -apple-system, Segoe UI, Roboto, sans-serif;\">");
        sb.Append("<p>A visitor left a message while no one was available.</p><table cellpadding=\"4\">");
        sb.Append("<tr><td>Name</td><td>").Append(E(name)).Append("</td></tr>");
        sb.Append("<tr><td>Email</td><td>").Append(E(email)).Append("</td></tr>");
        // Department and page rows appear only when non-blank; name and email rows are always
        // written.
        if (!string.IsNullOrWhiteSpace(department)) sb.Append("<tr><td>Department</td><td>").Append(E(department)).Append("</td></tr>");
        if (!string.IsNullOrWhiteSpace(pageUrl)) sb.Append("<tr><td>Page</td><td>").Append(E(pageUrl)).Append("</td></tr>");
        // The pre-wrap style keeps the question's line breaks after encoding.
        sb.Append("</table><div style=\"white-space: pre-wrap;margin-top:12px\">").Append(E(question)).Append("</div>");
        sb.Append("<p style=\"color:#6b7280;font-size:12px\">Reply from Missed chats in the dashboard.</p></body></html>");
        return sb.ToString();
    }
}
