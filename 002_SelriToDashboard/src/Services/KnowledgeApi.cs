using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>What the AI assistant answers from (knowledge/sources) and the bot test bench (ai/bench).</summary>
public sealed class KnowledgeApi(IdentityApi api)
{
    // ---- knowledge sources ----

    public Task<KnowledgeSourceList> SourcesAsync() => api.GetAsync<KnowledgeSourceList>("/api/v1/knowledge/sources");

    public Task<KnowledgeSourceDetail> SourceAsync(int id) => api.GetAsync<KnowledgeSourceDetail>($"/api/v1/knowledge/sources/{id}");

    public Task AddWebsiteAsync(string name, string url, int maxPages, int maxDepth, string schedule) =>
        api.SendAsync(HttpMethod.Post, "/api/v1/knowledge/sources/website", new { name, url, maxPages, maxDepth, schedule });

    public Task AddSnippetAsync(string name, string content) =>
        api.SendAsync(HttpMethod.Post, "/api/v1/knowledge/sources/snippet", new { name, content });

    /// <summary>Uploads a document as the form fields "file" and (optionally) "name".</summary>
    public async Task AddFileAsync(string fileName, string contentType, Stream content, string? name)
    {
        using var form = IdentityApi.FileForm(fileName, contentType, content);
        if (name is not null) form.Add(new StringContent(name), "name");
        await api.SendContentAsync<KnowledgeSourceInfo>(HttpMethod.Post, "/api/v1/knowledge/sources/file", form);
    }

    public Task ResyncAsync(int id) => api.SendAsync(HttpMethod.Post, $"/api/v1/knowledge/sources/{id}/sync");

    public Task DeleteSourceAsync(int id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/knowledge/sources/{id}");

    // ---- bot test bench ----

    public async Task<BenchAnswerInfo> AskAsync(string question, string? conversationId, string? page, string? department) =>
        await api.SendAsync<BenchAnswerInfo>(HttpMethod.Post, "/api/v1/ai/bench/ask", new { question, conversationId, page, department }) ?? new();

    public Task<List<BenchCaseInfo>> CasesAsync() => api.GetAsync<List<BenchCaseInfo>>("/api/v1/ai/bench/cases");

    /// <summary>Creates (Id 0) or updates a test case.</summary>
    public Task SaveCaseAsync(BenchCaseInfo c)
    {
        var body = new { c.Question, c.ExpectedFacts, c.ExpectHandoff, c.RequireCitation, c.Page, c.Department };
        return c.Id > 0
            ? api.SendAsync(HttpMethod.Put, $"/api/v1/ai/bench/cases/{c.Id}", body)
            : api.SendAsync(HttpMethod.Post, "/api/v1/ai/bench/cases", body);
    }

    public Task DeleteCaseAsync(int id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/ai/bench/cases/{id}");

    /// <summary>Starts a run of every case; returns the run's id (the server answers 202 {runId}).</summary>
    public async Task<int> StartRunAsync() =>
        (await api.SendAsync<RunStarted>(HttpMethod.Post, "/api/v1/ai/bench/runs"))?.RunId ?? 0;

    public Task<List<BenchRunInfo>> RunsAsync() => api.GetAsync<List<BenchRunInfo>>("/api/v1/ai/bench/runs");

    public Task<BenchRunDetail> RunAsync(int id) => api.GetAsync<BenchRunDetail>($"/api/v1/ai/bench/runs/{id}");

    /// <summary>Records a checked answer as a pending snippet or (with a portal) a draft help-center article.</summary>
    public Task AddAnswerAsync(int caseId, string answer, string target, int? portalId) =>
        api.SendAsync(HttpMethod.Post, $"/api/v1/ai/bench/cases/{caseId}/add-answer", new { answer, target, portalId });

    private sealed class RunStarted
    {
        public int RunId { get; set; }
    }
}
