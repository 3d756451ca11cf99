/*
 * Turns article Markdown into HTML or into plain text. ToHtml normalises the input into lines, and
 * RenderBlocks walks them with one index, sorting each run into a fence, heading, rule, quote,
 * list, table or paragraph. Quotes and list items are rendered by recursion, with depth capped at
 * 8. Inline renders the text inside a block: code, escapes, links and images become numbered slots
 * bracketed by control characters, the remaining text is HTML-encoded and given emphasis, and the
 * slots are then filled back in. ToPlainText removes the same syntax line by line without building
 * any HTML.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SelriTo.Core.HelpCenter;

/// <summary>
/// The article Markdown renderer shared by the public help center, the widget and the
/// dashboard's preview. Markdown is data: any HTML typed into an article is shown as text, and
/// only http(s), mailto and same-site link targets become links.
/// Covers headings, paragraphs, emphasis, code, quotes, lists (nested by indentation), tables,
/// rules, links and images.
/// </summary>
public static partial class HelpCenterMarkdown
{
    /// <summary>
    /// SlotStart and SlotEnd bracket a slot's index, and HardBreak marks a forced line break. Lines
    /// turns any of these characters in the input into spaces, so only Inline ever produces them.
    /// </summary>
    private const char SlotStart = '\u0001', SlotEnd = '\u0002', HardBreak = '\u0003';

    /// <summary>
    /// Group 1 is the run of hashes, whose length is the level, and group 2 is the text without any
    /// closing hashes. For example, "## Setup ##" gives level 2 and "Setup".
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})[ \t]+(.*?)(?:[ \t]+#+)?[ \t]*$")] private static partial Regex Heading();
    /// <summary>
    /// Matches three or more of one character (*, - or _), optionally spaced, after at most three
    /// leading spaces. RenderBlocks tests this before ListItem, so "- - -" becomes a rule rather
    /// than a list.
    /// </summary>
    [GeneratedRegex(@"^[ ]{0,3}(?:(?:\*[ \t]*){3,}|(?:-[ \t]*){3,}|(?:_[ \t]*){3,})$")] private static partial Regex Rule();
    /// <summary>
    /// Group 1 is the indentation, group 2 a bullet, group 3 a number followed by "." or ")", and
    /// group 4 the content. The number is capped at nine digits, so it always fits the int.TryParse
    /// in RenderList.
    /// </summary>
    [GeneratedRegex(@"^([ \t]*)(?:([-*+])|(\d{1,9})[.)])[ \t]+(.*)$")] private static partial Regex ListItem();
    /// <summary>
    /// Matches a table delimiter row such as "|:--|--:|": dashed cells with optional alignment
    /// colons.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*\|?[ \t]*:?-+:?[ \t]*(\|[ \t]*:?-+:?[ \t]*)*\|?[ \t]*$")] private static partial Regex TableRule();
    /// <summary>
    /// The closing backtick run must be the same length as the opening one, so "``a`b``" is a
    /// single span.
    /// </summary>
    [GeneratedRegex(@"(`+)(.+?)\1")] private static partial Regex CodeSpan();
    [GeneratedRegex(@"\\([\\`*_{}\[\]()#+\-.!|~<>])")] private static partial Regex Escaped();
    /// <summary>
    /// Group 1 is the alt text and group 2 a URL without spaces or ")"; any quoted title is matched
    /// and then dropped.
    /// </summary>
    [GeneratedRegex(@"!\[([^\]]*)\]\(\s*([^\s)]+)(?:\s+""[^""]*"")?\s*\)")] private static partial Regex Image();
    [GeneratedRegex(@"\[([^\]]+)\]\(\s*([^\s)]+)(?:\s+""[^""]*"")?\s*\)")] private static partial Regex Link();
    [GeneratedRegex(@"<((?:https?://|mailto:)[^\s<>]+)>")] private static partial Regex AutoLink();
    [GeneratedRegex(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1")] private static partial Regex Strong();
    /// <summary>
    /// Group 1 holds *text* and group 2 holds _text_. Word characters on either side block a match,
    /// so snake_case names and "2*3*4" stay as written.
    /// </summary>
    [GeneratedRegex(@"(?<![\w*])\*(?=\S)(.+?)(?<=\S)\*(?![\w*])|(?<!\w)_(?=\S)(.+?)(?<=\S)_(?!\w)")] private static partial Regex Em();
    [GeneratedRegex(@"~~(?=\S)(.+?)(?<=\S)~~")] private static partial Regex Strike();
    [GeneratedRegex("\u0001(\\d+)\u0002")] private static partial Regex Slot();
    /// <summary>
    /// Two or more spaces before a newline, or a backslash before one, force a line break.
    /// </summary>
    [GeneratedRegex(@" {2,}\n|\\\n")] private static partial Regex LineBreak();

    /// <summary>Safe HTML for an article body.</summary>
    public static string ToHtml(string? markdown)
    {
        var sb = new StringBuilder();
        RenderBlocks(Lines(markdown), sb, 0);
        return sb.ToString();
    }

    /// <summary>The readable text of an article body, without Markdown syntax — for search,
    /// excerpts and the chatbot's knowledge.</summary>
    public static string ToPlainText(string? markdown)
    {
        var sb = new StringBuilder();
        foreach (var raw in Lines(markdown))
        {
            var line = raw.Trim();
            // Drops fence lines, rules and table delimiter rows, while the text between fences is
            // kept. && binds tighter than ||, so the dash check applies only to TableRule.
            if (line.StartsWith("```") || line.StartsWith("~~~") || Rule().IsMatch(line) || TableRule().IsMatch(line) && line.Contains('-'))
                continue;
            // Strips any number of leading quote markers, so ">> text" becomes "text".
            line = Regex.Replace(line, @"^(?:>[ \t]?)+", "");
            if (Heading().Match(line) is { Success: true } h) line = h.Groups[2].Value;
            if (ListItem().Match(line) is { Success: true } li) line = li.Groups[4].Value;
            line = Image().Replace(line, "$1");
            line = Link().Replace(line, "$1");
            line = AutoLink().Replace(line, "$1");
            // Strong runs before Strike, and both run before Em, so "**" is consumed before single
            // "*" is tried.
            line = Strike().Replace(Strong().Replace(line, "$2"), "$1");
            line = Em().Replace(line, m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            line = Escaped().Replace(line.Replace("`", ""), "$1");
            // Every line that contains a pipe is read as a table row, and its cells are joined
            // with two spaces.
            if (line.Contains('|')) line = string.Join("  ", line.Trim('|').Split('|').Select(c => c.Trim()));
            sb.Append(line).Append('\n');
        }
        // Runs of blank lines collapse to a single blank line.
        return Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Converts CRLF and CR to LF and each tab to one space, so a tab counts as one column of
    /// indentation. Null or empty input yields one empty line and so empty output.
    /// </summary>
    private static List<string> Lines(string? markdown) =>
        (markdown ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ')
            .Replace(SlotStart, ' ').Replace(SlotEnd, ' ').Replace(HardBreak, ' ').Split('\n').ToList();

    /// <summary>
    /// Every branch advances i before the loop repeats. depth caps how deep quotes and list items
    /// can nest.
    /// </summary>
    private static void RenderBlocks(List<string> lines, StringBuilder sb, int depth)
    {
        var i = 0;
        while (i < lines.Count)
        {
            var line = lines[i];
            var trimmed = line.Trim();
            if (trimmed.Length == 0) { i++; continue; }

            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                // The fence is only its first three characters, so a block closes at the next line
                // that starts with the same three; a line such as "```js" also closes it. An
                // unclosed fence runs to the end of the text.
                var fence = trimmed[..3];
                var code = new List<string>();
                for (i++; i < lines.Count && !lines[i].Trim().StartsWith(fence); i++) code.Add(lines[i]);
                i++;
                // Code is encoded but never passed to Inline, so Markdown inside a code block
                // stays literal.
                sb.Append("<pre><code>").Append(Enc(string.Join("\n", code))).Append("</code></pre>\n");
                continue;
            }
            if (Heading().Match(trimmed) is { Success: true } h)
            {
                var level = h.Groups[1].Length;
                sb.Append($"<h{level}>").Append(Inline(h.Groups[2].Value)).Append($"</h{level}>\n");
                i++;
                continue;
            }
            // The untrimmed line is tested so that the regex's limit of three leading spaces
            // applies.
            if (Rule().IsMatch(line)) { sb.Append("<hr>\n"); i++; continue; }
            if (trimmed.StartsWith('>'))
            {
                var quote = new List<string>();
                // Takes consecutive lines that start with ">" and strips one ">" and one following
                // space from each. Deeper markers remain, so the recursive call builds nested
                // quotes. A line without ">" ends the quote.
                for (; i < lines.Count && lines[i].TrimStart().StartsWith('>'); i++)
                {
                    var q = lines[i].TrimStart()[1..];
                    quote.Add(q.StartsWith(' ') ? q[1..] : q);
                }
                sb.Append("<blockquote>\n");
                // Past depth 8, the quote is written empty.
                if (depth < 8) RenderBlocks(quote, sb, depth + 1);
                sb.Append("</blockquote>\n");
                continue;
            }
            if (ListItem().Match(line) is { Success: true } item)
            {
                i = RenderList(lines, i, item, sb, depth);
                continue;
            }
            // A table needs a pipe in the header line and a delimiter row directly below it. Body
            // rows continue until a blank line or a line with no pipe, and each row writes as many
            // cells as it has.
            if (trimmed.Contains('|') && i + 1 < lines.Count && TableRule().IsMatch(lines[i + 1]) && lines[i + 1].Contains('-'))
            {
                sb.Append("<table>\n<thead><tr>");
                foreach (var cell in Cells(trimmed)) sb.Append("<th>").Append(Inline(cell)).Append("</th>");
                sb.Append("</tr></thead>\n<tbody>\n");
                for (i += 2; i < lines.Count && lines[i].Trim().Length > 0 && lines[i].Contains('|'); i++)
                {
                    sb.Append("<tr>");
                    foreach (var cell in Cells(lines[i].Trim())) sb.Append("<td>").Append(Inline(cell)).Append("</td>");
                    sb.Append("</tr>\n");
                }
                sb.Append("</tbody>\n</table>\n");
                continue;
            }

            var para = new List<string>();
            for (; i < lines.Count && lines[i].Trim().Length > 0; i++)
            {
                var t = lines[i].Trim();
                // The first line is always taken, which guarantees progress. Later lines that
                // begin a quote, fence, heading, rule or list item end the paragraph.
                if (para.Count > 0 && (t.StartsWith('>') || t.StartsWith("```") || t.StartsWith("~~~")
                    || Heading().IsMatch(t) || Rule().IsMatch(lines[i]) || ListItem().IsMatch(lines[i])))
                    break;
                para.Add(lines[i].TrimStart());
            }
            // Lines are joined with "\n" so that Inline's LineBreak can find trailing spaces or a
            // backslash at the end of a line.
            sb.Append("<p>").Append(Inline(string.Join("\n", para))).Append("</p>\n");
        }
    }

    /// <summary>One list from <paramref name="start"/>: items of the same kind at the same
    /// indentation; deeper-indented lines belong to the item above and are rendered as blocks
    /// of their own (so a nested list nests). Returns the index after the list.</summary>
    private static int RenderList(List<string> lines, int start, Match first, StringBuilder sb, int depth)
    {
        // The list is ordered when the first item has a number, and it stays one kind at one
        // indentation. An item of the other kind, or at a smaller indentation, ends the list.
        var indent = first.Groups[1].Length;
        var ordered = first.Groups[3].Success;
        var tag = ordered ? "ol" : "ul";
        sb.Append('<').Append(tag);
        // A start attribute is written only when the first number is not 1; for example, "3."
        // gives start="3".
        if (ordered && int.TryParse(first.Groups[3].Value, out var n) && n != 1) sb.Append($" start=\"{n}\"");
        sb.Append(">\n");
        var i = start;
        while (i < lines.Count && ListItem().Match(lines[i]) is { Success: true } m
               && m.Groups[1].Length == indent && m.Groups[3].Success == ordered)
        {
            var content = new List<string> { m.Groups[4].Value };
            for (i++; i < lines.Count; i++)
            {
                var l = lines[i];
                var lead = l.Length - l.TrimStart().Length;
                if (l.Trim().Length == 0)
                {
                    // A blank line continues the item only when indented text follows it.
                    if (i + 1 < lines.Count && lines[i + 1].Trim().Length > 0 && lines[i + 1].Length - lines[i + 1].TrimStart().Length > indent)
                    { content.Add(""); continue; }
                    break;
                }
                // Strips at most indent+2 columns. With indent 0, "    - sub" (lead 4) becomes "
                // - sub" and "  - sub" (lead 2) becomes "- sub", and the recursive call renders
                // either as a nested list.
                if (lead > indent) content.Add(l[Math.Min(lead, indent + 2)..]);
                else if (ListItem().IsMatch(l) || l.TrimStart().StartsWith('>') || Heading().IsMatch(l.Trim())) break;
                else content.Add(l.TrimStart());
            }
            var inner = new StringBuilder();
            if (depth < 8) RenderBlocks(content, inner, depth + 1);
            var html = inner.ToString().TrimEnd('\n');
            // A one-paragraph item is written without its <p>, as lists usually are.
            if (html.StartsWith("<p>") && html.EndsWith("</p>") && html.IndexOf("<p>", 3, StringComparison.Ordinal) < 0)
                html = html[3..^4];
            sb.Append("<li>").Append(html).Append("</li>\n");
            // A single blank line followed by a sibling item of the same indentation and kind is
            // skipped, so both items stay in one list.
            if (i < lines.Count && lines[i].Trim().Length == 0 && i + 1 < lines.Count && ListItem().Match(lines[i + 1]) is { Success: true } next
                && next.Groups[1].Length == indent && next.Groups[3].Success == ordered)
                i++;
        }
        sb.Append("</").Append(tag).Append(">\n");
        return i;
    }

    /// <summary>
    /// Removes the outer pipes and splits only at unescaped pipes. For example, "| a | b\|c |"
    /// gives "a" and "b\|c", and Inline's Escaped step then shows the second cell as "b|c".
    /// </summary>
    private static IEnumerable<string> Cells(string row)
    {
        if (row.StartsWith('|')) row = row[1..];
        if (row.EndsWith('|') && !row.EndsWith("\\|")) row = row[..^1];
        return Regex.Split(row, @"(?<!\\)\|").Select(c => c.Trim());
    }

    /// <summary>Inline Markdown to HTML. Code, escapes, links and images are set aside as slots
    /// first, so the text around them can be encoded and given emphasis safely.</summary>
    private static string Inline(string text)
    {
        var slots = new List<string>();
        // Stores the HTML and returns its index bracketed by the slot markers, so emphasis and
        // encoding pass over it untouched.
        string Hold(string html) { slots.Add(html); return $"{SlotStart}{slots.Count - 1}{SlotEnd}"; }

        text = LineBreak().Replace(text, HardBreak.ToString());
        // Code spans are held first, so links, escapes and emphasis inside backticks are not
        // parsed.
        text = CodeSpan().Replace(text, m => Hold("<code>" + Enc(m.Groups[2].Value.Trim()) + "</code>"));
        text = Escaped().Replace(text, m => Hold(Enc(m.Groups[1].Value)));
        // Images are handled before links because "![a](u)" also contains "[a](u)". A refused URL
        // leaves only the encoded alt text, and slot markers are removed from an accepted alt
        // attribute.
        text = Image().Replace(text, m => Hold(SafeUrl(m.Groups[2].Value, image: true) is { } src
            ? $"<img src=\"{Enc(src)}\" alt=\"{Enc(Slot().Replace(m.Groups[1].Value, ""))}\" loading=\"lazy\">"
            : Enc(m.Groups[1].Value)));
        // Only the opening and closing tags are held; the link text stays in place so it is
        // encoded and can take emphasis. A refused URL leaves just the text.
        text = Link().Replace(text, m => SafeUrl(m.Groups[2].Value, image: false) is { } href
            ? Hold($"<a href=\"{Enc(href)}\" rel=\"nofollow noopener\">") + m.Groups[1].Value + Hold("</a>")
            : m.Groups[1].Value);
        text = AutoLink().Replace(text, m => Hold($"<a href=\"{Enc(m.Groups[1].Value)}\" rel=\"nofollow noopener\">{Enc(m.Groups[1].Value)}</a>"));

        // The slot markers are control characters that HtmlEncode does not replace, so they
        // survive encoding intact.
        text = Enc(text);
        text = Strong().Replace(text, "<strong>$2</strong>");
        text = Em().Replace(text, m => "<em>" + (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) + "</em>");
        text = Strike().Replace(text, "<del>$1</del>");
        text = text.Replace(HardBreak.ToString(), "<br>\n");
        // Held HTML can itself contain markers: for example, the alt text kept after a refused
        // image URL may carry a code span's slot. Replacement therefore repeats, up to three
        // passes, and an index outside the list becomes empty.
        for (var pass = 0; pass < 3 && text.Contains(SlotStart); pass++)
            text = Slot().Replace(text, m => int.TryParse(m.Groups[1].Value, out var k) && k < slots.Count ? slots[k] : "");
        return text;
    }

    /// <summary>A link or image target that cannot run script: http(s), mailto (links only),
    /// a same-site path, a fragment, or a relative path without a scheme. Null otherwise.</summary>
    private static string? SafeUrl(string url, bool image)
    {
        // Angle brackets are trimmed so that "<url>" inside the parentheses is accepted.
        url = url.Trim().Trim('<', '>');
        if (url.Length == 0 || url.Length > 2000 || url.Any(char.IsControl)) return null;
        // Protocol-relative targets such as "//host" and any backslash are refused.
        if (url.StartsWith("//") || url.Contains('\\')) return null;
        var colon = url.IndexOf(':');
        var slash = url.IndexOfAny(new[] { '/', '?', '#' });
        if (colon < 0 || slash >= 0 && slash < colon) return url;
        return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
               || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || !image && url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
            ? url : null;
    }

    private static string Enc(string s) => WebUtility.HtmlEncode(s);
}
