using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SelriTo.Client.Models;

namespace SelriTo.Client.Services;

/// <summary>A call the server refused; <see cref="EndpointMissing"/> when it has no such endpoint (404).</summary>
public class SelriToApiException(string message, HttpStatusCode status) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    public bool EndpointMissing => Status == HttpStatusCode.NotFound;
}

/// <summary>The session's token is no longer accepted (401): sign in again.</summary>
public sealed class SelriToSessionExpiredException() : SelriToApiException("The session has expired.", HttpStatusCode.Unauthorized);

/// <summary>The agent API of a SelriTo program, called with the agent's bearer token.</summary>
public sealed class SelriToApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    /// <param name="http">A client whose BaseAddress is the program's root URL.</param>
    public SelriToApiClient(HttpClient http, string token)
    {
        _http = http;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public Task<IReadOnlyList<LabelInfo>> GetLabelsAsync(CancellationToken ct = default) => GetListAsync<LabelInfo>("api/v1/labels", ct);

    public Task<IReadOnlyList<AgentSummary>> GetAgentsAsync(CancellationToken ct = default) => GetListAsync<AgentSummary>("api/v1/agents", ct);

    public Task<IReadOnlyList<CannedResponseInfo>> GetCannedResponsesAsync(CancellationToken ct = default) => GetListAsync<CannedResponseInfo>("api/v1/canned-responses", ct);

    public Task<IReadOnlyList<MacroInfo>> GetMacrosAsync(CancellationToken ct = default) => GetListAsync<MacroInfo>("api/v1/macros", ct);

    /// <summary>This agent's draft signature, empty when none is set.</summary>
    public async Task<string> GetSignatureAsync(CancellationToken ct = default)
    {
        var body = await GetAsync<JsonElement>("api/v1/agents/me/signature", ct);
        return body.TryGetProperty("signature", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()! : "";
    }

    private async Task<IReadOnlyList<T>> GetListAsync<T>(string path, CancellationToken ct)
        => await GetAsync<List<T>>(path, ct) ?? [];

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var response = await _http.GetAsync(path, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new SelriToSessionExpiredException();
        if (!response.IsSuccessStatusCode)
            throw new SelriToApiException($"GET {path} answered {(int)response.StatusCode} {response.ReasonPhrase}", response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }
}
