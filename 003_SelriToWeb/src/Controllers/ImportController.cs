/*
 * Admin-only REST endpoints for bulk imports: they list and inspect import jobs, create draft jobs
 * from a Chatwoot connection or an uploaded export file, and start, cancel or delete those jobs.
 * ImportService builds the drafts and IImportRepository stores and reads them, while ImportRunner
 * reports the job it is executing as RunningJobId, which the responses turn into each job's
 * running flag. Each state-changing action writes its audit entry only after the change has gone
 * through. Start rebuilds a Chatwoot connection from the stored base URL and account id plus a
 * token sent in that request, so the token must be supplied again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Import;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace SelriTo.Web.Controllers
{
    [ApiController, Route("api/v1/imports"), Authorize(Roles = "Admin"), DenyAccessTokens]
    public class ImportController : ControllerBase
    {
        /// <summary>
        /// Caps List: ListJobsAsync is asked for at most 50 jobs.
        /// </summary>
        private const int MaxListed = 50;

        private readonly ImportService _service;
        private readonly IImportRepository _imports;
        private readonly ImportRunner _runner;
        private readonly AuditLogService _audit;
        private readonly IHttpClientFactory _http;
        /// <summary>
        /// Read once at construction; GetValue&lt;bool&gt; yields false when the key is absent, and
        /// the value is handed to ChatwootConnection.TryCreate in both preview and start.
        /// </summary>
        private readonly bool _allowPrivateTargets;

        public ImportController(ImportService service, IImportRepository imports, ImportRunner runner,
            AuditLogService audit, IHttpClientFactory http, IConfiguration configuration)
        {
            _service = service;
            _imports = imports;
            _runner = runner;
            _audit = audit;
            _http = http;
            _allowPrivateTargets = configuration.GetValue<bool>("Webhooks:AllowPrivateTargets");
        }

        /// <summary>
        /// Prefers the NameIdentifier claim, falls back to the identity name, and ends at an empty
        /// string, so Actor is never null when passed as a draft's creator.
        /// </summary>
        private string Actor => User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                                ?? User.Identity?.Name ?? string.Empty;

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// running is true only when runningJobId equals this job's id; previews pass nothing, so
        /// null never matches and running is false. startable also needs either a Chatwoot source
        /// or a stored Payload, because file jobs carry their data with them while Chatwoot data is
        /// reached through a connection at start.
        /// </summary>
        private static object Dto(ImportJob j, int? runningJobId = null) => new
        {
            id = j.ImportJobId, source = j.Source, label = j.Label, baseUrl = j.BaseUrl, accountId = j.AccountId,
            status = j.Status, running = runningJobId == j.ImportJobId, phase = j.Phase, createdBy = j.CreatedBy,
            createdAt = j.CreatedAt, startedAt = j.StartedAt, finishedAt = j.FinishedAt, updatedAt = j.UpdatedAt,
            contactsCreated = j.ContactsCreated, contactsMatched = j.ContactsMatched,
            conversationsImported = j.ConversationsImported, messagesImported = j.MessagesImported,
            notesImported = j.NotesImported, labelsCreated = j.LabelsCreated, cannedCreated = j.CannedCreated,
            alreadyImported = j.AlreadyImported, failed = j.Failed, lastError = j.LastError,
            startable = ImportJobStatus.IsStartable(j.Status) && (j.Source == "chatwoot" || j.Payload != null),
            preview = j.PreviewJson != null ? JsonSerializer.Deserialize<JsonElement>(j.PreviewJson) : (JsonElement?)null,
        };

        // ===== read =====

        [HttpGet]
        public async Task<IActionResult> List(CancellationToken ct)
        {
            // RunningJobId is read once so every row in the list is compared against the same
            // value.
            var running = _runner.RunningJobId;
            var jobs = await _imports.ListJobsAsync(MaxListed, ct);
            return Ok(jobs.Select(j => Dto(j, running)));
        }

        [HttpGet("{id:int}")]
        public async Task<IActionResult> Get(int id, CancellationToken ct)
        {
            var job = await _imports.GetJobAsync(id, ct);
            return job == null ? NotFound() : Ok(Dto(job, _runner.RunningJobId));
        }

        [HttpGet("{id:int}/errors")]
        public async Task<IActionResult> Errors(int id, CancellationToken ct)
        {
            // Checking the job first makes an unknown id a 404 rather than an empty error list.
            var job = await _imports.GetJobAsync(id, ct);
            if (job == null) return NotFound();
            // At most 1000 errors are returned, projected to kind, external id, message and time
            // only.
            var errors = await _imports.GetErrorsAsync(id, 1000, ct);
            return Ok(errors.Select(e => new { e.Kind, e.ExternalId, e.Message, e.At }));
        }

        // ===== create a dry-run job =====

        public sealed class ChatwootRequest
        {
            public string BaseUrl { get; set; }
            public int AccountId { get; set; }
            public string ApiToken { get; set; }
        }

        [HttpPost("chatwoot/preview")]
        public async Task<IActionResult> PreviewChatwoot([FromBody] ChatwootRequest request, CancellationToken ct)
        {
            // A missing body becomes nulls and account 0, so TryCreate's validation rejects it
            // with a message instead of a null dereference.
            if (!ChatwootConnection.TryCreate(request?.BaseUrl, request?.AccountId ?? 0, request?.ApiToken,
                    _allowPrivateTargets, out var connection, out var error))
                return BadRequest(new { error });
            ImportJob job;
            try
            {
                var client = new ChatwootClient(_http.CreateClient("import-chatwoot"), connection, null);
                job = await _service.CreateChatwootDraftAsync(client, connection, Actor, ct);
            }
            catch (ImportSourceException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
            // The audit entry is written after the draft exists so it can reference the new job
            // id.
            await _audit.RecordAsync(HttpContext, "import.preview", $"import:{job.ImportJobId}",
                "chatwoot " + connection.Label, ct);
            return Ok(new { job = Dto(job) });
        }

        // A help desk / generic export in one file, sent as multipart ("file" field) with the bearer token.
        // Raw JSON (not base64) keeps memory flat; 20 MB covers any real export.
        [HttpPost("file/preview")]
        [RequestSizeLimit(20 * 1024 * 1024 + 256 * 1024)]
        [RequestFormLimits(MultipartBodyLengthLimit = 20 * 1024 * 1024 + 256 * 1024)]
        public async Task<IActionResult> PreviewFile(IFormFile file, CancellationToken ct)
        {
            // The request limits above allow 20 MB plus 256 KB for multipart overhead; this check
            // holds the file itself to 20 MB, e.g. a 20.1 MB file passes the request limit but is
            // rejected here.
            if (file == null || file.Length == 0) return BadRequest(new { error = "Attach the export file as 'file'." });
            if (file.Length > 20 * 1024 * 1024)
                return BadRequest(new { error = "The file must be 20 MB or smaller; split a larger export." });
            string content;
            // Byte-order-mark detection is on, so a file with a BOM is decoded by it; other files
            // are read as UTF-8.
            using (var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8, true))
                content = await reader.ReadToEndAsync(ct);
            // A parse error returns 400 before anything is stored.
            var parsed = ImportFiles.Parse(file.FileName, content);
            if (parsed.Error != null) return BadRequest(new { error = parsed.Error });

            var job = await _service.CreateFileDraftAsync(parsed, file.FileName, content, Actor, ct);
            await _audit.RecordAsync(HttpContext, "import.preview", $"import:{job.ImportJobId}",
                $"{parsed.Source} contacts={parsed.Batch.Contacts.Count},conversations={parsed.Batch.Conversations.Count}", ct);
            return Ok(new { job = Dto(job) });
        }

        // ===== start / cancel / delete =====

        public sealed class StartRequest
        {
            public string ApiToken { get; set; }
        }

        [HttpPost("{id:int}/start")]
        public async Task<IActionResult> Start(int id, [FromBody] StartRequest request, CancellationToken ct)
        {
            var job = await _imports.GetJobAsync(id, ct);
            if (job == null) return NotFound();
            // Stays null for non-Chatwoot jobs, which are enqueued without a connection.
            ChatwootConnection connection = null;
            if (job.Source == "chatwoot")
            {
                // Base URL and account come from the stored job, the token only from this request;
                // a missing AccountId becomes 0.
                if (!ChatwootConnection.TryCreate(job.BaseUrl, job.AccountId ?? 0, request?.ApiToken,
                        _allowPrivateTargets, out connection, out var error))
                    return BadRequest(new { error });
            }
            // A non-null result is the runner's reason for refusing the job and is returned as
            // 409.
            var rejected = await _runner.EnqueueAsync(id, connection, ct);
            if (rejected != null) return Conflict(new { error = rejected });
            await _audit.RecordAsync(HttpContext, "import.start", $"import:{id}", job.Source + " " + job.Label, ct);
            return Ok(new { started = true });
        }

        [HttpPost("{id:int}/cancel")]
        public async Task<IActionResult> Cancel(int id, CancellationToken ct)
        {
            var job = await _imports.GetJobAsync(id, ct);
            if (job == null) return NotFound();
            // False means the runner is not running that job, reported as 409.
            var cancelled = await _runner.RequestCancelAsync(id, ct);
            if (!cancelled) return Conflict(new { error = "That import is not running." });
            await _audit.RecordAsync(HttpContext, "import.cancel", $"import:{id}", null, ct);
            return Ok(new { cancelled = true });
        }

        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id, CancellationToken ct)
        {
            var job = await _imports.GetJobAsync(id, ct);
            if (job == null) return NotFound();
            // Deletion is refused if either the stored status is active or the runner currently
            // holds this id.
            if (ImportJobStatus.IsActive(job.Status) || _runner.RunningJobId == id)
                return Conflict(new { error = "Cancel the import before removing it." });
            await _imports.DeleteJobAsync(id, ct);
            await _audit.RecordAsync(HttpContext, "import.delete", $"import:{id}", job.Source, ct);
            return NoContent();
        }
    }
}
