/*
 * Sends chat requests to Ollama, OpenAI or Anthropic over HTTP and picks the provider from live
 * settings on each call. HttpChatbotService holds the common call path. A subclass builds the
 * provider request. The base class sends it under a per-call timeout, turns a non-2xx answer into
 * an HttpRequestException, lets the subclass parse the JSON, and records token usage. The three
 * subclasses differ in message shape, tool format, authorization headers and usage fields.
 * ConfiguredChatbotService reads Chatbot.Provider on every call and forwards to the matching
 * singleton. ChatbotSettings fills the one shared ChatbotConfig, first from configuration and then
 * from the stored Chatbot.* rows, and every provider reads that config at call time.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.AI;
using SelriTo.Core.Interfaces;

namespace SelriTo.Infrastructure.AI;

/// <summary>
/// Shared plumbing of the HTTP chat providers: endpoint, model and sampling from
/// <see cref="ChatbotConfig"/> (read on every call, so a settings change applies at once),
/// a per-call timeout, error mapping and AI usage recording.
/// </summary>
public abstract class HttpChatbotService : IChatbotService
{
    /// <summary>
    /// Availability probes get a fixed five seconds, separate from CallTimeout, so a status check
    /// never waits as long as a chat call.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    protected readonly HttpClient Http;
    protected readonly ChatbotConfig Config;
    /// <summary>
    /// Optional: every use goes through ?., so without a recorder calls still work and simply
    /// record nothing.
    /// </summary>
    private readonly AiUsageRecorder? _usage;

    protected HttpChatbotService(HttpClient http, ChatbotConfig config, AiUsageRecorder? usage)
    {
        Http = http;
        Config = config;
        _usage = usage;
        // Each call carries its own timeout; the client's must not cut it shorter.
        Http.Timeout = Timeout.InfiniteTimeSpan;
    }

    /// <summary>
    /// Appears in HTTP error messages and is the provider key in every usage record.
    /// </summary>
    public abstract string ProviderName { get; }
    /// <summary>
    /// None of the three providers overrides this, so all of them report tool calling.
    /// </summary>
    public virtual bool SupportsToolCalling => true;
    /// <summary>The provider's public base URL, used when Chatbot.ApiEndpoint is blank.</summary>
    public abstract string DefaultEndpoint { get; }
    /// <summary>
    /// Last fallback of ModelFor, used after the request's model and Config.Model.
    /// </summary>
    public abstract string DefaultModel { get; }
    /// <summary>
    /// Bounds the whole of SendMessageAsync, both the send and the body read; Ollama raises it to
    /// 120 seconds.
    /// </summary>
    protected virtual TimeSpan CallTimeout => TimeSpan.FromSeconds(60);

    /// <summary>
    /// The path is relative, so it is appended to the base only when the base path ends in '/'.
    /// With base .../v1/ and "chat/completions" the result is .../v1/chat/completions.
    /// </summary>
    protected Uri Endpoint(string path) => new(ProviderUrls.Base(Config.ApiEndpoint, DefaultEndpoint), path);

    /// <summary>
    /// Blank or whitespace counts as unset, and the chosen name is trimmed. E.g. request Model " "
    /// and Config.Model " m1 " gives "m1".
    /// </summary>
    protected string ModelFor(ChatbotRequest r)
        => !string.IsNullOrWhiteSpace(r.Model) ? r.Model.Trim()
            : !string.IsNullOrWhiteSpace(Config.Model) ? Config.Model.Trim() : DefaultModel;

    /// <summary>
    /// No clamping here: OpenAI clamps to 0–2 and Anthropic to 0–1 when building the request, while
    /// Ollama sends the value as is.
    /// </summary>
    protected float TemperatureFor(ChatbotRequest r) => r.Temperature ?? Config.Temperature;

    /// <summary>
    /// A request value counts only when positive, then a positive config value, else 1024. E.g.
    /// request 0 and config 0 gives 1024; request null and config 500 gives 500.
    /// </summary>
    protected int MaxTokensFor(ChatbotRequest r)
        => r.MaxTokens is > 0 ? r.MaxTokens.Value : Config.MaxTokens > 0 ? Config.MaxTokens : 1024;

    /// <summary>The provider request for one call.</summary>
    protected abstract HttpRequestMessage BuildRequest(ChatbotRequest request);

    /// <summary>Reads the provider's answer; the token counts feed AI usage.</summary>
    protected abstract (ChatbotResponse Response, long InputTokens, long OutputTokens) ParseResponse(JsonElement root);

    /// <summary>A cheap authenticated GET that answers 2xx when the provider is usable.</summary>
    protected abstract HttpRequestMessage BuildProbe();

    public async Task<ChatbotResponse> SendMessageAsync(ChatbotRequest request, CancellationToken ct = default)
    {
        // A blank feature is recorded under AiFeatures.Other, so every usage record carries a
        // feature.
        var feature = string.IsNullOrWhiteSpace(request.Feature) ? AiFeatures.Other : request.Feature;
        try
        {
            // Either the caller's token or CallTimeout ends the call. A timeout surfaces as a
            // cancellation exception, and the filter below still counts it as a failure because ct
            // itself is not cancelled.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(CallTimeout);
            using var message = BuildRequest(request);
            using var response = await Http.SendAsync(message, timeout.Token);
            // The body is read before the status check so that an error answer's own message can
            // go into the exception.
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            // The exception keeps the status code for callers and at most 300 characters of the
            // provider's error text.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"{ProviderName} answered HTTP {(int)response.StatusCode}: {Clip(ErrorText(body), 300)}",
                    null, response.StatusCode);
            using var doc = JsonDocument.Parse(body);
            var (result, input, output) = ParseResponse(doc.RootElement);
            // Fills the model only when the provider's answer named none.
            result.Model ??= ModelFor(request);
            // Input plus output, capped at int.MaxValue so the int field cannot overflow; the
            // usage record keeps the full long counts.
            result.TokensUsed = (int)Math.Min(int.MaxValue, input + output);
            _usage?.Record(feature, ProviderName, true, input, output);
            return result;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Reached for HTTP errors, JSON parse errors and timeouts. When the caller cancels,
            // the filter is false, so nothing is recorded and the exception passes straight
            // through.
            _usage?.Record(feature, ProviderName, false, 0, 0);
            throw;
        }
    }

    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeout);
            using var probe = BuildProbe();
            // Only the status matters, so ResponseHeadersRead avoids downloading the model list.
            using var response = await Http.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Any failure, the probe timeout included, means unavailable; only the caller's own
            // cancellation escapes as an exception.
            return false;
        }
    }

    protected static StringContent Json(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>A tool schema or argument text as a JSON object; anything else becomes {}.</summary>
    protected static JsonObject ObjectOf(string? json, bool schema = false)
    {
        try
        {
            // Arrays, scalars, blank text and malformed JSON all fall through to the default
            // below.
            if (!string.IsNullOrWhiteSpace(json) && JsonNode.Parse(json) is JsonObject o) return o;
        }
        catch (JsonException) { }
        // With schema true the fallback is an object schema with no properties, so a tool always
        // has a parameters object.
        return schema ? new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() } : new JsonObject();
    }

    /// <summary>The tools in the {"type":"function","function":{…}} form Ollama and OpenAI share.</summary>
    protected static JsonArray FunctionTools(IEnumerable<ChatbotTool> tools) =>
        new(tools.Select(t => (JsonNode)new JsonObject
        {
            // Each schema passes through ObjectOf with schema true, so a missing or broken schema
            // still yields a valid object schema.
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = ObjectOf(t.ParametersSchema, true),
            },
        }).ToArray());

    /// <summary>
    /// Null unless e is an object holding name as a JSON string; a missing field or another kind
    /// gives null instead of throwing.
    /// </summary>
    protected static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Gives 0 for a missing field, a non-number, a fraction or a value beyond long. The ValueKind
    /// check also makes it work on the default element left when "usage" is absent.
    /// </summary>
    protected static long Num(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// Fallback id for provider tool calls that carry none: "call_" plus the first 16 hex digits of
    /// a new Guid.
    /// </summary>
    protected static string NewCallId() => "call_" + Guid.NewGuid().ToString("N")[..16];

    /// <summary>The provider's own error message ({"error":{"message":…}} or {"error":"…"}), else the body.</summary>
    private static string ErrorText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // When error is a string it is used as is; when it is an object, its message is used,
            // or else the raw JSON of error.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var err))
                return err.ValueKind == JsonValueKind.String ? err.GetString() ?? "" : Str(err, "message") ?? err.GetRawText();
        }
        catch (JsonException) { }
        // Non-JSON bodies and JSON without "error" are returned whole, and Clip then shortens
        // them.
        return body;
    }

    /// <summary>
    /// Cuts by UTF-16 length, so max 300 keeps at most 300 chars.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];
}

/// <summary>A local or remote Ollama server: POST /api/chat (non-streaming), probe GET /api/tags.</summary>
public sealed class OllamaChatbotService : HttpChatbotService
{
    public OllamaChatbotService(HttpClient http, ChatbotConfig config, AiUsageRecorder? usage = null)
        : base(http, config, usage) { }

    public override string ProviderName => "Ollama";
    public override string DefaultEndpoint => "http://localhost:11434";
    public override string DefaultModel => "llama3";
    // Local inference is slower than the hosted APIs.
    protected override TimeSpan CallTimeout => TimeSpan.FromSeconds(120);

    protected override HttpRequestMessage BuildRequest(ChatbotRequest r)
    {
        var messages = new JsonArray();
        // The request's system prompt comes first; System-role entries in r.Messages keep their
        // own place after it.
        if (!string.IsNullOrWhiteSpace(r.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = r.SystemPrompt });
        foreach (var m in r.Messages)
        {
            // Any role other than System, Assistant and ToolResult is sent as user. A failed tool
            // result gets an "Error: " prefix, because this format has no error flag.
            var node = new JsonObject
            {
                ["role"] = m.Role switch
                {
                    ChatbotRole.System => "system", ChatbotRole.Assistant => "assistant",
                    ChatbotRole.ToolResult => "tool", _ => "user",
                },
                ["content"] = m.Role == ChatbotRole.ToolResult && m.IsError ? "Error: " + m.Content : m.Content,
            };
            // Here a tool result is linked to its call by tool name; ToolCallId is not sent.
            if (m.Role == ChatbotRole.ToolResult && m.ToolName != null) node["tool_name"] = m.ToolName;
            if (m.Role == ChatbotRole.Assistant && m.ToolCalls is { Count: > 0 })
                node["tool_calls"] = new JsonArray(m.ToolCalls.Select(c => (JsonNode)new JsonObject
                {
                    // Arguments go as a JSON object, not a string, and argument text that does not
                    // parse becomes {}.
                    ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = ObjectOf(c.ArgumentsJson) },
                }).ToArray());
            messages.Add(node);
        }

        // With stream false the answer is one JSON document, which ParseResponse reads;
        // num_predict carries the token limit.
        var body = new JsonObject
        {
            ["model"] = ModelFor(r),
            ["messages"] = messages,
            ["stream"] = false,
            ["options"] = new JsonObject { ["temperature"] = TemperatureFor(r), ["num_predict"] = MaxTokensFor(r) },
        };
        // Ollama has no tool_choice: a call that must not use tools is offered none.
        if (r.Tools is { Count: > 0 } && !r.ToolChoiceNone)
            body["tools"] = FunctionTools(r.Tools);
        // No authorization header is added, so ApiKey plays no part in Ollama calls.
        return new HttpRequestMessage(HttpMethod.Post, Endpoint("api/chat")) { Content = Json(body) };
    }

    protected override (ChatbotResponse, long, long) ParseResponse(JsonElement root)
    {
        // If the answer names no model, SendMessageAsync fills it from ModelFor.
        var response = new ChatbotResponse { Model = Str(root, "model") };
        if (root.TryGetProperty("message", out var message))
        {
            response.Content = Str(message, "content") ?? "";
            if (message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
                foreach (var call in calls.EnumerateArray())
                {
                    // Entries without a function object are skipped.
                    if (!call.TryGetProperty("function", out var fn)) continue;
                    // Arguments may come as an object or as a string: an object is kept as its raw
                    // JSON text, a string as given, and a missing field as "{}".
                    var args = fn.TryGetProperty("arguments", out var a)
                        ? a.ValueKind == JsonValueKind.String ? a.GetString() ?? "{}" : a.GetRawText() : "{}";
                    response.ToolCalls.Add(new ChatbotToolCall
                    {
                        Id = Str(call, "id") ?? NewCallId(), Name = Str(fn, "name") ?? "", ArgumentsJson = args,
                    });
                }
        }
        // prompt_eval_count and eval_count are the input and output counts; each is 0 when
        // missing.
        return (response, Num(root, "prompt_eval_count"), Num(root, "eval_count"));
    }

    /// <summary>
    /// Any 2xx from the model list counts as available; like the chat call, the probe sends no key.
    /// </summary>
    protected override HttpRequestMessage BuildProbe() => new(HttpMethod.Get, Endpoint("api/tags"));
}

/// <summary>
/// OpenAI (or an OpenAI-compatible server): POST {endpoint}/chat/completions with function tools,
/// bearer key; probe GET {endpoint}/models.
/// </summary>
public sealed class OpenAIChatbotService : HttpChatbotService
{
    public OpenAIChatbotService(HttpClient http, ChatbotConfig config, AiUsageRecorder? usage = null)
        : base(http, config, usage) { }

    public override string ProviderName => "OpenAI";
    public override string DefaultEndpoint => "https://api.openai.com/v1";
    public override string DefaultModel => "gpt-4o-mini";

    protected override HttpRequestMessage BuildRequest(ChatbotRequest r)
    {
        var messages = new JsonArray();
        if (!string.IsNullOrWhiteSpace(r.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = r.SystemPrompt });
        foreach (var m in r.Messages)
        {
            switch (m.Role)
            {
                // The result points at its call through tool_call_id, which is sent as "" when
                // missing; a failure is marked with an "Error: " prefix.
                case ChatbotRole.ToolResult:
                    messages.Add(new JsonObject
                    {
                        ["role"] = "tool", ["tool_call_id"] = m.ToolCallId ?? "",
                        ["content"] = m.IsError ? "Error: " + m.Content : m.Content,
                    });
                    break;
                // Only assistant turns with tool calls take this form. Content is null when empty,
                // and each call's arguments are re-serialized as a JSON string, so invalid text
                // becomes "{}".
                case ChatbotRole.Assistant when m.ToolCalls is { Count: > 0 }:
                    messages.Add(new JsonObject
                    {
                        ["role"] = "assistant",
                        ["content"] = string.IsNullOrEmpty(m.Content) ? null : m.Content,
                        ["tool_calls"] = new JsonArray(m.ToolCalls.Select(c => (JsonNode)new JsonObject
                        {
                            ["id"] = c.Id, ["type"] = "function",
                            ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = ObjectOf(c.ArgumentsJson).ToJsonString() },
                        }).ToArray()),
                    });
                    break;
                // System, user and assistant turns without calls; any other role is sent as user.
                default:
                    messages.Add(new JsonObject
                    {
                        ["role"] = m.Role switch { ChatbotRole.System => "system", ChatbotRole.Assistant => "assistant", _ => "user" },
                        ["content"] = m.Content,
                    });
                    break;
            }
        }

        var body = new JsonObject
        {
            ["model"] = ModelFor(r),
            ["messages"] = messages,
            ["temperature"] = Math.Clamp(TemperatureFor(r), 0f, 2f),
            ["max_tokens"] = MaxTokensFor(r),
        };
        // With ToolChoiceNone the tools are still listed but tool_choice "none" tells the model
        // not to call them, unlike Ollama, where they are left out.
        if (r.Tools is { Count: > 0 })
        {
            body["tools"] = FunctionTools(r.Tools);
            body["tool_choice"] = r.ToolChoiceNone ? "none" : "auto";
        }
        var message = new HttpRequestMessage(HttpMethod.Post, Endpoint("chat/completions")) { Content = Json(body) };
        // Also used for the probe; the key goes only as a bearer header, and no header is sent
        // when the key is blank.
        Authorize(message);
        return message;
    }

    protected override (ChatbotResponse, long, long) ParseResponse(JsonElement root)
    {
        var response = new ChatbotResponse { Model = Str(root, "model") };
        // Only the first choice is read; with no choices, content and tool calls stay as the new
        // response has them.
        if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0 && choices[0].TryGetProperty("message", out var message))
        {
            response.Content = Str(message, "content") ?? "";
            if (message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
                foreach (var call in calls.EnumerateArray())
                {
                    if (!call.TryGetProperty("function", out var fn)) continue;
                    // Arguments arrive as a JSON string and are kept as that text, or "{}" when
                    // absent.
                    response.ToolCalls.Add(new ChatbotToolCall
                    {
                        Id = Str(call, "id") ?? NewCallId(), Name = Str(fn, "name") ?? "",
                        ArgumentsJson = Str(fn, "arguments") ?? "{}",
                    });
                }
        }
        // The result of TryGetProperty is ignored: without "usage" the element stays default, and
        // Num returns 0 for both counts.
        root.TryGetProperty("usage", out var usage);
        return (response, Num(usage, "prompt_tokens"), Num(usage, "completion_tokens"));
    }

    protected override HttpRequestMessage BuildProbe()
    {
        var probe = new HttpRequestMessage(HttpMethod.Get, Endpoint("models"));
        Authorize(probe);
        return probe;
    }

    private void Authorize(HttpRequestMessage message)
    {
        // The key is trimmed, so a value pasted with spaces still works.
        if (!string.IsNullOrWhiteSpace(Config.ApiKey))
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.ApiKey.Trim());
    }
}

/// <summary>
/// Anthropic's Messages API: POST {endpoint}/v1/messages with x-api-key and anthropic-version,
/// tools as tool_use / tool_result blocks; probe GET {endpoint}/v1/models.
/// </summary>
public sealed class AnthropicChatbotService : HttpChatbotService
{
    /// <summary>
    /// Sent as the anthropic-version header on every request and probe.
    /// </summary>
    public const string ApiVersion = "2023-06-01";

    public AnthropicChatbotService(HttpClient http, ChatbotConfig config, AiUsageRecorder? usage = null)
        : base(http, config, usage) { }

    public override string ProviderName => "Anthropic";
    public override string DefaultEndpoint => "https://api.anthropic.com";
    public override string DefaultModel => "claude-3-5-haiku-20241022";

    // The default endpoint has no version segment; one configured as ".../v1" already has it.
    private Uri Api(string path)
        => ProviderUrls.Base(Config.ApiEndpoint, DefaultEndpoint).AbsolutePath.EndsWith("/v1/", StringComparison.Ordinal)
            ? Endpoint(path) : Endpoint("v1/" + path);

    protected override HttpRequestMessage BuildRequest(ChatbotRequest r)
    {
        // System text goes in the top-level "system" field; the messages alternate user/assistant,
        // so consecutive messages of one role (tool results are user turns) are merged.
        var system = new List<string>();
        // Collects the request prompt and every System message into one text for the top-level
        // field.
        if (!string.IsNullOrWhiteSpace(r.SystemPrompt)) system.Add(r.SystemPrompt);
        var messages = new JsonArray();
        // lastRole and blocks track the message being filled, so the next message of the same role
        // appends to its content array.
        string? lastRole = null;
        JsonArray? blocks = null;
        foreach (var m in r.Messages)
        {
            // System messages are lifted out wherever they sit, and since lastRole is left
            // unchanged they never split a run of same-role turns.
            if (m.Role == ChatbotRole.System)
            {
                if (!string.IsNullOrWhiteSpace(m.Content)) system.Add(m.Content);
                continue;
            }
            // ToolResult and User both become user, so a tool result that follows a user message
            // merges into it.
            var role = m.Role == ChatbotRole.Assistant ? "assistant" : "user";
            var add = new List<JsonNode>();
            // A tool result keeps its error flag as is_error instead of an "Error: " prefix; blank
            // text in other messages adds no block.
            if (m.Role == ChatbotRole.ToolResult)
                add.Add(new JsonObject
                {
                    ["type"] = "tool_result", ["tool_use_id"] = m.ToolCallId ?? "", ["content"] = m.Content, ["is_error"] = m.IsError,
                });
            else if (!string.IsNullOrWhiteSpace(m.Content))
                add.Add(new JsonObject { ["type"] = "text", ["text"] = m.Content });
            // An assistant's text block comes before its tool_use blocks; each input is an object,
            // {} for text that does not parse.
            if (m.Role == ChatbotRole.Assistant && m.ToolCalls is { Count: > 0 })
                foreach (var c in m.ToolCalls)
                    add.Add(new JsonObject { ["type"] = "tool_use", ["id"] = c.Id, ["name"] = c.Name, ["input"] = ObjectOf(c.ArgumentsJson) });
            // A message with no text and no calls adds nothing and leaves lastRole unchanged.
            if (add.Count == 0) continue;
            // E.g. an assistant turn with one call, tool results A and B, then user "ok" give two
            // messages: the assistant's with one tool_use block, then one user message holding
            // both tool_result blocks and the text.
            if (role != lastRole || blocks == null)
            {
                blocks = new JsonArray();
                messages.Add(new JsonObject { ["role"] = role, ["content"] = blocks });
                lastRole = role;
            }
            foreach (var b in add) blocks.Add(b);
        }

        // Temperature is clamped to 0–1, a narrower range than OpenAI's, so a configured 1.5 is
        // sent as 1.
        var body = new JsonObject
        {
            ["model"] = ModelFor(r),
            ["max_tokens"] = MaxTokensFor(r),
            ["temperature"] = Math.Clamp(TemperatureFor(r), 0f, 1f),
            ["messages"] = messages,
        };
        // Parts are joined by a blank line; the field is omitted when there are no parts.
        if (system.Count > 0) body["system"] = string.Join("\n\n", system);
        if (r.Tools is { Count: > 0 })
        {
            // Tools use name, description and input_schema without the function wrapper of the
            // other two providers, and tool_choice is an object.
            body["tools"] = new JsonArray(r.Tools.Select(t => (JsonNode)new JsonObject
            {
                ["name"] = t.Name, ["description"] = t.Description, ["input_schema"] = ObjectOf(t.ParametersSchema, true),
            }).ToArray());
            body["tool_choice"] = new JsonObject { ["type"] = r.ToolChoiceNone ? "none" : "auto" };
        }
        // Api adds "v1/" unless the base already ends in /v1/, so a configured host with or
        // without /v1 both reach .../v1/messages.
        var message = new HttpRequestMessage(HttpMethod.Post, Api("messages")) { Content = Json(body) };
        Authorize(message);
        return message;
    }

    protected override (ChatbotResponse, long, long) ParseResponse(JsonElement root)
    {
        var response = new ChatbotResponse { Model = Str(root, "model") };
        var text = new StringBuilder();
        // Text blocks are joined with no separator, tool_use blocks become calls with input kept
        // as raw JSON, and other block types are ignored.
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            foreach (var block in content.EnumerateArray())
            {
                switch (Str(block, "type"))
                {
                    case "text":
                        text.Append(Str(block, "text"));
                        break;
                    case "tool_use":
                        response.ToolCalls.Add(new ChatbotToolCall
                        {
                            Id = Str(block, "id") ?? NewCallId(), Name = Str(block, "name") ?? "",
                            ArgumentsJson = block.TryGetProperty("input", out var input) ? input.GetRawText() : "{}",
                        });
                        break;
                }
            }
        response.Content = text.ToString();
        // As with OpenAI, a missing "usage" leaves a default element, and both counts become 0.
        root.TryGetProperty("usage", out var usage);
        return (response, Num(usage, "input_tokens"), Num(usage, "output_tokens"));
    }

    protected override HttpRequestMessage BuildProbe()
    {
        var probe = new HttpRequestMessage(HttpMethod.Get, Api("models"));
        Authorize(probe);
        return probe;
    }

    private void Authorize(HttpRequestMessage message)
    {
        // The key header is added only when a key is set; the version header below is always sent.
        if (!string.IsNullOrWhiteSpace(Config.ApiKey)) message.Headers.Add("x-api-key", Config.ApiKey.Trim());
        message.Headers.Add("anthropic-version", ApiVersion);
    }
}

/// <summary>
/// The registered <see cref="IChatbotService"/>: forwards each call to the provider named by
/// Chatbot.Provider at that moment (ollama, openai or anthropic), so switching it in the settings
/// needs no restart.
/// </summary>
public sealed class ConfiguredChatbotService : IChatbotService
{
    private readonly ChatbotConfig _config;
    private readonly IReadOnlyDictionary<string, IChatbotService> _providers;

    public ConfiguredChatbotService(ChatbotConfig config, OllamaChatbotService ollama,
        OpenAIChatbotService openai, AnthropicChatbotService anthropic)
    {
        _config = config;
        // Keys compare case-insensitively and Current trims the configured name, so " OpenAI "
        // also matches.
        _providers = new Dictionary<string, IChatbotService>(StringComparer.OrdinalIgnoreCase)
        {
            ["ollama"] = ollama, ["openai"] = openai, ["anthropic"] = anthropic,
        };
    }

    /// <summary>The provider now configured; null for an unknown name.</summary>
    public IChatbotService? Current
        => _providers.TryGetValue((_config.Provider ?? "").Trim(), out var p) ? p : null;

    /// <summary>
    /// With an unknown provider the configured name is reported as it stands, or "" when none is
    /// set.
    /// </summary>
    public string ProviderName => Current?.ProviderName ?? (_config.Provider ?? "");
    public bool SupportsToolCalling => Current?.SupportsToolCalling ?? false;

    /// <summary>
    /// An unknown provider fails at call time rather than at start, and no usage is recorded
    /// because no provider ran.
    /// </summary>
    public Task<ChatbotResponse> SendMessageAsync(ChatbotRequest request, CancellationToken ct = default)
        => (Current ?? throw new InvalidOperationException(
            $"Unknown chatbot provider \"{_config.Provider}\" (use ollama, openai or anthropic).")).SendMessageAsync(request, ct);

    /// <summary>
    /// An unknown provider simply reports as unavailable.
    /// </summary>
    public Task<bool> IsAvailableAsync(CancellationToken ct = default)
        => Current?.IsAvailableAsync(ct) ?? Task.FromResult(false);
}

/// <summary>
/// Loads <see cref="ChatbotConfig"/>: the configuration section "Chatbot" first, then the
/// Chatbot.* setting rows the dashboard's AI Chatbot page writes (Enabled, Provider, Model,
/// SystemPrompt, Temperature, MaxTokens, ApiKey, ApiEndpoint), which win.
/// </summary>
public static class ChatbotSettings
{
    /// <summary>
    /// Matched case-insensitively; the rest of the name selects the field.
    /// </summary>
    public const string Prefix = "Chatbot.";

    /// <summary>A config bound from the "Chatbot" configuration section.</summary>
    public static ChatbotConfig FromConfiguration(IConfiguration configuration)
    {
        var config = new ChatbotConfig();
        // Bind sets only the keys present in the section; the others keep ChatbotConfig's
        // defaults.
        configuration.GetSection("Chatbot").Bind(config);
        return config;
    }

    /// <summary>Applies every Chatbot.* row of <paramref name="settings"/>.</summary>
    public static void Apply(ChatbotConfig config, IReadOnlyDictionary<string, string> settings)
    {
        // The per-row result is ignored here, so rows without the prefix and values that do not
        // parse are skipped silently.
        foreach (var (name, value) in settings)
            Apply(config, name, value);
    }

    /// <summary>
    /// Applies one setting row; false when the name is not a chatbot setting or the value does not
    /// parse (the config keeps its value). A blank Model or ApiEndpoint means the provider default.
    /// </summary>
    public static bool Apply(ChatbotConfig config, string name, string? value)
    {
        if (!name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // Null and whitespace values both become "" after trimming.
        var v = value?.Trim() ?? "";
        switch (name[Prefix.Length..].ToLowerInvariant())
        {
            // Only true and false, in any case, parse; anything else keeps the old value and
            // returns false.
            case "enabled" when bool.TryParse(v, out var enabled):
                config.Enabled = enabled;
                return true;
            // A blank provider is ignored instead of clearing the setting, and the name is stored
            // lowercased.
            case "provider" when v.Length > 0:
                config.Provider = v.ToLowerInvariant();
                return true;
            // Unlike the provider, a blank model clears the setting, so ModelFor falls back to the
            // provider default.
            case "model":
                config.Model = v.Length == 0 ? null : v;
                return true;
            case "systemprompt" when v.Length > 0:
                // value is stored rather than v, so the prompt keeps its surrounding whitespace;
                // it cannot be null here because v is non-empty.
                config.SystemPrompt = value!;
                return true;
            // The dashboard writes the temperature in the browser's culture: "0.7" or "0,7".
            case "temperature" when float.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var t):
                // E.g. "0,7" becomes 0.7, and "3" parses and is clamped to 2.
                config.Temperature = Math.Clamp(t, 0f, 2f);
                return true;
            // Zero, negatives and non-integers are rejected.
            case "maxtokens" when int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) && max > 0:
                config.MaxTokens = max;
                return true;
            case "apikey":
                // A blank key clears it, and the providers then send no key header.
                config.ApiKey = v.Length == 0 ? null : v;
                return true;
            case "apiendpoint":
                // A blank endpoint clears it, so the provider's DefaultEndpoint applies.
                config.ApiEndpoint = v.Length == 0 ? null : v;
                return true;
            default:
                // Unknown names under the prefix also return false.
                return false;
        }
    }

    /// <summary>
    /// Applies the stored Chatbot.* rows to the registered config (at start, once the schema
    /// exists). False when no config is registered or the settings could not be read.
    /// </summary>
    public static async Task<bool> LoadAsync(IServiceProvider services, CancellationToken ct = default)
    {
        // Without a registered config there is nothing to update.
        if (services.GetService<ChatbotConfig>() is not { } config) return false;
        try
        {
            // A scope lets the repository be resolved from the root provider and is disposed once
            // the read is done.
            using var scope = services.CreateScope();
            var settings = await scope.ServiceProvider.GetRequiredService<ISettingsRepository>().GetAllSettingsAsync(ct);
            // Updates the singleton in place, and the providers read it on every call, so the
            // stored values apply at once.
            Apply(config, settings);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any read failure keeps the values bound from configuration; cancellation still
            // propagates.
            return false;
        }
    }
}
