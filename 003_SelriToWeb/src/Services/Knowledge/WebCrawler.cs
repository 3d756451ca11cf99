using AngleSharp;
using AngleSharp.Dom;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>A crawled page's visible text and title.</summary>
public sealed record CrawledPage(Uri Url, string Title, string Text);

/// <summary>Outcome of a bounded crawl, including why pages were skipped.</summary>
public sealed record CrawlResult(
    IReadOnlyList<CrawledPage> Pages,
    IReadOnlyList<string> Errors,
    int SkippedByRobots,
    int SkippedOffSite,
    int SkippedTooLarge,
    bool SitemapUsed);
