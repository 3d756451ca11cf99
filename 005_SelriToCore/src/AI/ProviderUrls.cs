namespace SelriTo.Core.AI;

/// <summary>Base addresses of AI providers.</summary>
public static class ProviderUrls
{
    /// <summary>
    /// The configured endpoint when it is an absolute http(s) URL, else <paramref name="fallback"/>;
    /// query and fragment dropped, always ending in "/" so relative paths ("embeddings",
    /// "api/embed") append to it instead of replacing its last segment.
    /// </summary>
    public static Uri Base(string? configured, string fallback)
    {
        var value = configured?.Trim();
        if (string.IsNullOrEmpty(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            uri = new Uri(fallback, UriKind.Absolute);
        var text = uri.GetLeftPart(UriPartial.Path);
        return new Uri(text.EndsWith('/') ? text : text + "/", UriKind.Absolute);
    }
}
