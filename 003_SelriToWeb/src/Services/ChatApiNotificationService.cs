using System.Text;
using System.Text.Json;

namespace SelriTo.Web.Services;

public class ChatApiNotificationService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _services;
    private readonly ILogger<ChatApiNotificationService> _logger;

    private volatile bool _messageEventsEnabled;
    private DateTime _messageEventsCheckedUtc = DateTime.MinValue;

    public ChatApiNotificationService(IHttpClientFactory httpClientFactory, IConfiguration configuration, IServiceProvider services, ILogger<ChatApiNotificationService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Capacity 1 lets any number of producer pulses collapse into one pending wake, so the worker
    /// never sees a backlog of releases to drain.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _outboxWake = new(0, 1);

    /// <summary>Pulse the outbox worker that a row was enqueued. Safe to call when the worker isn't running.</summary>
    public void WakeOutbox()
    {
        // Releasing when the count is already 1 throws SemaphoreFullException; that case means a
        // wake is already queued, so ignoring it loses nothing.
        try { _outboxWake.Release(); }
        catch (System.Threading.SemaphoreFullException) { /* a pulse is already pending — worker will pick it up */ }
    }

    /// <summary>Used by the drain worker: returns when woken by a producer, or after <paramref name="maxWait"/> (the safety poll).</summary>
    public async Task WaitForOutboxWorkAsync(TimeSpan maxWait, CancellationToken ct)
    {
        // The bool result is ignored: a wake and a timeout both mean "go check the outbox", so the
        // caller treats them the same.
        try { await _outboxWake.WaitAsync(maxWait, ct); }
        catch (OperationCanceledException) { /* shutting down */ }
    }

    /// <summary>Sends a message-level event when message events are enabled. The setting is re-read at most every 30s.</summary>
    public async Task NotifyMessageEventAsync(object data)
    {
        var enabled = await AreMessageEventsEnabledAsync();
        if (!enabled) return;
        await NotifyAsync(Events.ConversationMessage, data, allowRetry: true);
    }

    private async Task<bool> AreMessageEventsEnabledAsync()
    {
        var now = DateTime.UtcNow;
        // Within 30s of the last read the cached flag is returned without touching the database,
        // so at most one settings lookup runs per window under steady traffic.
        if (now - _messageEventsCheckedUtc < TimeSpan.FromSeconds(30))
            return _messageEventsEnabled;

        var val = await TryLoadSettingAsync("Webhooks.MessageEvents");
        // Only the text "true" in any case enables events; a missing setting or a failed load
        // (null) disables them.
        _messageEventsEnabled = string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
        // The check time advances even when the load failed, so a broken settings store is retried
        // after 30s rather than on every message.
        _messageEventsCheckedUtc = now;
        return _messageEventsEnabled;
    }

    public async Task NotifyAsync(string eventType, object data, bool allowRetry = true)
    {
        // The DB setting wins over the configured notification URL.
        var configuredUrl = await TryLoadSettingAsync("WebhookUrl");
        // A blank or whitespace DB value falls through to configuration; if both are empty nothing
        // is sent and no error is logged.
        var url = !string.IsNullOrWhiteSpace(configuredUrl) ? configuredUrl : _configuration["ChatApiNotificationUrl"];
        if (string.IsNullOrEmpty(url))
            return;

        await SendToAsync(url, eventType, data, allowRetry);
    }

    public Task NotifyUrlAsync(string? url, string eventType, object data)
    {
        if (string.IsNullOrWhiteSpace(url))
            return Task.CompletedTask;

        return SendToAsync(url, eventType, data, true);
    }

    private async Task SendToAsync(string url, string eventType, object data, bool allowRetry)
    {
        var apiKey = _configuration["ChatApiKey"] ?? "";
        // The DB setting `Webhooks.SigningSecret` signs the body; without it the API key is used.
        var signingSecret = await TryLoadSettingAsync("Webhooks.SigningSecret");
        if (string.IsNullOrWhiteSpace(signingSecret))
            signingSecret = apiKey;

        try
        {
            var payload = SelriTo.Web.Util.WebhookPayload.IsChatToolUrl(url) ? SelriTo.Web.Util.WebhookPayload.FormatForChatTool(eventType, data)
                        : JsonSerializer.Serialize(new { @event = eventType, data = data });

            // Unix seconds as text; the same string is stored with the outbox row and sent as the
            // header, so retries keep the original timestamp and signatures.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var legacySig = SelriTo.Web.Util.WebhookSignature.LegacySha1(apiKey, eventType, timestamp);
            // Signatures are computed once here, before queuing, so every retry sends exactly the
            // bytes that were signed.
            var bodySig = string.IsNullOrWhiteSpace(signingSecret)
                ? null  // No secret configured → don't write an unverifiable header onto the wire
                : SelriTo.Web.Util.WebhookSignature.BodySha256Header(signingSecret, timestamp, payload);

            // Both branches are inside the try, so a failure is logged and never reaches the
            // caller.
            if (allowRetry)
                await EnqueueOutboxAsync(url, eventType, payload, timestamp, legacySig, bodySig);
            else
                await DeliverOnceAsync(url, eventType, payload, timestamp, legacySig, bodySig, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending webhook notification for {EventType}", eventType);
        }
    }

    // Helper: enqueue a row in the persistent outbox for the background dispatcher to deliver.
    // Falls back to a one-shot direct send if enqueuing fails.
    private async Task EnqueueOutboxAsync(string url, string eventType, string payload, string timestamp, string legacySig, string? bodySig)
    {
        try
        {
            using var scope = _services.CreateScope();
            var context = scope.ServiceProvider.GetService<SelriTo.Infrastructure.Data.SelriToDbContext>();
            // With no DbContext registered the event is dropped: there is no direct-send fallback
            // on this path.
            if (context == null) return;

            context.WebhookOutbox.Add(new SelriTo.Core.Domain.WebhookOutbox
            {
                EventType = eventType,
                Url = url,
                Payload = payload,
                Timestamp = timestamp,
                LegacySignature = legacySig,
                BodySignature = bodySig,
                Status = "Pending",
                AttemptCount = 0,
                NextAttemptAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow
            });
            await context.SaveChangesAsync();
            // The wake happens only after the row is committed, so the worker cannot wake and find
            // nothing.
            WakeOutbox();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webhook outbox enqueue failed for {EventType}; attempting direct send", eventType);
            // If SaveChanges failed the row was never stored, so this single attempt is the only
            // one; its result is not checked.
            await DeliverOnceAsync(url, eventType, payload, timestamp, legacySig, bodySig, CancellationToken.None);
        }
    }

    /// <summary>
    /// Single delivery attempt. Validates the target URL on every attempt; a refused target
    /// is a permanent failure.
    /// </summary>
    public async Task<DeliveryResult> DeliverOnceAsync(string url, string eventType, string payload, string timestamp, string? legacySig, string? bodySig, CancellationToken ct)
    {
        bool allowPrivate = _configuration.GetValue<bool>("Webhooks:AllowPrivateTargets");
        // Validation runs on every attempt, including retries, so a URL that now points at a
        // refused target fails permanently instead of retrying.
        if (!SelriTo.Web.Util.WebhookTarget.Validate(url, allowPrivate, out var refusal))
        {
            _logger.LogWarning("Webhook not sent: target {Url} refused ({Reason})",
                SelriTo.Web.Util.SafeUrl.ForAuditTarget(url, 120), refusal);
            return DeliveryResult.PermanentFailure;
        }

        var client = _httpClientFactory.CreateClient("webhooks");
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linking to ct means shutdown cancels too; the 10s deadline adds its own cancel on top of
        // any handler timeout.
        timeoutCts.CancelAfter(DeliveryAttemptTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            request.Headers.Add("X-Chat-Event", eventType);
            request.Headers.Add("X-Chat-Timestamp", timestamp);
            // The legacy signature header is always sent, even when the body signature is omitted.
            request.Headers.Add("X-Chat-Signature", legacySig);
            if (bodySig != null)
                SelriTo.Web.Util.BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Signature", bodySig);

            using var response = await client.SendAsync(request, timeoutCts.Token);
            if (response.IsSuccessStatusCode) return DeliveryResult.Delivered;

            // Transient classes (network blip, 5xx, 429) get retried; 4xx are permanent client errors and skip retry.
            int status = (int)response.StatusCode;
            // For example 503 or 429 retry; 400, 404 and 410 are permanent; 3xx (not followed
            // here) is also permanent.
            return status == 429 || status >= 500 ? DeliveryResult.RetryableFailure : DeliveryResult.PermanentFailure;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Webhook delivery attempt timed out after {TimeoutSeconds}s for {EventType}",
                DeliveryAttemptTimeout.TotalSeconds, eventType);
            return DeliveryResult.RetryableFailure;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Webhook delivery attempt threw for {EventType}", eventType);
            return DeliveryResult.RetryableFailure;
        }
    }

    /// <summary>
    /// Hard deadline on ONE delivery attempt, independent of the HttpClient
    /// handler timeout.
    /// </summary>
    private static readonly TimeSpan DeliveryAttemptTimeout = TimeSpan.FromSeconds(10);

    public enum DeliveryResult { Delivered, RetryableFailure, PermanentFailure }

    /// <summary>
    /// Loads a setting directly from the database.
    /// Returns null on any error.
    /// </summary>
    private async Task<string?> TryLoadSettingAsync(string key)
    {
        try
        {
            using var scope = _services.CreateScope();
            var settingsRepo = scope.ServiceProvider.GetService<SelriTo.Core.Interfaces.ISettingsRepository>();
            // A null result means "unset" both here and on any exception, so callers cannot tell a
            // missing setting from a failed lookup.
            if (settingsRepo == null) return null;
            return await settingsRepo.LoadSettingAsync(key);
        }
        catch { return null; }
    }

    // Event types supported
    public static class Events
    {
        public const string AgentOnline = "AGENT_ONLINE";
        public const string AgentOffline = "AGENT_OFFLINE";
        public const string VisitorOnline = "VISITOR_ONLINE";
        public const string VisitorWaitChat = "VISITOR_WAITCHAT";
        public const string ConversationStart = "CONVERSATION_START";
        public const string ConversationMessage = "CONVERSATION_MESSAGE";
        public const string ConversationEnd = "CONVERSATION_END";
        public const string OfflineMessage = "OFFLINE_MESSAGE";
        public const string ConversationStatusChanged = "CONVERSATION_STATUS_CHANGED";
        public const string SlaBreached = "SLA_BREACHED";
        public const string ConversationMerged = "CONVERSATION_MERGED";
        public const string AutomationRule = "AUTOMATION_RULE";
    }
}
