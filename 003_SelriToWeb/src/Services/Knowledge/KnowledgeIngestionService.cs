/*
 * Turns a stored knowledge source into searchable chunks. SyncAsync loads the source, GatherAsync
 * reads it as a list of pages by kind (snippet, uploaded file or crawled website), and
 * ApplyPagesAsync compares those pages with the stored chunks by page key and content hash. Only
 * new or changed pages are re-chunked and embedded, and all deletes and inserts go to the
 * repository in one call. Problems are collected as readable notes instead of exceptions, except
 * cancellation. SyncAsync then writes the status, timestamps, counts and notes back onto a freshly
 * read source row.
 */
using SelriTo.Core.AI;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>
/// Gathers a knowledge source's pages, diffs them against what is stored, and embeds
/// what changed. Unchanged pages keep their chunks, embeddings included, so a sync of
/// a large site costs nothing beyond refetching it.
/// </summary>
public sealed class KnowledgeIngestionService
{
    /// <summary>
    /// Only new chunks are checked against this cap; chunks kept from unchanged pages are added
    /// without a check.
    /// </summary>
    public const int MaxChunksPerSource = 5000;
    /// <summary>
    /// Number of texts sent in one embedding call.
    /// </summary>
    private const int EmbedBatch = 32;

    private readonly IKnowledgeRepository _repo;
    private readonly IHttpClientFactory _http;
    private readonly KnowledgeFileStore _files;
    private readonly Microsoft.Extensions.Logging.ILogger<KnowledgeIngestionService> _logger;
    /// <summary>
    /// Optional; when null, no vectors are made and ApplyPagesAsync reports zero embedded chunks.
    /// </summary>
    private readonly IEmbeddingService? _embedder;

    public KnowledgeIngestionService(IKnowledgeRepository repo, IHttpClientFactory http,
        KnowledgeFileStore files, Microsoft.Extensions.Logging.ILogger<KnowledgeIngestionService> logger,
        IEmbeddingService? embedder = null)
    {
        _repo = repo;
        _http = http;
        _files = files;
        _logger = logger;
        _embedder = embedder;
    }

    public async Task<KnowledgeSyncOutcome> SyncAsync(int sourceId, CancellationToken ct = default)
    {
        KnowledgeSource? source = await _repo.GetSourceAsync(sourceId, ct);
        if (source == null)
            return new KnowledgeSyncOutcome(false, 0, 0, 0, 0, new[] { "The source no longer exists." });

        var errors = new List<string>();
        IReadOnlyList<SourcePage> pages;
        try
        {
            // GatherAsync adds expected problems to errors and returns an empty list; anything it
            // throws, apart from cancellation, lands in the catch below.
            pages = await GatherAsync(source, errors, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Knowledge source {Id} could not be read", sourceId);
            // Only a DocumentTextException message reaches the user; other failures get a generic
            // note, and their details go to the log.
            errors.Add(ex is DocumentTextException ? ex.Message : "The source could not be read.");
            pages = Array.Empty<SourcePage>();
        }

        KnowledgeSyncOutcome outcome;
        // An empty gather never touches the stored chunks: they stay searchable, their counts are
        // reported, and Succeeded is false, so the status becomes "error" while PagesIndexed keeps
        // its old value.
        if (pages.Count == 0)
        {
            if (errors.Count == 0) errors.Add("Nothing to index was found.");
            IReadOnlyList<KnowledgeChunk> kept = await _repo.GetChunksAsync(sourceId, ct);
            outcome = new KnowledgeSyncOutcome(false, 0, 0, kept.Count,
                kept.Count(c => c.Embedding != null), errors);
        }
        else
        {
            KnowledgeSyncOutcome applied = await ApplyPagesAsync(sourceId, pages, ct);
            // Gather notes come first, followed by the notes from applying the pages.
            outcome = applied with { Errors = errors.Concat(applied.Errors).ToList() };
        }

        // The row is read again after the long gather; if the source was deleted in the meantime,
        // nothing is written.
        KnowledgeSource? s = await _repo.GetSourceAsync(sourceId, ct);
        if (s != null)
        {
            var now = DateTime.UtcNow;
            s.Status = outcome.Succeeded ? "ready" : "error";
            s.LastSyncAt = now;
            // For example, "weekly" at 09:00 on a Monday schedules the next run for 09:00 the
            // following Monday; "manual" and unknown values give null.
            s.NextSyncAt = NextSync(s.Schedule, now);
            // Keeps at most the first ten notes, joined by " | " and cut to 1000 characters.
            s.LastError = outcome.Errors.Count == 0 ? null : Truncate(string.Join(" | ", outcome.Errors.Take(10)), 1000);
            // Page counts change only on success, while chunk counts always reflect what is stored
            // now.
            if (outcome.Succeeded) { s.PagesIndexed = outcome.Pages; s.PagesChanged = outcome.PagesChanged; }
            s.ChunkCount = outcome.Chunks;
            s.EmbeddedChunks = outcome.Embedded;
            await _repo.UpdateSourceAsync(s, ct);
        }
        return outcome;
    }

    /// <summary>When the next background sync for a schedule is due; null for manual.</summary>
    public static DateTime? NextSync(string schedule, DateTime nowUtc) => schedule switch
    {
        "daily" => nowUtc.AddDays(1),
        "weekly" => nowUtc.AddDays(7),
        _ => null
    };

    /// <summary>
    /// Snippet and file pages get a null Url, so their page key falls back to the title.
    /// </summary>
    private async Task<IReadOnlyList<SourcePage>> GatherAsync(KnowledgeSource source, List<string> errors,
        CancellationToken ct)
    {
        switch (source.Kind)
        {
            case "snippet":
                return string.IsNullOrWhiteSpace(source.Content)
                    ? Array.Empty<SourcePage>()
                    : new[] { new SourcePage(null, source.Name, source.Content) };

            case "file":
                // An empty StoredFile name and a null read result both end in the "missing file"
                // note.
                byte[]? bytes = string.IsNullOrEmpty(source.StoredFile) ? null
                    : await _files.ReadAsync(source.StoredFile, ct);
                if (bytes == null)
                {
                    errors.Add("The uploaded file is missing; upload it again.");
                    return Array.Empty<SourcePage>();
                }
                // Titles that start with the file's base name take the source name instead: for
                // file "manual.pdf", source "Guide" and extracted title "manual - p3", the result
                // is "Guide - p3". Renaming the source therefore changes the page keys and
                // replaces all of the file's chunks.
                string filename = source.FileName ?? source.StoredFile;
                var fileBase = Path.GetFileNameWithoutExtension(filename);
                return DocumentText.Extract(filename, bytes)
                    .Select(p => new SourcePage(null,
                        p.Title.StartsWith(fileBase, StringComparison.Ordinal)
                            ? source.Name + p.Title[fileBase.Length..] : p.Title, p.Text))
                    .ToList();

            case "website":
                // Relative or unparseable addresses are rejected before any request is made.
                if (!Uri.TryCreate(source.Url, UriKind.Absolute, out Uri? start))
                {
                    errors.Add("The website address is not valid.");
                    return Array.Empty<SourcePage>();
                }
                var crawler = new WebsiteCrawler(_http.CreateClient("knowledge-crawler"));
                // Source limits are clamped: MaxPages 0 becomes 1 and 900 becomes 500, and
                // MaxDepth -2 becomes 0; the size cap, duration and sitemap use keep their
                // CrawlOptions defaults.
                CrawlResult result = await crawler.CrawlAsync(start, new CrawlOptions
                {
                    MaxPages = Math.Clamp(source.MaxPages, 1, KnowledgeSourceRules.MaxPagesLimit),
                    MaxDepth = Math.Clamp(source.MaxDepth, 0, KnowledgeSourceRules.MaxDepthLimit),
                    Delay = TimeSpan.FromMilliseconds(100)
                }, ct);
                // Crawl errors and skip counts become notes, but the pages that were fetched are
                // still applied.
                errors.AddRange(result.Errors);
                if (result.SkippedByRobots > 0)
                    errors.Add($"{result.SkippedByRobots} page(s) skipped: robots.txt disallows them.");
                if (result.SkippedTooLarge > 0)
                    errors.Add($"{result.SkippedTooLarge} page(s) skipped: too large.");
                return result.Pages.Select(p => new SourcePage(p.Url.ToString(), p.Title, p.Text)).ToList();

            default:
                errors.Add("Unknown source type.");
                return Array.Empty<SourcePage>();
        }
    }

    /// <summary>
    /// Public, so pages gathered elsewhere can be applied directly. It always reports success;
    /// partial problems go only into the notes.
    /// </summary>
    public async Task<KnowledgeSyncOutcome> ApplyPagesAsync(int sourceId, IReadOnlyList<SourcePage> pages,
        CancellationToken ct = default)
    {
        var errors = new List<string>();
        IReadOnlyList<KnowledgeChunk> existing = await _repo.GetChunksAsync(sourceId, ct);
        // Stored chunks are grouped per page using the same key as incoming pages, so each group
        // holds all the chunks of one earlier page.
        Dictionary<string, List<KnowledgeChunk>> old = existing
            .GroupBy(PageKey)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var keep = new List<KnowledgeChunk>();
        var add = new List<KnowledgeChunk>();
        var delete = new List<int>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var changed = 0;

        foreach (SourcePage page in pages)
        {
            var key = PageKey(page.Url, page.Title);
            // The first copy of a key wins.
            if (!seen.Add(key)) continue; // the same page twice inside one gather
            // The hash covers the title as well as the text, so a retitled page counts as changed.
            var hash = KnowledgeText.Hash(page.Title + "\n" + page.Text);
            // Every stored chunk of the page must carry the new hash. Matching pages are kept as
            // they are, embeddings included.
            if (old.TryGetValue(key, out List<KnowledgeChunk>? kept) && kept.All(c => c.PageHash == hash))
            {
                keep.AddRange(kept);
                continue;
            }
            // Counted even if the cap later stops its new chunks from being added.
            changed++;
            // For a page seen for the first time, kept is null and nothing is deleted.
            if (kept != null) delete.AddRange(kept.Select(c => c.KnowledgeChunkId));

            var ordinal = 0;
            foreach (var piece in KnowledgeText.Chunk(page.Text, 900, 150))
            {
                // Once the cap is reached, later changed pages still queue their old chunks for
                // deletion but get no new ones.
                if (keep.Count + add.Count >= MaxChunksPerSource) break;
                add.Add(new KnowledgeChunk
                {
                    KnowledgeSourceId = sourceId,
                    Url = Truncate(page.Url, 1000),
                    Title = Truncate(string.IsNullOrWhiteSpace(page.Title) ? "Untitled" : page.Title.Trim(), 300),
                    Ordinal = ordinal++,
                    Text = piece,
                    PageHash = hash
                });
            }
        }
        // Pages that disappeared since the last pass (deleted, or renamed for a file).
        foreach ((string key, List<KnowledgeChunk> pageChunks) in old)
            if (!seen.Contains(key)) delete.AddRange(pageChunks.Select(c => c.KnowledgeChunkId));

        // Also fires when the total lands exactly on the cap.
        if (keep.Count + add.Count >= MaxChunksPerSource)
            errors.Add($"Stopped at {MaxChunksPerSource} chunks for one source; lower the page cap or split the site.");

        // Unchanged pages whose vectors were embedded by another model must be redone
        // too, or they silently drop out of semantic search.
        List<KnowledgeChunk> reembed = _embedder == null ? new() : keep.Where(
            c => c.EmbeddingModel != _embedder.Model).ToList();
        // Embedding runs before the write, so new rows are inserted with their vectors already
        // set. EmbedAsync sets vectors on these same chunk objects.
        string? embedProblem = await EmbedAsync([.. add, .. reembed], ct);
        if (embedProblem != null) errors.Add(embedProblem);

        await _repo.ReplaceChunksAsync(sourceId, delete, add, ct);
        // Re-embedded chunks are existing rows, so their vectors are updated separately from the
        // insert.
        if (reembed.Count > 0)
            await _repo.UpdateEmbeddingsAsync(reembed, ct);

        var chunks = keep.Concat(add).ToList();
        // Pages is the number of distinct keys. Embedded counts only vectors from the current
        // model.
        return new KnowledgeSyncOutcome(true, seen.Count, changed, chunks.Count,
            _embedder == null ? 0 : chunks.Count(c => c.Embedding != null && c.EmbeddingModel == _embedder.Model),
            errors);
    }

    /// <summary>
    /// Fills in missing vectors. A failure here keeps the chunks (semantic search falls
    /// back to keywords); it never fails the sync, because the content itself is fine.
    /// </summary>
    private async Task<string?> EmbedAsync(List<KnowledgeChunk> chunks, CancellationToken ct)
    {
        if (_embedder == null || chunks.Count == 0) return null;
        // For example, 70 chunks go out as batches of 32, 32 and 6.
        foreach (KnowledgeChunk[] batch in chunks.Chunk(EmbedBatch))
        {
            try
            {
                IReadOnlyList<float[]> vectors = await _embedder.EmbedAsync(
                    batch.Select(c => c.Title + ": " + c.Text).ToList(), ct);
                // If the provider returns fewer vectors than texts, the trailing chunks of the
                // batch stay without a vector.
                for (var i = 0; i < batch.Length && i < vectors.Count; i++)
                {
                    batch[i].Embedding = EmbeddingMath.ToBytes(vectors[i]);
                    batch[i].EmbeddingModel = _embedder.Model;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Embeddings failed; chunks stored for keyword retrieval only");
                // A half-embedded source would mix two models' spaces. Clear any vector
                // from an earlier model so the whole source falls back to keywords.
                foreach (KnowledgeChunk c in chunks.Where(c => c.EmbeddingModel != _embedder.Model))
                {
                    c.Embedding = null;
                    c.EmbeddingModel = null;
                }
                return $"Embeddings unavailable ({_embedder.ProviderName} {_embedder.Model}: {Truncate(ex.Message, 150)}); keyword retrieval only.";
            }
        }
        return null;
    }

    private static string PageKey(KnowledgeChunk c) => PageKey(c.Url, c.Title);
    /// <summary>
    /// A page with a Url is keyed by the Url; otherwise by "title:" plus the trimmed title.
    /// </summary>
    private static string PageKey(string? url, string title) => url ?? ("title:" + title.Trim());

    /// <summary>
    /// Null stays null; longer strings are cut to max characters.
    /// </summary>
    private static string? Truncate(string? s, int max) => s == null ? null : (s.Length > max ? s[..max] : s);
}
