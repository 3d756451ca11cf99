/*
 * Wraps the identity and administration endpoints (single sign-on, access tokens, widget identity,
 * campaigns, triggers, push and Slack) in one typed method per call. Every call goes through the
 * public GetAsync, GetTextAsync, SendAsync or SendContentAsync, which check the status with
 * ThrowIfFailedAsync and then read the reply. Any non-success status raises an ApiException. Empty
 * success bodies are allowed on sends, which return default, and a JSON null on GET becomes a
 * fresh instance.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// Typed client for the API's identity / access-management endpoints.
/// </summary>
public sealed class IdentityApi(HttpClient http)
{
    /// <summary>
    /// Injected and shared by every call; relative URLs need the client's base address to be set.
    /// </summary>
    private readonly HttpClient _http = http;

    /// <summary>
    /// The new() constraint lets a JSON null reply fall back to an empty instance, so callers never
    /// get null.
    /// </summary>
    public async Task<T> GetAsync<T>(string url) where T : new()
    {
        // Reads the reply only after the status check, so error bodies never reach the
        // deserializer.
        var r = await _http.GetAsync(url);
        await ThrowIfFailedAsync(r);
        return await r.Content.ReadFromJsonAsync<T>(Json) ?? new T();
    }

    /// <summary>GET a text body (the SAML SP metadata XML).</summary>
    public async Task<string> GetTextAsync(string url)
    {
        // Returns the raw text without parsing, so XML or any other format comes through
        // unchanged.
        var r = await _http.GetAsync(url);
        await ThrowIfFailedAsync(r);
        return await r.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The result is nullable because a blank body, such as a 204, gives default(T) instead of
    /// throwing.
    /// </summary>
    public async Task<T?> SendAsync<T>(HttpMethod method, string url, object? body = null)
    {
        // Disposing the request also disposes any body attached to it.
        using var request = new HttpRequestMessage(method, url);
        if (body != null) request.Content = JsonContent.Create(body);

        // HTTP errors are handled by ThrowIfFailedAsync, not by this call.
        var r = await _http.SendAsync(request);
        await ThrowIfFailedAsync(r);

        // Some admin mutations return no content (204), so an empty body is a success, not a crash.
        var raw = await r.Content.ReadAsStringAsync();
        // A whitespace-only body counts as empty; anything else must be valid JSON or
        // deserialization throws.
        return string.IsNullOrWhiteSpace(raw) ? default : JsonSerializer.Deserialize<T>(raw, Json);
    }

    /// <summary>
    /// Discards the result, but a non-blank reply is still parsed, so a malformed body still
    /// surfaces as a JsonException.
    /// </summary>
    public Task SendAsync(HttpMethod method, string url, object? body = null) => SendAsync<JsonElement?>(method, url, body);

    /// <summary>Sends a prepared body (a multipart upload) and reads the answer like <see cref="SendAsync{T}"/>.</summary>
    public async Task<T?> SendContentAsync<T>(HttpMethod method, string url, HttpContent content)
    {
        // The caller's content is owned by this request and disposed with it, so a form from
        // FileForm cannot be sent twice.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        var r = await _http.SendAsync(request);
        await ThrowIfFailedAsync(r);
        var raw = await r.Content.ReadAsStringAsync();
        // Same empty-body rule as SendAsync<T>.
        return string.IsNullOrWhiteSpace(raw) ? default : JsonSerializer.Deserialize<T>(raw, Json);
    }

    /// <summary>A multipart form holding an upload as the field "file", for <see cref="SendContentAsync{T}"/>.</summary>
    public static MultipartFormDataContent FileForm(string fileName, string contentType, Stream content)
    {
        // Disposing the form disposes the file part and, through StreamContent, the caller's
        // stream.
        var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        // An empty content type leaves the part without a Content-Type header; a malformed one
        // makes Parse throw FormatException.
        if (!string.IsNullOrEmpty(contentType)) file.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        // The field name "file" is fixed, and fileName becomes the part's filename.
        form.Add(file, "file", fileName);
        return form;
    }

    // === Single sign-on ===

    public Task<SsoAdminInfo> GetSsoAsync() =>
        GetAsync<SsoAdminInfo>("/api/v1/sso/settings");

    /// <summary>
    /// Saves the SSO settings together with the client secret and the clear-secret flag.
    /// </summary>
    public Task SaveSsoAsync(SsoSettingsModel settings, string? clientSecret, bool clearSecret) =>
        SendAsync(HttpMethod.Put, "/api/v1/sso/settings", new { settings, clientSecret, clearClientSecret = clearSecret });

    /// <summary>
    /// The non-null assertion applies to the Task, not its result; an empty reply still yields a
    /// null result.
    /// </summary>
    public Task<SsoTestResult> TestSsoAsync(string? authority) =>
        SendAsync<SsoTestResult>(HttpMethod.Post, "/api/v1/sso/test", new { authority })!;

    /// <summary>
    /// Either inline XML or a URL can be supplied; both go in the body, null or not.
    /// </summary>
    public Task<SamlMetadataImport> ImportSamlMetadataAsync(string? xml, string? url) =>
        SendAsync<SamlMetadataImport>(HttpMethod.Post, "/api/v1/sso/saml/import-metadata", new { xml, url })!;

    // === Access tokens ===

    public Task<List<AccessTokenInfo>> GetAccessTokensAsync(bool all) =>
        GetAsync<List<AccessTokenInfo>>("/api/v1/access-tokens" + (all ? "?all=true" : ""));

    /// <summary>
    /// Mints a token; the plaintext comes back in the response.
    /// </summary>
    public Task<CreatedAccessToken> CreateAccessTokenAsync(string name, string scope, int? expiresInDays) =>
        SendAsync<CreatedAccessToken>(HttpMethod.Post, "/api/v1/access-tokens",
            new { name, scope, expiresInDays })!;

    /// <summary>
    /// A plain DELETE with no body.
    /// </summary>
    public Task RevokeAccessTokenAsync(int id) =>
        SendAsync(HttpMethod.Delete, $"/api/v1/access-tokens/{id}");

    // === Widget identity ===

    /// <summary>Reads the current identity; with <paramref name="reveal"/> also fetches the plaintext secret.</summary>
    public async Task<WidgetIdentityInfo> GetWidgetIdentityAsync(bool reveal = false)
    {
        // Reveal uses a bodiless POST rather than a GET, and an empty reply falls back to a new
        // WidgetIdentityInfo.
        if (reveal)
            return await SendAsync<WidgetIdentityInfo>(HttpMethod.Post, "/api/v1/widget-identity/secret/reveal") ?? new();
        // Without reveal, a plain GET returns the identity without the plaintext secret.
        return await GetAsync<WidgetIdentityInfo>("/api/v1/widget-identity");
    }

    /// <summary>
    /// Same null-result caveat as the other "!" sends.
    /// </summary>
    public Task<WidgetIdentityInfo> RotateWidgetIdentitySecretAsync() =>
        SendAsync<WidgetIdentityInfo>(HttpMethod.Post, "/api/v1/widget-identity/secret")!;

    /// <summary>
    /// No body; a 204 reply is accepted.
    /// </summary>
    public Task RemoveWidgetIdentitySecretAsync() =>
        SendAsync(HttpMethod.Delete, "/api/v1/widget-identity/secret");

    /// <summary>
    /// The flag goes in the body as {"required": ...}.
    /// </summary>
    public Task SetWidgetIdentityRequiredAsync(bool required) =>
        SendAsync(HttpMethod.Put, "/api/v1/widget-identity/required", new { required });

    // === Campaigns ===

    public Task<List<CampaignInfo>> GetCampaignsAsync() =>
        GetAsync<List<CampaignInfo>>("/api/v1/campaigns");

    /// <summary>Create when CampaignId is 0, update otherwise.</summary>
    public Task SaveCampaignAsync(CampaignInfo c) => c.CampaignId == 0
        ? SendAsync(HttpMethod.Post, "/api/v1/campaigns", CampaignBody(c))
        : SendAsync(HttpMethod.Put, $"/api/v1/campaigns/{c.CampaignId}", CampaignBody(c));

    /// <summary>
    /// Only set dates are converted to UTC; a value of Kind Unspecified is treated as local time
    /// before conversion.
    /// </summary>
    private static object CampaignBody(CampaignInfo c) => new
    {
        c.Name, c.Message, c.SenderName, c.Enabled, c.UrlMatch, c.SegmentId, c.DwellSeconds,
        StartsAt = c.StartsAt?.ToUniversalTime(), EndsAt = c.EndsAt?.ToUniversalTime()
    };

    /// <summary>
    /// Same bodiless DELETE pattern as the other removals.
    /// </summary>
    public Task DeleteCampaignAsync(int id) =>
        SendAsync(HttpMethod.Delete, $"/api/v1/campaigns/{id}");

    // === Triggers ===

    public Task<List<TriggerInfo>> GetTriggersAsync() =>
        GetAsync<List<TriggerInfo>>("/api/v1/chat-triggers");

    /// <summary>
    /// Create when TriggerId is 0, update otherwise.
    /// </summary>
    public Task SaveTriggerAsync(TriggerInfo t)
    {
        // A blank department becomes null and null match strings become "", so the server never
        // sees a null matcher.
        var body = new
        {
            t.Name, t.Enabled, t.DwellSeconds, t.Message, t.UrlMatch,
            Department = string.IsNullOrWhiteSpace(t.Department) ? null : t.Department,
            ReferrerMatch = t.ReferrerMatch ?? "",
            LanguageMatch = t.LanguageMatch ?? "",
            t.MinVisitCount
        };
        // Only exactly 0 means create; any other id, negative included, is sent as a PUT to that
        // id.
        return t.TriggerId == 0
            ? SendAsync(HttpMethod.Post, "/api/v1/chat-triggers", body)
            : SendAsync(HttpMethod.Put, $"/api/v1/chat-triggers/{t.TriggerId}", body);
    }

    /// <summary>
    /// Bodiless DELETE.
    /// </summary>
    public Task DeleteTriggerAsync(int id) =>
        SendAsync(HttpMethod.Delete, $"/api/v1/chat-triggers/{id}");

    // === Push notifications ===

    /// <summary>The server's VAPID public key (the applicationServerKey for PushManager.subscribe).</summary>
    public async Task<string?> GetVapidPublicKeyAsync()
    {
        // The server answers {"key": ...}; a missing entry throws KeyNotFoundException.
        var doc = await GetAsync<Dictionary<string, string>>("/api/v1/push/vapid-public-key");
        // Dictionary keys are matched case-sensitively, so a reply keyed "Key" also fails here.
        return doc["key"];
    }

    /// <summary>Registers this agent's browser endpoint; the body is the PushSubscription JSON.</summary>
    public Task SubscribePushAsync(string subscriptionJson)
    {
        // Invalid JSON throws before any request is sent.
        using var doc = JsonDocument.Parse(subscriptionJson);
        // Clone copies the element out of the document, which is disposed as soon as this method
        // returns and before the request body is written.
        return SendAsync(HttpMethod.Post, "/api/v1/push/subscriptions", doc.RootElement.Clone());
    }

    /// <summary>
    /// The endpoint travels in a JSON body on a DELETE request.
    /// </summary>
    public Task UnsubscribePushAsync(string endpoint) =>
        SendAsync(HttpMethod.Delete, "/api/v1/push/subscriptions", new { endpoint });

    /// <summary>Posts a test notification; returns the delivered count.</summary>
    public async Task<int> SendTestPushAsync()
    {
        // An empty reply gives null, handled on the next line.
        var doc = await SendAsync<Dictionary<string, int>>(HttpMethod.Post, "/api/v1/push/test");
        // Null becomes 0, but a non-null reply without "delivered" makes the indexer throw
        // KeyNotFoundException.
        return doc?["delivered"] ?? 0;
    }

    // === Slack ===

    public Task<SlackAdminInfo> GetSlackAsync() =>
        GetAsync<SlackAdminInfo>("/api/v1/integrations/slack/settings");

    /// <summary>
    /// Only three settings fields are sent, alongside the bot token (which may be null) and the
    /// signing secret.
    /// </summary>
    public Task SaveSlackAsync(SlackSettingsModel s, string? botToken, string signingSecret) =>
        SendAsync(HttpMethod.Put, "/api/v1/integrations/slack/settings",
            new { s.Enabled, s.ChannelId, s.DashboardBaseUrl, botToken, signingSecret });

    /// <summary>
    /// A bodiless POST; the result may be null on an empty reply.
    /// </summary>
    public Task<SlackTestResult> TestSlackAsync() =>
        SendAsync<SlackTestResult>(HttpMethod.Post, "/api/v1/integrations/slack/test")!;

    /// <summary>
    /// Case-insensitive binding applies to model properties only; dictionary keys stay exact.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response)
    {
        // On success the body is left unread for the caller.
        if (response.IsSuccessStatusCode) return;
        // The body is read as a string before parsing, so an empty string simply fails to parse.
        var body = await response.Content.ReadAsStringAsync();
        string? message = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // "error" is preferred and "message" is the fallback, and only when the root is an
            // object.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                (doc.RootElement.TryGetProperty("error", out var e) || doc.RootElement.TryGetProperty("message", out e)))
                message = e.GetString();
        }
        catch (JsonException) { /* non-JSON error body */ }
        // The fallback names both the number and the enum, e.g. 404 gives "The server answered 404
        // NotFound.".
        throw new ApiException((int)response.StatusCode, message ?? $"The server answered {(int)response.StatusCode} {response.StatusCode}.");
    }
}

/// <summary>
/// Carries the numeric status alongside the message; unlike CopilotApiException it has no error
/// code.
/// </summary>
public sealed class ApiException(int status, string message) : Exception(message)
{
    /// <summary>
    /// Holds the raw HTTP status number, for example 403, so callers can branch on it.
    /// </summary>
    public int Status { get; } = status;
}
