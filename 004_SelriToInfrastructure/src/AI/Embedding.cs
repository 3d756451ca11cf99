/*
 * Two IEmbeddingService implementations post a batch of texts to an OpenAI-style or Ollama HTTP
 * endpoint and return one float vector per input, in input order. EmbeddingModels is shared by
 * both: it picks the model name from configuration and clips each input to 8000 characters before
 * sending. Each constructor configures the HttpClient it is given (base address, timeout, and for
 * OpenAI a bearer key). A call records usage as success with the reported token count, or as
 * failure before rethrowing; an empty batch makes no request and records nothing.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelriTo.Core.AI;

namespace SelriTo.Infrastructure.AI;

public sealed class OpenAIEmbeddingService : IEmbeddingService
{
    public const string DefaultModel = "text-embedding-3-small";

    private readonly HttpClient _http;
    private readonly AiUsageRecorder? _usage;

    public OpenAIEmbeddingService(HttpClient http, ChatbotConfig config, AiUsageRecorder? usage = null)
    {
        _http = http;
        _usage = usage;
        // Model can be null when the configured value is "none" or "off".
        Model = EmbeddingModels.Resolve(config.EmbeddingModel, DefaultModel);
        // ProviderUrls.Base receives the configured endpoint together with the public API address
        // as the fallback.
        _http.BaseAddress = ProviderUrls.Base(config.ApiEndpoint, "https://api.openai.com/v1");
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    public string ProviderName => "OpenAI";
    public string Model { get; }

    public async Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts,
        CancellationToken ct = default)
    {
        if (texts.Count == 0) return Array.Empty<float[]>();
        var payload = new JsonObject
        {
            ["model"] = Model,
            ["input"] = new JsonArray(texts.Select(t => (JsonNode)JsonValue.Create(EmbeddingModels.Clip(t))!).ToArray())
        };
        try
        {
            using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("embeddings", content, ct);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var data = doc.RootElement.GetProperty("data");
            // Sized to the inputs so each vector can be placed at the position the response
            // reports for it.
            var results = new float[texts.Count][];
            foreach (var item in data.EnumerateArray())
            {
                // An item without an index takes the first still-empty slot, so unindexed items
                // fill slots 0, 1, 2 in arrival order.
                var index = item.TryGetProperty("index", out var i) ? i.GetInt32() : Array.IndexOf(results, null);
                // Out-of-range indexes are dropped; a repeated index overwrites the earlier
                // vector.
                if (index >= 0 && index < results.Length)
                    results[index] = item.GetProperty("embedding").EnumerateArray()
                        .Select(x => x.GetSingle()).ToArray();
            }
            // Any unfilled slot means an input got no vector; the exception is caught below,
            // recorded as a failure and rethrown.
            if (results.Any(r => r == null))
                throw new InvalidOperationException("The embeddings response is missing vectors.");
            // Tokens fall back to 0 when "usage" or its "prompt_tokens" is absent; the last Record
            // argument stays 0 for embeddings.
            var tokens = doc.RootElement.TryGetProperty("usage", out var usage)
                ? usage.TryGetProperty("prompt_tokens", out var p) ? p.GetInt32() : 0 : 0;
            _usage?.Record("embeddings", ProviderName, true, tokens, 0);
            return results;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it propagates without a failure record;
            // HTTP errors, parse errors and the missing-vector check are recorded, then rethrown
            // with the original stack.
            _usage?.Record("embeddings", ProviderName, false, 0, 0);
            throw;
        }
    }
}

/// <summary>Embeddings through a local Ollama server.</summary>
public sealed class OllamaEmbeddingService : IEmbeddingService
{
    public const string DefaultModel = "nomic-embed-text";

    private readonly HttpClient _http;
    private readonly AiUsageRecorder? _usage;

    public OllamaEmbeddingService(HttpClient http, ChatbotConfig config, AiUsageRecorder? usage = null)
    {
        _http = http;
        _usage = usage;
        Model = EmbeddingModels.Resolve(config.EmbeddingModel, DefaultModel);
        _http.BaseAddress = ProviderUrls.Base(config.ApiEndpoint, "http://localhost:11434");
        // Twice the OpenAI timeout; no Authorization header is set for this provider.
        _http.Timeout = TimeSpan.FromSeconds(120);
    }

    public string ProviderName => "Ollama";
    public string Model { get; }

    public async Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts,
        CancellationToken ct = default)
    {
        if (texts.Count == 0) return Array.Empty<float[]>();
        var payload = new JsonObject
        {
            ["model"] = Model,
            ["input"] = new JsonArray(texts.Select(t => (JsonNode)JsonValue.Create(EmbeddingModels.Clip(t))!).ToArray())
        };
        try
        {
            using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("api/embed", content, ct);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // The "embeddings" array carries no indexes, so its order is taken as the input order.
            var results = doc.RootElement.GetProperty("embeddings").EnumerateArray()
                .Select(v => v.EnumerateArray().Select(x => x.GetSingle()).ToArray())
                .ToList();
            // A count mismatch throws, since vectors could not be matched to inputs otherwise.
            if (results.Count != texts.Count)
                throw new InvalidOperationException("The embeddings response has the wrong number of vectors.");
            // Ollama reports the input token count as "prompt_eval_count"; 0 when absent.
            var tokens = doc.RootElement.TryGetProperty("prompt_eval_count", out var p) ? p.GetInt32() : 0;
            _usage?.Record("embeddings", ProviderName, true, tokens, 0);
            return results;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _usage?.Record("embeddings", ProviderName, false, 0, 0);
            throw;
        }
    }
}

/// <summary>Resolves the configured embedding model and clips over-long inputs.</summary>
public static class EmbeddingModels
{
    public const int MaxInputChars = 8000;
    /// <summary>
    /// Trims first: null or whitespace gives the provider default, " Off " or "none" gives null,
    /// and "my-model " gives "my-model".
    /// </summary>
    public static string? Resolve(string? configured, string providerDefault)
    {
        var value = configured?.Trim();
        if (string.IsNullOrEmpty(value)) return providerDefault;
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("off", StringComparison.OrdinalIgnoreCase)) return null;
        return value;
    }
    /// <summary>
    /// Length is counted in UTF-16 chars; a 9000-char text keeps its first 8000.
    /// </summary>
    internal static string Clip(string text)
        => text.Length <= MaxInputChars ? text : text[..MaxInputChars];
}
