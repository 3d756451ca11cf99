/*
 * Builds and validates the parts of a Linear issue created from a support conversation. It
 * normalizes issue references, whether typed or pasted as URLs, maps priority names to Linear's
 * numeric scale, and composes a default title and a markdown description from the session and its
 * messages. The title and description each fall back through several sources and are cut to fixed
 * length caps. Sender names and message text pass through EscapeMarkdown before they are placed
 * into the description.
 */
using System.Text;
using System.Text.RegularExpressions;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Integrations.Linear;

public static partial class LinearRules
{
    public const int MaxTitleLength = 200;
    public const int MaxDescriptionLength = 8000;
    public const int ExcerptMessages = 12;
    const int MaxMessageChars = 500;

    /// <summary>
    /// The position in this list is the priority number, from index 0 "none" to 4 "low", and
    /// ParsePriority returns that index directly.
    /// </summary>
    public static readonly IReadOnlyList<string> Priorities =
        new[] { "none", "urgent", "high", "medium", "low" };

    /// <summary>
    /// The project key is one uppercase letter followed by up to nine letters or digits, then a
    /// number of up to seven digits, as in "ABC-12".
    /// </summary>
    [GeneratedRegex("^([A-Z][A-Z0-9]{0,9})-(\\d{1,7})$")]
    private static partial Regex IdentifierPattern();

    /// <summary>
    /// Lowercase keys are allowed here because case is normalized afterwards; the identifier must
    /// end the string or be followed by '/', '?' or '#'.
    /// </summary>
    [GeneratedRegex(@"/issue/([A-Za-z][A-Za-z0-9]{0,9}-\d{1,7})(?:/|$|\?|#)")]
    private static partial Regex IssueUrlPattern();

    /// <summary>
    /// Normalize an identifier or issue URL (e.g. https://linear.app/workspace/issue/ABC-12/title)
    /// to "ABC-12". Returns null if it does not look like a reference.
    /// </summary>
    public static string? NormalizeIdentifier(string input)
    {
        var raw = (input ?? "").Trim();
        // Blank input and input over 300 characters are rejected before any regex runs.
        if (raw.Length == 0 || raw.Length > 300) return null;

        // Only https URLs are searched for an issue path; any other input is treated as a bare
        // identifier, so "abc-12" becomes "ABC-12".
        if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var m = IssueUrlPattern().Match(raw);
            if (!m.Success) return null;
            raw = m.Groups[1].Value;
        }

        raw = raw.ToUpperInvariant();
        return IdentifierPattern().IsMatch(raw) ? raw : null;
    }

    /// <summary>Priority name -> Linear priority number (0 none .. 4 low), or null if unknown.</summary>
    public static int? ParsePriority(string? name)
    {
        // For example, " High " becomes "high", which is index 2.
        var idx = Priorities.ToList().IndexOf((name ?? "").Trim().ToLowerInvariant());
        return idx < 0 ? null : idx;
    }

    /// <summary>Map a conversation priority to a suggested Linear one (none when unknown).</summary>
    public static string DefaultPriority(string? conversationPriority)
    {
        var v = (conversationPriority ?? "").Trim().ToLowerInvariant();
        return Priorities.Contains(v) ? v : "none";
    }

    static string OneLine(string? s) =>
        Regex.Replace(s ?? "", @"\s+", " ").Trim();

    public static string DefaultTitle(SupportSession session, IEnumerable<SupportMessage> messages)
    {
        var title = OneLine(session.Question);
        if (title.Length == 0)
        {
            // As a fallback, the title uses the customer message with the lowest MessageId whose
            // text is not blank.
            title = OneLine(messages
                .OrderBy(m => m.MessageId)
                .FirstOrDefault(m => IsCustomer(session, m) && !string.IsNullOrWhiteSpace(m.Text))?.Text);
        }

        if (title.Length == 0)
            title = $"Conversation #{session.SessionId} with {(string.IsNullOrWhiteSpace(session.DisplayName) ? "a customer" : OneLine(session.DisplayName))}";

        if (title.Length > MaxTitleLength)
            title = title[..MaxTitleLength];
        return title;
    }

    /// <summary>
    /// A message counts as the customer's if its type says so, or if the session has a CustomerId
    /// and the sender matches it.
    /// </summary>
    static bool IsCustomer(SupportSession session, SupportMessage m) =>
        m.MsgType.Equals("customer", StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrEmpty(session.CustomerId) && m.SenderId == session.CustomerId);

    /// <summary>Escape Linear-rendered markdown so agent/customer text cannot inject links/images.</summary>
    public static string EscapeMarkdown(string text)
    {
        var sb = new StringBuilder(text.Length + 16);
        foreach (var ch in text)
        {
            if (ch is '<') { sb.Append("&lt;"); continue; }
            if (ch is '>') { sb.Append("&gt;"); continue; }
            // Backslash is in the set so that a backslash already in the text cannot cancel an
            // escape added here.
            if ("\\`*_[]()!|~".IndexOf(ch) >= 0) sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    public static string DefaultDescription(SupportSession session, IEnumerable<SupportMessage> messages, string? dashboardBase)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(dashboardBase))
        {
            sb.Append("From [SelriTo conversation #").Append(session.SessionId).Append("](")
              .Append(dashboardBase.TrimEnd('/')).Append("/dashboard/sessions?open=")
              .Append(session.SessionId).Append(')');
        }
        else
        {
            sb.Append("From SelriTo conversation #").Append(session.SessionId);
        }

        if (!string.IsNullOrWhiteSpace(session.DisplayName))
            sb.Append(" with ").Append(EscapeMarkdown(OneLine(session.DisplayName)));
        sb.Append(".\n\n");

        // This keeps the last ExcerptMessages non-blank messages in id order, which are the twelve
        // with the highest ids.
        var excerpt = messages
            .Where(m => !string.IsNullOrWhiteSpace(m.Text))
            .OrderBy(m => m.MessageId)
            .TakeLast(ExcerptMessages)
            .ToList();

        foreach (var m in excerpt)
        {
            var text = m.Text.Trim();
            // Long text is cut to 500 characters plus "..." before its whitespace is collapsed.
            if (text.Length > MaxMessageChars) text = text[..MaxMessageChars] + "...";
            var who = OneLine(m.Sender ?? "System");
            var line = $"> **{EscapeMarkdown(who)}**: {EscapeMarkdown(OneLine(text))}\n>\n";
            // The loop stops at the first line that would pass the cap minus a 20-character
            // margin, so every later message is left out.
            if (sb.Length + line.Length > MaxDescriptionLength - 20) break;
            sb.Append(line);
        }

        // This strips the trailing ">\n" quote line that the last entry leaves behind.
        var result = sb.ToString().TrimEnd('\n', '>').TrimEnd();
        if (result.Length > MaxDescriptionLength) result = result[..MaxDescriptionLength];
        return result;
    }
}
