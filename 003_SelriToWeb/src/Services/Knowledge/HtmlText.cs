using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using SelriTo.Core.AI.Knowledge;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>A fetched page reduced to something the indexer can use: readable text, the
/// links it points at (for following by an admin crawl) and what its own markup says about
/// indexing — which the crawler must honour.</summary>
public sealed record HtmlPage(
    string Title,
    string Text,
    IReadOnlyList<Uri> Links,
    bool NoIndex,
    bool NoFollow);

/// <summary>
/// Pulls the readable text out of an HTML page — <b>markup-aware</b>, not the Wiki's
/// tag-stripping (which leaves the inside of &lt;script&gt; behind).
/// The page is parsed into a DOM and navigation, scripts, styles and forms are removed before
/// the text is read, so what is left is what a person would actually read on the page.
///
/// Also reads what the page <i>declares</i> for an indexing crawler — the standard
/// &lt;base&gt; element and its robots directives — because a crawler that ignores those is
/// impolite, and the answerer treats anything indexed as company reference, so a private or
/// excluded page must never arrive there.
/// </summary>
public static class HtmlText
{
    private static readonly string[] Junk =
    [
        "script", "style", "noscript", "template", "svg", "canvas", "iframe", "object", "embed",
        // Forms and widgets are interaction, not knowledge — and removing them keeps labels,
        // placeholders and button text out of the body.
        "form", "button", "select", "input", "textarea",
        "nav", "header", "footer", "aside",
        "[hidden]", "[aria-hidden=true]",
        "[role=navigation]", "[role=banner]", "[role=contentinfo]",
    ];

    // Block-level neighbours become a line break, so two paragraphs do not collide into one
    // token and the chunker's word-boundary behaviour stays meaningful.
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "section", "article", "main", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ul", "ol",
        "table", "tr", "blockquote", "pre", "dd", "dt", "dl", "figure", "figcaption", "details", "summary",
        "address", "hr",
    };

    /// <summary>Reads a fetched HTML page. Markup that will not parse cleanly simply yields
    /// less, because one badly-formed page must not stop a site's import.</summary>
    public static HtmlPage Extract(string html, Uri pageUri)
    {
        // A null page parses as an empty document, which gives an empty title, empty text and no
        // links.
        var doc = new HtmlParser().ParseDocument(html ?? string.Empty);

        // The page's own declared base is what relative links are meant against — a CMS page
        // served under a path prefix is the common case. Only an http(s) base is honoured.
        var baseUri = pageUri;
        var baseHref = doc.QuerySelector("base[href]")?.GetAttribute("href");
        if (!string.IsNullOrWhiteSpace(baseHref)
            && Uri.TryCreate(pageUri, baseHref.Trim(), out var declaredBase)
            && declaredBase.Scheme is "http" or "https")
        {
            baseUri = declaredBase;
        }

        // robots as indexing tools understand them: the shared robots meta name, or one
        // addressed to this crawler by name.
        var robots = string.Join(
            ",",
            doc.QuerySelectorAll("meta[name]")
                .Where(m => IsRobotsMetaName(m.GetAttribute("name")))
                .Select(m => m.GetAttribute("content") ?? ""))
            .ToLowerInvariant();
        // For example, content="NoIndex, Follow" lowers to "noindex, follow", so NoIndex is true
        // and NoFollow is false. A "none" sets both.
        var noIndex = robots.Contains("noindex") || robots.Contains("none");
        var noFollow = robots.Contains("nofollow") || robots.Contains("none");

        var links = new List<Uri>();
        // Links are read before the junk is removed, so links in navigation, headers and footers
        // are still returned.
        foreach (var a in doc.QuerySelectorAll("a[href]"))
        {
            var href = a.GetAttribute("href")?.Trim();
            if (string.IsNullOrEmpty(href) || href.StartsWith('#')) continue;
            // Only http(s) targets are kept; mailto:, tel: and javascript: links drop out here.
            if (Uri.TryCreate(baseUri, href, out var link) && link.Scheme is "http" or "https")
                links.Add(link);
            // The check runs after adding, so the list holds at most 2000 links.
            if (links.Count >= 2000) break;
        }

        var title = (doc.Title ?? "").Trim();
        // When there is no title, the first h1 stands in with its whitespace collapsed. It can
        // still come out empty.
        if (title.Length == 0) title = Squash(doc.QuerySelector("h1")?.TextContent);

        // The page's own content, when it has one; otherwise the whole body.
        var root = doc.QuerySelector("main") ?? doc.QuerySelector("[role=main]") ?? doc.QuerySelector("article")
                   ?? (IElement?)doc.Body;
        var text = string.Empty;
        if (root is not null)
        {
            foreach (var junk in Junk)
                foreach (var el in root.QuerySelectorAll(junk).ToList())
                    el.Remove();

            var sb = new System.Text.StringBuilder();
            Walk(root, sb);
            text = KnowledgeText.Normalize(sb.ToString());
        }
        return new HtmlPage(Truncate(title, 300), text, links, noIndex, noFollow);
    }

    private static void Walk(AngleSharp.Dom.INode node, System.Text.StringBuilder sb)
    {
        foreach (var child in node.ChildNodes)
        {
            // The check runs before each child, so the text can overshoot the limit by one text
            // node or subtree.
            if (sb.Length > 2_000_000) return; // a runaway page must not blow up the crawler or the embed budget
            if (child is AngleSharp.Dom.IText t) { sb.Append(t.Data); continue; }
            if (child is not IElement el) continue;

            var tag = el.LocalName;
            if (tag == "br") { sb.Append('\n'); continue; }
            var block = Blocks.Contains(tag);
            if (block) sb.Append("\n\n");
            else if (tag == "td" || tag == "th") sb.Append(' ');
            Walk(el, sb);
            if (block) sb.Append("\n\n");
        }
    }

    private static string Squash(string? s) =>
        string.Join(' ', (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Is this meta name one whose content addresses indexing crawlers?
    /// The shared <c>robots</c> name or one naming this crawler, compared case-insensitively and
    /// exactly — never by prefix, so a script's own <c>robots-checker</c> never counts.</summary>
    internal static bool IsRobotsMetaName(string? name)
    {
        var n = (name ?? "").Trim();
        return n.Equals("robots", StringComparison.OrdinalIgnoreCase)
               || SelriTo.Core.AI.Knowledge.RobotsRules.UserAgents
                   .Any(a => n.Equals(a, StringComparison.OrdinalIgnoreCase));
    }
}
