/*
 * Serves HTTP endpoints that list, inspect, create, edit, re-sync and delete knowledge sources of
 * three kinds: websites, uploaded files and pasted snippets. Each create validates its input,
 * checks the source cap through TooMany, stores the source as "queued" through the repository,
 * wakes the optional sync service and writes an audit entry. The status strings matter here: edits
 * are refused while a source is "syncing", and only a change to what gets indexed sets it back to
 * "queued". The sync and knowledge base services are optional, so writes still persist without
 * them and the list reports zero chunk counts. Every response that returns a source builds it
 * through Dto.
 */
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Knowledge;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The knowledge bank <i>sources</i> - websites, uploaded files and pasted snippets. A source is
/// its configuration plus counters showing where the re-index stands.
///
/// Alongside the sources the list reports whether semantic search is on and how many chunks
/// have a vector yet.
/// </summary>
[ApiController]
[Route("api/v1/knowledge/sources")]
[Authorize(Policy = "perm:kb.manage")]
public class KnowledgeSourcesController : ControllerBase
{
    private readonly IKnowledgeRepository _repo;
    private readonly AuditLogService _audit;
    private readonly KnowledgeFileStore _files;
    /// <summary>
    /// Null when no sync service is registered; every call goes through ?. so the source is still
    /// stored as queued, but nothing is woken from here.
    /// </summary>
    private readonly KnowledgeSyncService? _sync;
    /// <summary>
    /// When null, List reports semanticSearch false, configured false and zero chunk counts.
    /// </summary>
    private readonly KnowledgeBaseService? _kb;
    /// <summary>
    /// Read only by ValidateUrl, for the Webhooks:AllowPrivateTargets switch.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    /// <summary>
    /// The sync and knowledge base services default to null, so the controller can be constructed
    /// without them.
    /// </summary>
    public KnowledgeSourcesController(IKnowledgeRepository repo, AuditLogService audit, KnowledgeFileStore files,
        Microsoft.Extensions.Configuration.IConfiguration config, KnowledgeSyncService? sync = null, KnowledgeBaseService? kb = null)
    {
        _repo = repo;
        _audit = audit;
        _files = files;
        _config = config;
        _sync = sync;
        _kb = kb;
    }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var sources = await _repo.ListSourcesAsync(ct);
        // Stats is a (chunks, embedded) pair; semanticSearch says whether the service exists, and
        // configured says whether it has semantic search enabled.
        var (chunks, embedded) = _kb?.Stats ?? (0, 0);
        return Ok(new
        {
            semanticSearch = _kb is not null,
            configured = _kb?.SemanticEnabled ?? false,
            embeddingModel = _kb?.EmbeddingModel,
            chunks,
            embedded,
            sources = sources.Select(Dto),
        });
    }

    /// <summary>What is in one source - its pages (URLs) and how many chunks each contributed.
    /// Bounded: a website can hold a lot of pages, so the list is a sample, not the lot.</summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        var source = await _repo.GetSourceAsync(id, ct);
        if (source is null) return NotFound();
        var chunks = await _repo.GetChunksAsync(id, ct);
        // Groups by the (Url, Title) pair, so one URL seen under two titles becomes two rows. Each
        // row counts its chunks and those with a vector. For example, three chunks from one page,
        // two of them embedded, give chunks 3 and embedded 2. The order is applied before Take, so
        // the sample is the first 1000 rows by url, then title.
        var pages = chunks.GroupBy(c => (c.Url, c.Title))
            .Select(g => new { url = g.Key.Item1, title = g.Key.Item2, chunks = g.Count(), embedded = g.Count(c => c.Embedding is not null) })
            .OrderBy(p => p.url).ThenBy(p => p.title).Take(1000);
        return Ok(new { source = Dto(source), pages });
    }

    [HttpPost("website")]
    [RequiresFeature(PaidFeature.AiKnowledgeBase)]
    public async Task<IActionResult> AddWebsite([FromBody] WebsiteRequest req, CancellationToken ct)
    {
        if (req is null) return BadRequest(new { error = "Request body is required." });
        // ValidateUrl returns an error message or null, and sets parsed only when it returns null,
        // which is why parsed! is used below.
        var url = ValidateUrl(req.Url, out var parsed);
        if (url is not null) return BadRequest(new { error = url });

        var limits = ValidateLimits(req.MaxPages, req.MaxDepth, req.Schedule);
        if (limits is not null) return BadRequest(new { error = limits });
        // The cap is checked after validation, so a malformed request gets its own error rather
        // than the cap message.
        if (await TooMany(ct) is { } full) return full;

        // Defaults are 50 pages, depth 3 and a manual schedule; the name falls back to the host of
        // the normalized address.
        var source = await _repo.AddSourceAsync(new KnowledgeSource
        {
            Kind = "website",
            Name = CleanName(req.Name) ?? parsed!.Host,
            Url = parsed!.ToString(),
            MaxPages = req.MaxPages ?? 50,
            MaxDepth = req.MaxDepth ?? 3,
            Schedule = req.Schedule ?? "manual",
            Status = "queued",
            CreatedBy = Me(),
        }, ct);
        // Woken only after the row is stored, so the sync can find it queued.
        _sync?.Wake();
        await _audit.RecordAsync(HttpContext, "knowledge.source.create", source.KnowledgeSourceId.ToString(),
            "website " + source.Url, ct);
        return Ok(Dto(source));
    }

    [HttpPost("snippet")]
    [RequiresFeature(PaidFeature.AiKnowledgeBase)]
    public async Task<IActionResult> AddSnippet([FromBody] SnippetRequest req, CancellationToken ct)
    {
        if (req is null) return BadRequest(new { error = "Request body is required." });
        var name = CleanName(req.Name);
        if (name is null) return BadRequest(new { error = "A name of 1 to 200 characters is required." });
        // Length is checked on the untrimmed text, but AddSnippetAsync stores it trimmed.
        if (string.IsNullOrWhiteSpace(req.Content) || req.Content.Length > KnowledgeSourceRules.MaxSnippetChars)
            return BadRequest(new { error = $"Content of 1 to {KnowledgeSourceRules.MaxSnippetChars} characters is required." });
        if (await TooMany(ct) is { } full) return full;

        var source = await AddSnippetAsync(_repo, name, req.Content, Me(), ct);
        _sync?.Wake();
        await _audit.RecordAsync(HttpContext, "knowledge.source.create", source.KnowledgeSourceId.ToString(), "snippet", ct);
        return Ok(Dto(source));
    }

    /// <summary>Store a snippet source, queued for the next sync.</summary>
    internal static Task<KnowledgeSource> AddSnippetAsync(IKnowledgeRepository repo, string name, string content, string? by, CancellationToken ct) =>
        repo.AddSourceAsync(new KnowledgeSource
        {
            Kind = "snippet",
            Name = name,
            Content = content.Trim(),
            Schedule = "manual",
            Status = "queued",
            CreatedBy = by,
        }, ct);

    /// <summary>
    /// The request and multipart limits allow 256 KB above the 10 MB file limit enforced below,
    /// leaving room for the form framing around the file.
    /// </summary>
    [HttpPost("file")]
    [RequiresFeature(PaidFeature.AiKnowledgeBase)]
    [RequestSizeLimit(10 * 1024 * 1024 + 256 * 1024)]
    [RequestFormLimits(MultipartBodyLengthLimit = 10 * 1024 * 1024 + 256 * 1024)]
    public async Task<IActionResult> AddFile([FromForm] IFormFile? file, [FromForm] string? name, CancellationToken ct)
    {
        if (file is null || file.Length == 0) return BadRequest(new { error = "Choose a file to upload." });
        if (file.Length > 10 * 1024 * 1024)
            return BadRequest(new { error = "The file is larger than 10 MB." });

        // Path.GetFileName drops any directory part the client sent; a null name becomes empty,
        // which has no extension and fails the check below.
        var fileName = Path.GetFileName(file.FileName ?? "");
        // GetExtension keeps the leading dot and the comparison uses the lowercased form, so an
        // upper-case extension matches the same way.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (!DocumentText.Extensions.Contains(ext))
            return BadRequest(new { error = "Upload a PDF, DOCX, TXT, MD or CSV file." });
        if (await TooMany(ct) is { } full) return full;

        byte[] bytes;
        // The whole upload, up to 10 MB, is buffered in memory because both text extraction and
        // the file store need the bytes.
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms, ct);
            bytes = ms.ToArray();
        }
        // Check the file actually contains text before storing it, so the failure is about the file
        // (a scanned PDF, an empty document) rather than something discovered on the next sync.
        IReadOnlyList<DocumentPage> pages;
        try
        {
            // Only the page count is used afterwards, for the audit detail; the sync reads the
            // stored file again.
            pages = DocumentText.Extract(fileName, bytes);
        }
        catch (DocumentTextException ex)
        {
            return BadRequest(new { error = ex.Message });
        }

        // The bytes are saved before the row is added, and the row keeps the value the store
        // returns.
        var stored = await _files.SaveAsync(ext, bytes, ct);
        // The name falls back to the cleaned file name and then to "Document"; the file name is
        // cut to 260 characters.
        var source = await _repo.AddSourceAsync(new KnowledgeSource
        {
            Kind = "file",
            Name = CleanName(name) ?? CleanName(fileName) ?? "Document",
            FileName = fileName.Length <= 260 ? fileName : fileName[..260],
            StoredFile = stored,
            Schedule = "manual",
            Status = "queued",
            CreatedBy = Me(),
        }, ct);
        _sync?.Wake();
        await _audit.RecordAsync(HttpContext, "knowledge.source.create", source.KnowledgeSourceId.ToString(),
            $"file {source.FileName} ({pages.Count} page(s))", ct);
        return Ok(Dto(source));
    }

    /// <summary>Change a source's name, where it crawls and how often. Only what was sent is
    /// changed, and a change that means re-indexing marks the source queued and wakes the sync.</summary>
    [HttpPut("{id:int}")]
    [RequiresFeature(PaidFeature.AiKnowledgeBase)]
    public async Task<IActionResult> Update(int id, [FromBody] UpdateRequest req, CancellationToken ct)
    {
        if (req is null) return BadRequest(new { error = "Request body is required." });
        var source = await _repo.GetSourceAsync(id, ct);
        if (source is null) return NotFound();
        // Refused while a sync pass holds the source, so an edit and a running sync never write
        // the same row.
        if (source.Status == "syncing")
            return Conflict(new { error = "This source is syncing; try again when it finishes." });

        // A missing name leaves the name unchanged, but a blank one is rejected rather than
        // ignored.
        if (req.Name is not null)
        {
            var name = CleanName(req.Name);
            if (name is null) return BadRequest(new { error = "A name of 1 to 200 characters is required." });
            source.Name = name;
        }

        var requeue = false;
        // Url, MaxPages and MaxDepth apply only to websites; for other kinds they are ignored
        // without an error.
        if (source.Kind == "website")
        {
            // ValidateLimits passes nulls, so only the fields that were sent are checked.
            var limits = ValidateLimits(req.MaxPages, req.MaxDepth, req.Schedule);
            if (limits is not null) return BadRequest(new { error = limits });

            if (req.Url is not null)
            {
                var url = ValidateUrl(req.Url, out var parsed);
                if (url is not null) return BadRequest(new { error = url });
                // Changing where it crawls makes everything it crawled answer for the wrong site.
                requeue |= parsed!.ToString() != source.Url;
                source.Url = parsed.ToString();
            }
            // Page and depth limits do not requeue the source; they take effect on its next sync.
            if (req.MaxPages.HasValue) source.MaxPages = req.MaxPages.Value;
            if (req.MaxDepth.HasValue) source.MaxDepth = req.MaxDepth.Value;
            if (req.Schedule is not null)
            {
                source.Schedule = req.Schedule;
                // The next run is counted from the last sync, or from now if the source has never
                // synced.
                source.NextSyncAt = KnowledgeIngestionService.NextSync(req.Schedule, source.LastSyncAt ?? DateTime.UtcNow);
            }
        }
        else if (req.Schedule is not null and not "manual")
        {
            // A file or snippet may send "manual" without effect; any other value, valid or not,
            // gets this error.
            return BadRequest(new { error = "Only websites can be re-synced on a schedule." });
        }

        if (source.Kind == "snippet" && req.Content is not null)
        {
            if (string.IsNullOrWhiteSpace(req.Content) || req.Content.Length > KnowledgeSourceRules.MaxSnippetChars)
                return BadRequest(new { error = $"Content of 1 to {KnowledgeSourceRules.MaxSnippetChars} characters is required." });
            // Compared after trimming, so an edit that only changes surrounding whitespace does
            // not requeue.
            requeue |= req.Content.Trim() != source.Content;
            source.Content = req.Content.Trim();
        }

        // Set before saving so the stored row is already queued when the sync wakes.
        if (requeue) source.Status = "queued";
        await _repo.UpdateSourceAsync(source, ct);
        if (requeue) _sync?.Wake();

        // No detail is recorded, only the id of the updated source.
        await _audit.RecordAsync(HttpContext, "knowledge.source.update", id.ToString(), null, ct);
        return Ok(Dto(source));
    }

    [HttpPost("{id:int}/sync")]
    [RequiresFeature(PaidFeature.AiKnowledgeBase)]
    public async Task<IActionResult> Resync(int id, CancellationToken ct)
    {
        var source = await _repo.GetSourceAsync(id, ct);
        if (source is null) return NotFound();
        // A source that is already syncing is returned as it is with 200, no status change and no
        // audit entry.
        if (source.Status == "syncing") return Ok(Dto(source));

        source.Status = "queued";
        await _repo.UpdateSourceAsync(source, ct);
        _sync?.Wake();
        await _audit.RecordAsync(HttpContext, "knowledge.source.sync", id.ToString(), null, ct);
        return Ok(Dto(source));
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var source = await _repo.GetSourceAsync(id, ct);
        if (source is null) return NotFound();
        // The row goes first, then its stored file; RequestReload is called instead of Wake
        // because nothing is left to index, only removed content to drop.
        await _repo.DeleteSourceAsync(id, ct);
        _files.Delete(source.StoredFile);
        _sync?.RequestReload();
        await _audit.RecordAsync(HttpContext, "knowledge.source.delete", id.ToString(),
            source.Kind + " " + source.Name, ct);
        return NoContent();
    }

    private async Task<IActionResult?> TooMany(CancellationToken ct)
    {
        // Counts every source of every kind; >= means a list already at MaxSources refuses one
        // more.
        var all = await _repo.ListSourcesAsync(ct);
        return all.Count >= KnowledgeSourceRules.MaxSources
            ? BadRequest(new { error = $"At most {KnowledgeSourceRules.MaxSources} knowledge sources." })
            : null;
    }

    /// <summary>A crawlable address, so a source cannot be configured somewhere it will never be
    /// crawled. <paramref name="url"/> is set only on success.</summary>
    private string? ValidateUrl(string? raw, out Uri? url)
    {
        url = null;
        // Blank input or input over 1000 characters is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 1000)
            return "A website address (http or https) is required.";
        var url_ = raw.Trim();
        if (!url_.Contains("://", StringComparison.Ordinal)) url_ = "https://" + url_;
        // A null from CrawlUrls.Normalize rejects the address; the normalized seed is what gets
        // stored and what Update compares against.
        if (!Uri.TryCreate(url_, UriKind.Absolute, out var parsed) || CrawlUrls.Normalize(parsed) is not { } seed)
            return "A website address (http or https) is required.";
        // Reuses the webhook target check, with private targets allowed only when configuration
        // says so.
        if (!WebhookTarget.Validate(seed.ToString(), _config.GetValue<bool>("Webhooks:AllowPrivateTargets"), out var reason))
            return "That address cannot be crawled: " + reason + ".";
        url = seed;
        return null;
    }

    private static string? ValidateLimits(int? maxPages, int? maxDepth, string? schedule)
    {
        // A property pattern like is < 1 or > N is false for null, so omitted values pass; a depth
        // of 0 is allowed.
        if (maxPages is < 1 or > KnowledgeSourceRules.MaxPagesLimit)
            return $"Pages must be 1 to {KnowledgeSourceRules.MaxPagesLimit}.";
        if (maxDepth is < 0 or > KnowledgeSourceRules.MaxDepthLimit)
            return $"Depth must be 0 to {KnowledgeSourceRules.MaxDepthLimit}.";
        if (schedule is not null && !KnowledgeSourceRules.IsSchedule(schedule))
            return "Schedule must be manual, daily or weekly.";
        return null;
    }

    private static string? CleanName(string? name)
    {
        // Trims, returns null for empty or whitespace-only input, and cuts anything longer than
        // 200 characters to its first 200 instead of rejecting it.
        var t = name?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        return t.Length <= 200 ? t : t[..200];
    }

    /// <summary>
    /// Snippet content is sent only for snippets; other kinds report null content whatever the row
    /// holds.
    /// </summary>
    internal static object Dto(KnowledgeSource s) => new
    {
        id = s.KnowledgeSourceId,
        kind = s.Kind,
        name = s.Name,
        url = s.Url,
        fileName = s.FileName,
        content = s.Kind == "snippet" ? s.Content : null,
        maxPages = s.MaxPages,
        maxDepth = s.MaxDepth,
        schedule = s.Schedule,
        status = s.Status,
        pagesIndexed = s.PagesIndexed,
        pagesChanged = s.PagesChanged,
        chunks = s.ChunkCount,
        embedded = s.EmbeddedChunks,
        lastSyncAt = s.LastSyncAt,
        nextSyncAt = s.NextSyncAt,
        lastError = s.LastError,
        createdAt = s.CreatedAt,
        createdBy = s.CreatedBy,
    };

    /// <summary>
    /// Reads the standard name-identifier claim; without it the value is null and CreatedBy is
    /// stored as null.
    /// </summary>
    private string? Me() => User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

    /// <summary>
    /// Every property is nullable, so fields missing from the JSON bind as null and the defaults in
    /// AddWebsite apply.
    /// </summary>
    public sealed class WebsiteRequest
    {
        public string? Name { get; set; }
        public string? Url { get; set; }
        public int? MaxPages { get; set; }
        public int? MaxDepth { get; set; }
        public string? Schedule { get; set; }
    }

    public sealed class SnippetRequest
    {
        public string? Name { get; set; }
        public string? Content { get; set; }
    }

    /// <summary>
    /// Null properties mean "leave unchanged" in Update; Content is used only for snippets and the
    /// crawl fields only for websites.
    /// </summary>
    public sealed class UpdateRequest
    {
        public string? Name { get; set; }
        public string? Url { get; set; }
        public int? MaxPages { get; set; }
        public int? MaxDepth { get; set; }
        public string? Schedule { get; set; }
        public string? Content { get; set; }
    }
}
