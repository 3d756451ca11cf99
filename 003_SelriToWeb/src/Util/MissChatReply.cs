using System.Net;

namespace SelriTo.Web.Util;

/// <summary>The e-mail an agent sends back to a visitor who left a message while nobody was online.</summary>
public static class MissChatReply
{
    public const int MaxReplyLength = 4000;
    private const int MaxQuestionInSubject = 120;

    /// <summary>The visitor's question as they wrote it (cut to one short line), then the site in brackets.</summary>
    public static string Subject(string? question, string? siteName)
    {
        var q = string.Join(' ', (question ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (q.Length == 0) q = "Your chat question";
        else if (q.Length > MaxQuestionInSubject) q = q[..MaxQuestionInSubject].TrimEnd() + "...";
        var site = string.Join(' ', (siteName ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return site.Length == 0 ? q : $"{q} ({site})";
    }

    /// <summary>The reply, with the visitor's question quoted below it; every value is encoded.</summary>
    public static string Html(string reply, string? question)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html><body style=\"font-family: -apple-system, Segoe UI, Roboto, sans-serif; color: #1a1a1a;\">");
        sb.Append("<div style=\"white-space: pre-wrap;\">").Append(WebUtility.HtmlEncode(reply)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(question))
            sb.Append("<p style=\"color:#6b7280;margin-top:24px\">You wrote:</p>")
              .Append("<blockquote style=\"white-space: pre-wrap;color:#6b7280;border-left:3px solid #e5e7eb;margin:0;padding-left:12px\">")
              .Append(WebUtility.HtmlEncode(question.Trim())).Append("</blockquote>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>Why the reply cannot be sent, or null when it can.</summary>
    public static string? Validate(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "Write a reply.";
        return message.Trim().Length > MaxReplyLength ? $"The reply must be at most {MaxReplyLength} characters." : null;
    }
}
