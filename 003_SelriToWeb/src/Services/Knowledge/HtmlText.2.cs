using AngleSharp.Dom;
using SelriTo.Core.AI.Knowledge;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>One web page reduced to title + readable text + the links found on it.</summary>
public sealed record HtmlPage(string Title, string Text, IReadOnlyList<Uri> Links,
    bool RobotsNoIndex, bool RobotsNoFollow);

public static class HtmlText
{
    // Leftovers of navigation / chrome that would pollute every chunk if kept. (Inline markup —
    // <a>, <b>, <span> — is unwrapped by the walk.)
    private static readonly string[] Junk =
    {
        "script", "style", "noscript", "template", "svg", "canvas", "iframe", "object", "embed",
        "form", "button", "select", "input", "textarea", "nav", "header", "footer", "aside",
        "[hidden]", "[aria-hidden=true]", "[role=navigation]", "[role=banner]", "[role=contentinfo]",
    };

    // Block-level elements — each one gets a paragraph break so headings, list items and
    // paragraphs stay separable when the text is chunked.
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "section", "article", "main", "h1", "h2", "h3", "h4", "h5", "h6",
        "li", "ul", "ol", "table", "tr", "blockquote", "pre", "dd", "dt", "dl", "figure",
        "figcaption", "details", "summary", "address", "hr",
    };

    /// <summary>Parses an HTML document. <paramref name="pageUri"/> is used to resolve links and a
    /// declared &lt;base&gt; href.</summary>
    public static HtmlPage Extract(string html, Uri pageUri)
    {
        // A null input parses as an empty document, so an empty page yields empty text rather than
        // throwing.
        var document = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(html ?? string.Empty);

        Uri baseUri = pageUri;
        var declaredBase = document.QuerySelector("base[href]")?.GetAttribute("href");
        // A declared base is honoured only if it resolves to http or https; otherwise links
        // resolve against the page URL itself.
        if (!string.IsNullOrWhiteSpace(declaredBase)
            && Uri.TryCreate(pageUri, declaredBase.Trim(), out var resolvedBase)
            && (resolvedBase.Scheme == Uri.UriSchemeHttp || resolvedBase.Scheme == Uri.UriSchemeHttps))
        {
            baseUri = resolvedBase;
        }

        // ---- robots (<meta name="robots"> and its bot-specific siblings) ----
        var robots = string.Join(",", document.QuerySelectorAll("meta[name]")
            .Where(m => IsRobotsMetaName(m.GetAttribute("name")))
            .Select(m => m.GetAttribute("content") ?? ""))
            .ToLowerInvariant();
        // "none" is the robots shorthand for noindex plus nofollow, so it sets both flags.
        bool noIndex = robots.Contains("noindex") || robots.Contains("none");
        bool noFollow = robots.Contains("nofollow") || robots.Contains("none");

        // ---- links, resolved against the page URL ----
        var links = new List<Uri>();
        foreach (var anchor in document.QuerySelectorAll("a[href]"))
        {
            var href = anchor.GetAttribute("href")?.Trim();
            // Fragment-only links point back into this same page, so following them would only
            // refetch it.
            if (string.IsNullOrEmpty(href) || href.StartsWith('#')) continue;
            if (!Uri.TryCreate(baseUri, href, out var target)) continue;
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) continue;
            // Links past 2,000 are dropped silently, which bounds memory on link-farm pages; every
            // anchor is still parsed.
            if (links.Count < 2_000) links.Add(target);
        }

        // ---- title ----
        var title = (document.Title ?? "").Trim();
        // Falls back to the first h1 when the title element is missing or blank, with its
        // whitespace runs collapsed to single spaces.
        if (title.Length == 0) title = Squash(document.QuerySelector("h1")?.TextContent);

        // ---- body text: prefer an explicit main content region, else the whole body ----
        var root = (IElement?)document.QuerySelector("main")
            ?? document.QuerySelector("[role=main]")
            ?? document.QuerySelector("article")
            ?? (IElement?)document.Body;

        var text = string.Empty;
        if (root is not null)
        {
            // Junk is removed before the walk so its text never reaches the StringBuilder. ToList
            // snapshots the matches because removing nodes while iterating a live query would skip
            // some.
            foreach (var selector in Junk)
                foreach (var junk in root.QuerySelectorAll(selector).ToList())
                    junk.Remove();

            var sb = new System.Text.StringBuilder();
            Walk(root, sb);
            text = KnowledgeText.Normalize(sb.ToString());
        }

        return new HtmlPage(Truncate(title, 300), text, links, noIndex, noFollow);
    }

    private static void Walk(INode node, System.Text.StringBuilder sb)
    {
        foreach (var child in node.ChildNodes)
        {
            // The cap is checked per child, so output can run past 2,000,000 by one text node or
            // block marker; deeper recursion levels stop as well.
            if (sb.Length > 2_000_000) return; // a single page can't be worth more than this

            switch (child)
            {
                case IText text:
                    sb.Append(text.Data);
                    break;
                case IElement el:
                    var name = el.LocalName;
                    // A br is a line break inside a block, not a paragraph break, so it gets one
                    // newline.
                    if (name == "br") { sb.Append('\n'); break; }

                    var block = Blocks.Contains(name);
                    if (block) sb.Append("\n\n");
                    else if (name == "td" || name == "th") sb.Append(' ');

                    Walk(el, sb);

                    // Closing break too, so text after the block starts a new paragraph. Stacked
                    // breaks are left to KnowledgeText.Normalize to collapse.
                    if (block) sb.Append("\n\n");
                    break;
            }
        }
    }

    private static string Squash(string? s) => string.Join(' ', (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string Truncate(string s, int max) => s.Length > max ? s[..max] : s;

    internal static bool IsRobotsMetaName(string? name)
    {
        // Matching is trimmed and case-insensitive, covering "robots" and each bot-specific name
        // in RobotsRules.UserAgents.
        var n = (name ?? "").Trim();
        return n.Equals("robots", StringComparison.OrdinalIgnoreCase)
            || RobotsRules.UserAgents.Any(a => n.Equals(a, StringComparison.OrdinalIgnoreCase));
    }
}
