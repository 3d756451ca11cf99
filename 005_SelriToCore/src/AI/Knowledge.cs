namespace SelriTo.Core.AI;

/// <summary>Turns texts into vectors for semantic retrieval.</summary>
public interface IEmbeddingService
{
    string ProviderName { get; }
    /// <summary>The model id stored beside each vector; vectors of another model are not compared.</summary>
    string Model { get; }
    /// <summary>One vector per text, in input order.</summary>
    Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken ct = default);
}

/// <summary>
/// One retrieved knowledge snippet: where it comes from, its text, the fused relevance
/// <see cref="Score"/> and the raw cosine <see cref="Similarity"/> when it was ranked semantically.
/// </summary>
public sealed record KnowledgeHit(string Source, string Title, string? Url, string Text, double Score, double? Similarity);
