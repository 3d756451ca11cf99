using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// API calls for the Companies workspace: the company list, its directory export, and a bulk
/// CSV import.
/// </summary>
public sealed class CompaniesApi(IdentityApi api, HttpClient http)
{
    /// <summary>Builds the shared list/export query string from the filter state.</summary>
    private static string ListQuery(string? q, string? sort, bool withOpen)
    {
        var parts = new List<string>();
        // Search text is trimmed before escaping, so leading or trailing spaces never reach the
        // server; whitespace-only text sends no q at all.
        if (!string.IsNullOrWhiteSpace(q)) parts.Add("q=" + Uri.EscapeDataString(q.Trim()));
        if (!string.IsNullOrWhiteSpace(sort)) parts.Add("sort=" + Uri.EscapeDataString(sort));
        // withOpen is sent only when true; false is left to the server's default.
        if (withOpen) parts.Add("withOpen=true");
        return string.Join("&", parts);
    }

    /// <summary>One page of the company directory.</summary>
    /// <param name="q">Search text; empty for no text filter.</param>
    /// <param name="sort">Sort order; null for the default.</param>
    /// <param name="withOpen">True to limit the list to companies with an open conversation.</param>
    public Task<CompanyPageResult?> ListAsync(string? q, string? sort, bool withOpen, int page, int pageSize = 25)
    {
        var filter = ListQuery(q, sort, withOpen);
        // The filter pairs are appended after page and pageSize with "&"; an empty filter adds
        // nothing, so the URL never ends in a stray separator.
        return api.GetAsync<CompanyPageResult>(
            $"/api/v1/companies?page={page}&pageSize={pageSize}" + (filter.Length > 0 ? "&" + filter : ""));
    }

    /// <summary>One company – its domains and counts.</summary>
    public Task<CompanyDetail?> GetAsync(int id) => api.GetAsync<CompanyDetail>($"/api/v1/companies/{id}");

    /// <summary>Creates a company with its email domains.</summary>
    public async Task<CompanyDetail> CreateAsync(string name, IEnumerable<string> domains) =>
        await api.SendAsync<CompanyDetail>(HttpMethod.Post, "/api/v1/companies", new { name, domains = domains.ToList() });

    /// <summary>
    /// Replaces a company's name and its email domain list, and – when
    /// <paramref name="attributes"/> is sent – its custom-attribute values too.
    /// </summary>
    public async Task<CompanyDetail> UpdateAsync(
        int id,
        string name,
        List<string> domains,
        Dictionary<string, string>? attributes) =>
        await api.SendAsync<CompanyDetail>(HttpMethod.Put, $"/api/v1/companies/{id}",
            new { name, domains, attributes });

    /// <summary>Deletes a company.</summary>
    public Task DeleteAsync(int id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/companies/{id}");

    /// <summary>The contacts linked to a company.</summary>
    public Task<List<CompanyContact>?> GetContactsAsync(int id) => api.GetAsync<List<CompanyContact>>($"/api/v1/companies/{id}/contacts");

    /// <summary>A company's conversations across all of its contacts.</summary>
    public Task<List<CompanyConversation>?> GetConversationsAsync(int id) => api.GetAsync<List<CompanyConversation>>($"/api/v1/companies/{id}/conversations");

    /// <summary>Removes one contact from a company.</summary>
    public Task UnlinkAsync(int id, int contactId) => api.SendAsync(HttpMethod.Delete, $"/api/v1/companies/{id}/contacts/{contactId}");

    /// <summary>How many contacts the company's email domains would match.</summary>
    public async Task<int> PreviewLinkByDomainAsync(int id) =>
        (await api.SendAsync<CompanyLinkPreview>(HttpMethod.Post, $"/api/v1/companies/{id}/contacts/link-by-domain?preview=true"))?.Matching ?? 0;

    /// <summary>Links those contacts to the company; returns how many changed.</summary>
    public async Task<int> LinkByDomainAsync(int id)
    {
        var result = await api.SendAsync<JsonElement>(HttpMethod.Post, $"/api/v1/companies/{id}/contacts/link-by-domain");
        // The link response is read loosely; a body that is not an object, or one without
        // "linked", counts as zero rather than throwing.
        return result.ValueKind == JsonValueKind.Object && result.TryGetProperty("linked", out var n) ? n.GetInt32() : 0;
    }

    /// <summary>A company's notes.</summary>
    public Task<List<CompanyNoteInfo>?> GetNotesAsync(int id) => api.GetAsync<List<CompanyNoteInfo>>($"/api/v1/companies/{id}/notes");

    /// <summary>Adds a note to a company.</summary>
    public Task AddNoteAsync(int id, string body) => api.SendAsync(HttpMethod.Post, $"/api/v1/companies/{id}/notes", new { body });

    /// <summary>Deletes a company note.</summary>
    public Task DeleteNoteAsync(int id, int noteId) => api.SendAsync(HttpMethod.Delete, $"/api/v1/companies/{id}/notes/{noteId}");

    /// <summary>
    /// Merges <paramref name="mergedId"/> into <paramref name="survivorId"/>.
    /// </summary>
    public async Task<CompanyMergeResult?> MergeAsync(int survivorId, int mergedId) =>
        await api.SendAsync<CompanyMergeResult>(HttpMethod.Post, "/api/v1/companies/merge",
            new { survivorId, mergedId });

    /// <summary>The account's custom-attribute schema, shared with contacts.</summary>
    public Task<List<ContactAttributeDefinition>?> GetAttributesAsync() =>
        api.GetAsync<List<ContactAttributeDefinition>>("/api/v1/companies/attributes");

    /// <summary>Replaces the account-wide custom-attribute schema.</summary>
    public Task SaveAttributesAsync(List<ContactAttributeDefinition> attributes) =>
        api.SendAsync(HttpMethod.Put, "/api/v1/companies/attributes", new { attributes });

    /// <summary>
    /// Downloads the companies directory as CSV (current search/filter honoured;
    /// withOpen switches it to the companies-with-open export).
    /// </summary>
    public async Task<(byte[] Bytes, string FileName)> ExportAsync(string? q, bool withOpen)
    {
        // The export passes no sort, since row order does not apply to the file.
        var filter = ListQuery(q, null, withOpen);
        // This goes through the plain HttpClient rather than the shared API wrapper because the
        // body is raw CSV bytes, not JSON.
        var response = await http.GetAsync("/api/v1/companies/export" + (filter.Length > 0 ? "?" + filter : ""));
        if (!response.IsSuccessStatusCode)
        {
            var code = (int)response.StatusCode;
            var message = await ErrorAsync(response);
            throw new ApiException(code, message);
        }
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The file name uses UTC, so it can differ from the user's local clock time; the seconds
        // keep repeated exports distinct.
        var name = $"selrito-companies-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
        return (bytes, name);
    }

    /// <summary>
    /// Uploads a companies CSV. A failed upload surfaces as an
    /// <see cref="ApiException"/>.
    /// </summary>
    public async Task<ContactImportResult> ImportAsync(Stream content, string fileName)
    {
        // The form owns the stream content and disposes it with itself when the method ends.
        using var form = new MultipartFormDataContent();
        // The caller's stream is read while posting; it has to be positioned at the start and stay
        // open until the upload completes.
        var file = new StreamContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        form.Add(file, "file", fileName);

        var response = await http.PostAsync("/api/v1/companies/import", form);
        if (!response.IsSuccessStatusCode)
        {
            var code = (int)response.StatusCode;
            var message = await ErrorAsync(response);
            throw new ApiException(code, message);
        }
        // An empty or "null" body yields an empty result instead of null, so callers always get an
        // object.
        return await response.Content.ReadFromJsonAsync<ContactImportResult>(Json) ?? new ContactImportResult();
    }

    /// <summary>
    /// The company suggestion for a contact.
    /// Null when there is nothing to offer (the server answers 204).
    /// </summary>
    public async Task<CompanySuggestionInfo?> GetSuggestionAsync(int contactId)
    {
        var response = await http.GetAsync($"/api/v1/contacts/{contactId}/company-suggestion");
        // 204 must be checked before the success test, since 204 also counts as success and would
        // then be read as an empty JSON body.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return null;
        if (!response.IsSuccessStatusCode)
        {
            var code = (int)response.StatusCode;
            var message = await ErrorAsync(response);
            throw new ApiException(code, message);
        }
        return await response.Content.ReadFromJsonAsync<CompanySuggestionInfo>(Json);
    }

    /// <summary>Links (or, with null, unlinks) a contact's company.</summary>
    public Task SetContactCompanyAsync(int contactId, int? companyId, bool fromEmailDomain = false) =>
        api.SendAsync(HttpMethod.Put, $"/api/v1/contacts/{contactId}/company",
            new { companyId, fromEmailDomain });

    /// <summary>
    /// One page of a contact's timeline. <paramref name="type"/>
    /// narrows to one event type; <paramref name="before"/> is the previous
    /// page's cursor.
    /// </summary>
    public Task<TimelinePageInfo?> GetContactTimelineAsync(int contactId, string? type, string? before) =>
        api.GetAsync<TimelinePageInfo>($"/api/v1/contacts/{contactId}/timeline" + TimelineQuery(type, before));

    /// <summary>One page of a company's timeline (same paging).</summary>
    public Task<TimelinePageInfo?> GetCompanyTimelineAsync(int companyId, string? type, string? before) =>
        api.GetAsync<TimelinePageInfo>($"/api/v1/companies/{companyId}/timeline" + TimelineQuery(type, before));

    /// <summary>The optional query string for a timeline page.</summary>
    private static string TimelineQuery(string? type, string? before)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(type)) parts.Add("type=" + Uri.EscapeDataString(type));
        if (!string.IsNullOrWhiteSpace(before)) parts.Add("before=" + Uri.EscapeDataString(before));
        // Returns an empty string when neither part is set, so the path stays bare; otherwise the
        // result carries its own leading "?".
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    /// <summary>The server's error message, falling back to the status line.</summary>
    private static async Task<string> ErrorAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        try
        {
            // A non-JSON error body (an HTML proxy page, say) throws JsonException here and drops
            // to the status-line fallback.
            using var doc = JsonDocument.Parse(body);
            // Only a string "error" field is used; a missing field, a non-object root or a null
            // value also falls through to the status line.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                (doc.RootElement.TryGetProperty("error", out var e) || doc.RootElement.TryGetProperty("message", out e)) &&
                e.GetString() is { } message)
            {
                return message;
            }
        }
        catch (JsonException) { }
        // For a 404 this reads "The server answered 404 NotFound."
        return $"The server answered {(int)response.StatusCode} {response.StatusCode}.";
    }

    /// <summary>The lenient JSON reading rules used for these responses.</summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
