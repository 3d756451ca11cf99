/*
 * Entity for one knowledge source that may hold a Url, a file name and stored file, or inline
 * Content. It carries crawl limits, a sync schedule and counters of indexed pages, chunks,
 * embedded chunks and changed pages. KnowledgeChunk rows point to it through KnowledgeSourceId,
 * and a new source starts "queued" on a "manual" schedule.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("KnowledgeSource")]
public class KnowledgeSource
{
    [Key] public int KnowledgeSourceId { get; set; }
    [MaxLength(20)] public string Kind { get; set; } = "";
    [MaxLength(200)] public string Name { get; set; } = "";
    [MaxLength(1000)] public string? Url { get; set; }
    [MaxLength(260)] public string? FileName { get; set; }
    [MaxLength(100)] public string? StoredFile { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// Defaults are 50 pages and a depth of 3.
    /// </summary>
    public int MaxPages { get; set; } = 50;
    public int MaxDepth { get; set; } = 3;
    [MaxLength(10)] public string Schedule { get; set; } = "manual";
    [MaxLength(20)] public string Status { get; set; } = "queued";
    public int PagesIndexed { get; set; }
    public int ChunkCount { get; set; }
    public int EmbeddedChunks { get; set; }
    public int PagesChanged { get; set; }
    /// <summary>
    /// LastSyncAt and NextSyncAt stay null until a sync time is assigned.
    /// </summary>
    public DateTime? LastSyncAt { get; set; }
    public DateTime? NextSyncAt { get; set; }
    [MaxLength(1000)] public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(50)] public string? CreatedBy { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
