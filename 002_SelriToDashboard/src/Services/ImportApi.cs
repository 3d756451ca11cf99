using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>Data import from Chatwoot or an export file (imports/*): preview, start, follow, cancel.</summary>
public sealed class ImportApi(IdentityApi api)
{
    public Task<List<ImportJobInfo>> ListAsync() => api.GetAsync<List<ImportJobInfo>>("/api/v1/imports");

    /// <summary>A dry run against a Chatwoot account; the draft job holds the preview.</summary>
    public async Task<ImportJobInfo?> PreviewChatwootAsync(string baseUrl, int accountId, string apiToken) =>
        (await api.SendAsync<JobEnvelope>(HttpMethod.Post, "/api/v1/imports/chatwoot/preview", new { baseUrl, accountId, apiToken }))?.Job;

    /// <summary>A dry run of an export file, uploaded as the form field "file".</summary>
    public async Task<ImportJobInfo?> PreviewFileAsync(string fileName, string contentType, Stream content)
    {
        using var form = IdentityApi.FileForm(fileName, contentType, content);
        return (await api.SendContentAsync<JobEnvelope>(HttpMethod.Post, "/api/v1/imports/file/preview", form))?.Job;
    }

    /// <summary>Starts or resumes a job; a Chatwoot job needs its API token again (it is never stored).</summary>
    public Task StartAsync(int id, string? apiToken) =>
        api.SendAsync(HttpMethod.Post, $"/api/v1/imports/{id}/start", new { apiToken });

    public Task CancelAsync(int id) => api.SendAsync(HttpMethod.Post, $"/api/v1/imports/{id}/cancel");

    public Task DeleteAsync(int id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/imports/{id}");

    public Task<List<ImportProblemInfo>> ErrorsAsync(int id) => api.GetAsync<List<ImportProblemInfo>>($"/api/v1/imports/{id}/errors");

    private sealed class JobEnvelope
    {
        public ImportJobInfo? Job { get; set; }
    }
}
