using System.Xml;

namespace SelriTo.Core.AI.Knowledge;

/// <summary>
/// Reads a sitemap (<c>&lt;urlset&gt;</c>) or a sitemap index (<c>&lt;sitemapindex&gt;</c>):
/// the page addresses and the further sitemaps it lists. DTDs are refused, so an entity trick
/// cannot read local files or expand without bound; a malformed file yields what was read
/// before the fault.
/// </summary>
public sealed class SitemapXml
{
    private const int MaxSitemaps = 50;

    public List<string> Pages { get; } = new();
    public List<string> Sitemaps { get; } = new();

    /// <summary>Reads at most <paramref name="maxPages"/> page entries.</summary>
    public static SitemapXml Parse(string? xml, int maxPages)
    {
        var result = new SitemapXml();
        if (string.IsNullOrWhiteSpace(xml)) return result;
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            var inSitemap = false;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                if (reader.LocalName == "sitemap") inSitemap = true;
                else if (reader.LocalName == "url") inSitemap = false;
                else if (reader.LocalName == "loc")
                {
                    var loc = reader.ReadElementContentAsString().Trim();
                    if (loc.Length == 0) continue;
                    if (inSitemap) { if (result.Sitemaps.Count < MaxSitemaps) result.Sitemaps.Add(loc); }
                    else if (result.Pages.Count < maxPages) result.Pages.Add(loc);
                    else break;
                }
            }
        }
        catch (XmlException) { }
        return result;
    }
}
