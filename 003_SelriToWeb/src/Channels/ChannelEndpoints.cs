/*
 * Holds the base URL of each messaging provider API with built-in defaults, which From replaces
 * with non-blank configuration values after trimming them. IsProviderHost then checks a URI
 * against the host and port of each base URL; MetaGraphVersion is not among them.
 */
using Microsoft.Extensions.Configuration;

namespace SelriTo.Web.Channels;

/// <summary>
/// Base URLs for the messaging providers, overridable from configuration (Channels:*:*).
/// Kept as properties (not constants) so a provider can be pointed at another host.
/// </summary>
public sealed class ChannelEndpoints
{
    public string TelegramApiBase { get; init; } = "https://api.telegram.org";
    public string TwilioApiBase { get; init; } = "https://api.twilio.com";
    public string TwilioContentApiBase { get; init; } = "https://content.twilio.com";
    public string MetaGraphBase { get; init; } = "https://graph.facebook.com";
    public string MetaGraphVersion { get; init; } = "v20.0";
    public string LineApiBase { get; init; } = "https://api.line.me";
    public string LineDataApiBase { get; init; } = "https://api-data.line.me";

    /// <summary>
    /// Each property reads its own key, and a fresh default instance supplies the fallback, so a
    /// missing key keeps that property's initializer value.
    /// </summary>
    public static ChannelEndpoints From(IConfiguration config) => new()
    {
        TelegramApiBase = Pick(config["Channels:Telegram:ApiBase"], new ChannelEndpoints().TelegramApiBase),
        TwilioApiBase = Pick(config["Channels:Twilio:ApiBase"], new ChannelEndpoints().TwilioApiBase),
        TwilioContentApiBase = Pick(config["Channels:Twilio:ContentApiBase"], new ChannelEndpoints().TwilioContentApiBase),
        MetaGraphBase = Pick(config["Channels:Meta:GraphBase"], new ChannelEndpoints().MetaGraphBase),
        MetaGraphVersion = Pick(config["Channels:Meta:GraphVersion"], new ChannelEndpoints().MetaGraphVersion),
        LineApiBase = Pick(config["Channels:Line:ApiBase"], new ChannelEndpoints().LineApiBase),
        LineDataApiBase = Pick(config["Channels:Line:DataApiBase"], new ChannelEndpoints().LineDataApiBase)
    };

    /// <summary>
    /// Empty or whitespace-only values count as unset. Every trailing slash is removed, so the
    /// input " abc// " becomes "abc".
    /// </summary>
    internal static string Pick(string? configured, string fallback)
        => string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim().TrimEnd('/');

    /// <summary>True when <paramref name="uri"/> is on one of our configured provider API hosts
    /// (same host and port).</summary>
    public bool IsProviderHost(Uri uri)
    {
        // MetaGraphVersion is left out because it holds a version string, not a host.
        foreach (var b in new[] { TelegramApiBase, TwilioApiBase, TwilioContentApiBase, MetaGraphBase, LineApiBase, LineDataApiBase })
        {
            // Bases that don't parse as absolute URIs are skipped. Uri.Port gives the scheme's
            // default port when none is written, so an https base matches a URI with an explicit
            // :443. Scheme and path are not compared.
            if (Uri.TryCreate(b, UriKind.Absolute, out var baseUri) && string.Equals(baseUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase) && baseUri.Port == uri.Port)
                return true;
        }
        return false;
    }
}
