using System.IO;
using System.Collections.Concurrent;
using SelriTo.Core.AI;
using SelriTo.Core.AI.Knowledge;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SelriTo.Infrastructure.AI;

public sealed record KnowledgeChunkEntry(
    int KnowledgeSourceId,
    string Url,
    string Title,
    string Text,
    float[] Embedding,
    string EmbeddingModel);

public sealed record KnowledgeDocument(
    string Source,
    string Title,
    string Text,
    string Url = null);

public class KnowledgeBaseService : IHostedService
{
    /// <summary>
    /// Embedding and EmbeddingModel are settable so background filling can update served snippets
    /// in place. Everything else is fixed at construction.
    /// </summary>
    private sealed class Snippet
    {
        public required string Source { get; init; }
        public required string Title { get; init; }
        public string Url { get; init; }
        public required string Text { get; init; }
        public required IReadOnlyList<string> Tokens { get; init; }
        public float[] Embedding { get; set; }
        public string EmbeddingModel { get; set; }
        public bool InMemory { get; init; }
    }

    /// <summary>An immutable retrieval corpus plus its precomputed keyword index. Built off the
    /// request path and published by volatile reference swap.</summary>
    private sealed class Snapshot
    {
        public Snapshot(List<Snippet> snippets)
        {
            Snippets = snippets;
            // BM25 document positions follow the order of the snippets list; Rank relies on that
            // alignment.
            Bm25 = new Bm25Index(snippets.Select(s => s.Tokens).ToList(), 1.2, 0.75);
        }

        public List<Snippet> Snippets { get; }
        public Bm25Index Bm25 { get; }

        public static readonly Snapshot Empty = new(new List<Snippet>());
    }

    internal const int MaxMemoryEmbeddings = 5000;

    private readonly string _kbDirectory;
    private readonly ILogger<KnowledgeBaseService> _logger;
    private readonly IEmbeddingService _embedder;
    private FileSystemWatcher _watcher;

    // Disk-backed files, the help-center corpus, and the admin-configured source corpus
    // are rebuilt independently but published together as one atomic snapshot.
    private List<Snippet> _fileSnippets = [];
    private List<Snippet> _externalSnippets = [];
    private List<Snippet> _sourceSnippets = [];
    private volatile Snapshot _index = Snapshot.Empty;
    private readonly object _swapLock = new();
    private readonly object _reloadLock = new();

    // In-memory cache of snippet vectors for in-memory snippets.
    // Keyed by model|hash(text).
    private readonly ConcurrentDictionary<string, float[]> _memoryVectors = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue means the first run is never held by the cool-down.
    /// </summary>
    private DateTime _embedFailedAt = DateTime.MinValue;

    public KnowledgeBaseService(IHostEnvironment env, ILogger<KnowledgeBaseService> logger, IEmbeddingService embedder = null)
    {
        _kbDirectory = Path.Combine(env.ContentRootPath, "App_Data", "kb");
        _logger = logger;
        _embedder = embedder;
    }

    /// <summary>True when a semantic-capable embedder is registered.</summary>
    public bool SemanticEnabled => _embedder is not null;

    /// <summary>The embedder's model id, or null when no embedder is registered.</summary>
    public string EmbeddingModel => _embedder?.Model;

    public event Action Changed;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_kbDirectory);
        // The initial corpus is published before the watcher starts raising events.
        Reload();

        try
        {
            _watcher = new FileSystemWatcher(_kbDirectory)
            {
                IncludeSubdirectories = false,
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };

            // One save can raise several events, and each one runs a full reload. Exceptions are
            // swallowed because they would otherwise escape on the watcher's thread.
            FileSystemEventHandler onFsEvent = (_, __) => { try { lock (_reloadLock) Reload(); } catch { } };
            _watcher.Created += onFsEvent;
            _watcher.Changed += onFsEvent;
            _watcher.Deleted += onFsEvent;
            // Renamed takes a RenamedEventHandler, so the FileSystemEventHandler above can't be
            // reused.
            _watcher.Renamed += (_, __) => { try { lock (_reloadLock) Reload(); } catch { } };
        }
        catch (Exception ex)
        {
            // Non-fatal: the KB is still readable without hot reload, we just won't pick up file edits until restart.
            _logger.LogWarning(ex, "FileSystemWatcher unavailable; KB hot-reload disabled");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _watcher?.Dispose();
        _watcher = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns up to <paramref name="topK"/> snippets most relevant to <paramref name="query"/>,
    /// each as a (Source, Text) pair, ranked by keyword relevance.
    /// </summary>
    public IReadOnlyList<(string Source, string Text)> Retrieve(string query, int topK = 3)
        => Rank(_index, query, null, topK).Select(h => (h.Source, h.Text)).ToList();

    /// <summary>
    /// Hybrid retrieval: embeds the query (when an embedder is registered and reachable),
    /// ranks by semantic cosine + keyword BM25 fused by the hybrid ranker. Falls back to
    /// keyword-only on any embedding failure — retrieval never breaks because of it.
    /// </summary>
    public async Task<IReadOnlyList<KnowledgeHit>> RetrieveAsync(string query, int topK = 3, CancellationToken ct = default)
    {
        // The snapshot is read once, so ranking and the index lookups in Rank use the same corpus
        // even if a swap lands during the await.
        var index = _index;
        if (string.IsNullOrWhiteSpace(query) || index.Snippets.Count == 0) return [];

        float[] queryVector = null;
        // The query is embedded only if at least one snippet has a vector from the current model.
        // Otherwise every cosine would be null and the call would be wasted.
        if (_embedder is not null && index.Snippets.Any(s => s.Embedding is not null && s.EmbeddingModel == _embedder.Model))
        {
            try
            {
                // Embed is retrieval's one external dependency: a stalled embedder must
                // time out into keyword-only instead of holding the request open.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                var vectors = await _embedder.EmbedAsync([query], timeout.Token);
                queryVector = vectors.FirstOrDefault();
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Embeddings unavailable; answering from keyword retrieval only");
            }
        }

        return Rank(index, query, queryVector, topK);
    }

    private IReadOnlyList<KnowledgeHit> Rank(Snapshot index, string query, float[] queryVector, int topK)
    {
        if (string.IsNullOrWhiteSpace(query) || index.Snippets.Count == 0) return [];

        var keyword = index.Bm25.Score(KnowledgeText.Tokenize(query));
        double?[] semantic = null;
        if (queryVector is not null)
        {
            var model = _embedder?.Model;
            // Snippets with no vector, or one from another model, get null, so a partly embedded
            // corpus still ranks on keywords alone for those entries.
            semantic = index.Snippets.Select(s => s.Embedding is not null && s.EmbeddingModel == model
                ? (double?)EmbeddingMath.Cosine(queryVector, s.Embedding) : null).ToArray();
        }

        return HybridRanker.Rank(keyword, semantic, topK)
            .Select(h => { var s = index.Snippets[h.Index]; return new KnowledgeHit(s.Source, s.Title, s.Url, s.Text, h.Score, h.Semantic); })
            .ToList();
    }

    /// <summary>True when there is at least one chunk to retrieve over.</summary>
    public bool HasContent => _index.Snippets.Count > 0;

    /// <summary>
    /// Index stats over the served snapshot: total snippets and how many already carry a
    /// semantic vector FOR THE CURRENT EMBEDDER — mismatched/legacy vectors are excluded,
    /// matching what retrieval can actually rank.
    /// </summary>
    public (int Total, int WithEmbeddings) Stats
    {
        get
        {
            var index = _index;
            var model = _embedder?.Model;
            return (index.Snippets.Count, model is null ? 0 : index.Snippets.Count(s => s.Embedding is not null && s.EmbeddingModel == model));
        }
    }

    // -----------------------------------------------------------------------
    // Admin-editable external corpus (help center) and embedding warmup
    // -----------------------------------------------------------------------

    /// <summary>Replaces the corpus of external, non-bundled documents.</summary>
    public void SetExternalDocuments(IEnumerable<(string Source, string Title, string Text)> documents)
        => SetExternalDocuments(documents.Select(d => new KnowledgeDocument(d.Source, d.Title, d.Text)));

    /// <summary>Replaces the external corpus, carrying Source/Title/Url through to retrieval and
    /// citations.</summary>
    public void SetExternalDocuments(IEnumerable<KnowledgeDocument> documents)
    {
        var chunks = new List<Snippet>();
        // Chunking runs outside the lock so slow input doesn't block other writers.
        foreach (var doc in documents) chunks.AddRange(ChunkDocument(doc.Source, doc.Title, doc.Url, doc.Text));

        // Writers serialize here so two concurrent setters can't each publish a snapshot built
        // from the other's stale list. Readers never take the lock.
        lock (_swapLock)
        {
            _externalSnippets = chunks;
            Rebuild();
        }

        _logger.LogInformation("Knowledge base: {SnippetCount} help center snippets loaded", chunks.Count);
    }

    /// <summary>Install knowledge-source rows (entity ids as sources) over the retrieval corpus.</summary>
    public void SetSourceChunks(IEnumerable<KnowledgeChunkEntry> chunks)
    {
        // Prepend the document title to each chunk INTO ITS OWN TEXT: retrieval and the
        // citation snippet both see it, for every chunk not only a title's first one.
        var snippets = chunks.Select(c =>
        {
            // Text already starting with the title (ordinal, untrimmed) is left alone, to avoid a
            // doubled prefix.
            var text = string.IsNullOrWhiteSpace(c.Title) || c.Text.StartsWith(c.Title, StringComparison.Ordinal)
                ? c.Text : c.Title.Trim() + ": " + c.Text;
            return new Snippet
            {
                Source = "ks:" + c.KnowledgeSourceId, Title = c.Title, Url = c.Url, Text = text,
                Tokens = KnowledgeText.Tokenize(text),
                Embedding = c.Embedding, EmbeddingModel = c.EmbeddingModel,
            };
        }).ToList();

        lock (_swapLock)
        {
            _sourceSnippets = snippets;
            Rebuild();
        }

        _logger.LogInformation("Knowledge base: {SnippetCount} knowledge-source chunks loaded", snippets.Count);
    }

    /// <summary>
    /// Embeds in-memory snippets stored without vectors for the current model, updating them
    /// in place in the serving snapshot. No-op when no embedder is registered. A batch failure
    /// stops the run and leaves the remaining snippets keyword-only.
    /// </summary>
    public async Task<int> EmbedPendingAsync(CancellationToken ct = default)
    {
        if (_embedder is null) return 0;

        // Failure cool-down: every tick calls this; without backoff a durably unreachable
        // model means one doomed attempt per batch per tick forever.
        if (DateTime.UtcNow - _embedFailedAt < TimeSpan.FromMinutes(5)) return 0;

        var model = _embedder.Model;

        // Serve from the in-memory vector cache first.
        var pending = _index.Snippets.Where(s => s.InMemory && (s.Embedding is null || s.EmbeddingModel != model)).ToList();
        var done = 0;
        foreach (var s in pending)
        {
            // Rebuilt chunks are new Snippet objects, so vectors are recovered by model and text
            // hash rather than by reference. Any text change, including a title prefix, misses the
            // cache.
            if (_memoryVectors.TryGetValue(model + "|" + KnowledgeText.Hash(s.Text), out var v)) { s.Embedding = v; s.EmbeddingModel = model; }
        }

        pending = pending.Where(s => s.Embedding is null || s.EmbeddingModel != model).ToList();
        if (pending.Count == 0) return 0;

        // Drop cached vectors no served snippet uses any more, then bound the cache to its intended size.
        var live = _index.Snippets.Where(s => s.InMemory).Select(s => model + "|" + KnowledgeText.Hash(s.Text)).ToHashSet(StringComparer.Ordinal);
        foreach (var key in _memoryVectors.Keys) if (!live.Contains(key)) _memoryVectors.TryRemove(key, out _);
        pending = pending.Take(Math.Max(0, MaxMemoryEmbeddings - _memoryVectors.Count)).ToList();

        foreach (var batch in pending.Chunk(32))
        {
            IReadOnlyList<float[]> vectors;
            try
            {
                vectors = await _embedder.EmbedAsync(batch.Select(s => s.Text).ToList(), ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Starts the five-minute cool-down checked above. Until it expires, every call
                // returns 0 without contacting the embedder.
                _embedFailedAt = DateTime.UtcNow;
                _logger.LogWarning(ex, "Could not embed knowledge base text; keyword retrieval continues");
                break; // no point embedding the rest while the embedder is down
            }

            // Bounded by both counts, so if the embedder returns fewer vectors than inputs, the
            // rest stay pending for a later run instead of indexing out of range.
            for (var i = 0; i < batch.Length && i < vectors.Count; i++)
            {
                batch[i].Embedding = vectors[i];
                batch[i].EmbeddingModel = model;
                _memoryVectors[model + "|" + KnowledgeText.Hash(batch[i].Text)] = vectors[i];
                done++;
            }
        }

        return done;
    }

    private static IEnumerable<Snippet> ChunkDocument(string source, string title, string url, string text)
    {
        foreach (var chunk in KnowledgeText.Chunk(text, 900, 150))
        {
            // The length is measured before the title prefix is added.
            if (chunk.Length < 30) continue; // skip headings/fragments too short to be useful
            // The prefix goes into the text, so both the tokens and the cache hash include it.
            // File documents pass a null title, so Title falls back to the file name.
            var body = string.IsNullOrWhiteSpace(title) ? chunk : title.Trim() + ": " + chunk;
            yield return new Snippet
            {
                Source = source, Title = string.IsNullOrWhiteSpace(title) ? source : title.Trim(), Url = url,
                Text = body, Tokens = KnowledgeText.Tokenize(body), InMemory = true,
            };
        }
    }

    private void Rebuild()
    {
        // Each list is replaced whole under _swapLock, so this concatenation never sees a
        // half-updated corpus. Indexes follow the order files, then external, then sources.
        var all = _fileSnippets.Concat(_externalSnippets).Concat(_sourceSnippets).ToList();

        // Re-apply cached vectors to snippets that came in fresh.
        if (_embedder is not null)
            foreach (var s in all.Where(s => s.InMemory && s.Embedding is null))
                if (_memoryVectors.TryGetValue(_embedder.Model + "|" + KnowledgeText.Hash(s.Text), out var v)) { s.Embedding = v; s.EmbeddingModel = _embedder.Model; }

        _index = new Snapshot(all); // one atomic reference swap: readers see it all or nothing
        try { Changed?.Invoke(); } catch { /* observers must not break the watcher thread */ }
    }

    private void Reload()
    {
        // Disk-backed files: .md (or .txt) files dropped into App_Data/kb/. A missing or empty
        // directory yields an empty corpus, never a crash.
        if (!Directory.Exists(_kbDirectory))
        {
            lock (_swapLock) { _fileSnippets = []; Rebuild(); }
            return;
        }

        var snippets = new List<Snippet>();

        // Explicit file enumeration (rather than GetFiles) so we can filter by extension
        // deterministically and skip anything that isn't a .md/.txt document.
        var files = Directory.EnumerateFiles(_kbDirectory, "*.*", SearchOption.TopDirectoryOnly)
            .Where(f => IsSafeKnowledgeBaseFileName(Path.GetFileName(f)))
            .ToList();

        foreach (var file in files)
        {
            string text;
            // A file may still be mid-write when the watcher fires; the next change event retries
            // it.
            try { text = File.ReadAllText(file); }
            catch { continue; } // unreadable file: skip, don't fail the whole load

            var source = Path.GetFileName(file);
            snippets.AddRange(ChunkDocument(source, null, null, text));
        }

        lock (_swapLock) { _fileSnippets = snippets; Rebuild(); }

        _logger.LogInformation(
            "Knowledge base reloaded: {SnippetCount} snippets across {FileCount} files in {Dir}",
            snippets.Count, files.Count, _kbDirectory);
    }

    /// <summary>
    /// Whitelist for KB file names: letters/digits/underscore/hyphen + a .md or .txt extension,
    /// no path separators, NUL bytes, or `..` segments, name without extension &lt;= 80 characters.
    /// </summary>
    public static bool IsSafeKnowledgeBaseFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // This also rejects names such as "a..md".
        if (name.Contains('/') || name.Contains('\\') || name.Contains("..")) return false;

        var dot = name.LastIndexOf('.');
        // A bare ".md" has its dot at 0 and is rejected.
        if (dot <= 0) return false; // no extension or a hidden file with no title

        var stem = name[..dot];
        var ext = name[dot..];
        if (!ext.Equals(".md", StringComparison.OrdinalIgnoreCase) &&
            !ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
            return false;

        if (stem.Length < 1 || stem.Length > 80) return false;
        // Example: "setup-guide_2.md" passes, while "setup guide.md" fails on the space.
        return stem.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                             (c >= '0' && c <= '9') || c == '_' || c == '-');
    }
}
