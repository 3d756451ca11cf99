/*
 * Entity for one piece of text from a knowledge source, linked by KnowledgeSourceId and numbered
 * by Ordinal, with an optional stored embedding.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("KnowledgeChunk")]
public class KnowledgeChunk
{
    [Key] public int KnowledgeChunkId { get; set; }
    public int KnowledgeSourceId { get; set; }
    [MaxLength(1000)] public string? Url { get; set; }
    [MaxLength(300)] public string Title { get; set; } = "";
    public int Ordinal { get; set; }
    public string Text { get; set; } = "";
    [MaxLength(64)] public string PageHash { get; set; } = "";
    /// <summary>
    /// Raw bytes, null when no embedding is stored; EmbeddingModel names the model that made it.
    /// </summary>
    public byte[]? Embedding { get; set; }
    [MaxLength(100)] public string? EmbeddingModel { get; set; }
}
