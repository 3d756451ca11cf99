/*
 * Wraps the Copilot and AI admin REST endpoints in one typed method per call, all funnelled
 * through a small shared request layer. Each public method builds a relative URL, and sometimes an
 * anonymous body object, then hands off to GetAsync, PostAsync or SendAsync. Those send through
 * the injected HttpClient, raise a CopilotApiException for any non-success status, and otherwise
 * deserialize the JSON reply case-insensitively into the requested type. The relative URLs only
 * resolve if the HttpClient has a base address set.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// Typed wrappers over the Copilot and AI REST endpoints.
/// </summary>
public sealed class CopilotApi(HttpClient http)
{
    /// <summary>
    /// Shared by every call and never disposed here, so the injected client's lifetime belongs to
    /// whoever registered it.
    /// </summary>
    private readonly HttpClient _http = http;

    // === Core Copilot ===

    public Task<CopilotStatus> StatusAsync() =>
        GetAsync<CopilotStatus>("/api/v1/copilot/status");

    /// <summary>
    /// A null text or language is still sent, as a JSON null property in the body.
    /// </summary>
    public Task<CopilotComposeResult> ComposeAsync(int sessionId, string action, string? text, string? language = null) =>
        PostAsync<CopilotComposeResult>(
            $"/api/v1/copilot/sessions/{sessionId}/compose", new { action, text, language });

    /// <summary>
    /// Although the parameter is non-nullable, a null language still falls back to "en" before
    /// escaping, so the query string is never empty.
    /// </summary>
    public Task<CopilotSummary> SummarizeAsync(int sessionId, string language) =>
        PostAsync<CopilotSummary>(
            $"/api/v1/copilot/sessions/{sessionId}/summarize?language={Uri.EscapeDataString(language ?? "en")}", new { });

    /// <summary>
    /// A plain GET; the language is read back for one session.
    /// </summary>
    public Task<CopilotLanguageInfo> GetLanguageAsync(int sessionId) =>
        GetAsync<CopilotLanguageInfo>($"/api/v1/copilot/sessions/{sessionId}/language");

    /// <summary>
    /// Shares its endpoint with DetectLanguageAsync; only the body shape, a language value here,
    /// tells the server what to do.
    /// </summary>
    public Task<CopilotLanguageInfo> SetLanguageAsync(int sessionId, string language) =>
        PostAsync<CopilotLanguageInfo>($"/api/v1/copilot/sessions/{sessionId}/language", new { language });

    /// <summary>
    /// Same URL as SetLanguageAsync, but the body { detect = true } asks the server to work out the
    /// language instead of setting it.
    /// </summary>
    public Task<CopilotLanguageInfo> DetectLanguageAsync(int sessionId) =>
        PostAsync<CopilotLanguageInfo>($"/api/v1/copilot/sessions/{sessionId}/language", new { detect = true });

    /// <summary>
    /// The agent language goes in the query string, escaped, so a value such as "pt BR" becomes
    /// "pt%20BR".
    /// </summary>
    public Task<CopilotTranslations> GetTranslationsAsync(int sessionId, string agentLanguage) =>
        GetAsync<CopilotTranslations>(
            $"/api/v1/copilot/sessions/{sessionId}/translations?language={Uri.EscapeDataString(agentLanguage)}");

    /// <summary>
    /// Unlike GetTranslationsAsync, the language travels in the JSON body as "language" rather than
    /// in the URL.
    /// </summary>
    public Task<CopilotTranslations> TranslateMessagesAsync(int sessionId, string agentLanguage) =>
        PostAsync<CopilotTranslations>(
            $"/api/v1/copilot/sessions/{sessionId}/translate-messages", new { language = agentLanguage });

    /// <summary>
    /// Sends the agent's draft text and its source language.
    /// </summary>
    public Task<CopilotOutbound> OutboundAsync(int sessionId, string text, string fromLanguage) =>
        PostAsync<CopilotOutbound>(
            $"/api/v1/copilot/sessions/{sessionId}/outbound-translation", new { text, fromLanguage });

    // === Copilot Controls — FAQ (AI Companion) ===

    public Task<List<FaqSuggestionInfo>> ListFaqAsync(string status) =>
        GetAsync<List<FaqSuggestionInfo>>("/api/v1/ai/faq?status=" + Uri.EscapeDataString(status));

    /// <summary>
    /// The anonymous object becomes a camel-cased JSON body with the range, the label list and the
    /// conversation cap.
    /// </summary>
    public Task<FaqGenerateResult> GenerateFaqAsync(DateTime from, DateTime to, List<string> labels, int maxConversations) =>
        PostAsync<FaqGenerateResult>("/api/v1/ai/faq/generate", new
        {
            from, to, labels, maxConversations
        });

    /// <summary>
    /// Uses PUT through SendAsync, since PostAsync is fixed to POST; null fields go out as JSON
    /// nulls.
    /// </summary>
    public Task<FaqSuggestionInfo> EditFaqAsync(int id, string? question, string? answer) =>
        SendAsync<FaqSuggestionInfo>(HttpMethod.Put, $"/api/v1/ai/faq/{id}", new
        {
            question, answer
        });

    /// <summary>
    /// Returns a raw JsonElement rather than a model, so callers read whatever shape the server
    /// answers with.
    /// </summary>
    public Task<JsonElement> AcceptFaqAsync(int id, int portalId, int? categoryId, string? question, string? answer) =>
        PostAsync<JsonElement>($"/api/v1/ai/faq/{id}/accept", new
        {
            portalId, categoryId, question, answer
        });

    /// <summary>
    /// Posts an empty object so the request still carries a JSON body.
    /// </summary>
    public Task<FaqSuggestionInfo> RejectFaqAsync(int id) =>
        PostAsync<FaqSuggestionInfo>($"/api/v1/ai/faq/{id}/reject", new { });

    // === Copilot Controls — Content gaps ===

    public Task<ContentGapReport> ContentGapsAsync(DateTime from, DateTime to, bool includeHandled) =>
        GetAsync<ContentGapReport>(
            $"/api/v1/ai/content-gaps?from={Uri.EscapeDataString(from.ToString("o"))}" +
            $"&to={Uri.EscapeDataString(to.ToString("o"))}&includeHandled={includeHandled.ToString().ToLowerInvariant()}");

    /// <summary>
    /// The ids go out wrapped as {"ids":[...]}, not as a bare array.
    /// </summary>
    public Task<JsonElement> DraftFromGapsAsync(List<int> ids) =>
        PostAsync<JsonElement>("/api/v1/ai/content-gaps/draft", new { ids });

    /// <summary>
    /// Same body shape as DraftFromGapsAsync.
    /// </summary>
    public Task<JsonElement> DismissGapsAsync(List<int> ids) =>
        PostAsync<JsonElement>("/api/v1/ai/content-gaps/dismiss", new { ids });

    // === Copilot Controls — Tool registry ===

    public Task<List<AiToolInfo>> ToolsAsync() =>
        GetAsync<List<AiToolInfo>>("/api/v1/ai/tools");

    /// <summary>
    /// The recorded tool invocations.
    /// </summary>
    public Task<List<AiToolCallInfo>> ToolCallsAsync() =>
        GetAsync<List<AiToolCallInfo>>("/api/v1/ai/tools/calls");

    /// Create when Id &lt;= 0, update otherwise. Parameters/ResponseFields ride the same body.
    public Task<AiToolInfo> SaveToolAsync(AiToolInfo tool) =>
        tool.Id <= 0
            ? PostAsync<AiToolInfo>("/api/v1/ai/tools", new
            {
                tool.Name, tool.Description, tool.ParametersSchema, tool.Method, tool.UrlTemplate, tool.Headers, tool.TimeoutSeconds,
                tool.Enabled, tool.Parameters, tool.ResponseFields, tool.ApprovalMode, tool.IsWrite, tool.MaxCallsPerDay
            })
            : SendAsync<AiToolInfo>(HttpMethod.Put, $"/api/v1/ai/tools/{tool.Id}", new
            {
                tool.Name, tool.Description, tool.ParametersSchema, tool.Method, tool.UrlTemplate, tool.Headers, tool.TimeoutSeconds,
                tool.Enabled, tool.Parameters, tool.ResponseFields, tool.ApprovalMode, tool.IsWrite, tool.MaxCallsPerDay
            });

    /// <summary>
    /// Returns the updated tool so the caller can refresh its copy.
    /// </summary>
    public Task<AiToolInfo> SetToolEnabledAsync(int id, bool enabled) =>
        PostAsync<AiToolInfo>($"/api/v1/ai/tools/{id}/enabled", new { enabled });

    /// <summary>
    /// The only call with no body; SendAsync leaves Content unset when body is null.
    /// </summary>
    public Task<JsonElement> DeleteToolAsync(int id) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"/api/v1/ai/tools/{id}");

    /// <summary>
    /// The arguments string is sent as a JSON string value, not parsed into an object.
    /// </summary>
    public Task<AiToolTestResult> TestToolAsync(int id, string arguments) =>
        PostAsync<AiToolTestResult>($"/api/v1/ai/tools/{id}/test", new { arguments });

    /// <summary>
    /// The status filter is escaped into the query string.
    /// </summary>
    public Task<AiActionRunList> ActionRunsAsync(string status) =>
        GetAsync<AiActionRunList>("/api/v1/ai/action-runs?status=" + Uri.EscapeDataString(status));

    /// <summary>
    /// Empty body, same pattern as the FAQ reject call.
    /// </summary>
    public Task<AiActionRunInfo> ApproveActionRunAsync(int id) =>
        PostAsync<AiActionRunInfo>($"/api/v1/ai/action-runs/{id}/approve", new { });

    /// <summary>
    /// Empty body, same pattern as the approve call.
    /// </summary>
    public Task<AiActionRunInfo> RejectActionRunAsync(int id) =>
        PostAsync<AiActionRunInfo>($"/api/v1/ai/action-runs/{id}/reject", new { });

    // === Copilot Controls — Bot audience + usage ===

    public Task<BotAudienceInfo> BotAudienceAsync() =>
        GetAsync<BotAudienceInfo>("/api/v1/ai/bot-audience");

    /// <summary>
    /// The whole model is serialized as the PUT body.
    /// </summary>
    public Task<BotAudienceInfo> SaveBotAudienceAsync(BotAudienceInfo audience) =>
        SendAsync<BotAudienceInfo>(HttpMethod.Put, "/api/v1/ai/bot-audience", audience);

    /// <summary>
    /// Days is an int, so it needs no escaping in the URL.
    /// </summary>
    public Task<AiUsageReport> UsageAsync(int days) =>
        GetAsync<AiUsageReport>($"/api/v1/ai/usage?days={days}");

    // === Request plumbing ===

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The non-null assertion only quiets the compiler; a literal JSON null reply still comes back
    /// as null.
    /// </summary>
    private async Task<T> GetAsync<T>(string url)
    {
        // No request message is built for GETs, so no body or extra headers go with them.
        var r = await _http.GetAsync(url);
        // Must run before reading the content, so error bodies are never deserialized as T.
        await ThrowIfFailedAsync(r);
        // Deserializes with the shared case-insensitive options, so "Name" and "name" both bind.
        return (await r.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>
    /// Shorthand that pins the method to POST; a body is always required here.
    /// </summary>
    private Task<T> PostAsync<T>(string url, object body) => SendAsync<T>(HttpMethod.Post, url, body);

    /// <summary>
    /// Handles PUT, DELETE and POST alike; body is optional for calls like DeleteToolAsync.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? body = null)
    {
        // Disposing the request message also disposes its content once the call finishes.
        using var request = new HttpRequestMessage(method, url);
        // JsonContent writes the body with web defaults, so anonymous property names go out
        // camel-cased.
        if (body != null) request.Content = JsonContent.Create(body);
        // Only transport failures throw here; HTTP error statuses are turned into exceptions on
        // the next line.
        var r = await _http.SendAsync(request);
        await ThrowIfFailedAsync(r);
        return (await r.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>
    /// Surface any non-success response as a typed <see cref="CopilotApiException"/> carrying the
    /// HTTP status and, when the error body carries one, the machine-readable error code.
    /// </summary>
    internal static async Task ThrowIfFailedAsync(HttpResponseMessage r)
    {
        // Success returns at once without touching the body, which the caller still needs to read.
        if (r.IsSuccessStatusCode) return;

        string? error = null;
        string? code = null;
        try
        {
            // An empty body makes JsonDocument.Parse throw JsonException, which the catch turns
            // into "no details".
            var body = await r.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // Arrays or scalars at the root are ignored, leaving both error and code null.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // "error" wins over "message"; if "error" exists but is not a string, the
                // short-circuit skips "message" and error stays null.
                if ((doc.RootElement.TryGetProperty("error", out var e) || doc.RootElement.TryGetProperty("message", out e)) && e.ValueKind == JsonValueKind.String)
                    error = e.GetString();
                // The code is optional and only kept when it is a string.
                if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                    code = c.GetString();
            }
        }
        catch (JsonException) { /* non-JSON error body */ }

        var status = (int)r.StatusCode;
        // The server's text wins; otherwise the status picks the message, e.g. a 500 with an empty
        // body gives "The request failed (500).".
        throw new CopilotApiException(error ?? status switch
        {
            401 => "Your session has ended. Sign in again.",
            403 => "You do not have access to this.",
            404 => "Not found.",
            _ => $"The request failed ({status})."
        }, status, code);
    }
}
