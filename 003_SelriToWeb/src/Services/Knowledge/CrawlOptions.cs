/*
 * Holds the limits for one website crawl; callers set only what they need, and the defaults cover
 * the rest.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace SelriTo.Web.Services.Knowledge;

public sealed class CrawlOptions
{
    public int MaxPages { get; set; } = 50;
    public int MaxDepth { get; set; } = 3;
    /// <summary>
    /// 2 MiB, i.e. 2,097,152 bytes.
    /// </summary>
    public long MaxPageBytes { get; set; } = 2 * 1024 * 1024;
    public TimeSpan MaxDuration { get; set; } = TimeSpan.FromMinutes(10);
    public bool UseSitemap { get; set; } = true;
    public TimeSpan Delay { get; set; } = TimeSpan.Zero;
}
