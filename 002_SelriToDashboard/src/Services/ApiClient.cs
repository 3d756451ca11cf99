/*
 * Turns the dashboard's calls to its `/api/v1` server into typed async methods, all sharing one
 * injected `HttpClient` and no other instance state. Most methods build a relative path and query,
 * escaping free-text values, then send JSON or multipart content and read the JSON reply into a
 * model. When the reply body is JSON `null`, they substitute an empty model or list. Failures
 * surface in four ways: `EnsureSuccessStatusCode`, an `Exception` quoting the status and raw body,
 * the server's own error text through `ThrowIfFailedAsync` or `ReadErrorAsync`, or a quiet null,
 * empty or zero result, with a few refusals mapped to typed exceptions. Calls do not depend on
 * each other, apart from the few methods that reuse others, such as `GetSessionNotesAsync` and
 * `SaveWidgetConfigAsync`. Nested classes shape replies that need their own fields or JSON
 * renames.
 */
using static SelriTo.Dashboard.Pages.MissedChats;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Pages;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Services;

public class ApiClient
{
    /// <summary>
    /// Upper bound, in days, on the range `GetSessionsAsync` asks for; both the `days` clamp and
    /// the explicit `from`/`to` window are cut to it.
    /// </summary>
    private const int MaxSessionSearchDays = 366;
    /// <summary>
    /// Every path below is relative, so the injected client must already carry a `BaseAddress`;
    /// nothing in this class sets one, nor any headers.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Used only for contact filters and segment saves: camelCase names and no null properties, so
    /// unset filter criteria are left out of the JSON. The other calls go through the
    /// `*AsJsonAsync` web defaults, which write nulls.
    /// </summary>
    private static readonly JsonSerializerOptions FilterJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ApiClient(HttpClient http) => _http = http;

    public async Task<DashboardStats> GetStatsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/dashboard/stats");
        // `EnsureSuccessStatusCode` throws `HttpRequestException` without reading the body, so any
        // explanation the server sent is not shown to the caller.
        resp.EnsureSuccessStatusCode();
        // A body of JSON `null` deserializes to null; returning a new `DashboardStats` spares
        // callers a null check.
        return await resp.Content.ReadFromJsonAsync<DashboardStats>() ?? new DashboardStats();
    }

    public async Task<List<AgentInfo>> GetAgentsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/agents");
        resp.EnsureSuccessStatusCode();
        // Same null guard as above, as an empty list; a list reply that is empty stays empty.
        return await resp.Content.ReadFromJsonAsync<List<AgentInfo>>() ?? [];
    }

    public async Task<AgentInfo> CreateAgentAsync(CreateAgentRequest request)
    {
        var response = await _http.PostAsJsonAsync("/api/v1/agents", request);
        // Any non-2xx status is turned into an `Exception` whose message carries the numeric code,
        // its name and the raw body, e.g. "Create agent failed: 409 Conflict - {...}".
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Create agent failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
        // Unlike the getters, a successful create with a `null` body throws rather than inventing
        // an empty agent, because the caller needs the created record.
        return await response.Content.ReadFromJsonAsync<AgentInfo>() ?? throw new Exception("Failed to create agent");
    }

    public async Task UpdateAgentAsync(int userId, UpdateAgentRequest request)
    {
        var response = await _http.PutAsJsonAsync($"/api/v1/agents/{userId}", request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Update agent failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    public async Task DeleteAgentAsync(int userId)
    {
        var response = await _http.DeleteAsync($"/api/v1/agents/{userId}");
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Delete agent failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    public async Task<PlanInfo> GetPlanAsync()
    {
        var resp = await _http.GetAsync("/api/v1/plan");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<PlanInfo>() ?? new PlanInfo();
    }

    public async Task<RolesInfo> GetRolesAsync()
    {
        var resp = await _http.GetAsync("/api/v1/roles");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<RolesInfo>() ?? new RolesInfo();
    }

    public async Task SaveRolesAsync(List<RoleInfo> roles)
    {
        // The list is wrapped in an object, so the request body is `{"roles":[...]}`, not a bare
        // array.
        var response = await _http.PutAsJsonAsync("/api/v1/roles", new { roles });
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Save roles failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    public async Task AssignRoleAsync(string login, string role)
    {
        // The login is escaped because it goes into the path, so a login with spaces or slashes
        // stays one segment; the role travels in the body as `{"role":...}`.
        var response = await _http.PutAsJsonAsync($"/api/v1/roles/assignments/" + Uri.EscapeDataString(login), new { role });
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Assign role failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    public async Task<List<DepartmentInfo>> GetDepartmentsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/departments");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<DepartmentInfo>>() ?? [];
    }

    public async Task CreateDepartmentAsync(CreateDepartmentRequest request)
    {
        var response = await _http.PostAsJsonAsync("/api/v1/departments", request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Create department failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    public async Task UpdateDepartmentAsync(int id, UpdateDepartmentRequest request)
    {
        var response = await _http.PutAsJsonAsync($"/api/v1/departments/{id}", request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Update department failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    public async Task DeleteDepartmentAsync(int id)
    {
        var response = await _http.DeleteAsync($"/api/v1/departments/{id}");
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Delete department failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    public async Task AddAgentToDepartmentAsync(int departmentId, string agentUserId)
    {
        // The agent id travels in the JSON body as a string; failures throw `HttpRequestException`
        // from `EnsureSuccessStatusCode` with no body text.
        var response = await _http.PostAsJsonAsync($"/api/v1/departments/{departmentId}/agents", new { agentUserId });
        response.EnsureSuccessStatusCode();
    }

    public async Task RemoveAgentFromDepartmentAsync(int departmentId, string agentUserId)
    {
        // Here the same agent id is put into the path as given, without escaping, unlike the login
        // in `AssignRoleAsync`.
        var response = await _http.DeleteAsync($"/api/v1/departments/{departmentId}/agents/{agentUserId}");
        response.EnsureSuccessStatusCode();
    }

    public async Task<List<SessionInfo>> GetSessionsAsync(
        int days = 365,
        string? agentName = null,
        string? q = null,
        string? status = null,
        string? priority = null,
        string? assignee = null,
        string? label = null,
        string? sort = null,
        string? inbox = null,
        bool participating = false,
        bool away = false,
        DateTime? from = null,
        DateTime? to = null,
        string? departmentId = null,
        string? team = null,
        string? site = null,
        int? company = null)
    {
        // `days` is forced into 1..366: 0 or a negative value becomes 1, and 1000 becomes 366.
        var days_clamped = Math.Clamp(days, 1, MaxSessionSearchDays);
        // `end` is one day past `to`, or past today's UTC date, with the time of day dropped, so
        // the whole of the last day lies before it.
        var endDate = to?.Date.AddDays(1) ?? DateTime.UtcNow.Date.AddDays(1);
        // With no `from`, `start` counts back `days_clamped` days from `end`; for example days =
        // 30 gives a 30-day span ending at tomorrow's midnight.
        var startDate = from?.Date ?? endDate.AddDays(-days_clamped);
        // Only an explicit `from` can produce a span over 366 days, since the clamped `days`
        // cannot. A `from` 500 days back gives a span of 501, so `start` is pulled forward to
        // `end` minus 366. A `from` later than `to` gives a negative span and passes through
        // unchanged.
        if ((endDate - startDate).TotalDays > MaxSessionSearchDays) startDate = endDate.AddDays(-MaxSessionSearchDays);
        // Both bounds go out as plain `yyyy-MM-dd` dates, so any time of day in `from`/`to` is
        // lost.
        var url = $"/api/v1/sessions?start={startDate:yyyy-MM-dd}&end={endDate:yyyy-MM-dd}";
        if (!string.IsNullOrWhiteSpace(departmentId))
            url += $"&departmentId={Uri.EscapeDataString(departmentId)}";
        // The agent filter is sent under the `agentId` key. The test is `IsNullOrEmpty`, not
        // `IsNullOrWhiteSpace` as for the other filters, so a whitespace-only name is still sent.
        if (!string.IsNullOrEmpty(agentName))
            url += $"&agentId={Uri.EscapeDataString(agentName)}";
        if (!string.IsNullOrWhiteSpace(q)) url += $"&q={Uri.EscapeDataString(q)}";
        // Optional filters share one rule: blank or whitespace values are skipped and the rest are
        // escaped. `company` is turned to its decimal string first, so a null company is skipped
        // too.
        foreach (var (key, value) in new (string, string?)[] { ("status", status), ("priority", priority), ("assignee", assignee), ("label", label), ("sort", sort), ("inbox", inbox), ("team", team), ("site", site), ("company", company?.ToString()) })
        {
            if (!string.IsNullOrWhiteSpace(value))
                url += "&" + key + "=" + Uri.EscapeDataString(value);
        }
        // The two flags are only added when true; false is expressed by leaving the key out.
        if (participating) url += "&participating=true";
        if (away) url += "&away=true";
        var response = await _http.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Load sessions failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
        return await response.Content.ReadFromJsonAsync<List<SessionInfo>>() ?? [];
    }

    public async Task<WidgetSettingsInfo> GetWidgetSettingsAsync()
    {
        var response = await _http.GetAsync("/api/v1/widget-settings");
        // The server's `error` or `message` text becomes the exception message when the body has
        // one; otherwise "Load widget settings failed: <code> <name>".
        await ThrowIfFailedAsync(response, "Load widget settings");
        return await response.Content.ReadFromJsonAsync<WidgetSettingsInfo>() ?? new WidgetSettingsInfo();
    }

    public async Task<WidgetSettingsInfo> SaveWidgetSettingsAsync(WidgetSettingsInfo settings)
    {
        var response = await _http.PutAsJsonAsync("/api/v1/widget-settings", settings);
        await ThrowIfFailedAsync(response, "Save widget settings");
        // If the server answers with a `null` body, the settings that were sent are returned, so
        // the caller's view still holds its edits.
        return await response.Content.ReadFromJsonAsync<WidgetSettingsInfo>() ?? settings;
    }

    public async Task<AgentBotsInfo> GetAgentBotsAsync()
    {
        var response = await _http.GetAsync("/api/v1/agent-bots");
        await ThrowIfFailedAsync(response, "Load agent bots");
        return await response.Content.ReadFromJsonAsync<AgentBotsInfo>() ?? new AgentBotsInfo();
    }

    /// <summary>
    /// `request` is any object; `PostAsJsonAsync` serializes its runtime type, so an anonymous
    /// object's property names become the JSON keys after camel-casing.
    /// </summary>
    public async Task<AgentBotCredentials> CreateAgentBotAsync(object request)
    {
        var response = await _http.PostAsJsonAsync("/api/v1/agent-bots", request);
        await ThrowIfFailedAsync(response, "Create bot");
        // An empty `AgentBotCredentials` comes back when the body is `null`, so callers showing
        // the new credentials must cope with empty values.
        return await response.Content.ReadFromJsonAsync<AgentBotCredentials>() ?? new AgentBotCredentials();
    }

    public async Task UpdateAgentBotAsync(int id, object request)
    {
        var response = await _http.PutAsJsonAsync($"/api/v1/agent-bots/{id}", request);
        await ThrowIfFailedAsync(response, "Save bot");
    }

    public async Task<AgentBotCredentials> RotateAgentBotAsync(int id)
    {
        // Passing null content sends a POST with no body; the bot id in the path is all the server
        // gets.
        var response = await _http.PostAsync($"/api/v1/agent-bots/{id}/rotate", null);
        await ThrowIfFailedAsync(response, "Rotate bot credentials");
        return await response.Content.ReadFromJsonAsync<AgentBotCredentials>() ?? new AgentBotCredentials();
    }

    public async Task DeleteAgentBotAsync(int id)
    {
        var response = await _http.DeleteAsync($"/api/v1/agent-bots/{id}");
        await ThrowIfFailedAsync(response, "Delete bot");
    }

    public async Task<InboxesInfo> GetInboxesAsync()
    {
        var response = await _http.GetAsync("/api/v1/inboxes");
        await ThrowIfFailedAsync(response, "Load inboxes");
        return await response.Content.ReadFromJsonAsync<InboxesInfo>() ?? new InboxesInfo();
    }

    public async Task<InboxSaveResult> CreateInboxAsync(string name, string channelType, int? departmentId,
        Dictionary<string, string> config)
    {
        // A missing department is sent as 0 rather than null, and every inbox created here is sent
        // with `greetingEnabled = true`.
        var response = await _http.PostAsJsonAsync("/api/v1/inboxes", new
        {
            name,
            channelType,
            departmentId = departmentId ?? 0,
            greetingEnabled = true,
            config
        });
        await ThrowIfFailedAsync(response, "Create inbox");
        return await response.Content.ReadFromJsonAsync<InboxSaveResult>() ?? new InboxSaveResult();
    }

    /// <summary>
    /// Save an inbox's name, department, enabled flag and channel settings.
    /// </summary>
    public async Task<InboxSaveResult> UpdateInboxAsync(int id, string name, int? departmentId, bool? enabled,
        Dictionary<string, string> config)
    {
        // Unlike create, a null `departmentId` or `enabled` is sent as JSON `null`, since the web
        // defaults write null properties.
        var response = await _http.PutAsJsonAsync($"/api/v1/inboxes/{id}", new
        {
            name,
            departmentId,
            enabled,
            config
        });
        await ThrowIfFailedAsync(response, "Save inbox");
        return await response.Content.ReadFromJsonAsync<InboxSaveResult>() ?? new InboxSaveResult();
    }

    public async Task<BusinessHoursInfo> GetBusinessHoursAsync()
    {
        var response = await _http.GetAsync("/api/v1/business-hours");
        await ThrowIfFailedAsync(response, "Load business hours");
        return await response.Content.ReadFromJsonAsync<BusinessHoursInfo>() ?? new BusinessHoursInfo();
    }

    /// <summary>Save the business-wide schedule.</summary>
    public async Task<BusinessHoursInfo> SaveGlobalBusinessHoursAsync(object schedule, bool? alwaysOpen, bool? awayEnabled, string? awayMessage)
    {
        var response = await _http.PutAsJsonAsync("/api/v1/business-hours", new
        {
            schedule,
            alwaysOpen,
            awayEnabled,
            awayMessage
        });
        await ThrowIfFailedAsync(response, "Save business hours");
        return await response.Content.ReadFromJsonAsync<BusinessHoursInfo>() ?? new BusinessHoursInfo();
    }

    /// <summary>Save one inbox's own schedule, or hand an inbox back to the business-wide one.</summary>
    public async Task<InboxHoursInfo> SaveInboxBusinessHoursAsync(int inboxId, bool inherit, object? schedule, bool awayEnabled, string? awayMessage)
    {
        // When `inherit` is true, the schedule is dropped and sent as `null` whatever the caller
        // passed, so a stale per-inbox schedule never goes with an inherit request; the away
        // fields are still sent.
        var response = await _http.PutAsJsonAsync($"/api/v1/business-hours/inboxes/{inboxId}", new
        {
            inherit,
            schedule = inherit ? null : schedule,
            awayEnabled,
            awayMessage
        });
        await ThrowIfFailedAsync(response, "Save inbox hours");
        return await response.Content.ReadFromJsonAsync<InboxHoursInfo>() ?? new InboxHoursInfo();
    }

    public async Task<OnboardingInfo> GetOnboardingAsync(string? testName = null)
    {
        var query = "/api/v1/onboarding";
        // The query string is added only for a non-empty `testName`, and the name is escaped.
        if (!string.IsNullOrEmpty(testName))
            query += "?testName=" + Uri.EscapeDataString(testName);
        var response = await _http.GetAsync(query);
        await ThrowIfFailedAsync(response, "Load the getting started checklist");
        return await response.Content.ReadFromJsonAsync<OnboardingInfo>() ?? new OnboardingInfo();
    }

    public async Task SetOnboardingDismissedAsync(bool dismissed)
    {
        var response = await _http.PutAsJsonAsync("/api/v1/onboarding/dismissed", new { dismissed });
        await ThrowIfFailedAsync(response, "Save");
    }

    public async Task<ConversationViewsInfo> GetConversationViewsAsync(bool counts = true)
    {
        // The `counts` flag is always written explicitly, as `true` or `false`.
        var response = await _http.GetAsync("/api/v1/conversation-views?counts=" + (counts ? "true" : "false"));
        await ThrowIfFailedAsync(response, "Load views");
        return await response.Content.ReadFromJsonAsync<ConversationViewsInfo>() ?? new ConversationViewsInfo();
    }

    public async Task<ConversationViewInfo> SaveConversationViewAsync(int? viewId, string name, object filters, bool shared)
    {
        // A view id selects an update (PUT to `/conversation-views/{id}`), while null creates one
        // (POST); both send the same `{name, filters, shared}` body.
        var response = viewId is { } id
            ? await _http.PutAsJsonAsync($"/api/v1/conversation-views/{id}", new { name, filters, shared })
            : await _http.PostAsJsonAsync("/api/v1/conversation-views", new { name, filters, shared });
        await ThrowIfFailedAsync(response, "Save view");
        return await response.Content.ReadFromJsonAsync<ConversationViewInfo>() ?? new ConversationViewInfo();
    }

    public async Task DeleteConversationViewAsync(int viewId)
    {
        var response = await _http.DeleteAsync($"/api/v1/conversation-views/{viewId}");
        await ThrowIfFailedAsync(response, "Delete view");
    }

    public async Task<string> GetMySignatureAsync()
    {
        var response = await _http.GetAsync("/api/v1/agents/me/signature");
        await ThrowIfFailedAsync(response, "Load signature");
        var data = await response.Content.ReadFromJsonAsync<Dictionary<string, JsonElement>>();
        // The reply is read as a loose map, so a missing `signature` key, a non-string value or a
        // `null` body each give "" instead of an error.
        return data is not null && data.TryGetValue("signature", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    public async Task SaveMySignatureAsync(string signature)
    {
        var response = await _http.PutAsJsonAsync("/api/v1/agents/me/signature", new { signature });
        await ThrowIfFailedAsync(response, "Save signature");
    }

    /// <summary>
    /// Render the moustache variables in some text against one conversation - an agent
    /// pasting a canned reply or template body in.
    /// </summary>
    public async Task<RenderedTemplate> RenderTemplateAsync(int sessionId, string text)
    {
        var response = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/render-template", new { text });
        await ThrowIfFailedAsync(response, "Fill in variables");
        // On a `null` body the unrendered input text is handed back, so the agent still gets the
        // text they pasted.
        return await response.Content.ReadFromJsonAsync<RenderedTemplate>() ?? new RenderedTemplate { Text = text };
    }

    public async Task DeleteInboxAsync(int id)
    {
        var response = await _http.DeleteAsync($"/api/v1/inboxes/{id}");
        await ThrowIfFailedAsync(response, "Delete inbox");
    }

    /// <summary>
    /// Rotate one secret on an inbox - its verify token or password - and return the new value.
    /// </summary>
    public async Task<string> RotateInboxSecretAsync(int id, string field)
    {
        // The field name is escaped into the path; the POST has no body.
        var response = await _http.PostAsync($"/api/v1/inboxes/{id}/rotate/{Uri.EscapeDataString(field)}", null);
        await ThrowIfFailedAsync(response, "Rotate");
        var body = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
        // The new secret is read from the `value` key; a missing key or a `null` body gives "".
        return body?.GetValueOrDefault("value") ?? "";
    }

    /// <summary>Connect the inbox's webhook at the provider.</summary>
    public async Task ConnectInboxAsync(int id)
    {
        var response = await _http.PostAsync($"/api/v1/inboxes/{id}/connect", null);
        await ThrowIfFailedAsync(response, "Connect webhook");
    }

    /// <summary>Save the account-wide inbox settings - the public base URL.</summary>
    public async Task SaveInboxSettingsAsync(string publicBaseUrl)
    {
        var response = await _http.PutAsJsonAsync("/api/v1/inboxes/settings", new { publicBaseUrl });
        await ThrowIfFailedAsync(response, "Save public URL");
    }

    public async Task<ReplyResultInfo> ReplyToConversationAsync(int sessionId, string text,
        (byte[] bytes, string fileName, string contentType)? file = null, string? interactiveJson = null)
    {
        // The reply is sent as multipart form data, so text, optional interactive JSON and an
        // optional file can go in one request; a null `text` is sent as an empty part, not left
        // out.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(text ?? ""), "text" }
        };
        // The `interactive` part is added only when there is JSON to send; its string goes through
        // as is, unparsed.
        if (!string.IsNullOrEmpty(interactiveJson))
            form.Add(new StringContent(interactiveJson), "interactive");
        // The attachment part is labelled with the caller's content type and file name;
        // `MediaTypeHeaderValue` throws if that content type is not a valid media type.
        if (file is { } f)
        {
            var data = new ByteArrayContent(f.bytes);
            data.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(f.contentType);
            form.Add(data, "file", f.fileName);
        }

        // `form` is disposed when the method returns, which also disposes the parts added to it,
        // so they cannot be reused after the call.
        var response = await _http.PostAsync($"/api/v1/sessions/{sessionId}/reply", form);
        await ThrowIfFailedAsync(response, "Send reply");
        return await response.Content.ReadFromJsonAsync<ReplyResultInfo>() ?? new ReplyResultInfo();
    }

    // ---------- voice ----------

    public async Task<VoiceConfigInfo> GetVoiceConfigAsync()
    {
        var response = await _http.GetAsync("/api/v1/voice/config");
        await ThrowIfFailedAsync(response, "Load voice settings");
        return await response.Content.ReadFromJsonAsync<VoiceConfigInfo>() ?? new VoiceConfigInfo();
    }

    /// <summary>Get a token for the softphone.</summary>
    public async Task<VoiceTokenInfo> GetVoiceTokenAsync(int? inboxId)
    {
        // With no inbox id the bare `/voice/token` path is used; otherwise the id is added as
        // `?inboxId=`.
        var response = await _http.GetAsync($"/api/v1/voice/token{(inboxId.HasValue ? $"?inboxId={inboxId}" : "")}");
        await ThrowIfFailedAsync(response, "Start the softphone");
        return await response.Content.ReadFromJsonAsync<VoiceTokenInfo>() ?? new VoiceTokenInfo();
    }

    /// <summary>Stop the softphone.</summary>
    public async Task StopVoiceAsync()
    {
        var response = await _http.DeleteAsync("/api/v1/voice/token");
        await ThrowIfFailedAsync(response, "Stop the softphone");
    }

    /// <summary>Record that this agent answered an inbound call.</summary>
    public async Task VoiceCallAcceptedAsync(string callSid)
    {
        // The call SID is escaped because it is placed in the path.
        var response = await _http.PostAsync($"/api/v1/voice/calls/{Uri.EscapeDataString(callSid)}/accepted", null);
        await ThrowIfFailedAsync(response, "Record the answered call");
    }

    /// <summary>Place a call to the customer - returns the call and its session.</summary>
    public async Task<(string? CallSid, int? SessionId)> ClickToCallAsync(string to, string agentPhone,
        int? inboxId, int? sessionId)
    {
        var response = await _http.PostAsJsonAsync("/api/v1/voice/calls", new { to, agentPhone, inboxId, sessionId });
        await ThrowIfFailedAsync(response, "Place the call");
        // Read as a raw `JsonElement` so the two fields can be picked out without a dedicated
        // class.
        var data = await response.Content.ReadFromJsonAsync<JsonElement>();
        // A missing `callSid` gives null.
        var call = data.TryGetProperty("callSid", out var c) ? c.GetString() : null;
        // `sessionId` is taken only when it is a JSON number, so a `null` or string value gives a
        // null session instead of an exception.
        int? session = data.TryGetProperty("sessionId", out var s) && s.ValueKind == JsonValueKind.Number
            ? s.GetInt32() : null;
        return (call, session);
    }

    public async Task<List<VoiceCallInfo>> GetVoiceCallsAsync(int days)
    {
        var response = await _http.GetAsync($"/api/v1/voice/calls?days={days}");
        await ThrowIfFailedAsync(response, "Load calls");
        return await response.Content.ReadFromJsonAsync<List<VoiceCallInfo>>() ?? [];
    }

    public async Task<VoiceReportInfo?> GetVoiceReportAsync(int days)
    {
        var response = await _http.GetAsync($"/api/v1/voice/report?days={days}");
        // A 403 is treated as "not allowed to see this report" and returns null, so the page can
        // hide the report; every other failure still throws.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return null;
        await ThrowIfFailedAsync(response, "Load the calls report");
        // No fallback model here, so a `null` body also comes back as null.
        return await response.Content.ReadFromJsonAsync<VoiceReportInfo>();
    }

    // ---------- channel templates ----------

    /// <summary>The approved message templates available to a conversation's inbox.</summary>
    public async Task<ReplyTemplatesInfo> GetReplyTemplatesAsync(int sessionId)
    {
        var response = await _http.GetAsync($"/api/v1/sessions/{sessionId}/reply/templates");
        await ThrowIfFailedAsync(response, "Load templates");
        return await response.Content.ReadFromJsonAsync<ReplyTemplatesInfo>() ?? new ReplyTemplatesInfo();
    }

    /// <summary>Send an approved message template into a conversation.</summary>
    public async Task<ReplyResultInfo> SendTemplateAsync(int sessionId, int templateId, List<string> variables)
    {
        // `variables` keeps its order in the JSON array; the server receives the values in the
        // order the caller lists them.
        var response = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/reply/template",
            new { templateId, variables });
        await ThrowIfFailedAsync(response, "Send template");
        return await response.Content.ReadFromJsonAsync<ReplyResultInfo>() ?? new ReplyResultInfo();
    }

    /// <summary>The message templates stored against one inbox.</summary>
    public async Task<List<ChannelTemplateInfo>> GetInboxTemplatesAsync(int inboxId)
    {
        var response = await _http.GetAsync($"/api/v1/inboxes/{inboxId}/templates");
        await ThrowIfFailedAsync(response, "Load templates");
        return await response.Content.ReadFromJsonAsync<List<ChannelTemplateInfo>>() ?? [];
    }

    /// <summary>Pull the inbox's templates off the provider.</summary>
    public async Task<TemplateSyncInfo> SyncInboxTemplatesAsync(int inboxId)
    {
        var response = await _http.PostAsync($"/api/v1/inboxes/{inboxId}/templates/sync", null);
        await ThrowIfFailedAsync(response, "Sync templates");
        return await response.Content.ReadFromJsonAsync<TemplateSyncInfo>() ?? new TemplateSyncInfo();
    }

    /// <summary>
    /// Surface the server's own error message instead of a bare status - it arrives as JSON
    /// on `{"error":"..."}`.
    /// </summary>
    private static async Task ThrowIfFailedAsync(HttpResponseMessage response, string what)
    {
        // A 2xx reply returns without touching the body, so the caller can still read it
        // afterwards.
        if (response.IsSuccessStatusCode)
            return;
        // The body is read as text first, so a non-JSON error page can still fall back to the
        // status-based message.
        var body = await response.Content.ReadAsStringAsync();
        string? message = null;
        try
        {
            // Bodies that are not valid JSON, including an empty body, make `JsonDocument.Parse`
            // throw `JsonException`, which is swallowed below.
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // Only an object root is searched; `error` is tried before `message`, so a body
            // holding both shows `error`.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                (doc.RootElement.TryGetProperty("error", out var err) || doc.RootElement.TryGetProperty("message", out err)))
                message = err.GetString();
        }
        catch (System.Text.Json.JsonException)
        {
        }
        // For example, a body of `{"error":"Name taken"}` gives just "Name taken", while a 404
        // with an HTML body, passed "Load inboxes", gives "Load inboxes failed: 404 NotFound".
        throw new Exception(message ?? $"{what} failed: {(int)response.StatusCode} {response.StatusCode}");
    }

    public async Task<List<MessageInfo>> GetSessionMessagesAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}/messages");
        // This older call reports failure only through `HttpRequestException`.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<MessageInfo>>() ?? [];
    }

    /// <summary>
    /// Full detail for the session-details side panel. Null when the server refuses the request.
    /// </summary>
    public class SessionDetail
    {
        public int SessionId { get; set; }
        public string? InternalNotes { get; set; }
        public string? IPAddress { get; set; }
        public string? DisplayName { get; set; }
    }

    public async Task<SessionDetail?> GetSessionDetailAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}");
        // Any non-2xx status, not only a refusal, yields null here, and the body is not read.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<SessionDetail>();
    }

    public async Task<string?> GetSessionNotesAsync(int sessionId)
        => (await GetSessionDetailAsync(sessionId))?.InternalNotes;

    // ---- AI reply suggestions ------------------------------------------------

    private class SuggestedRepliesResponse
    {
        /// <summary>
        /// Suggestions are only used when this is true; see `GetSuggestedRepliesAsync`.
        /// </summary>
        public bool Enabled { get; set; }
        public List<string> Suggestions { get; set; } = new();
    }

    /// <summary>
    /// AI-suggested replies for a conversation. Empty when suggestions are off or the request
    /// fails - the UI just offers none in those cases rather than failing.
    /// </summary>
    public async Task<List<string>> GetSuggestedRepliesAsync(int sessionId)
    {
        try
        {
            var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}/suggest-replies");
            // A failed status gives an empty list, so the panel shows no suggestions instead of an
            // error.
            if (!resp.IsSuccessStatusCode)
                return new List<string>();
            var body = await resp.Content.ReadFromJsonAsync<SuggestedRepliesResponse>();
            // A body with `Enabled` false returns an empty list even if it also carries
            // suggestions, and a `null` body does the same.
            return body is { Enabled: true } ? body.Suggestions : new List<string>();
        }
        catch (HttpRequestException)
        {
            return new List<string>();
        }
    }

    // ---- knowledge base ----------------------------------------------------

    public class KbArticleInfo
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// The server's `size` field is read into `SizeBytes`.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("size")] public long SizeBytes { get; set; }
        public DateTime ModifiedUtc { get; set; }
    }

    /// <summary>
    /// Private reply shape for a single article; only `Content` is passed on to callers.
    /// </summary>
    private class KbArticle
    {
        public string Name { get; set; } = "";
        public string Content { get; set; } = "";
    }

    public async Task<List<KbArticleInfo>> GetKbArticlesAsync()
    {
        var resp = await _http.GetAsync("/api/v1/kb");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<KbArticleInfo>>() ?? [];
    }

    public async Task<string> GetKbArticleAsync(string name)
    {
        // The article name is escaped into the path, so names with spaces or slashes stay one
        // segment.
        var resp = await _http.GetAsync("/api/v1/kb/" + Uri.EscapeDataString(name));
        resp.EnsureSuccessStatusCode();
        // A `null` body or missing content gives "" rather than null.
        return (await resp.Content.ReadFromJsonAsync<KbArticle>())?.Content ?? "";
    }

    public async Task SaveKbArticleAsync(string name, string content)
    {
        var resp = await _http.PutAsJsonAsync("/api/v1/kb/" + Uri.EscapeDataString(name), new { content });
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            // This message holds the numeric status and the raw body, e.g. "Save failed (413):
            // ...", with no status name.
            throw new Exception($"Save failed ({(int)resp.StatusCode}): {body}");
        }
    }

    public async Task DeleteKbArticleAsync(string name)
    {
        var resp = await _http.DeleteAsync("/api/v1/kb/" + Uri.EscapeDataString(name));
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Delete failed ({(int)resp.StatusCode}): {body}");
        }
    }

    // ---------- help center (articles pushed to the widget) ----------

    public async Task<List<HcPortal>> GetHcPortalsAsync()
    {
        var r = await _http.GetAsync("/api/v1/helpcenter/portals");
        await ThrowIfFailedAsync(r, "Load portals");
        return await r.Content.ReadFromJsonAsync<List<HcPortal>>() ?? [];
    }
    public async Task<HcPortal> SaveHcPortalAsync(int? portalId, object body)
    {
        // With an id the portal is updated by PUT; without one it is created by POST. Both read
        // back the saved portal.
        var r = portalId.HasValue
            ? await _http.PutAsJsonAsync($"/api/v1/helpcenter/portals/{portalId.Value}", body)
            : await _http.PostAsJsonAsync("/api/v1/helpcenter/portals", body);
        await ThrowIfFailedAsync(r, "Save portal");
        return await r.Content.ReadFromJsonAsync<HcPortal>() ?? new HcPortal();
    }
    public async Task DeleteHcPortalAsync(int portalId)
    {
        var r = await _http.DeleteAsync($"/api/v1/helpcenter/portals/{portalId}");
        await ThrowIfFailedAsync(r, "Delete portal");
    }

    public async Task<List<HcCategory>> GetHcCategoriesAsync(int portalId, string? locale = null)
    {
        // A blank locale leaves the query off, so the call asks for categories with no locale
        // filter.
        var q = $"/api/v1/helpcenter/portals/{portalId}/categories" + (string.IsNullOrEmpty(locale) ? "" : "?locale=" + Uri.EscapeDataString(locale));
        var r = await _http.GetAsync(q);
        await ThrowIfFailedAsync(r, "Load categories");
        return await r.Content.ReadFromJsonAsync<List<HcCategory>>() ?? [];
    }
    public async Task<HcCategory> SaveHcCategoryAsync(int portalId, int? categoryId, object body)
    {
        // An existing category is addressed by its own id alone, so `portalId` is only used to
        // create a new one under that portal.
        var r = categoryId.HasValue
            ? await _http.PutAsJsonAsync($"/api/v1/helpcenter/categories/{categoryId.Value}", body)
            : await _http.PostAsJsonAsync($"/api/v1/helpcenter/portals/{portalId}/categories", body);
        await ThrowIfFailedAsync(r, "Save category");
        return await r.Content.ReadFromJsonAsync<HcCategory>() ?? new HcCategory();
    }
    public async Task DeleteHcCategoryAsync(int categoryId)
    {
        var r = await _http.DeleteAsync($"/api/v1/helpcenter/categories/{categoryId}");
        await ThrowIfFailedAsync(r, "Delete category");
    }

    /// <summary>
    /// One locale's articles in a portal. `q` is the admin list's search box; it is trimmed and
    /// left out when blank.
    /// </summary>
    public async Task<List<HcArticle>> GetHcArticlesAsync(int portalId, string? status, string? locale, string? categoryId, string? q)
    {
        // Each filter is added only when set, and escaped; the parts are joined with `&` below.
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(status)) parts.Add("status=" + Uri.EscapeDataString(status));
        if (!string.IsNullOrEmpty(locale)) parts.Add("locale=" + Uri.EscapeDataString(locale));
        if (!string.IsNullOrEmpty(categoryId)) parts.Add("categoryId=" + Uri.EscapeDataString(categoryId));
        // The search text is trimmed before escaping, so "  refund " is sent as `q=refund`, and a
        // whitespace-only search is left out.
        if (!string.IsNullOrWhiteSpace(q)) parts.Add("q=" + Uri.EscapeDataString(q.Trim()));
        // The `?` is added only when at least one filter is present, so an unfiltered call asks
        // for the bare articles path.
        var r = await _http.GetAsync($"/api/v1/helpcenter/portals/{portalId}/articles" + (parts.Count > 0 ? "?" + string.Join("&", parts) : ""));
        await ThrowIfFailedAsync(r, "Load articles");
        return await r.Content.ReadFromJsonAsync<List<HcArticle>>() ?? [];
    }
    public async Task<HcArticleDetail> GetHcArticleAsync(int articleId)
    {
        var r = await _http.GetAsync($"/api/v1/helpcenter/articles/{articleId}");
        await ThrowIfFailedAsync(r, "Load article");
        return await r.Content.ReadFromJsonAsync<HcArticleDetail>() ?? new HcArticleDetail();
    }
    public async Task<HcArticle> SaveHcArticleAsync(int portalId, int? articleId, object body)
    {
        var r = articleId.HasValue
            ? await _http.PutAsJsonAsync($"/api/v1/helpcenter/articles/{articleId.Value}", body)
            : await _http.PostAsJsonAsync($"/api/v1/helpcenter/portals/{portalId}/articles", body);
        await ThrowIfFailedAsync(r, "Save article");
        return await r.Content.ReadFromJsonAsync<HcArticle>() ?? new HcArticle();
    }
    public async Task DeleteHcArticleAsync(int articleId)
    {
        var r = await _http.DeleteAsync($"/api/v1/helpcenter/articles/{articleId}");
        await ThrowIfFailedAsync(r, "Delete article");
    }

    /// <summary>
    /// Apply one action - publish, draft, show on the widget home, hide from it, or move into a
    /// category - to many articles at once. Returns how many actually changed.
    /// </summary>
    public async Task<int> BulkHcArticlesAsync(int portalId, IEnumerable<int> ids, string action, int? categoryId = null)
    {
        var r = await _http.PostAsJsonAsync($"/api/v1/helpcenter/portals/{portalId}/articles/bulk",
            new { ids = ids.ToList(), action, categoryId });
        await ThrowIfFailedAsync(r, "Bulk update");
        var body = await r.Content.ReadFromJsonAsync<Dictionary<string, int>>();
        // The reply is read as string-to-int pairs; a missing `changed` key or a `null` body gives
        // 0.
        return body?.GetValueOrDefault("changed") ?? 0;
    }
    public async Task<HcImportResult> ImportKbIntoPortalAsync(int portalId)
    {
        var r = await _http.PostAsync($"/api/v1/helpcenter/portals/{portalId}/import-kb", null);
        await ThrowIfFailedAsync(r, "Import");
        return await r.Content.ReadFromJsonAsync<HcImportResult>() ?? new HcImportResult();
    }
    public async Task<HcSettings> GetHcSettingsAsync()
    {
        var r = await _http.GetAsync("/api/v1/helpcenter/settings");
        await ThrowIfFailedAsync(r, "Load help center settings");
        return await r.Content.ReadFromJsonAsync<HcSettings>() ?? new HcSettings();
    }
    public async Task SaveHcSettingsAsync(int? widgetPortalId)
    {
        // Clearing the widget portal is sent as 0, not null.
        var r = await _http.PutAsJsonAsync("/api/v1/helpcenter/settings", new { widgetPortalId = widgetPortalId ?? 0 });
        await ThrowIfFailedAsync(r, "Save help center settings");
    }

    // ---------- abuse ----------

    public async Task CreateIpBlockAsync(string pattern, string? reason)
    {
        // The pattern and an optional reason are sent in the body; a null reason is written as
        // JSON `null`.
        var response = await _http.PostAsJsonAsync("/api/v1/ip-blocks", new { pattern, reason });
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Block failed ({(int)response.StatusCode}): {body}");
        }
    }

    public async Task SaveSessionNotesAsync(int sessionId, string notes)
    {
        var response = await _http.PutAsJsonAsync($"/api/v1/sessions/{sessionId}/notes", new { notes });
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new Exception($"Save notes failed ({(int)response.StatusCode}): {body}");
        }
    }
    /// <summary>
    /// Downloads the session log as a CSV. start/end are the date bounds, and default to the
    /// last year.
    /// </summary>
    public async Task<(byte[] bytes, string fileName)> DownloadSessionsCsvAsync(DateTime? start = null, DateTime? end = null)
    {
        // With no `start`, the export begins 365 days before now. Only the date part is sent, so
        // the time of day is lost.
        var startDate = start ?? DateTime.UtcNow.AddDays(-365);
        // With no `end`, the bound is one day past now. Unlike `GetSessionsAsync`, there is no
        // 366-day cap on this range.
        var endDate = end ?? DateTime.UtcNow.AddDays(1);
        var resp = await _http.GetAsync(
            $"/api/v1/sessions/export?start={startDate:yyyy-MM-dd}&end={endDate:yyyy-MM-dd}");
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Export CSV failed: {(int)resp.StatusCode} {resp.StatusCode} - {body}");
        }
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        // The file name is made on the client from the current UTC time to the second, not taken
        // from the response headers.
        var fileName = $"selrito-sessions-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
        return (bytes, fileName);
    }

    // --- Webhooks ---

    public class WebhookOutboxRow
    {
        /// <summary>
        /// The JSON `id` field is read into `WebhookOutboxId`.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("id")] public long WebhookOutboxId { get; set; }
        public string EventType { get; set; } = "";
        public string Url { get; set; } = "";
        public string Status { get; set; } = "";
        public int AttemptCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime NextAttemptAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public string? LastError { get; set; }
    }

    public class WebhookOutboxResponse
    {
        /// <summary>
        /// Keyed by whatever strings the server sends; empty when the reply has no `counts`.
        /// </summary>
        public Dictionary<string, int> Counts { get; set; } = [];
        /// <summary>
        /// The rows arrive under the JSON name `items`.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("items")] public List<WebhookOutboxRow> Rows { get; set; } = [];
    }

    public async Task<WebhookOutboxResponse> GetWebhookOutboxAsync(string? status = null, int top = 100)
    {
        // `top` is always sent; the status filter is escaped and added only when not blank.
        var q = $"/api/v1/webhooks/outbox?top={top}";
        if (!string.IsNullOrWhiteSpace(status)) q += "&status=" + Uri.EscapeDataString(status);
        var resp = await _http.GetAsync(q);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<WebhookOutboxResponse>() ?? new();
    }

    public async Task RetryWebhookAsync(long id)
    {
        var resp = await _http.PostAsync($"/api/v1/webhooks/outbox/{id}/retry", null);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Retry failed ({(int)resp.StatusCode}): {body}");
        }
    }

    /// <summary>
    /// Only the `deleted` count is read from the purge reply.
    /// </summary>
    private class PurgeResult { public int Deleted { get; set; } }

    public async Task<int> PurgeWebhooksAsync(string status)
    {
        var resp = await _http.PostAsync($"/api/v1/webhooks/outbox/purge?status={Uri.EscapeDataString(status)}", null);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Purge failed ({(int)resp.StatusCode}): {body}");
        }
        // A `null` body gives 0 deleted.
        var result = await resp.Content.ReadFromJsonAsync<PurgeResult>();
        return result?.Deleted ?? 0;
    }

    public class MyProfile
    {
        public int UserId { get; set; }
        public string LoginName { get; set; } = "";
        public string? NickName { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// An int, not a bool, matching the server's field; callers must compare it themselves.
        /// </summary>
        public int IsAdmin { get; set; }
        /// <summary>
        /// The JSON `totpEnabled` flag is read into `TwoFactorEnabled`.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("totpEnabled")] public bool TwoFactorEnabled { get; set; }
    }

    public async Task<MyProfile?> GetMyProfileAsync()
    {
        var resp = await _http.GetAsync("/api/v1/agents/me");
        // Any failed status gives null rather than an exception, and the body is not read.
        return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<MyProfile>() : null;
    }

    public async Task UpdateMyProfileAsync(string? nickName, string? email, string? password)
    {
        // Fields left null are still sent as JSON `null`; the web defaults used by
        // `PutAsJsonAsync` do not drop them.
        var resp = await _http.PutAsJsonAsync("/api/v1/agents/me", new { nickName, email, password });
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Profile update failed ({(int)resp.StatusCode}): {body}");
        }
    }

    /// <summary>A fresh two-factor key and its otpauth URI.</summary>
    public class TwoFactorSetup
    {
        public string Secret { get; set; } = "";
        public string? OtpauthUri { get; set; }
    }

    /// <summary>Ask the server for a fresh two-factor key.</summary>
    public async Task<TwoFactorSetup> StartTwoFactorSetupAsync()
    {
        var resp = await _http.PostAsync("/api/v1/auth/2fa/setup", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not start two-factor setup."));
        // Setup cannot go on without a key, so a `null` body throws instead of returning an empty
        // one.
        return await resp.Content.ReadFromJsonAsync<TwoFactorSetup>()
               ?? throw new Exception("The server returned no setup key.");
    }

    /// <summary>Prove the authenticator app is set up, which switches two-factor authentication on.</summary>
    public async Task EnableTwoFactorAsync(string code)
    {
        // The code goes in the body as `{"code":...}`; a rejected code surfaces the server's
        // message if it sent one.
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/2fa/enable", new { code });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "That code was not accepted."));
    }

    /// <summary>Switch two-factor sign-in off, which needs the current code as proof.</summary>
    public async Task DisableTwoFactorAsync(string code)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/auth/2fa/disable", new { code });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "That code was not accepted."));
    }

    /// <summary>Clears another agent's two-factor setup.</summary>
    public async Task ResetAgentTwoFactorAsync(int userId)
    {
        // The target agent's id is in the path and the POST has no body.
        var resp = await _http.PostAsync($"/api/v1/agents/{userId}/2fa/reset", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not reset two-factor sign-in."));
    }

    // Most failures say why in the body, not just by their status code - the useful
    // part to put in a toast instead of "failed (400)".
    private static async Task<string> ReadErrorAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            // Any failure while reading or parsing the body is swallowed by the bare `catch`, so a
            // bad body can only lead to the fallback.
            var body = await resp.Content.ReadFromJsonAsync<ErrorBody>();
            // Blank or whitespace-only error text is not used; the fallback is returned instead.
            if (!string.IsNullOrWhiteSpace(body?.Error))
                return body!.Error!;
        }
        catch { }
        // For example, fallback "Could not save the rule." with a 400 reply gives "Could not save
        // the rule. (400)".
        return $"{fallback} ({(int)resp.StatusCode})";
    }

    private sealed class ErrorBody
    {
        public string? Error { get; set; }
    }

    /// <summary>
    /// The outcome of tagging or untagging many sessions at once.
    /// </summary>
    public class BulkTagResult
    {
        /// <summary>
        /// Count of sessions the change applied to; `Forbidden` and `NotFound` count the ones
        /// skipped for those reasons.
        /// </summary>
        public int Updated { get; set; }
        public int Forbidden { get; set; }
        public int NotFound { get; set; }
    }

    public async Task<BulkTagResult> BulkTagSessionsAsync(List<int> sessionIds, string tag, string op = "add")
    {
        // `op` defaults to "add"; it goes to the server as given, with no check on the client.
        var resp = await _http.PostAsJsonAsync("/api/v1/sessions/bulk-tag",
            new { sessionIds, tag, op });
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Bulk-tag failed ({(int)resp.StatusCode}): {body}");
        }
        return await resp.Content.ReadFromJsonAsync<BulkTagResult>() ?? new BulkTagResult();
    }

    /// <summary>
    /// The missed-chats log as a CSV.
    /// </summary>
    public async Task<(byte[] bytes, string fileName)> DownloadMissChatsCsvAsync(int top = 1000)
    {
        // `top` is put into the query as a number with no bounds check here.
        var resp = await _http.GetAsync($"/api/v1/misschats/export.csv?top={top}");
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"Missed-chats export failed: {(int)resp.StatusCode} {resp.StatusCode} - {body}");
        }
        // The whole CSV is buffered in memory as one byte array before it is returned.
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        var fileName = $"selrito-missed-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
        return (bytes, fileName);
    }

    // ---------- reports ----------

    public async Task<TimeSeriesResponse> GetTimeSeriesAsync(int days = 30)
    {
        // `days` goes into the query unchanged; the four report calls after this one use the same
        // pattern and the same `HttpRequestException` on failure.
        var resp = await _http.GetAsync($"/api/v1/dashboard/timeseries?days={days}");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<TimeSeriesResponse>() ?? new TimeSeriesResponse();
    }

    public async Task<HeatmapResponse> GetHeatmapAsync(int days = 30)
    {
        var resp = await _http.GetAsync($"/api/v1/dashboard/heatmap?days={days}");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<HeatmapResponse>() ?? new HeatmapResponse();
    }

    public async Task<CsatResponse> GetCsatAsync(int days = 30)
    {
        var resp = await _http.GetAsync($"/api/v1/dashboard/csat?days={days}");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<CsatResponse>() ?? new CsatResponse();
    }

    public async Task<SlaResponse> GetSlaAsync(int days = 30)
    {
        var resp = await _http.GetAsync($"/api/v1/dashboard/sla?days={days}");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<SlaResponse>() ?? new SlaResponse();
    }

    public async Task<AgentLeaderboardResponse> GetAgentPerformanceAsync(int days = 30)
    {
        var resp = await _http.GetAsync($"/api/v1/dashboard/agent-performance?days={days}");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<AgentLeaderboardResponse>() ?? new AgentLeaderboardResponse();
    }

    // ---------- missed chats ----------

    public async Task<List<MissedChatItem>> GetMissedChatsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/misschats");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<MissedChatItem>>() ?? [];
    }

    public async Task DeleteMissedChatAsync(int id)
    {
        var response = await _http.DeleteAsync($"/api/v1/misschats/{id}");
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // A 403 gets a fixed readable message; other failures keep the status and raw body.
            throw new Exception(response.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "Only administrators can delete offline messages."
                : $"Delete offline message failed: {(int)response.StatusCode} {response.StatusCode} - {body}");
        }
    }

    private sealed class MissedChatReplyResult
    {
        /// <summary>
        /// The server's `sentAt` field is read into `RepliedAt`.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("sentAt")] public DateTime RepliedAt { get; set; }
    }

    public async Task<DateTime> ReplyToMissedChatAsync(int id, string message)
    {
        var response = await _http.PostAsJsonAsync($"/api/v1/misschats/{id}/reply", new { message });
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                // Same error extraction as `ThrowIfFailedAsync`: `error` is tried first, then
                // `message`, and a non-JSON body falls back to the status text.
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if ((doc.RootElement.TryGetProperty("error", out var err) || doc.RootElement.TryGetProperty("message", out err)))
                    error = err.GetString();
            }
            catch (JsonException)
            {
            }
            throw new Exception(error ?? $"Reply failed: {(int)response.StatusCode} {response.StatusCode}");
        }
        // Only a `null` body falls back to the client's current UTC time; a reply that lacks
        // `sentAt` yields `DateTime.MinValue`.
        return (await response.Content.ReadFromJsonAsync<MissedChatReplyResult>())?.RepliedAt ?? DateTime.UtcNow;
    }

    // ---------- canned responses ----------

    public async Task<List<CannedResponseInfo>> GetCannedResponsesAsync(bool all = false)
    {
        // `?all=true` is added only when asked for; otherwise the plain list is requested.
        var resp = await _http.GetAsync("/api/v1/canned-responses" + (all ? "?all=true" : ""));
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<CannedResponseInfo>>() ?? [];
    }

    /// <summary>
    /// The JSON `id` is read into `CannedResponseId`; `Success` is not checked by the caller below.
    /// </summary>
    private record CreateResp(bool Success, [property: System.Text.Json.Serialization.JsonPropertyName("id")] int CannedResponseId);

    public async Task<int> CreateCannedResponseAsync(string title, string body, string? shortcut, bool orgWide)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/canned-responses", new { title, body, shortcut, orgWide });
        resp.EnsureSuccessStatusCode();
        // A `null` body gives id 0.
        return (await resp.Content.ReadFromJsonAsync<CreateResp>())?.CannedResponseId ?? 0;
    }

    public async Task UpdateCannedResponseAsync(int id, string title, string body, string? shortcut, bool orgWide)
    {
        var resp = await _http.PutAsJsonAsync($"/api/v1/canned-responses/{id}", new { title, body, shortcut, orgWide });
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeleteCannedResponseAsync(int id)
    {
        var resp = await _http.DeleteAsync($"/api/v1/canned-responses/{id}");
        resp.EnsureSuccessStatusCode();
    }

    // ---------- settings ----------

    public async Task<Dictionary<string, string>> GetSettingsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/settings");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<Dictionary<string, string>>() ?? [];
    }

    public async Task SaveSettingAsync(string name, string value)
    {
        // The setting name is appended to the path unescaped, so it must already be path-safe,
        // such as the `Widget.` keys.
        var resp = await _http.PutAsJsonAsync("/api/v1/settings/" + name, new { value });
        resp.EnsureSuccessStatusCode();
    }

    public class TestWebhookResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    public async Task<TestWebhookResult> TestWebhookAsync()
    {
        var response = await _http.PostAsync("/api/v1/settings/test-webhook", null);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // A failed status becomes a failed result holding "<code>: <body>" rather than an
            // exception, so the caller can show the outcome either way.
            return new TestWebhookResult { Success = false, Message = $"{(int)response.StatusCode}: {body}" };
        }
        // A `null` body is reported as a failure too.
        return await response.Content.ReadFromJsonAsync<TestWebhookResult>()
               ?? new TestWebhookResult { Success = false, Message = "No response body" };
    }

    public async Task<Dictionary<string, string>> GetWidgetConfigAsync()
    {
        var resp = await _http.GetAsync("/api/v1/settings");
        resp.EnsureSuccessStatusCode();
        var all = await resp.Content.ReadFromJsonAsync<Dictionary<string, string>>() ?? [];
        // Reuses the full settings list and keeps only keys starting with `Widget.`;
        // `StartsWith(string)` uses a culture-sensitive, case-sensitive comparison.
        return all.Where(kv => kv.Key.StartsWith("Widget.")).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public async Task SaveWidgetConfigAsync(Dictionary<string, string> config)
    {
        // One PUT per key, in dictionary order and one after another; the first failure throws,
        // and keys saved before it stay saved.
        foreach (var kv in config)
            await SaveSettingAsync(kv.Key, kv.Value);
    }

    // ---------- conversation ----------

    public async Task<ConversationDetail?> GetConversationDetailAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}");
        if (!resp.IsSuccessStatusCode) return null;
        // Same endpoint as `GetSessionDetailAsync`, read into the richer `ConversationDetail`
        // model; any failed status gives null.
        return await resp.Content.ReadFromJsonAsync<ConversationDetail>();
    }

    /// <summary>
    /// Shape of a refused status change: an error text plus, when resolving is blocked, the
    /// attributes still to be filled in.
    /// </summary>
    private sealed class ResolveRefusal
    {
        public string? Error { get; set; }
        public List<ContactAttributeDefinition>? MissingAttributes { get; set; }
    }

    public async Task SetConversationStatusAsync(int sessionId, string status, DateTime? snoozeUntilUtc = null, bool untilReply = false)
    {
        // The snooze time is sent as `snoozeUntil`, and as JSON `null` when there is none.
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/status",
            new { status, snoozeUntil = snoozeUntilUtc, untilReply });
        if (resp.IsSuccessStatusCode)
            return;
        ResolveRefusal? refusal = null;
        try
        {
            // The body is parsed on a best-effort basis; any failure, such as a non-JSON body,
            // leaves `refusal` null.
            refusal = await resp.Content.ReadFromJsonAsync<ResolveRefusal>();
        }
        catch { }
        var missing = refusal?.MissingAttributes;
        // A refusal listing missing attributes becomes `ResolveBlockedException`, so the UI can
        // ask for exactly those fields; an empty list does not count.
        if (missing is { Count: > 0 })
            throw new ResolveBlockedException(refusal!.Error ?? "Required attributes are missing.", missing);
        // Without missing attributes, the server's error is used, or "Could not change the status.
        // (<code>)".
        throw new Exception(refusal?.Error ?? $"Could not change the status. ({(int)resp.StatusCode})");
    }

    public async Task SetConversationMutedAsync(int sessionId, bool muted)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/mute", new { muted });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not change mute."));
    }

    public async Task<ConversationSlaInfo?> GetConversationSlaAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}/sla");
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<ConversationSlaInfo>();
    }

    public async Task<ConversationAttributesInfo> GetConversationAttributeDefinitionsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/conversation-attributes");
        // A failed status gives an empty definitions model rather than an exception.
        if (!resp.IsSuccessStatusCode) return new ConversationAttributesInfo();
        return await resp.Content.ReadFromJsonAsync<ConversationAttributesInfo>() ?? new ConversationAttributesInfo();
    }

    public async Task<ConversationAttributesInfo> SaveConversationAttributeDefinitionsAsync(List<ContactAttributeDefinition> attributes, List<string> required)
    {
        var resp = await _http.PutAsJsonAsync("/api/v1/conversation-attributes", new { attributes, required });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the attributes."));
        return await resp.Content.ReadFromJsonAsync<ConversationAttributesInfo>() ?? new ConversationAttributesInfo();
    }

    public async Task<ConversationAttributesInfo> GetConversationAttributesAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}/attributes");
        if (!resp.IsSuccessStatusCode) return new ConversationAttributesInfo();
        return await resp.Content.ReadFromJsonAsync<ConversationAttributesInfo>() ?? new ConversationAttributesInfo();
    }

    public async Task<ConversationAttributesInfo> SetConversationAttributesAsync(int sessionId, Dictionary<string, string> values)
    {
        var resp = await _http.PutAsJsonAsync($"/api/v1/sessions/{sessionId}/attributes", new { values });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the attributes."));
        return await resp.Content.ReadFromJsonAsync<ConversationAttributesInfo>() ?? new ConversationAttributesInfo();
    }

    // ---------- automation ----------

    public async Task<List<AutomationRuleInfo>> GetAutomationRulesAsync()
    {
        var resp = await _http.GetAsync("/api/v1/automation/rules");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the rules."));
        return await resp.Content.ReadFromJsonAsync<List<AutomationRuleInfo>>() ?? [];
    }

    public async Task<AutomationRuleInfo> SaveAutomationRuleAsync(AutomationRuleInfo rule)
    {
        // Groups with no conditions are dropped before saving; for example groups with 2, 0 and 1
        // conditions leave two groups.
        var groups = rule.Groups.Where(g => g.Conditions.Count > 0).ToList();
        // `conditions` repeats the kept groups' conditions as one flat list, 3 in that example,
        // next to `groups` itself; `match` is passed as it stands.
        var payload = new
        {
            name = rule.Name,
            description = rule.Description,
            eventName = rule.EventName,
            conditions = groups.SelectMany(g => g.Conditions).ToList(),
            match = rule.Match,
            groups,
            actions = rule.Actions,
            enabled = rule.Enabled,
            oncePerConversation = rule.OncePerConversation
        };
        // A `RuleId` above 0 means an existing rule, updated by PUT; 0 or below creates one by
        // POST.
        var resp = rule.RuleId > 0
            ? await _http.PutAsJsonAsync($"/api/v1/automation/rules/{rule.RuleId}", payload)
            : await _http.PostAsJsonAsync("/api/v1/automation/rules", payload);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the rule."));
        // A `null` body gives back the rule as passed in, not a copy with the server's id.
        return await resp.Content.ReadFromJsonAsync<AutomationRuleInfo>() ?? rule;
    }

    public async Task SetAutomationRuleEnabledAsync(int ruleId, bool enabled)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/automation/rules/{ruleId}/enabled", new { enabled });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not change the rule."));
    }

    public async Task DeleteAutomationRuleAsync(int ruleId)
    {
        var resp = await _http.DeleteAsync($"/api/v1/automation/rules/{ruleId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not delete the rule."));
    }

    public async Task<List<AutomationRuleInfo>> ReorderAutomationRulesAsync(List<int> ruleIds)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/automation/rules/reorder", new { ruleIds });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not reorder the rules."));
        return await resp.Content.ReadFromJsonAsync<List<AutomationRuleInfo>>() ?? [];
    }

    public async Task<List<RuleRunInfo>> GetAutomationRunsAsync(int? ruleId = null, int top = 100)
    {
        // `top` is always sent; the rule filter is added only when given.
        var resp = await _http.GetAsync($"/api/v1/automation/runs?top={top}" + (ruleId.HasValue ? $"&ruleId={ruleId.Value}" : ""));
        // A failed status gives an empty list, so the run log just shows nothing.
        if (!resp.IsSuccessStatusCode) return [];
        return await resp.Content.ReadFromJsonAsync<List<RuleRunInfo>>() ?? [];
    }

    public async Task<AiClassifyStatusInfo?> GetAiClassifyStatusAsync()
    {
        var resp = await _http.GetAsync("/api/v1/automation/ai-classify");
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<AiClassifyStatusInfo>();
    }

    public async Task<List<RuleTemplateInfo>> GetAutomationTemplatesAsync()
    {
        var resp = await _http.GetAsync("/api/v1/automation/templates");
        if (!resp.IsSuccessStatusCode) return [];
        return await resp.Content.ReadFromJsonAsync<List<RuleTemplateInfo>>() ?? [];
    }

    public async Task<AssignmentConfig> GetAssignmentConfigAsync()
    {
        var resp = await _http.GetAsync("/api/v1/automation/assignment");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load auto-assignment."));
        return await resp.Content.ReadFromJsonAsync<AssignmentConfig>() ?? new AssignmentConfig();
    }

    public async Task<AssignmentConfig> SaveAssignmentConfigAsync(AssignmentConfig config)
    {
        // Per-department auto-assign flags, keyed by department id as a string; a repeated
        // department id makes `ToDictionary` throw.
        var autoAssign = config.Departments.ToDictionary(d => d.DepartmentId.ToString(), d => d.AutoAssign);
        // `teamTargets` maps each department id to its team, plus a key "0" carrying the default
        // team. Departments 3 (team 7) and 5 (no team) with default team 2 give
        // {"3":7,"5":null,"0":2}. A department with id 0 would clash with that key, and the second
        // `ToDictionary` throws on it.
        var resp = await _http.PutAsJsonAsync("/api/v1/automation/assignment", new
        {
            enabled = config.Enabled,
            method = config.Method,
            offerTimeoutSeconds = config.OfferTimeoutSeconds,
            departmentOverrides = autoAssign,
            teamTargets = config.Departments.ToDictionary(d => d.DepartmentId.ToString(), d => d.TeamId)
                .Append(new KeyValuePair<string, int?>("0", config.DefaultTeamId))
                .ToDictionary(kv => kv.Key, kv => kv.Value)
        });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save auto-assignment."));
        // A `null` body gives back the config as passed in.
        return await resp.Content.ReadFromJsonAsync<AssignmentConfig>() ?? config;
    }

    public async Task<SlaPoliciesInfo> GetSlaPoliciesAsync()
    {
        var resp = await _http.GetAsync("/api/v1/automation/sla-policies");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load SLA policies."));
        return await resp.Content.ReadFromJsonAsync<SlaPoliciesInfo>() ?? new SlaPoliciesInfo();
    }

    public async Task<SlaPoliciesInfo> SaveSlaPoliciesAsync(List<SlaPolicyModel> policies)
    {
        var resp = await _http.PutAsJsonAsync("/api/v1/automation/sla-policies", new { policies });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save SLA policies."));
        return await resp.Content.ReadFromJsonAsync<SlaPoliciesInfo>() ?? new SlaPoliciesInfo();
    }

    // ---------- macros ----------

    public async Task<List<MacroInfo>> GetMacrosAsync()
    {
        var resp = await _http.GetAsync("/api/v1/macros");
        if (!resp.IsSuccessStatusCode) return [];
        return await resp.Content.ReadFromJsonAsync<List<MacroInfo>>() ?? [];
    }

    public async Task<MacroInfo> SaveMacroAsync(MacroInfo macro)
    {
        var payload = new { name = macro.Name, visibility = macro.Visibility, actions = macro.Actions };
        // A `MacroId` above 0 updates by PUT; otherwise a new macro is created by POST. Only name,
        // visibility and actions are sent.
        var resp = macro.MacroId > 0
            ? await _http.PutAsJsonAsync($"/api/v1/macros/{macro.MacroId}", payload)
            : await _http.PostAsJsonAsync("/api/v1/macros", payload);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the macro."));
        return await resp.Content.ReadFromJsonAsync<MacroInfo>() ?? macro;
    }

    public async Task DeleteMacroAsync(int macroId)
    {
        var resp = await _http.DeleteAsync($"/api/v1/macros/{macroId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not delete the macro."));
    }

    public async Task<MacroRunResult> RunMacroAsync(int macroId, int sessionId)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/macros/{macroId}/run", new { sessionId });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "The macro could not run."));
        return await resp.Content.ReadFromJsonAsync<MacroRunResult>() ?? new MacroRunResult();
    }

    // ---------- surveys ----------

    public async Task<CsatResponsesResult> GetCsatResponsesAsync(int days = 30, int? rating = null, bool? reviewed = null, string? channel = null)
    {
        // `days` is always sent; rating, reviewed and channel are added only when given, and
        // `reviewed` is spelled out as `true` or `false`.
        var url = $"/api/v1/dashboard/csat/responses?days={days}"
                  + (rating.HasValue ? $"&rating={rating.Value}" : "")
                  + (reviewed.HasValue ? (reviewed.Value ? "&reviewed=true" : "&reviewed=false") : "")
                  + (string.IsNullOrEmpty(channel) ? "" : "&channel=" + Uri.EscapeDataString(channel));
        var resp = await _http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load CSAT responses."));
        return await resp.Content.ReadFromJsonAsync<CsatResponsesResult>() ?? new CsatResponsesResult();
    }

    public async Task<InboxSurveyInfo> GetInboxSurveyAsync(int inboxId)
    {
        var resp = await _http.GetAsync($"/api/v1/inboxes/{inboxId}/survey");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the survey settings."));
        return await resp.Content.ReadFromJsonAsync<InboxSurveyInfo>() ?? new InboxSurveyInfo();
    }

    public async Task<InboxSurveyInfo> SaveInboxSurveyAsync(int inboxId, InboxSurveyInfo s)
    {
        var resp = await _http.PutAsJsonAsync($"/api/v1/inboxes/{inboxId}/survey", new
        {
            enabled = s.Enabled,
            question = s.Question,
            windowHours = s.WindowHours,
            npsEnabled = s.NpsEnabled,
            npsIntervalDays = s.NpsIntervalDays,
            npsQuestion = s.NpsQuestion
        });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the survey settings."));
        return await resp.Content.ReadFromJsonAsync<InboxSurveyInfo>() ?? new InboxSurveyInfo();
    }

    public async Task<NpsReportInfo?> GetNpsAsync(int days = 30)
    {
        var resp = await _http.GetAsync($"/api/v1/dashboard/nps?days={days}");
        // A 403 returns null, so a page can hide the NPS report; other failures throw with the
        // server's message.
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the NPS report."));
        // A `null` body gives an empty report, so null here always means forbidden.
        return await resp.Content.ReadFromJsonAsync<NpsReportInfo>() ?? new NpsReportInfo();
    }

    public async Task<(byte[] bytes, string fileName)> DownloadNpsCsvAsync(int days = 30)
    {
        var resp = await _http.GetAsync($"/api/v1/dashboard/nps/export?days={days}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "NPS export failed."));
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        return (bytes, $"selrito-nps-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv");
    }

    public async Task SaveCsatReviewAsync(int sessionId, string note)
    {
        var resp = await _http.PutAsJsonAsync($"/api/v1/sessions/{sessionId}/csat-review", new { note });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the review note."));
    }

    public async Task SetAgentCapacityAsync(int userId, int? maxChats)
    {
        // A null `maxChats` is sent as JSON `null`.
        var resp = await _http.PutAsJsonAsync($"/api/v1/agents/{userId}/capacity", new { maxChats });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the chat limit."));
    }

    public async Task SetConversationPriorityAsync(int sessionId, string priority)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/priority", new { priority });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not change the priority."));
    }

    public async Task AssignConversationAsync(int sessionId, string? assigneeId)
    {
        // A null assignee is sent as JSON `null`.
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/assign", new { assigneeId });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not assign the conversation."));
    }

    public async Task SetConversationTeamAsync(int sessionId, int? teamId)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/team", new { teamId });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not change the conversation's team."));
    }

    public async Task ChangeConversationLabelAsync(int sessionId, string label, string op)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/labels", new { label, op });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not change the label."));
    }

    public async Task<BulkActionResult> BulkConversationActionAsync(List<int> sessionIds, string action, string? value,
        DateTime? snoozeUntilUtc = null, bool untilReply = false)
    {
        // The snooze fields are only relevant to some actions but are always sent, with `null` and
        // false as their empty values.
        var resp = await _http.PostAsJsonAsync("/api/v1/sessions/bulk",
            new { sessionIds, action, value, snoozeUntil = snoozeUntilUtc, untilReply });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "The bulk action failed."));
        // A `null` body gives an empty `BulkActionResult`.
        return await resp.Content.ReadFromJsonAsync<BulkActionResult>() ?? new BulkActionResult();
    }

    // ---------- private notes ----------

    private sealed class AddNoteResponse
    {
        public NoteInfo? Note { get; set; }
        public List<string> Mentioned { get; set; } = new();
    }

    public async Task<List<NoteInfo>> GetPrivateNotesAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}/private-notes");
        // A failed status gives an empty note list instead of an exception.
        if (!resp.IsSuccessStatusCode) return [];
        return await resp.Content.ReadFromJsonAsync<List<NoteInfo>>() ?? [];
    }

    public async Task<(NoteInfo? note, List<string> mentioned)> AddPrivateNoteAsync(int sessionId, string body)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/private-notes", new { body });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the note."));
        var result = await resp.Content.ReadFromJsonAsync<AddNoteResponse>();
        // The note may be null when the reply has none; the mention list is never null.
        return (result?.Note, result?.Mentioned ?? new List<string>());
    }

    public async Task DeletePrivateNoteAsync(int sessionId, int noteId)
    {
        var resp = await _http.DeleteAsync($"/api/v1/sessions/{sessionId}/private-notes/{noteId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not delete the note."));
    }

    // ---------- labels ----------

    public async Task<List<LabelInfo>> GetLabelsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/labels");
        if (!resp.IsSuccessStatusCode) return [];
        return await resp.Content.ReadFromJsonAsync<List<LabelInfo>>() ?? [];
    }

    public async Task CreateLabelAsync(string name, string? color, string? description)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/labels", new { name, color, description });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not create the label."));
    }

    public async Task UpdateLabelAsync(int labelId, string name, string? color, string? description)
    {
        var resp = await _http.PutAsJsonAsync($"/api/v1/labels/{labelId}", new { name, color, description });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the label."));
    }

    public async Task DeleteLabelAsync(int labelId)
    {
        var resp = await _http.DeleteAsync($"/api/v1/labels/{labelId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not delete the label."));
    }

    // ---------- mentions ----------

    private sealed class CountResponse
    {
        public int Count { get; set; }
    }

    public async Task<List<MentionInfo>> GetMentionsAsync(bool unreadOnly = false)
    {
        // The page size is fixed at 100 here and `unreadOnly` is always spelled out.
        var resp = await _http.GetAsync("/api/v1/mentions?unreadOnly=" + (unreadOnly ? "true" : "false") + "&top=100");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load mentions."));
        return await resp.Content.ReadFromJsonAsync<List<MentionInfo>>() ?? [];
    }

    public async Task<int> GetUnreadMentionCountAsync()
    {
        // Used for a badge, so a failed status or an `HttpRequestException` both give 0 rather
        // than an error.
        try
        {
            var resp = await _http.GetAsync("/api/v1/mentions/unread-count");
            if (!resp.IsSuccessStatusCode) return 0;
            // A `null` body counts as 0.
            return (await resp.Content.ReadFromJsonAsync<CountResponse>())?.Count ?? 0;
        }
        catch (HttpRequestException)
        {
            return 0;
        }
    }

    public async Task MarkMentionReadAsync(int mentionId)
    {
        var resp = await _http.PostAsync($"/api/v1/mentions/{mentionId}/read", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not mark the mention read."));
    }

    public async Task MarkAllMentionsReadAsync()
    {
        var resp = await _http.PostAsync("/api/v1/mentions/read-all", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not mark mentions read."));
    }

    // ---------- contacts ----------

    public static string SerializeFilter(ContactFilterModel filter)
        => JsonSerializer.Serialize(filter, FilterJson);

    private static string ContactQuery(string? q, int? segmentId, ContactFilterModel? filter)
    {
        var parts = new List<string>();
        // The search text is trimmed and left out when blank, as in `GetHcArticlesAsync`.
        if (!string.IsNullOrWhiteSpace(q)) parts.Add("q=" + Uri.EscapeDataString(q.Trim()));
        // A segment id wins over an ad-hoc filter: with both set, only the segment id is sent. The
        // filter goes through `FilterJson` and is escaped.
        if (segmentId is { } id) parts.Add("segmentId=" + id);
        else if (filter is not null) parts.Add("filter=" + Uri.EscapeDataString(SerializeFilter(filter)));
        // Returns "" when no criteria apply, which callers test via `Length`; shared by list and
        // export so both use the same criteria.
        return string.Join("&", parts);
    }

    public async Task<ContactPageResult> GetContactsAsync(string? q, int? segmentId, ContactFilterModel? filter, string? sort, int page, int pageSize = 25)
    {
        var query = ContactQuery(q, segmentId, filter);
        // `page` and `pageSize` are always sent; `sort` is appended as given, and the criteria
        // only when present.
        var url = $"/api/v1/contacts?page={page}&pageSize={pageSize}"
                  + (string.IsNullOrEmpty(sort) ? "" : "&sort=" + sort)
                  + (query.Length > 0 ? "&" + query : "");
        var resp = await _http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load contacts."));
        return await resp.Content.ReadFromJsonAsync<ContactPageResult>() ?? new ContactPageResult();
    }

    public async Task<ContactDetail?> GetContactAsync(int id)
    {
        var resp = await _http.GetAsync($"/api/v1/contacts/{id}");
        // Forbidden and not-found both give null, so callers treat a hidden contact like a missing
        // one; other failures throw.
        if (resp.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the contact."));
        return await resp.Content.ReadFromJsonAsync<ContactDetail>();
    }

    public async Task<ContactDetail?> GetContactForSessionAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/contacts/by-session/{sessionId}");
        // Any failed status gives null, for a session with no contact as well as a refused one.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<ContactDetail>();
    }

    public async Task<ContactDetail> UpdateContactAsync(int id, object changes)
    {
        var resp = await _http.PutAsJsonAsync($"/api/v1/contacts/{id}", changes);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the contact."));
        // A `null` body throws, since callers replace their copy with the returned contact.
        return await resp.Content.ReadFromJsonAsync<ContactDetail>() ?? throw new Exception("Could not save the contact.");
    }

    private sealed class ContactLabelsResponse
    {
        public List<string> Labels { get; set; } = new();
    }

    public async Task<List<string>> ChangeContactLabelAsync(int id, string label, string op)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/contacts/{id}/labels", new { label, op });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not change the label."));
        // Returns the contact's labels after the change; a `null` body gives an empty list.
        return (await resp.Content.ReadFromJsonAsync<ContactLabelsResponse>())?.Labels ?? new List<string>();
    }

    public async Task<List<ContactConversation>> GetContactConversationsAsync(int id)
    {
        var resp = await _http.GetAsync($"/api/v1/contacts/{id}/conversations");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the conversations."));
        return await resp.Content.ReadFromJsonAsync<List<ContactConversation>>() ?? [];
    }

    public async Task<List<ContactNoteInfo>> GetContactNotesAsync(int id)
    {
        var resp = await _http.GetAsync($"/api/v1/contacts/{id}/notes");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the notes."));
        return await resp.Content.ReadFromJsonAsync<List<ContactNoteInfo>>() ?? [];
    }

    public async Task AddContactNoteAsync(int id, string body)
    {
        var resp = await _http.PostAsJsonAsync($"/api/v1/contacts/{id}/notes", new { body });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the note."));
    }

    public async Task DeleteContactNoteAsync(int id, int noteId)
    {
        var resp = await _http.DeleteAsync($"/api/v1/contacts/{id}/notes/{noteId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not delete the note."));
    }

    public async Task<ContactMergeResult> MergeContactsAsync(int survivorId, int mergedId)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/contacts/merge", new { survivorId, mergedId });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "The merge failed."));
        return await resp.Content.ReadFromJsonAsync<ContactMergeResult>() ?? new ContactMergeResult();
    }

    public async Task<List<ContactAttributeDefinition>> GetContactAttributesAsync()
    {
        var resp = await _http.GetAsync("/api/v1/contacts/attributes");
        if (!resp.IsSuccessStatusCode) return [];
        return await resp.Content.ReadFromJsonAsync<List<ContactAttributeDefinition>>() ?? [];
    }

    public async Task<List<ContactAttributeDefinition>> SaveContactAttributesAsync(List<ContactAttributeDefinition> attributes)
    {
        var resp = await _http.PutAsJsonAsync("/api/v1/contacts/attributes", new { attributes });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the attributes."));
        return await resp.Content.ReadFromJsonAsync<List<ContactAttributeDefinition>>() ?? [];
    }

    public async Task<List<ContactSegmentInfo>> GetContactSegmentsAsync()
    {
        var resp = await _http.GetAsync("/api/v1/contacts/segments");
        if (!resp.IsSuccessStatusCode) return [];
        return await resp.Content.ReadFromJsonAsync<List<ContactSegmentInfo>>() ?? [];
    }

    public async Task<ContactSegmentInfo> SaveContactSegmentAsync(int? segmentId, string name, ContactFilterModel filter)
    {
        // The segment body is serialized with `FilterJson`, so unset filter fields are left out
        // instead of being sent as `null`; UTF-8 JSON content is built by hand for that reason.
        var content = new StringContent(JsonSerializer.Serialize(new { name, filter }, FilterJson),
            System.Text.Encoding.UTF8, "application/json");
        // A segment id updates by PUT; none creates by POST.
        var resp = segmentId is { } id
            ? await _http.PutAsync($"/api/v1/contacts/segments/{id}", content)
            : await _http.PostAsync("/api/v1/contacts/segments", content);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save the segment."));
        return await resp.Content.ReadFromJsonAsync<ContactSegmentInfo>() ?? new ContactSegmentInfo();
    }

    public async Task DeleteContactSegmentAsync(int segmentId)
    {
        var resp = await _http.DeleteAsync($"/api/v1/contacts/segments/{segmentId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not delete the segment."));
    }

    public async Task<(byte[] bytes, string fileName)> DownloadContactsCsvAsync(string? q, int? segmentId, ContactFilterModel? filter)
    {
        var query = ContactQuery(q, segmentId, filter);
        // The same criteria string as the contact list is used, with `?` added only when it is
        // non-empty.
        var resp = await _http.GetAsync("/api/v1/contacts/export" + (query.Length > 0 ? "?" + query : ""));
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Export failed."));
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        return (bytes, $"selrito-contacts-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv");
    }

    public async Task<ContactImportResult> ImportContactsAsync(Stream content, string fileName)
    {
        using var form = new MultipartFormDataContent();
        // Disposing `form` at the end disposes this `StreamContent` and with it the caller's
        // stream, so that stream cannot be read again after the call.
        var file = new StreamContent(content);
        // The file part is always labelled `text/csv`, whatever the file name says.
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/csv");
        form.Add(file, "file", fileName);
        var resp = await _http.PostAsync("/api/v1/contacts/import", form);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "The import failed."));
        return await resp.Content.ReadFromJsonAsync<ContactImportResult>() ?? new ContactImportResult();
    }

    // ---------- attachments ----------

    public class UploadedAttachment
    {
        public string Url { get; set; } = "";
        public string FileName { get; set; } = "";
        public string? ContentType { get; set; }
        public long Size { get; set; }
    }

    public async Task<UploadedAttachment> UploadChatAttachmentAsync(Stream content, string fileName, string contentType,
        string placeName, string connectionId, string connectionKey)
    {
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        form.Add(file, "file", fileName);
        // The `placeName` and connection fields are sent as text parts next to the file; like the
        // file, they are disposed with `form`, including the caller's stream.
        form.Add(new StringContent(placeName), "placeName");
        form.Add(new StringContent(connectionId), "connectionId");
        form.Add(new StringContent(connectionKey), "connectionKey");
        var resp = await _http.PostAsync("/api/v1/attachments/chat", form);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "The file could not be uploaded."));
        // A `null` body throws, since the caller needs the returned URL.
        return await resp.Content.ReadFromJsonAsync<UploadedAttachment>() ?? throw new Exception("The file could not be uploaded.");
    }

    // ---------- merging conversations ----------

    private sealed class CodedError
    {
        /// <summary>
        /// Error reply with a machine-readable `code` next to the text, passed on through
        /// `MergeRefusedException`.
        /// </summary>
        public string? Error { get; set; }
        public string? Code { get; set; }
    }

    public async Task<List<MergeCandidate>> GetMergeCandidatesAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}/merge-candidates");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load conversations to merge."));
        return await resp.Content.ReadFromJsonAsync<List<MergeCandidate>>() ?? [];
    }

    public async Task<MergeResult> MergeConversationAsync(int targetId, int sourceId, bool confirmDifferentContact)
    {
        // The session in the path is the one kept; the other is sent as `sourceSessionId`.
        // `confirmDifferentContact` goes with every request.
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{targetId}/merge", new { sourceSessionId = sourceId, confirmDifferentContact });
        if (resp.IsSuccessStatusCode)
            return await resp.Content.ReadFromJsonAsync<MergeResult>() ?? new MergeResult();
        CodedError? error = null;
        try
        {
            error = await resp.Content.ReadFromJsonAsync<CodedError>();
        }
        catch { }
        // Every failure, parsed or not, becomes `MergeRefusedException`; the code is null when the
        // body had none or could not be read.
        throw new MergeRefusedException(error?.Error ?? $"The merge failed. ({(int)resp.StatusCode})", error?.Code);
    }

    /// <summary>
    /// One conversation as a plain-text or HTML document, returned as the raw bytes plus the filename
    /// the server suggests - read out of Content-Disposition rather than guessed.
    /// </summary>
    public async Task<(byte[] bytes, string fileName, string contentType)> DownloadTranscriptAsync(
        int sessionId, string format, bool includeNotes, string? timeZone)
    {
        // `format` and the time zone are escaped; the zone is added as `tz` only when not blank,
        // and `includeNotes` is always spelled out.
        var url = $"/api/v1/sessions/{sessionId}/transcript?format={Uri.EscapeDataString(format)}" +
                  $"&includeNotes={(includeNotes ? "true" : "false")}" +
                  (string.IsNullOrWhiteSpace(timeZone) ? "" : "&tz=" + Uri.EscapeDataString(timeZone));
        var resp = await _http.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await ReadErrorAsync(resp, "Could not download the transcript.");
            throw new Exception(err);
        }
        // The file name comes from `filename*` first, then from a plain `filename` with quotes
        // trimmed, and only then from a made-up "conversation-<id>-transcript" name.
        var fileName = resp.Content.Headers.ContentDisposition?.FileNameStar
                      ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                      ?? $"conversation-{sessionId}-transcript.{(format == "html" ? "html" : "txt")}";
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        // Any format other than exactly "html", in the fallback name as well, is labelled
        // `text/plain`.
        return (bytes, fileName, format == "html" ? "text/html" : "text/plain");
    }

    /// <summary>Mail the transcript to someone.</summary>
    public async Task EmailTranscriptAsync(int sessionId, string to, bool includeNotes, string? timeZone)
    {
        // The zone is sent in the body as `timeZone`, not `tz` as in the download query.
        var resp = await _http.PostAsJsonAsync($"/api/v1/sessions/{sessionId}/transcript/email",
            new { to, includeNotes, timeZone });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "The transcript was not sent."));
    }

    /// <summary>Every file shared in one conversation.</summary>
    public async Task<List<AttachmentInfo>> GetConversationAttachmentsAsync(int sessionId)
    {
        var resp = await _http.GetAsync($"/api/v1/sessions/{sessionId}/attachments");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the files."));
        return await resp.Content.ReadFromJsonAsync<List<AttachmentInfo>>() ?? [];
    }

    public async Task<List<AttachmentInfo>> GetContactAttachmentsAsync(int contactId)
    {
        var resp = await _http.GetAsync($"/api/v1/contacts/{contactId}/attachments");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not load the files."));
        return await resp.Content.ReadFromJsonAsync<List<AttachmentInfo>>() ?? [];
    }

    /// <summary>
    /// What a typed "wait until" phrase means right now, before changing any state - so the dialog
    /// can confirm the time with the agent first. Throws with the server's own explanation when it
    /// couldn't tell.
    /// </summary>
    public async Task<SnoozePreview> ParseSnoozeAsync(string text, string? timeZone)
    {
        var resp = await _http.PostAsJsonAsync("/api/v1/sessions/snooze/parse",
            new { text, timeZone });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Not sure when that is."));
        // A `null` body gives an empty preview.
        return await resp.Content.ReadFromJsonAsync<SnoozePreview>() ?? new SnoozePreview();
    }

    public async Task<AgentPreferences> GetMyPreferencesAsync()
    {
        var resp = await _http.GetAsync("/api/v1/agents/me/preferences");
        // A failed status and a `null` body both give default preferences, so preference loading
        // never throws on HTTP status.
        return resp.IsSuccessStatusCode
            ? await resp.Content.ReadFromJsonAsync<AgentPreferences>() ?? new AgentPreferences()
            : new AgentPreferences();
    }

    public async Task<AgentPreferences> SaveMyPreferencesAsync(string? timeZone)
    {
        // A null zone is sent as JSON `null`.
        var resp = await _http.PutAsJsonAsync("/api/v1/agents/me/preferences", new { timeZone });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ReadErrorAsync(resp, "Could not save your time zone."));
        return await resp.Content.ReadFromJsonAsync<AgentPreferences>() ?? new AgentPreferences();
    }
}
