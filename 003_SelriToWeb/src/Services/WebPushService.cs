using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Channels;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services.Push;
using SelriTo.Web.Util;
using Microsoft.Extensions.Hosting;

namespace SelriTo.Web.Services;

/// <summary>
/// Delivers Web Push messages to subscribed devices.
///
/// Queued as already-filtered logins, so whatever raised the event is not in the
/// path and a slow push service cannot stall a chat or the poller. Every endpoint
/// is checked against <see cref="WebhookTarget"/> again immediately before the
/// POST, so a record cannot point the server at an internal address. A 404 or
/// 410 from a push service is the standard signal that a subscription is dead;
/// those are deleted rather than retried forever.
/// </summary>
public sealed class WebPushService : BackgroundService
{
    /// <summary>The VAPID key pair lives on disk, next to the other generated secrets.</summary>
    public const string KeyFileName = "vapid-keys";
    public const string HttpClientName = "webpush";

    /// <summary>Consecutive send failures after which a subscription is removed.</summary>
    public const int MaxFailuresBeforeRemoval = 20;

    /// <summary>
    /// The longest push endpoint accepted at the door; the real services are in
    /// the low hundreds of characters.
    /// </summary>
    public const int MaxEndpointLength = 1000;

    private readonly IServiceScopeFactory _scopes;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<WebPushService> _logger;
    private readonly ECDsa _vapid;
    private readonly string _subject;
    private readonly bool _allowPrivate;

    public string PublicKey { get; }

    private readonly Channel<Message> _queue =
        Channel.CreateBounded<Message>(new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropOldest });

    public WebPushService(
        IServiceScopeFactory scopes,
        IHttpClientFactory http,
        IConfiguration config,
        IWebHostEnvironment env,
        ILogger<WebPushService> logger)
    {
        _scopes = scopes;
        _http = http;
        _logger = logger;
        // Used as the VAPID sub claim in every Authorization header.
        _subject = string.IsNullOrEmpty(config["Push:Subject"]) ? "https://selrito.example/" : config["Push:Subject"]!;
        // Besides private addresses, this also lets plain http endpoints pass
        // IsAcceptableEndpoint.
        _allowPrivate = config.GetValue<bool>("Push:AllowPrivateEndpoints");

        // A configured key takes precedence over the key file.
        _vapid = LoadOrCreateKey(config["Push:VapidPrivateKey"], Path.Combine(env.ContentRootPath, "App_Data"));
        PublicKey = WebPushCrypto.Base64Url(WebPushCrypto.PublicKeyBytes(_vapid.ExportParameters(false)));
    }

    /// <summary>
    /// The server's VAPID signing key. Fixed when one is configured; otherwise
    /// generated once and kept, because every browser's subscription is pinned to
    /// the applicationServerKey the browser first used - regenerating it would
    /// orphan every device that had ever subscribed.
    /// </summary>
    public static ECDsa LoadOrCreateKey(string? pinnedPkcs8, string appDataPath)
    {
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        if (!string.IsNullOrWhiteSpace(pinnedPkcs8))
        {
            // A malformed pinned key throws here, failing construction, rather than falling back
            // to the file.
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pinnedPkcs8.Trim()), out _);
            return ecdsa;
        }

        Directory.CreateDirectory(appDataPath);
        var path = Path.Combine(appDataPath, KeyFileName);
        if (File.Exists(path))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(doc.RootElement.GetProperty("privateKey").GetString()!), out _);
                return ecdsa;
            }
            catch (Exception ex) when (
                ex is JsonException or FormatException or CryptographicException
                or KeyNotFoundException or InvalidOperationException)
            {
                // Unreadable: replaced below, which orphans existing subscriptions.
            }
        }

        // Reached when there is no file or it could not be read. The key created above overwrites
        // the file. Only privateKey is read back; publicKey is written alongside it.
        var created = WebPushCrypto.Base64Url(WebPushCrypto.PublicKeyBytes(ecdsa.ExportParameters(false)));
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(
                new { publicKey = created, privateKey = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()) }));
        return ecdsa;
    }

    /// <summary>
    /// Whether an endpoint is worth storing at all. The send applies the same
    /// check again before every POST.
    /// </summary>
    public bool IsAcceptableEndpoint(string? endpoint, out string? reason)
    {
        reason = null;
        // The length is checked before parsing, so an overlong value never reaches Uri.
        if (string.IsNullOrWhiteSpace(endpoint) || endpoint.Length > MaxEndpointLength
            || !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            reason = "is not an absolute URL";
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && !_allowPrivate)
        {
            reason = "is not https";
            return false;
        }

        return WebhookTarget.Validate(endpoint, _allowPrivate, out reason);
    }

    /// <summary>Stable, so re-subscribing refreshes one row instead of adding a second.</summary>
    public static string HashEndpoint(string endpoint) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(endpoint)));

    /// <summary>
    /// Queue a push for logins already known to be wanted. Nothing is sent because
    /// a device is registered - whoever raised the event filters first.
    /// </summary>
    public void Enqueue(Message message)
    {
        if (message != null)
        {
            // Bounded and dropping the oldest, so a burst of events cannot grow memory.
            _queue.Writer.TryWrite(message);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One message at a time. On shutdown ReadAllAsync throws OperationCanceledException, which
        // is not caught below and ends the loop.
        await foreach (var message in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                await SendAsync(message, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Web push for {Tag} failed", message.Tag);
            }
        }
    }

    /// <summary>
    /// Send one message to every subscription of its logins. Returns how many
    /// devices accepted it, for the tests; delivery itself is fire and forget.
    /// </summary>
    public async Task<int> SendAsync(Message message, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IPushSubscriptionRepository>();
        // Logins with no subscription contribute nothing, and with none at all nothing is
        // serialized.
        var subscriptions = await repo.GetForLoginsAsync(message.Logins, ct);
        if (subscriptions.Count == 0)
        {
            return 0;
        }

        // The payload is built once and encrypted separately for each device. If it exceeds one
        // record, Encrypt throws ArgumentException, which counts as a failure for every device.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            title = Trim(message.Title, 120),
            body = Trim(message.Body, 400),
            url = message.Url,
            tag = message.Tag,
            always = message.Always,
        });

        var client = _http.CreateClient(HttpClientName);
        var delivered = 0;

        foreach (var sub in subscriptions)
        {
            // Taken per subscription, so each recorded result carries its own time.
            var now = DateTime.UtcNow;

            // Checked again before every POST. A stored endpoint that no longer passes is deleted,
            // not sent to.
            if (!IsAcceptableEndpoint(sub.Endpoint, out _))
            {
                await repo.DeleteByIdAsync(sub.PushSubscriptionId, ct);
                continue;
            }

            try
            {
                // Malformed stored keys throw FormatException, ArgumentException or
                // CryptographicException. All are caught below and counted as a failure.
                using var request = new HttpRequestMessage(HttpMethod.Post, sub.Endpoint)
                {
                    Content = new ByteArrayContent(WebPushCrypto.Encrypt(
                        payload,
                        WebPushCrypto.FromBase64Url(sub.P256dh),
                        WebPushCrypto.FromBase64Url(sub.Auth))),
                };
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The aes128gcm content coding tells the device how the body was encrypted.
                request.Content.Headers.ContentEncoding.Add("aes128gcm");

                // One hour: a stale "new chat waiting" is worse than a missing one.
                request.Headers.TryAddWithoutValidation("TTL", "3600");
                request.Headers.TryAddWithoutValidation("Urgency", "high");
                // Collapses undelivered pushes per device; the RFC caps it at 32.
                request.Headers.TryAddWithoutValidation("Topic", TopicOf(message.Tag));
                // Signed per request, because aud depends on the endpoint and exp on the current
                // time.
                request.Headers.TryAddWithoutValidation(
                    "Authorization",
                    WebPushCrypto.VapidAuthorization(_vapid, sub.Endpoint, _subject, DateTimeOffset.UtcNow));

                using var response = await client.SendAsync(request, ct);
                // Deleted at once, without going through the failure count.
                if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
                {
                    // The push service has forgotten this device.
                    await repo.DeleteByIdAsync(sub.PushSubscriptionId, ct);
                    continue;
                }

                if (response.IsSuccessStatusCode)
                {
                    delivered++;
                    await repo.RecordResultAsync(sub.PushSubscriptionId, true, now, ct);
                    continue;
                }

                _logger.LogInformation(
                    "Push service answered {Status} for subscription {Id}",
                    (int)response.StatusCode,
                    sub.PushSubscriptionId);

                // Any other non-success status counts toward removal.
                await FailAsync(repo, sub, now, ct);
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException or ArgumentException
                or CryptographicException or FormatException)
            {
                _logger.LogInformation(ex, "Push to subscription {Id} failed", sub.PushSubscriptionId);
                await FailAsync(repo, sub, now, ct);
            }
        }

        return delivered;
    }

    private static async Task FailAsync(IPushSubscriptionRepository repo, PushSubscription sub, DateTime now, CancellationToken ct)
    {
        // FailureCount is the stored count before this failure, so the failure that would make it
        // 20 deletes the row instead of recording it.
        if (sub.FailureCount + 1 >= MaxFailuresBeforeRemoval)
        {
            await repo.DeleteByIdAsync(sub.PushSubscriptionId, ct);
            return;
        }

        await repo.RecordResultAsync(sub.PushSubscriptionId, false, now, ct);
    }

    /// <summary>'/a b/' to 'ab': the Topic header carries base64url (RFC 8030 section 5.4).</summary>
    private static string TopicOf(string tag)
    {
        // Keeps only base64url characters and cuts to 32. A tag with none of them falls back to
        // "selrito".
        var clean = new string(tag.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return clean.Length == 0 ? "selrito" : clean[..Math.Min(clean.Length, 32)];
    }

    /// <summary>
    /// Keeps max - 1 characters and then appends "...". A 200-character title with max 120 becomes
    /// 119 characters plus "...".
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "...";

    /// <summary>
    /// One push. <paramref name="Tag"/> collapses repeats on the device.
    /// </summary>
    public sealed record Message(IReadOnlyCollection<string> Logins, string Title, string Body, string Url, string Tag, bool Always = false);
}
