/*
 * Serves authenticated HTTP endpoints over offline messages left by visitors: a recent list as
 * JSON, a CSV download, an email reply to a visitor, and deletion. Every handler reads records
 * through the message repository, and the list and the export look up department names through a
 * dictionary keyed by department id. Replies and deletes are written to the audit log. The list
 * reads back the latest reply entry for each message from that log, so a message shows as replied
 * only once its audit record exists. The settings store and the mailer are optional: without them,
 * replying is refused.
 */
using System.Security.Claims;
using System.Text;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.Auth;
using SelriTo.Web.Models;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers
{
    [ApiController]
    [Route("api/v1/[controller]")]
    [Authorize] // every action requires an authenticated session
    public class MissChatsController : ControllerBase
    {
        /// <summary>
        /// DefaultTop and MaxTop bound only the JSON list; the CSV export uses its own larger cap.
        /// </summary>
        private const int DefaultTop = 100;
        private const int MaxTop = 200;

        private readonly IMissChatRepository _missChats;
        private readonly IDepartmentRepository _departments;
        private readonly AuditLogService _audit;
        /// <summary>
        /// These two default to null so the controller can be built without email support, and
        /// Reply checks both before it uses them.
        /// </summary>
        private readonly ISettingsRepository? _settings;
        private readonly TranscriptEmailService? _mailer;

        public MissChatsController(IMissChatRepository missChats,
                                   IDepartmentRepository departments,
                                   AuditLogService audit,
                                   ISettingsRepository? settings = null,
                                   TranscriptEmailService? mailer = null)
        {
            _missChats = missChats;
            _departments = departments;
            _audit = audit;
            _settings = settings;
            _mailer = mailer;
        }

        /// <summary>
        /// Sends a reply by email to the visitor who left the message, addressed to the email they gave in the form.
        /// </summary>
        [HttpPost("{id:int}/reply")]
        public async Task<IActionResult> Reply(int id, [FromBody] ReplyRequest request, CancellationToken ct)
        {
            // Validate returns an error text when the message is rejected and null when it passes.
            // A null request passes a null message into the validator.
            var validated = MissChatReply.Validate(request?.Message);
            if (validated is not null) return BadRequest(new ErrorResponse<string>(validated));

            var miss = await _missChats.GetByIdAsync(id, ct);
            if (miss is null) return NotFound();

            // The address is trimmed so whitespace from the form does not fail the parse, and the
            // trimmed value is also the recipient.
            var to = miss.Email?.Trim();
            if (string.IsNullOrEmpty(to) || !System.Net.Mail.MailAddress.TryCreate(to, out _))
                return BadRequest(new ErrorResponse<string>("This message has no valid email address to reply to."));

            // A missing mail setup gives 409. The check comes after the record lookup, so an
            // unknown id still gives 404.
            if (_mailer is null || _settings is null || !await _mailer.IsConfiguredAsync(ct))
                return Conflict(new ErrorResponse<string>("Email is not set up. Add the SMTP settings in Settings before replying from here."));

            // The null-forgiving operator relies on Validate having rejected a null request. The
            // trimmed text is both emailed and stored as the audit detail.
            var reply = request!.Message.Trim();
            var siteName = await _settings.LoadSettingAsync("SiteName", ct);
            // SiteName feeds the subject line, and SupportEmail is passed to the mailer as its
            // bounce argument.
            var bounce = await _settings.LoadSettingAsync("SupportEmail", ct);

            var sent = await _mailer.SendHtmlAsync(
                to,
                MissChatReply.Subject(miss.Question, siteName),
                MissChatReply.Html(reply, miss.Question),
                ct, bounce, null, null);
            // A failed send returns 502 and skips the audit record, so the message is not shown as
            // replied in the list.
            if (!sent)
                return StatusCode(StatusCodes.Status502BadGateway, new ErrorResponse<string>(
                    "The email could not be sent. Check the SMTP settings and the server log."));

            // GetRecent reads this entry, with action misschat.reply and the id as a string
            // target, to fill repliedAt and repliedBy.
            await _audit.RecordAsync(HttpContext, "misschat.reply", id.ToString(), reply, ct);
            return Ok(new {
                sentAt = DateTime.UtcNow,
                by = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? string.Empty,
            });
        }

        /// <summary>
        /// Returns the most recent offline messages, newest first.
        /// </summary>
        /// <param name="top">Maximum number of records to return. Clamped to [1, 200].</param>
        /// <param name="ct">Cancellation token.</param>
        [HttpGet]
        public async Task<IActionResult> GetRecent([FromQuery] int top = DefaultTop, CancellationToken ct = default)
        {
            // Values below 1 are rejected, but values above the cap are cut down: top=0 gives 400,
            // and top=500 returns at most 200 rows.
            if (top < 1)
                return BadRequest(new ErrorResponse<string>($"top must be between 1 and {MaxTop}."));

            var capped = Math.Min(top, MaxTop);
            var items = await _missChats.GetRecentAsync(capped, ct);
            var departments = await _departments.GetAllAsync(ct);
            // This maps each department id to its name for the per-row lookup; ToDictionary throws
            // if two departments share an id.
            var deptNames = departments.ToDictionary(d => d.DepartmentId, d => d.DepartmentName);

            // The requester's IP is returned only to administrators.
            var canViewNetworkMetadata = User.IsInRole("Admin");

            // A single batched lookup covers all listed ids. The ids are turned into strings to
            // match the string target that Reply records.
            var replies = await _audit.LatestByTargetsAsync("misschat.reply",
                                                            items.Select(m => m.MissChatId.ToString()).ToList(), ct);

            // A row gets a reply time and actor only when an audit entry exists, otherwise null.
            // ipAddress is null for anyone not in the Admin role. Department is null for an id of
            // zero or less, or for an id not in the dictionary.
            var result = items.Select(m => new
            {
                repliedAt = replies.TryGetValue(m.MissChatId.ToString(), out var r) ? r.At : (DateTime?)null,
                repliedBy = replies.TryGetValue(m.MissChatId.ToString(), out var r2) ? r2.Actor : null,
                m.MissChatId,
                m.BeginTime,
                m.DisplayName,
                m.Email,
                ipAddress = canViewNetworkMetadata ? m.IPAddress : (string?)null,
                m.Question,
                m.PageUrl,
                m.PageTitle,
                m.Browser,
                m.Platform,
                m.Referrer,
                m.DepartmentId,
                Department = m.DepartmentId > 0 && deptNames.TryGetValue(m.DepartmentId, out var n) ? n : null,
            }).ToList();

            return Ok(result);
        }

        /// <summary>
        /// Exports the most recent offline messages as a UTF-8 (with BOM) CSV download so Excel
        /// opens it correctly. <paramref name="top"/> acts as the export cap (1–5000, default 1000).
        /// </summary>
        [HttpGet("export.csv")]
        [Authorize(Policy = "perm:conversations.manage")]
        public async Task<IActionResult> ExportCsv([FromQuery] int top = 1000, CancellationToken ct = default)
        {
            const int MaxExportRows = 5000;
            // The export follows the same rule with a 5000 cap: top=10000 exports at most 5000
            // rows.
            if (top < 1)
                return BadRequest(new ErrorResponse<string>($"top must be between 1 and {MaxExportRows}."));

            var capped = Math.Min(top, MaxExportRows);
            var items = await _missChats.GetRecentAsync(capped, ct);
            var departments = await _departments.GetAllAsync(ct);
            var deptNames = departments.ToDictionary(d => d.DepartmentId, d => d.DepartmentName);

            // Allowing 256 characters per row only presizes the buffer; longer rows simply grow
            // it.
            var sb = new StringBuilder(capacity: items.Count * 256);
            // The twelve header columns must stay in the same order as the appends below. Lines
            // end in CRLF.
            sb.Append("MissChatId,BeginTimeUtc,Department,DisplayName,Email,IPAddress,Question,PageTitle,PageUrl,Browser,Platform,Referrer\r\n");

            foreach (var m in items)
            {
                // An unknown or non-positive department id gives an empty field instead of a name.
                var deptName = m.DepartmentId > 0 && deptNames.TryGetValue(m.DepartmentId, out var n) ? n : "";
                // The id is numeric, so it is appended without escaping; every text field goes
                // through CsvEscape.
                sb.Append(m.MissChatId).Append(',');
                // The time is converted to match the BeginTimeUtc header. A DateTime of
                // Unspecified kind is treated as local time by ToUniversalTime.
                sb.Append(m.BeginTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append(',');
                sb.Append(CsvEscape(deptName)).Append(',');
                sb.Append(CsvEscape(m.DisplayName)).Append(',');
                sb.Append(CsvEscape(m.Email)).Append(',');
                sb.Append(CsvEscape(m.IPAddress)).Append(',');
                sb.Append(CsvEscape(m.Question)).Append(',');
                sb.Append(CsvEscape(m.PageTitle)).Append(',');
                sb.Append(CsvEscape(m.PageUrl)).Append(',');
                sb.Append(CsvEscape(m.Browser)).Append(',');
                sb.Append(CsvEscape(m.Platform)).Append(',');
                sb.Append(CsvEscape(m.Referrer));
                sb.Append("\r\n");
            }

            // Prepend UTF-8 BOM so Excel auto-detects encoding
            var bom = new byte[] { 0xEF, 0xBB, 0xBF };
            var csvBytes = Encoding.UTF8.GetBytes(sb.ToString());
            // The prefix and the payload are copied into one array so File sends a single buffer.
            var bytes = new byte[bom.Length + csvBytes.Length];
            Buffer.BlockCopy(bom, 0, bytes, 0, bom.Length);
            Buffer.BlockCopy(csvBytes, 0, bytes, bom.Length, csvBytes.Length);

            // These headers ask browsers and proxies not to cache the export.
            Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
            Response.Headers.Pragma = "no-cache";
            Response.Headers.Expires = "0";
            Response.Headers.XContentTypeOptions = "nosniff";

            // The filename carries the current UTC time as year, month and day, a hyphen, then
            // hours, minutes and seconds.
            var filename = $"missed-chats-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
            return File(bytes, "text/csv; charset=utf-8", filename);
        }

        /// <summary>Properly escapes a CSV field value (RFC 4180).</summary>
        private static string CsvEscape(string? value) => Csv.Escape(value);

        /// <summary>
        /// Deletes an offline message. Requires the conversations-manage permission.
        /// </summary>
        /// <param name="id">MissChatId of the record to delete.</param>
        /// <param name="ct">Cancellation token.</param>
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Delete(int id, CancellationToken ct)
        {
            // The permission is checked in code so the 403 body can name the agent. Without a
            // name-identifier claim, the name falls back to "this user".
            if (!Permissions.Can(User, "conversations.manage"))
            {
                var agent = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "this user";
                return StatusCode(StatusCodes.Status403Forbidden,
                    new ErrorResponse<string>($"Agent '{agent}' is not allowed to delete offline messages."));
            }

            // Looking the record up first gives 404 for an unknown id before any delete is tried.
            var existing = await _missChats.GetByIdAsync(id, ct);
            if (existing is null) return NotFound();

            await _missChats.DeleteAsync(id, ct);
            // The audit entry is written after the delete and has no detail text.
            await _audit.RecordAsync(HttpContext, "misschat.delete", id.ToString(), null, ct);
            return NoContent();
        }

        /// <summary>
        /// This is the body of a Reply request, and MissChatReply.Validate checks its Message.
        /// </summary>
        public sealed record ReplyRequest(string Message);
    }
}
