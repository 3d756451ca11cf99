using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SelriTo.Web.Integrations.Linear;

public static partial class LinearRules
{
    public const int MaxTitleLength = 200;
    public const int MaxDescriptionLength = 8000;
    public const int ExcerptMessages = 12;
    private const int MaxMessageChars = 500;

    /*
     * Issue identifiers are TEAMKEY-NUMBER (CX-196). The console accepts the reference itself or a
     * pasted Linear URL, but Linear's API only understands the normalized form, and everything stored
     * or shown is normalized so CX-196, cx-196, and the url linear.app/team/issue/cx-196/slug all look
     * identical and every dropdown can rely on a single canonical string.
     */
    [System.Text.RegularExpressions.GeneratedRegex("^([A-Z][A-Z0-9]{0,9})-(\\d{1,7})$")]
    private static partial System.Text.RegularExpressions.Regex IdentifierPattern();

    [System.Text.RegularExpressions.GeneratedRegex("/issue/([A-Za-z][A-Za-z0-9]{0,9}-\\d{1,7})(?:/|$|\\?|#)")]
    private static partial System.Text.RegularExpressions.Regex IssueUrlPattern();

    public static string? NormalizeIdentifier(string? input)
    {
        var value = (input ?? "").Trim();
        if (value.Length == 0 || value.Length > 300)
            return null;

        // A URL whose path has no issue segment falls through unchanged and fails the identifier
        // pattern, returning null.
        if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var fromUrl = IssueUrlPattern().Match(value);
            if (fromUrl.Success)
                value = fromUrl.Groups[1].Value;
        }

        // Uppercasing after URL extraction lets a lowercase URL segment such as "cx-196" normalize
        // to "CX-196".
        value = value.ToUpperInvariant();
        return IdentifierPattern().IsMatch(value) ? value : null;
    }

    /// <summary>
    /// The order is the numeric priority: ParsePriority gives none=0, urgent=1 and low=4.
    /// Reordering changes every stored value.
    /// </summary>
    public static readonly IReadOnlyList<string> Priorities = ["none", "urgent", "high", "medium", "low"];

    public static int? ParsePriority(string? name)
    {
        var list = Priorities.ToList();
        var idx = list.IndexOf((name ?? "").Trim().ToLowerInvariant());
        return idx < 0 ? null : idx;
    }

    public static string DefaultPriority(string? conversationPriority)
    {
        var p = (conversationPriority ?? "").Trim().ToLowerInvariant();
        return Priorities.Contains(p) ? p : "none";
    }

    private static string OneLine(string? s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", " ").Trim();

    public static string DefaultTitle(SelriTo.Core.Domain.SupportSession session, IEnumerable<SelriTo.Core.Domain.SupportMessage> messages)
    {
        var title = OneLine(session.Question);
        if (title.Length == 0)
        {
            // Uses the earliest customer message by MessageId when the session has no question.
            var first = messages.OrderBy(m => m.MessageId)
                .FirstOrDefault(m => IsCustomer(session, m) && !string.IsNullOrWhiteSpace(m.Text))
                ?.Text;
            title = OneLine(first);
        }
        if (title.Length == 0)
            title = $"Conversation #{session.SessionId} with {(string.IsNullOrWhiteSpace(session.DisplayName) ? "a customer" : OneLine(session.DisplayName))}";
        // Truncates without an ellipsis.
        return title.Length <= MaxTitleLength ? title : title[..MaxTitleLength];
    }

    private static bool IsCustomer(SelriTo.Core.Domain.SupportSession session, SelriTo.Core.Domain.SupportMessage m) =>
        m.MsgType.Equals("customer", StringComparison.OrdinalIgnoreCase) ||
        (!string.IsNullOrEmpty(session.CustomerId) && m.SenderId == session.CustomerId);

    /*
     * Linear renders markdown, not HTML. Escape the characters that would otherwise reformat the
     * transcript (a stray _ or * would italicize part of it) while keeping the line breaks.
     */
    public static string EscapeMarkdown(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length + 16);
        foreach (var c in text)
        {
            switch (c)
            {
                // Angle brackets become entities rather than backslash escapes, so text is never
                // read as HTML.
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '\\' or '`' or '*' or '_' or '[' or ']' or '(' or ')' or '!' or '|' or '~':
                    sb.Append('\\').Append(c);
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    public static string DefaultDescription(SelriTo.Core.Domain.SupportSession session, IEnumerable<SelriTo.Core.Domain.SupportMessage> messages, string? dashboardBase)
    {
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(dashboardBase))
            sb.Append("From [SelriTo conversation #").Append(session.SessionId).Append("](").Append(dashboardBase.TrimEnd('/')).Append("/dashboard/sessions?open=").Append(session.SessionId).Append(')');
        else
            sb.Append("From SelriTo conversation #").Append(session.SessionId);

        if (!string.IsNullOrWhiteSpace(session.DisplayName))
            sb.Append(" with ").Append(EscapeMarkdown(OneLine(session.DisplayName)));
        sb.Append(".\n\n");

        // Ordering before TakeLast keeps the latest 12 non-blank messages, oldest first.
        var excerpt = messages.Where(m => !string.IsNullOrWhiteSpace(m.Text))
            .OrderBy(m => m.MessageId)
            .TakeLast(ExcerptMessages)
            .ToList();

        foreach (var m in excerpt)
        {
            var body = m.Text!.Trim();
            // The 500-character cut is taken before escaping, so the escaped body can be longer.
            if (body.Length > MaxMessageChars)
                body = body[..MaxMessageChars] + "...";
            var line = $"> **{EscapeMarkdown(OneLine(m.Sender ?? "System"))}**: {EscapeMarkdown(OneLine(body))}\n>\n";
            // Stops at the first message that would overflow, keeping 20 characters of headroom.
            // Later, shorter messages are dropped too, so the quote stays contiguous.
            if (sb.Length + line.Length > MaxDescriptionLength - 20)
                break;
            sb.Append(line);
        }

        // Strips the blank "\n>" quote line left after the last message. Escaping turns any
        // literal '>' into "&gt;", so this trim never eats message text. With no excerpt, only the
        // header up to "." remains.
        var result = sb.ToString().TrimEnd('\n', '>').TrimEnd();
        return result.Length <= MaxDescriptionLength ? result : result[..MaxDescriptionLength];
    }
}

/* Discovery and issue shapes for the link-an-existing-issue picker. */
public sealed record LinearTeam(string Id, string Name, string Key);

public sealed record LinearIssue(
    string Id,
    string Identifier,
    string Title,
    string Url,
    string? StateName,
    string? StateType,
    string? StateColor,
    int? Priority);
