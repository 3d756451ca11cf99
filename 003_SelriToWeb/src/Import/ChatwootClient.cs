using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelriTo.Web.Import;

/// <summary>
/// The outbound Chatwoot API client: a GET-only client, bound to one account and one
/// token, paging with retry on backlash (HTTP 422, 429, 5xx: honouring Retry-After) and
/// bounded response sizes.
/// </summary>
public sealed class ChatwootClient(HttpClient http, ChatwootConnection connection,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    /// <summary>Registry name of the shared client.</summary>
    public const string HttpClientName = "import-chatwoot";
    /// <summary>Bound on each response body. A real page of 20 messages with attachment
    /// metadata is a few hundred KB at most; anything larger is refused, not buffered.</summary>
    public const int MaxResponseBytes = 16 * 1024 * 1024;
    /// <summary>Messages Chatwoot returns per page of /messages (a fact of its API).</summary>
    public const int MessagesPerPage = 20;
    private const int MaxAttempts = 6;

    private readonly HttpClient _http = http;
    private readonly ChatwootConnection _conn = connection;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

    private string Account => "/api/v1/accounts/" + _conn.AccountId;

    /// <summary>When the token's profile lists its accounts, this account must be among them; anything else would import someone else's data.</summary>
    public async Task VerifyAccessAsync(CancellationToken ct)
    {
        JsonElement profile = await GetAsync("/api/v1/profile", ct);
        JsonElement accounts = ImportText.Prop(profile, "accounts");
        // A profile without an accounts array is accepted; only a list that lacks this id is
        // rejected.
        if (accounts.ValueKind == JsonValueKind.Array
            && !System.Linq.Enumerable.Any(accounts.EnumerateArray(),
                a => { JsonElement id = ImportText.Prop(a, "id"); return id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out int v) && v == _conn.AccountId; }))
        {
            throw new ImportSourceException("The token's user is not a member of Chatwoot account " + _conn.AccountId + ".");
        }
    }

    public async Task<IReadOnlyList<JsonElement>> GetLabelsAsync(CancellationToken ct) =>
        Items(await GetAsync(Account + "/labels", ct));

    public async Task<IReadOnlyList<JsonElement>> GetCannedResponsesAsync(CancellationToken ct) =>
        Items(await GetAsync(Account + "/canned_responses", ct));

    public async Task<ChatwootPage> GetContactsPageAsync(int page, CancellationToken ct)
    {
        JsonElement body = await GetAsync($"{Account}/contacts?page={page}", ct);
        return new ChatwootPage(Items(body), Count(ImportText.Prop(ImportText.Prop(body, "meta"), "count")));
    }

    public async Task<ChatwootPage> GetConversationsPageAsync(int page, CancellationToken ct)
    {
        JsonElement body = await GetAsync(
            $"{Account}/conversations?status=all&assignee_type=all&sort_by=created_at_asc&page={page}", ct);
        JsonElement data = ImportText.Prop(body, "data");
        return new ChatwootPage(Items(data), Count(ImportText.Prop(ImportText.Prop(data, "meta"), "all_count")));
    }

    /// <summary>
    /// Every message of one conversation. Chatwoot returns 20 per page, newest first, with an
    /// optional before cursor; a page that yields nothing new ends the walk.
    /// <paramref name="cappedAtMax"/> is true when collection stopped at
    /// <paramref name="max"/> while older messages may still remain (an imported transcript then
    /// starts mid-conversation).
    /// </summary>
    public async Task<(IReadOnlyList<JsonElement> Messages, bool CappedAtMax)> GetMessagesAsync(
        string conversationId, int max, CancellationToken ct)
    {
        var all = new List<JsonElement>();
        var seen = new HashSet<long>();
        long? before = null;
        while (true)
        {
            string path = $"{Account}/conversations/{Uri.EscapeDataString(conversationId)}/messages"
                + (before is null ? "" : $"?before={before}");
            IReadOnlyList<JsonElement> page = Items(await GetAsync(path, ct));
            int added = 0;
            long? oldest = null;
            foreach (JsonElement m in page)
            {
                if (ImportText.Prop(m, "id") is { ValueKind: JsonValueKind.Number } id && id.TryGetInt64(out long v))
                {
                    if (oldest is null || v < oldest) oldest = v;
                    if (seen.Add(v)) { all.Add(m); added++; }
                }
            }
            // The walk ends on a page with nothing new, with no usable ids, or with a cursor that
            // stops moving backwards, so a server that ignores before cannot loop forever.
            if (added == 0 || oldest is null || (before is not null && oldest >= before))
            {
                return (all, false);
            }
            // The max check runs only after a page has added something new, so up to 19 messages
            // past max can be returned; with max 50 the third page stops at 60.
            if (all.Count >= max)
            {
                return (all, true);
            }
            // The next request asks for messages older than the smallest id seen on this page.
            before = oldest;
        }
    }

    /// <summary>The api/v1 list shape is a bare array; the other shape wraps it in payload.</summary>
    private static IReadOnlyList<JsonElement> Items(JsonElement body)
    {
        JsonElement a = body.ValueKind == JsonValueKind.Array ? body : ImportText.Prop(body, "payload");
        // Elements are cloned so they stay valid after the parsed page is released; any other
        // shape gives an empty list.
        return a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(e => e.Clone()).ToList() : Array.Empty<JsonElement>();
    }

    private static int? Count(JsonElement e) =>
        e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int v) ? v
        : e.ValueKind == JsonValueKind.String && int.TryParse(e.GetString(), out v) ? v
        : null;

    private async Task<JsonElement> GetAsync(string relative, CancellationToken ct)
    {
        // BaseUri is already the instance root, so appending a relative path that starts with
        // "/api" yields one well-formed URL.
        var url = new Uri(_conn.BaseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + relative);
        for (int attempt = 1; ; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Headers are added without validation; the token's characters were limited to
            // printable ASCII when the connection was created.
            req.Headers.TryAddWithoutValidation("api_access_token", _conn.ApiToken);
            req.Headers.TryAddWithoutValidation("Accept", "application/json, application/hal+json");
            HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            try
            {
                int code = (int)resp.StatusCode;
                // Retries cover 422, 429 and 5xx. With no Retry-After, the waits after attempts 1
                // to 5 are 0.5, 1, 2, 4 and 8 s, and the sixth failure is thrown.
                bool retryable = code == 422 || code == 429 || code >= 500;
                if (!retryable || attempt >= MaxAttempts)
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        throw new ImportSourceException("Chatwoot rejected the token or its access to this account.");
                    }
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new ImportSourceException("Chatwoot request failed (" + code + " " + resp.ReasonPhrase + ").");
                    }
                    await using Stream stream = await resp.Content.ReadAsStreamAsync(ct);
                    using var ms = new MemoryStream();
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                    {
                        // The size check runs before each write, so the buffer never holds more
                        // than MaxResponseBytes.
                        if (ms.Length + read > MaxResponseBytes)
                        {
                            throw new ImportSourceException("Chatwoot returned more than 16 MB for one page: refusing to buffer it.");
                        }
                        ms.Write(buffer, 0, read);
                    }
                    using var doc = JsonDocument.Parse(ms.ToArray());
                    // The element is cloned because disposing the document would invalidate its
                    // root.
                    return doc.RootElement.Clone();
                }
            }
            finally
            {
                // The response is disposed before the wait, and its headers are still read
                // afterwards to find Retry-After.
                resp.Dispose();
            }
            // Retryable: wait for Retry-After when given, else back off exponentially.
            TimeSpan wait = resp.Headers.RetryAfter?.Delta
                ?? (resp.Headers.RetryAfter?.Date is { } at ? at - DateTimeOffset.UtcNow : (TimeSpan?)null)
                ?? TimeSpan.FromMilliseconds(500 * Math.Pow(2, attempt - 1));
            // A Retry-After date already in the past becomes zero; long requests are capped at 30
            // s so one response cannot stall the import.
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            if (wait > TimeSpan.FromSeconds(30)) wait = TimeSpan.FromSeconds(30);
            await _delay(wait, ct);
        }
    }
}
