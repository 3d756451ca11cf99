using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Util;

/// <summary>
/// Compiles one conversation into a chronological, readable document.
/// Pure: the caller loads the rows and the zone; this only arranges them and renders.
/// </summary>
public static class ConversationTranscript
{
    private static readonly Regex Tags = new("<[^>]*>", RegexOptions.CultureInvariant);

    /// <summary>Customer and agent messages merged with the internal notes, oldest first.</summary>
    public static List<TranscriptEntry> Build(
        SupportSession session,
        IEnumerable<SupportMessage> messages,
        IEnumerable<ConversationNote>? notes)
    {
        var entries = messages.Select(m => new TranscriptEntry(
            m.MsgTime,
            string.IsNullOrWhiteSpace(m.Sender) ? "System" : m.Sender.Trim(),
            MessageText(m),
            IsNote: false,
            Attachments: ConversationAttachments.Find(m.Html, m.Text).ToList())).ToList();

        if (notes is not null)
            entries.AddRange(notes.Select(n => new TranscriptEntry(
                n.CreatedAt,
                n.AuthorName ?? n.AuthorId,
                n.Body,
                IsNote: true,
                Attachments: Array.Empty<ConversationAttachmentLink>())));

        // Every message's own clock, not the conversation row: that is a latest
        // activity time and would move every line in the block when a follow-up
        // landed. A note writes its own CreatedAt, so a note between two reply
        // bursts slots exactly where it was written, not at the end of the thread.
        return entries.OrderBy(e => e.AtUtc).ToList();
    }

    /// <summary>
    /// The plain wording or HTML stripped to text - an HTML-only message must
    /// never become a blank line.
    /// </summary>
    public static string MessageText(SupportMessage m)
    {
        if (!string.IsNullOrWhiteSpace(m.Text))
            return m.Text.Trim();
        if (string.IsNullOrWhiteSpace(m.Html))
            return "";

        // The upload link's file name belongs to the rendered link, not to the
        // prose the download promised.
        var withoutLinks = ConversationAttachments.AnchorPattern.Replace(m.Html, "");
        return WebUtility.HtmlDecode(Tags.Replace(
            withoutLinks.Replace("<br>", "\n").Replace("<br/>", "\n").Replace("<br />", "\n"),
            "")).Trim();
    }

    public static string Title(SupportSession s) =>
        $"Conversation #{s.SessionId}" + (string.IsNullOrWhiteSpace(s.DisplayName) ? "" : " with " + OneLine(s.DisplayName));

    /// <summary>
    /// The value collapsed onto one line: CR, LF and tab runs become single
    /// spaces, so it cannot break a header or a title line it is inlined into.
    /// </summary>
    public static string OneLine(string value) =>
        string.Join(' ', value.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();

    public static string ToText(SupportSession s, IReadOnlyList<TranscriptEntry> entries, TimeZoneInfo zone, bool includesNotes, string? baseUrl)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Title(s));
        sb.AppendLine($"Started {Local(s.BeginTime, zone):yyyy-MM-dd HH:mm} ({ZoneName(zone)})  Status: {ConversationState.EffectiveStatus(s)}");
        if (!string.IsNullOrWhiteSpace(s.Email)) sb.AppendLine($"Email: {s.Email}");
        if (!string.IsNullOrWhiteSpace(s.Question)) sb.AppendLine($"Subject: {OneLine(s.Question)}");

        if (includesNotes) sb.AppendLine("Includes private notes (agents only) - marked [NOTE].");
        sb.AppendLine(new string('-', 60));

        foreach (var e in entries)
        {
            sb.Append('[').Append(Local(e.AtUtc, zone).ToString("yyyy-MM-dd HH:mm")).Append("] ");
            if (e.IsNote) sb.Append("[NOTE] ");
            sb.Append(e.Who).Append(": ");
            // Later lines of a multi-line entry get a four-space indent so they stay under their
            // header line; CRLF is collapsed first so no stray CR is left.
            sb.AppendLine(e.Text.Replace("\r\n", "\n").Replace("\n", "\n    "));
            foreach (var att in e.Attachments)
                sb.AppendLine(baseUrl is null
                    ? $"    (attachment: {att.Name})"
                    : $"    (attachment: {att.Name} {baseUrl}{att.RelativeUrl})");
        }

        // An empty list still produces the full header and divider, followed by this placeholder
        // line.
        if (entries.Count == 0) sb.AppendLine("(no messages)");
        return sb.ToString();
    }

    public static string ToHtml(SupportSession s, IReadOnlyList<TranscriptEntry> entries, TimeZoneInfo zone, bool includesNotes, string? baseUrl)
    {
        // Every value taken from a row is HTML-encoded, including the title and the full link, so
        // no stored text is read as markup.
        static string E(string v) => WebUtility.HtmlEncode(v);
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(E(Title(s))).Append("</title></head>");
        sb.Append("<body style=\"font-family: -apple-system, Segoe UI, Roboto, sans-serif; color: #1a1a1a; max-width: 760px;\">");
        sb.Append("<h2 style=\"margin: 0 0 8px;\">").Append(E(Title(s))).Append("</h2>");
        sb.Append("<p style=\"color: #6b7280; margin: 0 0 4px;\">Started ")
          .Append(E($"{Local(s.BeginTime, zone):yyyy-MM-dd HH:mm} ({ZoneName(zone)})"))
          .Append(" &middot; status ").Append(E(ConversationState.EffectiveStatus(s))).Append("</p>");
        if (!string.IsNullOrWhiteSpace(s.Question))
            sb.Append("<p style=\"margin: 0 0 4px;\"><strong>Subject:</strong> ").Append(E(OneLine(s.Question))).Append("</p>");
        if (includesNotes)
            sb.Append("<p style=\"color: #92400e; margin: 0 0 4px;\">Includes private notes (agents only), shown on a yellow background.</p>");
        sb.Append("<hr style=\"border:0; border-top:1px solid #e5e7eb; margin:14px 0;\"/>");

        foreach (var e in entries)
        {
            sb.Append(e.IsNote
                ? "<div style=\"margin:10px 0; background:#fffbeb; border:1px dashed #f59e0b; padding:6px 8px;\">"
                : "<div style=\"margin:10px 0;\">");
            sb.Append("<div style=\"color:#6b7280; font-size:12px;\">")
              .Append(E(Local(e.AtUtc, zone).ToString("yyyy-MM-dd HH:mm")))
              .Append(" &middot; <strong>").Append(E(e.Who)).Append("</strong>")
              .Append(e.IsNote ? " &middot; private note" : "").Append("</div>");
            // pre-wrap keeps the text's line breaks and spaces on screen without turning them into
            // br tags.
            sb.Append("<div style=\"white-space: pre-wrap;\">").Append(E(e.Text)).Append("</div>");
            foreach (var att in e.Attachments)
            {
                sb.Append("<div style=\"font-size:13px;\">Attachment: ");
                if (baseUrl is not null)
                    sb.Append("<a href=\"").Append(E(baseUrl + att.RelativeUrl)).Append("\">").Append(E(att.Name)).Append("</a>");
                else
                    sb.Append(E(att.Name));
                sb.Append("</div>");
            }
            sb.Append("</div>");
        }

        if (entries.Count == 0) sb.Append("<p style=\"color:#6b7280;\">(no messages)</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// SpecifyKind marks the stored time as UTC so the conversion does not throw on an Unspecified
    /// or Local kind; the value itself is unchanged.
    /// </summary>
    private static DateTime Local(DateTime utc, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);

    /// <summary>
    /// Only the exact TimeZoneInfo.Utc instance is shown as "UTC"; any other zone shows its Id.
    /// </summary>
    private static string ZoneName(TimeZoneInfo zone) => ReferenceEquals(zone, TimeZoneInfo.Utc) ? "UTC" : zone.Id;
}
