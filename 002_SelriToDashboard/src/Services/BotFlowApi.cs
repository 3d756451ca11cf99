/*
 * Wraps the bot-flow HTTP endpoints as typed async calls that forward to the shared IdentityApi
 * through its GetAsync or SendAsync, passing a path and, for writes, an anonymous object as the
 * body. Any flow graph is sent in its ToElement form under a "graph" property.
 */
using System.Text.Json;
using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>Calls the Bot Flow Builder endpoints (<c>/api/v1/bot-flows</c>).</summary>
public sealed class BotFlowApi
{
    private readonly IdentityApi _api;

    public BotFlowApi(IdentityApi api) => _api = api;

    public Task<List<BotFlowSummary>> ListAsync() =>
        _api.GetAsync<List<BotFlowSummary>>("/api/v1/bot-flows");

    public Task<BotFlowRefs?> ReferencesAsync() =>
        _api.GetAsync<BotFlowRefs>("/api/v1/bot-flows/references");

    public Task<BotFlowDetail?> GetAsync(int id) =>
        _api.GetAsync<BotFlowDetail>($"/api/v1/bot-flows/{id}");

    public async Task<BotFlowDetail> CreateAsync(string name) =>
        await _api.SendAsync<BotFlowDetail>(HttpMethod.Post, "/api/v1/bot-flows", new { name });

    /// <summary>
    /// The name and the graph go together in one PUT.
    /// </summary>
    public async Task<BotFlowDetail> SaveAsync(int id, string name, FlowGraph graph) =>
        await _api.SendAsync<BotFlowDetail>(HttpMethod.Put, $"/api/v1/bot-flows/{id}",
            new { name, graph = graph.ToElement() });

    public async Task<List<BotFlowIssueInfo>> ValidateAsync(FlowGraph graph)
    {
        var result = await _api.SendAsync<BotFlowIssueList>(HttpMethod.Post,
            "/api/v1/bot-flows/validate", new { graph = graph.ToElement() });
        // A null result becomes an empty list, so callers can iterate over the issues without a
        // null check.
        return result?.Issues ?? new List<BotFlowIssueInfo>();
    }

    /// <summary>Returns the published version number.</summary>
    public async Task<int?> PublishAsync(int id)
    {
        var result = await _api.SendAsync<BotFlowPublishInfo>(HttpMethod.Post,
            $"/api/v1/bot-flows/{id}/publish", null);
        // Gives null when no publish info comes back.
        return result?.Version;
    }

    public Task SetActiveAsync(int id, bool active) =>
        _api.SendAsync(HttpMethod.Post, $"/api/v1/bot-flows/{id}/active", new { active });

    public Task DeleteAsync(int id) =>
        _api.SendAsync(HttpMethod.Delete, $"/api/v1/bot-flows/{id}", null);

    public Task<List<BotFlowVersionInfo>> VersionsAsync(int id) =>
        _api.GetAsync<List<BotFlowVersionInfo>>($"/api/v1/bot-flows/{id}/versions");

    /// <summary>
    /// The query string is added only when a version is given: id 5 with version 2 gives
    /// "/api/v1/bot-flows/5/stats?version=2", and a null version gives "/api/v1/bot-flows/5/stats".
    /// </summary>
    public Task<BotFlowStatsInfo?> StatsAsync(int id, int? version) =>
        _api.GetAsync<BotFlowStatsInfo>(
            $"/api/v1/bot-flows/{id}/stats" + (version is null ? "" : $"?version={version}"));

    /// <summary>
    /// The graph, the state, the input, the visitor and the action outcome all go in one POST body.
    /// </summary>
    public async Task<SimResult?> SimulateAsync(FlowGraph graph, JsonElement? state, string input,
                                                SimVisitorInfo? visitor, string actionOutcome) =>
        await _api.SendAsync<SimResult>(HttpMethod.Post, "/api/v1/bot-flows/simulate",
            new { graph = graph.ToElement(), state, input, visitor, actionOutcome });
}
