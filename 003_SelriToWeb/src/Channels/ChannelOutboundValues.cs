#nullable enable
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace SelriTo.Web.Channels;

/// <summary>
/// A reply going out to a provider. Everything a provider needs to deliver it:
/// the external thread, the text, at most one attachment that is already
/// readable by this process, and the keys that make a retry converge.
///
/// When Template is set, Text is the flattened body the operator sent
/// (plain text any provider understands), and a provider that supports
/// templates sends its own structured form instead.
/// </summary>
public sealed record OutboundChannelMessage(
    string ThreadId,
    string Text,
    OutboundAttachment? Attachment,
    string IdempotencyKey,
    int SessionId,
    int MessageId,
    string AgentId,
    string AgentName,
    string? Subject = null,
    string? InReplyTo = null,
    OutboundTemplate? Template = null,
    string? MessageIdHeader = null,
    string? References = null,
    IReadOnlyList<string>? Choices = null);

/// <summary>
/// What a provider reported when we handed it one message. This is the whole
/// contract the delivery worker retries on, so it has to stay simple: delivered,
/// or retryable, or failed for good.
/// </summary>
public sealed record ChannelSendResult(
    bool Ok,
    bool Retryable,
    string? ExternalMessageId,
    string? Error,
    bool CredentialsRejected = false)
{
    public static ChannelSendResult Sent(string? id) => new(true, false, id, null);
    public static ChannelSendResult Retry(string error) => new(false, true, null, error);
    public static ChannelSendResult Fail(string error) => new(false, false, null, error);

    /// Provider refused OUR credentials.
    public static ChannelSendResult Unauthorized(string error) => new(false, false, null, error, true);

    /// Classifies an HTTP answer the same way everywhere, so a 429 or a 502 retries and
    /// a 401 or a 404 does not, whatever the provider wanted to call it.
    public static ChannelSendResult FromStatus(HttpStatusCode status, string body, string? externalId)
    {
        var code = (int)status;
        // Any 2xx counts as delivered, not only 200.
        if (code >= 200 && code < 300) return Sent(externalId);

        var detail = $"provider answered {code}: {Trim(body)}";
        // 401 always means OUR credentials. Meta signals a dead Messenger
        // token as a 400 (code 190 "Invalid OAuth access token") instead.
        if (code == 401 || (code == 400 && IsMetaInvalidToken(body)))
            return Unauthorized(detail);
        // Only 5xx, 429 and 408 retry; every other non-2xx status fails for good, so a 404 fails
        // at once while a 503 is tried again.
        return code >= 500 || code == 429 || code == 408
            ? Retry(detail)
            : Fail(detail);
    }

    /// True when a 400 body carries Meta's error code 190, its answer for an invalid token.
    static bool IsMetaInvalidToken(string? body)
    {
        // A body that is not JSON yields false, so such a 400 ends up as a plain Fail rather than
        // Unauthorized.
        if (!ChannelHttp.TryParse(body ?? "", out var doc)) return false;
        using (doc)
            return ChannelHttp.Str(doc.RootElement, "error", "code") == "190";
    }

    static string Trim(string? body)
    {
        body ??= "";
        body = body.Replace('\r', ' ').Replace('\n', ' ');
        // Line breaks are flattened so the detail stays on one line, and the text is capped at 300
        // characters; a 1,000-character body keeps its first 300.
        return body.Length <= 300 ? body : body[..300];
    }
}

/// <summary>
/// A file a platform handed us, already downloaded. Everything after this point
/// stores it and records it, so no extractor opens a channel API or an address.
/// </summary>
public sealed record FetchedMedia(byte[] Bytes, string? ContentType, string? FileName);

/// <summary>
/// Where each family of providers is reached from. The hosts are the only
/// addresses this server is ever told to contact, and they are the fixed,
/// published ones.
///
/// A test points them at a recording in the same process, which is how the
/// whole path through here can be run rather than reasoned about.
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

    public static ChannelEndpoints From(IConfiguration config)
    {
        // A default instance supplies the fallback for every key left unset in configuration.
        var def = new ChannelEndpoints();
        return new ChannelEndpoints
        {
            TelegramApiBase = Pick(config["Channels:Telegram:ApiBase"], def.TelegramApiBase),
            TwilioApiBase = Pick(config["Channels:Twilio:ApiBase"], def.TwilioApiBase),
            TwilioContentApiBase = Pick(config["Channels:Twilio:ContentApiBase"], def.TwilioContentApiBase),
            MetaGraphBase = Pick(config["Channels:Meta:GraphBase"], def.MetaGraphBase),
            MetaGraphVersion = Pick(config["Channels:Meta:GraphVersion"], def.MetaGraphVersion),
            LineApiBase = Pick(config["Channels:Line:ApiBase"], def.LineApiBase),
            LineDataApiBase = Pick(config["Channels:Line:DataApiBase"], def.LineDataApiBase),
        };
    }

    internal static string Pick(string? configured, string fallback)
        => string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim().TrimEnd('/');

    /// True when a URL is one of the provider's own surfaces.
    /// Media download is gated here because once a test turns the address check
    /// off, a provider credential must not get a free ride to anywhere.
    public bool IsProviderHost(Uri uri)
    {
        // MetaGraphVersion is left out because it is a path segment, not a host.
        foreach (var configured in new[] { TelegramApiBase, TwilioApiBase, TwilioContentApiBase,
                     MetaGraphBase, LineApiBase, LineDataApiBase })
        {
            // A configured base that does not parse is skipped rather than throwing. Only host and
            // port are compared, never scheme or path, and a URL with no explicit port takes its
            // scheme's default, such as 443.
            if (!Uri.TryCreate(configured, UriKind.Absolute, out var host)) continue;
            if (string.Equals(host.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
                && host.Port == uri.Port) return true;
        }
        return false;
    }
}

/// <summary>
/// Everything an extractor or a client asks for by dependency rather than by
/// reaching for statics, so the same extractor code runs against production
/// and against a replay without either of them knowing which it is.
/// </summary>
public sealed class ChannelContext
{
    public ChannelContext(HttpClient http, HttpClient mediaHttp, ChannelEndpoints endpoints,
        IServiceProvider services, bool allowPrivateTargets)
    {
        Http = http;
        MediaHttp = mediaHttp;
        Endpoints = endpoints;
        Services = services;
        AllowPrivateTargets = allowPrivateTargets;
    }

    public HttpClient Http { get; }

    /// A client with no base address, used only for hosts the provider itself
    /// named: a presigned object store URL, a file path appended to a token.
    public HttpClient MediaHttp { get; }
    public ChannelEndpoints Endpoints { get; }

    /// What turns a stored reference into bytes.
    public IServiceProvider Services { get; }

    /// Off only under the test that drives the host through a recording.
    /// Production never turns this off for an address somebody typed.
    public bool AllowPrivateTargets { get; }
}

/// <summary>
/// Anywhere that puts a row into the outbound queue calls Wake after its save,
/// so a reply leaves the moment it is written rather than on the delivery
/// worker's next poll.
///
/// A wake is only an early end of that wait, so a reply that is written without
/// one still goes out on the next poll.
/// </summary>
public sealed class ChannelOutboxSignal
{
    /// <summary>
    /// Starts at zero with a ceiling of one, so any number of wakes before the next wait collapse
    /// into a single early return.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0, 1);

    /// Idempotent and safe from any thread, including a request that has already
    /// committed. The semaphore holds at most one pending wake.
    public void Wake()
    {
        // Releasing past the ceiling throws SemaphoreFullException, which is how a second wake
        // becomes a no-op.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { /* a wake is already pending */ }
    }

    public async Task WaitAsync(TimeSpan maxWait, CancellationToken ct)
    {
        // Timeout and wake both just return, since the result is discarded. Cancellation is
        // swallowed too, so the caller has to check its own token to stop.
        try { await _wake.WaitAsync(maxWait, ct); }
        catch (OperationCanceledException) { /* shutdown; the loop exits on its own */ }
    }
}
