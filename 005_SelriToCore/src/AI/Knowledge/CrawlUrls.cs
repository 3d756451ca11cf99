namespace SelriTo.Core.AI.Knowledge;

/// <summary>The URL rules of the website crawler: which addresses it reads and which count as
/// the same site.</summary>
public static class CrawlUrls
{
    /// <summary>
    /// The form a URL is queued and remembered in: http(s) only, no fragment, no user info, an
    /// explicit "/" path. Null for any other kind of address.
    /// </summary>
    public static Uri? Normalize(Uri? url)
    {
        if (url is not { IsAbsoluteUri: true } || url.Scheme is not ("http" or "https") || string.IsNullOrEmpty(url.Host))
            return null;
        var builder = new UriBuilder(url) { Fragment = "", UserName = "", Password = "" };
        if (url.IsDefaultPort) builder.Port = -1;
        if (builder.Path.Length == 0) builder.Path = "/";
        return builder.Uri;
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is on the crawl's site: the same host (a leading
    /// "www." aside, in either direction) and port; http and https count as one site.
    /// </summary>
    public static bool SameSite(Uri root, Uri candidate)
    {
        static string Host(Uri u) => u.IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.IdnHost[4..] : u.IdnHost;
        return string.Equals(Host(root), Host(candidate), StringComparison.OrdinalIgnoreCase)
               && (root.Port == candidate.Port || root.IsDefaultPort && candidate.IsDefaultPort);
    }
}
