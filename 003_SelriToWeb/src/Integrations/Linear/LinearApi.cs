using System.Collections.Concurrent;
using System.Net;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Integrations.Linear;

/// <summary>
/// Calls Linear's GraphQL API: checks the API key, lists teams, creates issues and reads their state.
/// The team and permissions come from the API key's owner; at Linear a workspace is an organization.
/// </summary>
public sealed class LinearApi
{
    /// <summary>
    /// Key of the named HttpClient that PostAsync asks the factory for; a registration under
    /// another name would not be picked up.
    /// </summary>
    public const string HttpClientName = "linear";
    public const string DefaultApiUrl = "https://api.linear.app/graphql";

    // `state` decides how the card is told apart: an issue that never left the backlog (or was
    // cancelled) looks different from one somebody has picked up.
    private const string IssueFields = "id identifier title url priority state { name type color }";

    /// <summary>
    /// The organization's name is returned to the caller next to the viewer's, so a key can be
    /// matched to its workspace.
    /// </summary>
    private const string ViewerQuery = "query { viewer { id name email } organization { name urlKey } }";

    /// <summary>
    /// Only the first 100 teams are asked for; there is no paging, so a larger organization's extra
    /// teams never show up.
    /// </summary>
    private const string TeamsQuery = "query { teams(first: 100) { nodes { id name key } } }";

    private const string CreateIssueMutation =
        "mutation IssueCreate($input: IssueCreateInput!) { issueCreate(input: $input) " +
        $"{{ success issue {{ {IssueFields} }} }} }}";

    private const string IssueQuery =
        $"query Issue($id: String!) {{ issue(id: $id) {{ {IssueFields} }} }}";

    // Filtered by the issues' ids.
    private const string IssuesQuery =
        $"query Issues($ids: [ID!]) {{ issues(first: 50, filter: {{ id: {{ in: $ids }} }}) {{ " +
        $"nodes {{ {IssueFields} }} }} }}";

    /// <summary>
    /// Clients come from the factory per call rather than being held, so the handler lifetime stays
    /// with the factory.
    /// </summary>
    private readonly IHttpClientFactory _http;
    private readonly string _apiUrl;

    // Issue states are fetched from Linear once and reused for a little while (30 s) rather than
    // asked about again on every view.
    private readonly ConcurrentDictionary<string, (DateTime expires, LinearIssue issue)> _statusCache = new();
    /// <summary>
    /// A state can lag Linear by up to this long unless Forget drops the entry first.
    /// </summary>
    private static readonly TimeSpan StatusCacheFor = TimeSpan.FromSeconds(30);

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// An empty or absent Linear:ApiUrl falls back to the public endpoint; any other value is used
    /// unchecked.
    /// </summary>
    public LinearApi(IHttpClientFactory http, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _http = http;
        var url = config["Linear:ApiUrl"];
        _apiUrl = !string.IsNullOrEmpty(url) ? url : DefaultApiUrl;
    }

    /// <summary>
    /// With the Web defaults a null variables object is still written out as "variables": null.
    /// </summary>
    public static string Body(string query, object variables = null) =>
        System.Text.Json.JsonSerializer.Serialize(new { query, variables }, Json);

    /// <summary>The <c>issueCreate</c> document's exact body. Exposed so the test suite pins down what is
    /// actually sent to Linear (the team id's place in it, that the description rides along).</summary>
    public static string CreateIssueBody(string teamId, string title, string description, int priority) =>
        Body(CreateIssueMutation, new { input = new
        {
            teamId, title, description, priority,
        } });

    /// <summary>POST one GraphQL document. <c>Authorization</c> carries the personal API key itself
    /// (Linear's convention; unlike Jira it is not Basic). Returns (body, null) or (body, problem).</summary>
    private async Task<(string body, string problem)> PostAsync(string apiKey, string body, CancellationToken ct)
    {
        // The request is disposed once the send completes; the response text has already been read
        // into a string by then.
        using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
        };
        // A personal API key, never `Bearer`: `Bearer` is only for OAuth access tokens.
        request.Headers.TryAddWithoutValidation("Authorization", apiKey);

        var (status, text, failure) = await ChannelHttp.SendAsync(_http.CreateClient(HttpClientName), request, ct);
        // A null status means no response came back at all, so there is no body to pass on.
        if (status is null)
            return (null, "Could not reach Linear: " + failure);
        // 401 and 403 carry Linear's body along with the problem; every other status, 5xx
        // included, is handed on as a body for the GraphQL errors check to judge.
        if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
            return (text, "Linear refused the API key.");
        return (text, null);
    }

    /// <summary>
    /// Only the first GraphQL error's message is surfaced; a message-less error gets a generic
    /// text.
    /// </summary>
    private static string ErrorOf(System.Text.Json.JsonElement root)
    {
        if (root.TryGetProperty("errors", out var errors) &&
            errors.ValueKind == System.Text.Json.JsonValueKind.Array && errors.GetArrayLength() > 0)
            return ChannelHttp.Str(errors[0], "message") ?? "Linear reported an error.";
        return null;
    }

    // The issue's `url` comes back from Linear and is rendered in operator UIs as a link: keep it
    // to http(s) only.
    private static string SafeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.ToString()
            : null;

    /// <summary>
    /// An issue without both id and identifier is dropped as null; a missing title falls back to
    /// the identifier, e.g. "ENG-12".
    /// </summary>
    private static LinearIssue Issue(System.Text.Json.JsonElement e)
    {
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;
        var id = ChannelHttp.Str(e, "id");
        var number = ChannelHttp.Str(e, "identifier");
        if (id is null || number is null)
            return null;
        // The priority arrives as a JSON number and is read as a double before truncating, so a
        // value like 2.0 still becomes 2.
        int? priority = e.TryGetProperty("priority", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number
            ? (int)p.GetDouble()
            : null;
        return new LinearIssue(id, number, ChannelHttp.Str(e, "title") ?? number, SafeUrl(ChannelHttp.Str(e, "url")),
            ChannelHttp.Str(e, "state", "name"), ChannelHttp.Str(e, "state", "type"),
            ChannelHttp.Str(e, "state", "color"), priority);
    }

    /// <summary>
    /// The nested name applies only to the mutation: issueCreate wraps the issue, while the plain
    /// issue query returns it directly.
    /// </summary>
    public static (LinearIssue issue, string problem) ReadIssue(string body, string field, string nested)
    {
        if (!ChannelHttp.TryParse(body, out var doc))
            return (null, "Linear answered with something that is not JSON.");
        using (doc)
        {
            var root = doc.RootElement;
            if (ErrorOf(root) is { } problem)
                return (null, problem);
            if (!root.TryGetProperty("data", out var data) || !data.TryGetProperty(field, out var node))
                return (null, $"Linear's answer had no {field}.");
            if (nested is not null)
            {
                // A null issueCreate.issue counts as a failed create, not as a missing issue.
                if (node.ValueKind != System.Text.Json.JsonValueKind.Object || !node.TryGetProperty(nested, out node))
                    return (null, "Linear did not create the issue.");
            }

            return Issue(node) is { } issue ? (issue, null) : (null, "No such issue.");
        }
    }

    // ------------------------------------------------------------------------

    /// <summary>
    /// Confirms the key and reads whose key it is and which organization it belongs to.
    /// </summary>
    public async Task<(string viewer, string organization, string problem)> ViewerAsync(string apiKey, CancellationToken ct)
    {
        var (body, problem) = await PostAsync(apiKey, Body(ViewerQuery), ct);
        if (problem is not null)
            return (null, null, problem);
        if (!ChannelHttp.TryParse(body, out var doc))
            return (null, null, "Linear answered with something that is not JSON.");
        using (doc)
        {
            var root = doc.RootElement;
            if (ErrorOf(root) is { } err)
                return (null, null, err);
            // Either name can be null when a field is absent; only a GraphQL error counts as a
            // problem.
            return (ChannelHttp.Str(root, "data", "viewer", "name"), ChannelHttp.Str(root, "data", "organization", "name"), null);
        }
    }

    public async Task<(IReadOnlyList<LinearTeam> teams, string problem)> TeamsAsync(string apiKey, CancellationToken ct)
    {
        var (body, problem) = await PostAsync(apiKey, Body(TeamsQuery), ct);
        if (problem is not null)
            return ([], problem);
        if (!ChannelHttp.TryParse(body, out var doc))
            return ([], "Linear answered with something that is not JSON.");
        using (doc)
        {
            var root = doc.RootElement;
            if (ErrorOf(root) is { } err)
                return ([], err);
            // A team with no id is skipped; a missing name falls back to the id and a missing key
            // to an empty string.
            var teams = root.TryGetProperty("data", out var data) &&
                        data.TryGetProperty("teams", out var teamsNode)
                ? ChannelHttp.Arr(teamsNode, "nodes")
                    .Select(n =>
                    {
                        var id = ChannelHttp.Str(n, "id");
                        return id is null ? null : new LinearTeam(id, ChannelHttp.Str(n, "name") ?? id, ChannelHttp.Str(n, "key") ?? "");
                    })
                    .Where(x => x is not null)
                    .ToList()
                : [];
            return (teams, null);
        }
    }

    public async Task<(LinearIssue issue, string problem)> CreateIssueAsync(
        string apiKey, string teamId, string title, string description, int priority, CancellationToken ct)
    {
        var (body, problem) = await PostAsync(apiKey, CreateIssueBody(teamId, title, description, priority), ct);
        if (problem is not null)
            return (null, problem);
        return ReadIssue(body, "issueCreate", "issue");
    }

    public async Task<(LinearIssue issue, string problem)> IssueAsync(string apiKey, string idOrIdentifier, CancellationToken ct)
    {
        var (body, problem) = await PostAsync(apiKey, Body(IssueQuery, new { id = idOrIdentifier }), ct);
        if (problem is not null)
            return (null, problem);
        return ReadIssue(body, "issue", null);
    }

    /// <summary>
    /// The current state of each of these issues. Cached for <see cref="StatusCacheFor"/>, so a busy
    /// inbox does not ask Linear about the same issues on every page view.
    /// </summary>
    public async Task<(IReadOnlyDictionary<string, LinearIssue> issues, string problem)> IssuesAsync(
        string apiKey, IReadOnlyCollection<string> ids, CancellationToken ct)
    {
        // One timestamp is shared by the expiry checks, the new expiries and the sweep, so all of
        // them agree within a call.
        var now = DateTime.UtcNow;
        var result = new Dictionary<string, LinearIssue>();
        var missing = new List<string>();
        // Duplicate ids are asked for once; cached entries still inside their 30 s are served
        // without a request.
        foreach (var id in ids.Distinct())
        {
            if (_statusCache.TryGetValue(id, out var cached) && cached.expires > now)
                result[id] = cached.issue;
            else
                missing.Add(id);
        }

        if (missing.Count == 0)
            return (result, null);

        var (body, problem) = await PostAsync(apiKey, Body(IssuesQuery, new { ids = missing }), ct);
        // On failure the issues already taken from the cache are returned along with the problem,
        // so callers get a partial result.
        if (problem is not null)
            return (result, problem);
        if (!ChannelHttp.TryParse(body, out var doc))
            return (result, "Linear answered with something that is not JSON.");
        using (doc)
        {
            var root = doc.RootElement;
            if (ErrorOf(root) is { } err)
                return (result, err);
            if (root.TryGetProperty("data", out var data) && data.TryGetProperty("issues", out var nodes))
            {
                foreach (var node in ChannelHttp.Arr(nodes, "nodes"))
                    if (Issue(node) is { } issue)
                    {
                        // Results are keyed by the id Linear returns; a requested id that comes
                        // back under another id, or not at all, is absent from the result and
                        // never cached.
                        result[issue.Id] = issue;
                        _statusCache[issue.Id] = (now.Add(StatusCacheFor), issue);
                    }
            }
            // The sweep runs only above 5000 entries and removes only expired ones, so the cache
            // can stay above that size while its entries are fresh.
            if (_statusCache.Count > 5000)
                foreach (var (stale, v) in _statusCache)
                    if (v.expires < now)
                        _statusCache.TryRemove(stale, out _);
            return (result, null);
        }
    }

    /// <summary>Forget one issue's cached state (after something just changed it).</summary>
    public void Forget(string issueId) => _statusCache.TryRemove(issueId, out _);
}
