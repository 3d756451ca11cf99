using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Util;

/// <summary>
/// One transcript line: a message or a private note, with its attachments.
/// Entries are ordered oldest first.
/// </summary>
public sealed record TranscriptEntry(DateTime AtUtc, string Who, string Text, bool IsNote,
    IReadOnlyList<ConversationAttachmentLink> Attachments);

/// <summary>
/// Conversation transcript text/HTML builder.
///
/// - Notes are included only when the caller passes them, and are labelled
///   [NOTE] in text and shown highlighted in HTML.
/// - Attachments are listed by name, as links only when a base URL is given.
/// - Person names and subjects go through <see cref="OneLine"/> so a newline in
///   a visitor-supplied value cannot break the header lines.
/// </summary>
public static class ConversationTranscript
{
    public static List<TranscriptEntry> Build(SupportSession session,
        IEnumerable<SupportMessage> messages, IEnumerable<ConversationNote> notes)
    {
        // A blank sender is shown as "System".
        var entries = messages.Select(m => new TranscriptEntry(
            m.MsgTime,
            string.IsNullOrWhiteSpace(m.Sender) ? "System" : m.Sender.Trim(),
            MessageText(m),
            false,
            ConversationAttachments.Find(m.Html, m.Text).ToList()))
            .ToList();
        if (notes != null)
            entries.AddRange(notes.Select(n => new TranscriptEntry(
                n.CreatedAt, n.AuthorName ?? n.AuthorId, n.Body, true,
                Array.Empty<ConversationAttachmentLink>())));
        // OrderBy is stable, so a message and a note with the same timestamp keep messages first.
        return entries.OrderBy(e => e.AtUtc).ToList();
    }

    private static readonly Regex Tags = new(@"<[^>]*>", RegexOptions.CultureInvariant);

    /// <summary>
    /// The message as plain text: the stored text when set, otherwise the HTML
    /// body with attachment anchors removed and its tags stripped - line breaks
    /// kept as breaks, so a multi-line message does not collapse into one line.
    /// </summary>
    public static string MessageText(SupportMessage m)
    {
        if (!string.IsNullOrWhiteSpace(m.Text))
            return m.Text.Trim();
        if (string.IsNullOrWhiteSpace(m.Html))
            return "";
        // Attachments are listed separately on the entry, so their anchors are removed here and
        // their link text does not appear twice.
        var html = ConversationAttachments.AnchorPattern.Replace(m.Html, "");
        html = html.Replace("<br>", "\n").Replace("<br/>", "\n").Replace("<br />", "\n");
        // Decoding comes after tag stripping, so an escaped "&lt;b&gt;" in the body ends up as
        // literal text instead of being stripped as a tag.
        return WebUtility.HtmlDecode(Tags.Replace(html, "")).Trim();
    }

    public static string Title(SupportSession s)
        => $"Conversation #{s.SessionId}"
        + (string.IsNullOrWhiteSpace(s.DisplayName) ? "" : $" with {OneLine(s.DisplayName)}");

    // Collapses a value to one line.
    public static string OneLine(string value)
        => string.Join(' ', value.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// <paramref name="baseUrl"/> makes attachment entries carry their full URL;
    /// when it is null only the attachment name is written.
    /// </summary>
    public static string ToText(SupportSession s, IReadOnlyList<TranscriptEntry> entries,
        TimeZoneInfo zone, bool includesNotes, string baseUrl)
    {
        var b = new StringBuilder();
        b.AppendLine(Title(s));
        b.AppendLine($"Started {Local(s.BeginTime, zone):yyyy-MM-dd HH:mm} ({ZoneName(zone)})  Status: {ConversationState.EffectiveStatus(s)}");
        if (!string.IsNullOrWhiteSpace(s.Email))
            b.AppendLine($"Email: {s.Email}");
        if (!string.IsNullOrWhiteSpace(s.Question))
            b.AppendLine($"Subject: {OneLine(s.Question)}");
        if (includesNotes)
            b.AppendLine("Includes private notes (agents only) - marked [NOTE].");
        // An empty list still gets the full header and this rule, followed by "(no messages)".
        b.AppendLine(new string('-', 60));
        foreach (var m in entries)
        {
            b.Append('[').Append(Local(m.AtUtc, zone).ToString("yyyy-MM-dd HH:mm")).Append("] ");
            if (m.IsNote)
                b.Append("[NOTE] ");
            b.Append(m.Who).Append(": ");
            // Newlines stay as breaks, but indented under the sender: every line of
            // a multi-line message otherwise begins at column 0 and reads as the
            // next [timestamp] entry.
            b.AppendLine(m.Text.Replace("\r\n", "\n").Replace("\n", "\n    "));
            foreach (var link in m.Attachments)
                b.AppendLine(baseUrl == null
                    ? $"    (attachment: {link.Name})"
                    : $"    (attachment: {link.Name} {baseUrl}{link.RelativeUrl})");
        }
        if (entries.Count == 0)
            b.AppendLine("(no messages)");
        return b.ToString();
    }

    public static string ToHtml(SupportSession s, IReadOnlyList<TranscriptEntry> entries,
        TimeZoneInfo zone, bool includesNotes, string baseUrl)
    {
        // Every variable value goes through E, so message, note and name text cannot add markup to
        // the page.
        static string E(string v) => WebUtility.HtmlEncode(v);

        var b = new StringBuilder();
        b.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(E(Title(s))).Append("</title></head>");
        b.Append("<body style=\"font-family: -apple-system, Segoe UI, Roboto, sans-serif; color: #1a1a1a; max-width: 760px;\">");
        b.Append("<h2 style=\"margin: 0 0 8px;\">").Append(E(Title(s))).Append("</h2>");
        b.Append("<p style=\"color: #6b7280; margin: 0 0 4px;\">Started ")
            .Append(E($"{Local(s.BeginTime, zone):yyyy-MM-dd HH:mm} ({ZoneName(zone)})"))
            .Append(" &middot; status ").Append(E(ConversationState.EffectiveStatus(s))).Append("</p>");
        if (!string.IsNullOrWhiteSpace(s.Question))
            b.Append("<p style=\"margin: 0 0 4px;\"><strong>Subject:</strong> ").Append(E(OneLine(s.Question))).Append("</p>");
        if (includesNotes)
            b.Append("<p style=\"color: #92400e; margin: 0 0 4px;\">Includes private notes (agents only), shown on a yellow background.</p>");
        b.Append("<hr style=\"border:0; border-top:1px solid #e5e7eb; margin:14px 0;\"/>");
        foreach (var m in entries)
        {
            b.Append(m.IsNote
                ? "<div style=\"margin:10px 0; background:#fffbeb; border:1px dashed #f59e0b; padding:6px 8px;\">"
                : "<div style=\"margin:10px 0;\">");
            b.Append("<div style=\"color:#6b7280; font-size:12px;\">")
                .Append(E(Local(m.AtUtc, zone).ToString("yyyy-MM-dd HH:mm")))
                .Append(" &middot; <strong>").Append(E(m.Who)).Append("</strong>")
                .Append(m.IsNote ? " &middot; private note" : "")
                .Append("</div>");
            // The text is HTML-encoded and keeps its newlines, and pre-wrap makes them show as
            // breaks.
            b.Append("<div style=\"white-space: pre-wrap;\">").Append(E(m.Text)).Append("</div>");
            foreach (var link in m.Attachments)
            {
                b.Append("<div style=\"font-size:13px;\">Attachment: ");
                if (baseUrl != null)
                    b.Append("<a href=\"").Append(E(baseUrl + link.RelativeUrl)).Append("\">")
                        .Append(E(link.Name)).Append("</a>");
                else
                    b.Append(E(link.Name));
                b.Append("</div>");
            }
            b.Append("</div>");
        }
        if (entries.Count == 0)
            b.Append("<p style=\"color:#6b7280;\">(no messages)</p>");
        b.Append("</body></html>");
        return b.ToString();
    }

    private static DateTime Local(DateTime utc, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);

    private static string ZoneName(TimeZoneInfo zone)
        => ReferenceEquals(zone, TimeZoneInfo.Utc) ? "UTC" : zone.Id;
}
