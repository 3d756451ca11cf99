/*
 * Lets the chatbot call HTTP actions that staff have configured, either right away or after an
 * agent approves or the visitor confirms. Tool definitions come from the repository through a
 * ten-second cache shared under a lock. A direct call goes ExecuteAsync → RunAsync → SendAsync,
 * and RunAsync logs, audits and annotates the result. A gated call is parked as a pending run by
 * RequestApprovalAsync. ApproveAsync or ConfirmAsync later moves that run out of "pending", runs
 * it through ExecuteRunAsync and records the outcome with FinishAsync. Each repository or audit
 * use opens its own DI scope, so this long-lived service holds no scoped objects.
 */
using SelriTo.Core.AI;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SelriTo.Web.Services.Ai;

/// <summary>Runs the assistant's configured HTTP actions (chatbot-actions).
/// An action may run directly or wait for an agent's approval or the
/// visitor's confirmation; such requests are parked as
/// <see cref="SelriTo.Core.Domain.AiActionRun"/> rows. Header values are stored
/// protected and decrypted only when the request is sent.</summary>
public sealed class AiToolService : IAiToolProvider
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient in SendAsync for every outbound action
    /// request.
    /// </summary>
    public const string HttpClientName = "ai-tools";
    /// <summary>
    /// Fallback used by the constructor when the configured approval minutes are missing, zero or
    /// negative.
    /// </summary>
    public const int DefaultApprovalMinutes = 10;
    /// <summary>
    /// How long LoadAsync reuses the repository's tool list before reading it again.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(10);
    private readonly IServiceScopeFactory _scopes;
    private readonly IFeatureGate _gate;
    private readonly ChannelSecretProtector _protector;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<AiToolService> _logger;
    /// <summary>
    /// Read once at construction, so a configuration change only takes effect for a new instance;
    /// passed to WebhookTarget.Validate on every send.
    /// </summary>
    private readonly bool _allowPrivate;
    private readonly TimeSpan _approvalWindow;
    /// <summary>
    /// Last tool list read from the repository; read and written only under _lock, together with
    /// _cachedUntil.
    /// </summary>
    private IReadOnlyList<AiTool>? _cached;
    /// <summary>
    /// Starts at MinValue so the first LoadAsync always misses the cache.
    /// </summary>
    private DateTime _cachedUntil = DateTime.MinValue;
    private readonly object _lock = new();

    public AiToolService(IServiceScopeFactory scopes, IFeatureGate gate, ChannelSecretProtector protector,
        IHttpClientFactory httpFactory, IConfiguration config, ILogger<AiToolService> logger)
    {
        _scopes = scopes;
        _gate = gate;
        _protector = protector;
        _httpFactory = httpFactory;
        _logger = logger;
        // A missing setting reads as false, so private targets stay refused unless the operator
        // sets this explicitly.
        _allowPrivate = config.GetValue<bool>("Webhooks:AllowPrivateTargets");
        var minutes = config.GetValue<int?>("Chatbot:ActionApprovalMinutes") ?? DefaultApprovalMinutes;
        // Values above one day are capped and non-positive values fall back to the default: 30 →
        // 30 min, 3000 → 1440 min, 0 or -5 → 10 min.
        _approvalWindow = TimeSpan.FromMinutes(minutes > 0 ? Math.Min(minutes, 1440) : DefaultApprovalMinutes);
    }

    /// <summary>True when the operator allowed action addresses that resolve
    /// into private space.</summary>
    public bool AllowPrivateTargets => _allowPrivate;

    /// <summary>How long a parked approval stays approvable.</summary>
    public TimeSpan ApprovalWindow => _approvalWindow;

    /// <summary>True when the instance allows running actions at all.</summary>
    public bool ActionsEnabled => _gate.IsEnabled(PaidFeature.ChatbotActions);

    /// <summary>
    /// Only expires the cache; the stale list stays in _cached but is never returned, because
    /// LoadAsync also checks _cachedUntil.
    /// </summary>
    public void Invalidate()
    {
        lock (_lock) _cachedUntil = DateTime.MinValue;
    }

    private async Task<IReadOnlyList<AiTool>> LoadAsync(CancellationToken ct)
    {
        // The repository read below runs outside the lock, so callers that miss at the same moment
        // may each query it; whichever finishes last sets the cache.
        lock (_lock) if (_cached != null && DateTime.UtcNow < _cachedUntil) return _cached;
        using var scope = _scopes.CreateScope();
        var tools = await scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>().GetToolsAsync(ct);
        lock (_lock)
        {
            _cached = tools;
            _cachedUntil = DateTime.UtcNow + CacheFor;
        }
        return tools;
    }

    public async Task<IReadOnlyList<ChatbotTool>> GetToolsAsync(CancellationToken ct = default)
    {
        // Offers no tools unless both the chatbot and the actions feature are enabled.
        if (!_gate.IsEnabled(PaidFeature.Chatbot) || !ActionsEnabled) return Array.Empty<ChatbotTool>();
        try
        {
            // Only enabled tools are offered, at most 25 of them, in the order the repository
            // returned them.
            return (await LoadAsync(ct))
                .Where(t => t.Enabled).Take(25)
                .Select(t => new ChatbotTool
                {
                    Name = t.Name, Description = t.Description,
                    ParametersSchema = t.ParametersSchema,
                }).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A load failure other than cancellation leaves the chat running without tools instead
            // of failing the turn.
            _logger.LogWarning(ex, "Could not load AI tools.");
            return Array.Empty<ChatbotTool>();
        }
    }

    public async Task<AiToolResult> ExecuteAsync(ChatbotToolCall call, AiToolContext context, CancellationToken ct = default)
    {
        // The gate is checked again here because a call can arrive after GetToolsAsync advertised
        // tools and before the feature was switched off.
        if (!ActionsEnabled) return new AiToolResult("Actions are not available.", true);
        var tools = await LoadAsync(ct);
        // Matching is ordinal and case-sensitive, and a disabled tool is answered exactly like an
        // unknown name.
        var tool = tools.FirstOrDefault(t => t.Enabled && string.Equals(t.Name, call.Name, StringComparison.Ordinal));
        if (tool == null) return new AiToolResult($"There is no tool named \"{call.Name}\".", true);
        // Only the hashed key is passed on, so call logs and parked runs store the hash and never
        // the raw conversation id.
        var key = HashKey(context.ConversationKey);
        // Only a recognised mode other than "none" parks the call; a mode AiApprovalModes does not
        // accept falls through to a direct run.
        if (AiApprovalModes.IsValid(tool.ApprovalMode) && tool.ApprovalMode != "none")
            return await RequestApprovalAsync(tool, call.ArgumentsJson, key, context.VisitorName, ct);
        return await RunAsync(tool, call.ArgumentsJson, key, ct, "bot");
    }

    /// <summary>The action's parameter list, or null for a tool that uses
    /// free-form JSON arguments.</summary>
    public static List<AiActionParam>? ParamsOf(AiTool tool) =>
        string.IsNullOrWhiteSpace(tool.ParamsJson)
            ? null
            : AiActionRules.ParseParams(tool.ParamsJson).Item1;

    /// <summary>
    /// Tools with a parameter list are checked by AiActionRules; the others are checked against
    /// their JSON schema. Both paths return null Args plus an error text when the arguments are
    /// rejected.
    /// </summary>
    private static (JsonObject? Args, string Error) Check(AiTool tool, List<AiActionParam>? parameters, string argumentsJson) =>
        parameters == null
            ? AiToolRules.CheckArguments(tool.ParametersSchema, argumentsJson)
            : AiActionRules.CheckArguments(parameters, argumentsJson);

    /// <summary>Sends the real request with the stored settings.</summary>
    public async Task<AiToolResult> RunAsync(AiTool tool, string argumentsJson, string conversationKey,
        CancellationToken ct, string actor = "bot")
    {
        // Decides which validation and response handling SendAsync applies, as well as how the
        // arguments are shown in logs.
        var parameters = ParamsOf(tool);
        // Parameter-based tools are redacted before anything is logged; free-form tools log their
        // arguments as given, and null becomes "{}".
        var shownArgs = parameters != null
            ? AiActionRules.Redact(parameters, argumentsJson)
            : argumentsJson ?? "{}";
        // The log entry is created before sending so that SendAsync can fill in status, size and
        // error as it goes.
        var log = new AiToolCallLog
        {
            AiToolId = tool.AiToolId, ToolName = tool.Name, ConversationKey = conversationKey,
            Arguments = Truncate(shownArgs, 2000), CalledAt = DateTime.UtcNow,
        };
        var watch = Stopwatch.StartNew();
        AiToolResult result;
        try
        {
            // The staff test key skips the daily limit, so testing never uses up the quota.
            if (conversationKey != "test" && await DailyLimitReachedAsync(tool, ct))
            {
                log.Error = "daily limit reached";
                result = new AiToolResult(
                    "This action's daily limit is reached, so it was not run. " +
                    "Offer to pass the customer to the team.", true);
            }
            else
                result = await SendAsync(tool, parameters, argumentsJson, log, ct);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Any failure except cancellation by the caller becomes an error result. A
            // TaskCanceledException here comes from the per-tool timeout, which is linked to ct,
            // so it is logged as "timed out".
            log.Error = Truncate(ex is TaskCanceledException ? "timed out" : ex.Message, 300);
            result = new AiToolResult("The tool could not be reached.", true);
        }
        // The duration also covers the daily-limit lookup, not only the HTTP exchange.
        log.DurationMs = (int)watch.ElapsedMilliseconds;
        log.Success = !result.IsError;
        // The log is written with CancellationToken.None so a late cancellation cannot drop the
        // record; a failed write only produces a warning.
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>()
                .AddToolCallAsync(log, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not log AI tool call to {Tool}.", tool.Name);
        }
        // The staff test button writes neither the audit log nor an agent note.
        if (conversationKey == "test") return result;
        // Details are built from the result and the log, for example "error HTTP 500 (HTTP 500);
        // inputs {...}"; the inputs are not cut here, unlike the 2000-character copy in the call
        // log.
        await AuditAsync(actor, "ai.action.run", tool.Name,
            $"{(result.IsError ? "error" : "ok")}{(log.StatusCode is int s ? $" HTTP {s}" : "")}{(log.Error != null ? $" ({log.Error})" : "")}" +
            $"; inputs {shownArgs}");
        // The agent note cuts the arguments to 400 and the answer to 800 characters; `with` keeps
        // every other field of the result.
        var note = $"AI action {tool.Name} {(result.IsError ? "failed" : "ran")} with {Truncate(shownArgs, 400)}: {Truncate(result.Content, 800)}";
        return result with { AgentNote = note };
    }

    /// <summary>
    /// Counts this tool's logged calls since UTC midnight.
    /// </summary>
    private async Task<bool> DailyLimitReachedAsync(AiTool tool, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>();
        var sent = await repo.CountToolCallsSinceAsync(tool.AiToolId, DateTime.UtcNow.Date, ct);
        // The limit is reached once the count equals the clamped maximum; for example, with a
        // clamped limit of 5 the sixth call of the day is refused.
        return sent >= AiActionRules.ClampCallsPerDay(tool.MaxCallsPerDay);
    }

    private async Task<AiToolResult> SendAsync(AiTool tool, List<AiActionParam>? parameters,
        string argumentsJson, AiToolCallLog log, CancellationToken ct)
    {
        // Arguments are validated before any network work, and a refusal is recorded in the log as
        // well as returned.
        var (args, error) = Check(tool, parameters, argumentsJson);
        if (args == null)
        {
            log.Error = Truncate(error ?? "Invalid arguments.", 300);
            return new AiToolResult(error ?? "Invalid arguments.", true);
        }
        var (url, body) = AiToolRules.BuildRequest(tool.Method, tool.UrlTemplate, args);
        // The built URL is checked after template filling, so argument values cannot steer the
        // request to a refused address.
        if (!WebhookTarget.Validate(url, _allowPrivate, out var urlError))
        {
            log.Error = "refused: " + urlError;
            return new AiToolResult("The tool's address is not allowed.", true);
        }
        // Upper-casing lets a stored method such as "post" produce the standard "POST" verb.
        using var request = new HttpRequestMessage(new HttpMethod(tool.Method.ToUpperInvariant()), url);
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // A header that HttpRequestMessage will not accept on the request itself, such as
        // Content-Type, is retried on the content. When there is no body, such a header is
        // dropped.
        foreach (var (name, value) in DecryptHeaders(tool.HeadersJson))
            if (!request.Headers.TryAddWithoutValidation(name, value))
                request.Content?.Headers.TryAddWithoutValidation(name, value);
        // The linked source ends the call on either the caller's cancellation or the tool's
        // clamped timeout, and the same token also covers reading the body below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(AiToolRules.ClampTimeout(tool.TimeoutSeconds)));
        var client = _httpFactory.CreateClient(HttpClientName);
        // ResponseHeadersRead stops the client from buffering the whole body, which leaves
        // ReadLimitedAsync to enforce the size cap.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        log.StatusCode = (int)response.StatusCode;
        // The cap is 16384 bytes (16 KB), which matches the wording of the "too large" message
        // below.
        var (raw, bytes, truncated) = await ReadLimitedAsync(response, 16384, timeout.Token);
        log.ResponseBytes = bytes;
        // Free-form tools pass the raw text to the model: a cut body gets a marker, and an error
        // status includes up to 1000 characters of the answer.
        if (parameters == null)
        {
            if (truncated) raw += "\n[response truncated]";
            if (!response.IsSuccessStatusCode)
            {
                log.Error = $"HTTP {(int)response.StatusCode}";
                return new AiToolResult($"The tool answered HTTP {(int)response.StatusCode}: {Truncate(raw, 1000)}", true);
            }
            return new AiToolResult(raw, false);
        }
        // Action tools disclose only the fields the operator allowed, and a
        // response that was not JSON or was too large is never shown cut —
        // the model is told plainly that it failed.
        if (!response.IsSuccessStatusCode)
        {
            log.Error = $"HTTP {(int)response.StatusCode}";
            return new AiToolResult($"The action failed (HTTP {(int)response.StatusCode}).", true);
        }
        if (truncated)
        {
            log.Error = "response too large";
            return new AiToolResult("The action's answer was larger than 16 KB, so none of it was used.", true);
        }
        // Unparseable field settings become an empty list rather than an error; FilterResponse
        // then decides what that list allows.
        var fields = AiActionRules.ParseResponseFields(tool.ResponseFields).Item1 ?? new List<string>();
        var (kept, failure) = AiActionRules.FilterResponse(raw, fields);
        // FilterResponse returns null kept text with an optional explanation when the body cannot
        // be filtered.
        if (kept == null)
        {
            log.Error = "response not JSON";
            return new AiToolResult(failure ?? "The action's answer could not be used.", true);
        }
        return new AiToolResult(kept, false);
    }

    /// <summary>Reads at most <paramref name="max"/> bytes so a hostile or
    /// huge answer cannot grow memory; reports whether more was available so
    /// the caller can refuse to use a cut answer.</summary>
    private static async Task<(string Text, int Bytes, bool Truncated)> ReadLimitedAsync(HttpResponseMessage response, int max, CancellationToken ct)
    {
        // Reads directly from the response stream so that no more than max + 1 bytes are ever held
        // in memory.
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        // One spare byte shows whether the body went past the cap without reading any further.
        var buffer = new byte[max + 1];
        var total = 0;
        // ReadAsync may return fewer bytes than asked for, so the loop keeps going until the
        // buffer is full or the stream ends.
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct);
            if (read == 0) break;
            total += read;
        }
        // With max 16384, a 20000-byte body fills 16385 bytes, so truncated is true and 16384 are
        // kept; an exact 16384-byte body reaches end of stream, so truncated is false.
        var truncated = total > max;
        var kept = Math.Min(total, max);
        // A multi-byte UTF-8 character split at the cut decodes to a replacement character.
        return (Encoding.UTF8.GetString(buffer, 0, kept), kept, truncated);
    }

    /// <summary>
    /// A lazy iterator, so each value is only unprotected while SendAsync is adding headers.
    /// Malformed or non-object JSON yields no headers instead of failing the send.
    /// </summary>
    private IEnumerable<(string Name, string Value)> DecryptHeaders(string? headersJson)
    {
        if (string.IsNullOrWhiteSpace(headersJson)) yield break;
        JsonObject? node;
        try { node = JsonNode.Parse(headersJson) as JsonObject; }
        catch (System.Text.Json.JsonException) { yield break; }
        if (node == null) yield break;
        foreach (var (name, raw) in node)
        {
            // A value that cannot be unprotected comes back null and is skipped, and names are
            // checked again because the stored JSON could hold any key.
            var value = _protector.Unprotect(raw?.ToString());
            if (value != null && AiToolRules.IsValidHeaderName(name))
                yield return (name, value);
        }
    }

    /// <summary>Builds the stored header set from staff input: "********"
    /// or an empty value keeps whatever is stored, anything else replaces
    /// it. Line breaks in values and invalid names are refused (they would
    /// reach the wire).</summary>
    public string? MergeHeaders(string? storedJson, IReadOnlyDictionary<string, string>? incoming, out string? error)
    {
        error = null;
        // A null dictionary means "no change" and returns the stored JSON untouched, whereas an
        // empty dictionary clears every header.
        if (incoming == null) return storedJson;
        // Every refusal returns the unchanged stored JSON with an error, so a bad entry never
        // leads to a partial save.
        if (incoming.Count > 10)
        {
            error = "At most 10 headers.";
            return storedJson;
        }
        JsonObject? stored;
        // Unreadable stored JSON is treated as empty, so masked entries then have nothing to keep
        // and are left out.
        try { stored = string.IsNullOrWhiteSpace(storedJson) ? null : JsonNode.Parse(storedJson!) as JsonObject; }
        catch (System.Text.Json.JsonException) { stored = null; }
        stored ??= new JsonObject();
        var result = new JsonObject();
        // The result holds only the incoming names. For example, stored {A, B} with incoming {A:
        // "********", C: "x"} gives {A: old protected A, C: protected "x"}, and B is removed.
        foreach (var (name, value) in incoming)
        {
            if (!AiToolRules.IsValidHeaderName(name))
            {
                error = $"\"{name}\" is not a header this tool may set.";
                return storedJson;
            }
            // The length limit applies before the mask check, but it cannot refuse the mask or an
            // empty value.
            if (value != null && value.Length > 2000)
            {
                error = $"The value of {name} is too long.";
                return storedJson;
            }
            if (string.IsNullOrEmpty(value) || value == "********")
            {
                if (stored.TryGetPropertyValue(name, out var old) && old != null)
                    result[name] = old.ToString();
                continue;
            }
            // Only new values are checked for line breaks; a kept value passes through as it was
            // stored.
            if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                error = $"The value of {name} must be one line.";
                return storedJson;
            }
            result[name] = _protector.Protect(value);
        }
        // No headers at all is stored as null rather than "{}".
        return result.Count == 0 ? null : result.ToJsonString();
    }

    /// <summary>Parks an approval for <see cref="ApproveAsync"/>
    /// or <see cref="ConfirmAsync"/>. The checked arguments are
    /// protected at rest so a pending row never holds a stored secret in the
    /// clear. Reusing a still-pending request for the same visitor and tool
    /// keeps the conversation from accumulating near-duplicates.</summary>
    private async Task<AiToolResult> RequestApprovalAsync(AiTool tool, string argumentsJson,
        string visitorKey, string? visitorName, CancellationToken ct)
    {
        var parameters = ParamsOf(tool);
        var (args, error) = Check(tool, parameters, argumentsJson);
        // Arguments are checked before parking, so an invalid call never creates a run and the
        // model gets the error right away.
        if (args == null) return new AiToolResult(error ?? "Invalid arguments.", true);
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>();
        var now = DateTime.UtcNow;
        // Expired rows are swept first so that the lookup below cannot reuse a request that can no
        // longer be approved.
        await repo.ExpireActionRunsAsync(now, ct);
        // When a pending run already exists for this visitor and tool, it is returned as it is:
        // the new arguments are discarded, and neither a row nor an audit entry is added.
        var run = await repo.FindPendingActionRunAsync(visitorKey, tool.AiToolId, ct);
        if (run == null)
        {
            var redacted = AiActionRules.Redact(parameters, args.ToJsonString());
            run = await repo.AddActionRunAsync(new AiActionRun
            {
                AiToolId = tool.AiToolId, ToolName = tool.Name, VisitorKey = visitorKey,
                VisitorName = string.IsNullOrWhiteSpace(visitorName) ? null : Truncate(visitorName.Trim(), 100),
                ApprovalMode = tool.ApprovalMode, Status = "pending",
                ArgumentsProtected = _protector.Protect(args.ToJsonString()),
                ArgumentsRedacted = Truncate(redacted, 2000),
                CreatedAt = now, ExpiresAt = now + _approvalWindow,
            }, ct);
            await AuditAsync("bot", "ai.action.request", tool.Name,
                $"run={run.AiActionRunId} waits for {tool.ApprovalMode}; inputs {redacted}");
        }
        return PendingResult(run);
    }

    private static AiToolResult PendingResult(AiActionRun run)
    {
        // Any mode other than "visitor" gets the team wording.
        var visitor = run.ApprovalMode == "visitor";
        var reply = visitor
            ? "This action needs the customer's confirmation before it runs; it has NOT run yet. Ask the customer to confirm using the buttons shown below your message."
            : "This action needs approval from the team before it runs; it has NOT run yet. Tell the customer you are checking with the team and will update them here.";
        var note = $"AI action {run.ToolName} is waiting for {(visitor ? "the visitor's confirmation" : "an agent's approval")} with {Truncate(run.ArgumentsRedacted ?? "{}", 400)}.";
        // IsError is false so the model treats the parking itself as a successful reply while
        // being told nothing ran; the run id and mode travel with the result.
        return new AiToolResult(reply, false, run.AiActionRunId, run.ApprovalMode, note);
    }

    // ===== Staff review =====

    /// <summary>Requests with the given status. Stale ones are swept to
    /// expired first.</summary>
    public async Task<IReadOnlyList<AiActionRun>> ListRunsAsync(string? status, int max = 100, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>();
        // The sweep runs before the query so that a filter on "pending" does not list requests
        // that are already past their deadline.
        await repo.ExpireActionRunsAsync(DateTime.UtcNow, ct);
        return await repo.ListActionRunsAsync(status, max, ct);
    }

    /// <summary>An agent's decision on a parked action. The decision is the
    /// pending→decided transition in the repository; when two agents decide
    /// at once, the second is told the request was already decided.</summary>
    public async Task<AiActionOutcome> ApproveAsync(int runId, string? actor, bool approve, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>();
        var now = DateTime.UtcNow;
        // The sweep comes first, so a request past its deadline is reported as expired rather than
        // pending.
        await repo.ExpireActionRunsAsync(now, ct);
        var run = await repo.GetActionRunAsync(runId, ct);
        if (run == null) return new AiActionOutcome(null, "There is no such request.", false);
        if (run.ApprovalMode != "agent")
            return new AiActionOutcome(run, "This request waits for the visitor's confirmation, not an agent's.", false);
        if (run.Status == "expired")
            return new AiActionOutcome(run, "This request expired; the action was not run.", false);
        if (run.Status != "pending")
            return new AiActionOutcome(run, "This request has already been decided.", false);
        // Only running an action needs the feature; rejecting stays possible while actions are
        // switched off.
        if (approve && !ActionsEnabled)
            return new AiActionOutcome(run, PlanFeatures.RefusalMessage(PaidFeature.ChatbotActions), true);
        // An empty actor is recorded as "agent", and names are cut to 60 characters.
        actor = Truncate(string.IsNullOrWhiteSpace(actor) ? "agent" : actor!, 60);
        if (!approve)
        {
            // The transition only succeeds from "pending". A false result means someone else
            // decided first, and that caller gets the row as it now stands.
            if (!await repo.TransitionActionRunAsync(runId, "pending", "rejected", actor, now, ct))
                return new AiActionOutcome(await repo.GetActionRunAsync(runId, ct), "This request has already been decided.", false);
            // FinishAsync writes the final status, the message for the model and the decider, and
            // it clears the protected inputs.
            run = await FinishAsync(repo, runId, "rejected",
                "The team decided not to run this action. Tell the customer it was not done and offer other help.", true, actor, ct);
            await AuditAsync(actor, "ai.action.reject", run.ToolName, $"run={runId}; inputs {run.ArgumentsRedacted}");
            return new AiActionOutcome(run, null, false);
        }
        // Moving to "running" before executing claims the row, so a second approver's transition
        // fails and the action runs at most once.
        if (!await repo.TransitionActionRunAsync(runId, "pending", "running", actor, now, ct))
            return new AiActionOutcome(await repo.GetActionRunAsync(runId, ct), "This request has already been decided.", false);
        // The approval is audited before the run starts; RunAsync then adds its own
        // "ai.action.run" entry.
        await AuditAsync(actor, "ai.action.approve", run.ToolName, $"run={runId}; inputs {run.ArgumentsRedacted}");
        run = await ExecuteRunAsync(repo, run, actor, ct);
        return new AiActionOutcome(run, null, false);
    }

    /// <summary>The visitor's own Yes/No on a parked request. Only reaches a
    /// visitor-mode run of that visitor.</summary>
    public async Task<AiActionOutcome> ConfirmAsync(int runId, string? visitorId, bool confirm, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>();
        var now = DateTime.UtcNow;
        await repo.ExpireActionRunsAsync(now, ct);
        var run = await repo.GetActionRunAsync(runId, ct);
        // A run owned by another visitor gets the same answer as a missing run, checked against
        // the hashed id.
        if (run == null || string.IsNullOrEmpty(visitorId) ||
            !string.Equals(run.VisitorKey, HashKey(visitorId), StringComparison.Ordinal))
            return new AiActionOutcome(null, "There is no such request.", false);
        if (run.ApprovalMode != "visitor")
            return new AiActionOutcome(run, "This request waits for the team.", false);
        // An expired run gets its own message; every other non-pending status reads as already
        // decided.
        if (run.Status != "pending")
            return new AiActionOutcome(run, run.Status == "expired" ? "This request expired." : "This request has already been decided.", false);
        if (confirm && !ActionsEnabled)
            return new AiActionOutcome(run, PlanFeatures.RefusalMessage(PaidFeature.ChatbotActions), true);
        if (!confirm)
        {
            // Declining is recorded with "visitor" as the actor, because the visitor's id is never
            // written to the row.
            if (!await repo.TransitionActionRunAsync(runId, "pending", "declined", "visitor", now, ct))
                return new AiActionOutcome(await repo.GetActionRunAsync(runId, ct), "This request has already been decided.", false);
            run = await FinishAsync(repo, runId, "declined",
                "The customer chose not to go ahead, so the action was not run.", true, "visitor", ct);
            await AuditAsync("visitor", "ai.action.decline", run.ToolName, $"run={runId}");
            return new AiActionOutcome(run, null, false);
        }
        // Same pending-to-running claim as in ApproveAsync, so a double click or repeated request
        // runs the action only once.
        if (!await repo.TransitionActionRunAsync(runId, "pending", "running", "visitor", now, ct))
            return new AiActionOutcome(await repo.GetActionRunAsync(runId, ct), "This request has already been decided.", false);
        await AuditAsync("visitor", "ai.action.confirm", run.ToolName, $"run={runId}; inputs {run.ArgumentsRedacted}");
        run = await ExecuteRunAsync(repo, run, "visitor", ct);
        return new AiActionOutcome(run, null, false);
    }

    /// <summary>Runs the already-claimed request (status running, claimed by
    /// the caller) and records the outcome. The protected arguments are
    /// consumed and cleared whatever the result.</summary>
    private async Task<AiActionRun> ExecuteRunAsync(IAiCopilotRepository repo, AiActionRun run, string actor, CancellationToken ct)
    {
        // The tool is looked up again, so a tool disabled or deleted while the request waited is
        // not run.
        var tools = await LoadAsync(ct);
        var tool = tools.FirstOrDefault(t => t.AiToolId == run.AiToolId && t.Enabled);
        // A null result means the stored inputs could not be unprotected, and the run is then
        // refused rather than sent without arguments.
        var argumentsJson = _protector.Unprotect(run.ArgumentsProtected);
        AiToolResult result;
        if (tool == null) result = new AiToolResult("The action was switched off or deleted before it could run, so it was not done.", true);
        else if (argumentsJson == null) result = new AiToolResult("The action's inputs could not be read, so it was not run.", true);
        else result = await RunAsync(tool, argumentsJson, run.VisitorKey, ct, actor);
        // An error result ends as "failed" and success as "done", and the result text is kept for
        // OutcomeForBot.
        return await FinishAsync(repo, run.AiActionRunId,
            result.IsError ? "failed" : "done", result.Content, result.IsError, actor, ct);
    }

    private static async Task<AiActionRun> FinishAsync(IAiCopilotRepository repo, int runId, string status,
        string resultText, bool isError, string actor, CancellationToken ct)
    {
        // The row is read again so that this update applies to the repository's current copy; it
        // must still exist, since the caller has just moved it out of pending.
        var run = await repo.GetActionRunAsync(runId, ct);
        run!.Status = status;
        run.ResultText = resultText;
        run.IsError = isError;
        // A decided row never carries (even protected) inputs again.
        run.ArgumentsProtected = null;
        run.DecidedBy = actor;
        // The decision time is taken when the outcome is written, which for an approval is after
        // the HTTP call has finished.
        run.DecidedAt = DateTime.UtcNow;
        await repo.UpdateActionRunAsync(run, ct);
        return run;
    }

    /// <summary>The visitor's own view of one of their requests. Null when it
    /// is not theirs.</summary>
    public async Task<AiActionRun?> GetRunForVisitorAsync(int runId, string? visitorId, CancellationToken ct = default)
    {
        // A missing id returns null before any repository work, so it can never match a run.
        if (string.IsNullOrEmpty(visitorId)) return null;
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>();
        await repo.ExpireActionRunsAsync(DateTime.UtcNow, ct);
        var run = await repo.GetActionRunAsync(runId, ct);
        return run != null && string.Equals(run.VisitorKey, HashKey(visitorId), StringComparison.Ordinal)
            ? run : null;
    }

    /// <summary>Claims the decision message for this run exactly once, so two
    /// replies crossing (or a redelivered event) cannot tell the model twice.</summary>
    public async Task<bool> ClaimDeliveryAsync(int runId, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        // The repository's answer decides whether this caller may deliver the outcome.
        return await scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>().MarkActionRunDeliveredAsync(runId, ct);
    }

    /// <summary>The note sent back into the conversation once a request is
    /// decided: whether it ran, by whom, and what it gave.</summary>
    public static (string Notice, bool Intercepted, string AgentNote) OutcomeForBot(AiActionRun run)
    {
        // Expired runs get fixed text because they were never passed through FinishAsync and carry
        // no result text.
        string notice = run.Status switch
        {
            "expired" => "Nobody approved this action in time, so it was not run. Tell the customer it was not done and offer to pass them to the team.",
            _ => run.ResultText ?? "The action finished without an answer.",
        };
        // Anything other than a successful "done" is flagged as intercepted, including rejected,
        // declined, expired and failed runs.
        var intercepted = run.Status != "done" || run.IsError;
        // Visitor-mode runs always credit the visitor; agent-mode runs use the recorded decider,
        // or "an agent" when none is stored.
        var by = run.ApprovalMode == "visitor" ? "the visitor" : (run.DecidedBy ?? "an agent");
        var note = run.Status switch
        {
            "done" =>
                $"AI action {run.ToolName} was approved by {by} and ran with {Truncate(run.ArgumentsRedacted ?? "{}", 400)}: {Truncate(run.ResultText ?? "", 800)}",
            "failed" =>
                $"AI action {run.ToolName} was approved by {by} but failed: {Truncate(run.ResultText ?? "", 400)}",
            "rejected" =>
                $"AI action {run.ToolName} was rejected by {by}; it did not run.",
            "declined" =>
                $"AI action {run.ToolName} was declined by the visitor; it did not run.",
            "expired" =>
                $"AI action {run.ToolName} expired without approval; it did not run.",
            _ => $"AI action {run.ToolName}: {run.Status}.",
        };
        return (notice, intercepted, note);
    }

    /// <summary>
    /// "pending" and "running" are the states this class leaves undecided; every other status set
    /// here counts as final.
    /// </summary>
    public static bool IsDecided(AiActionRun run) =>
        run.Status is "done" or "failed" or "rejected"
            or "declined" or "expired";

    /// <summary>
    /// Audit failures, or a missing AuditLogService registration, never fail the action that is
    /// being audited.
    /// </summary>
    private async Task AuditAsync(string? actor, string action, string? target, string details)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            // GetService rather than GetRequiredService, so auditing is skipped when the service
            // is not registered.
            var audit = scope.ServiceProvider.GetService<AuditLogService>();
            if (audit != null)
                await audit.RecordAsync(actor, action, target, details, null, CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not audit {Action} for {Tool}.", action, target); }
    }

    /// <summary>One-way id for the conversation key, so the call log and
    /// parked requests never hold the raw visitor id.</summary>
    public static string HashKey(string? visitorId)
    {
        // Null or empty ids map to "", so every keyless conversation shares the same key.
        if (string.IsNullOrEmpty(visitorId)) return "";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(visitorId));
        // Keeps the first 16 lowercase hex characters, that is 64 bits of the SHA-256 digest, as a
        // short stable id.
        return Convert.ToHexString(hash).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a cut can fall inside a surrogate pair.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Handler with the public-address connect guard; never
    /// auto-redirects (a cross-host 30x could carry a secret header).</summary>
    public static SocketsHttpHandler CreateHandler(bool allowPrivate) => new()
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        ConnectCallback = (context, ct) => WebhookTarget.ConnectPublicAsync(
            context.DnsEndPoint, (_, _) => allowPrivate, ct),
    };
}
