/*
 * Gives admins read access to the audit log through two routes, both filtered by actor, action and
 * a UTC time range via AuditLogService.QueryAsync. The JSON listing is paged, with the total,
 * offset and page size sent in response headers. The CSV export takes a single clamped page from
 * offset zero and returns it as a UTF-8 file with a byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Domain;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The Admin role requirement covers both actions.
/// </summary>
[ApiController]
[Route("api/v1/audit-log")]
[Authorize(Roles = "Admin")]
public class AuditLogController : ControllerBase
{
    readonly AuditLogService _audit;

    public AuditLogController(AuditLogService audit)
    {
        _audit = audit;
    }

    [HttpGet]
    public async Task<IActionResult> GetRecent([FromQuery] int top = 200,
        [FromQuery] string actor = null, [FromQuery] string action = null,
        [FromQuery] DateTime? fromUtc = null, [FromQuery] DateTime? toUtc = null,
        [FromQuery] int offset = 0, [FromQuery] int? limit = null,
        CancellationToken ct = default)
    {
        // limit takes precedence over top when supplied. For example, limit=50 gives 50 whatever
        // top says, and with neither set the default top of 200 is used.
        int pageSize = limit ?? top;
        var page = await _audit.QueryAsync(actor, action, fromUtc, toUtc, offset, pageSize, ct);
        // Clients page with these headers. For example, Total 730, offset 200 and limit 200 mean
        // the next page starts at offset 400.
        Response.Headers["X-Total-Count"] = page.Total.ToString();
        Response.Headers["X-Offset"] = offset.ToString();
        Response.Headers["X-Limit"] = pageSize.ToString();
        return Ok(page.Rows.Select(r => new
        {
            id = r.AuditLogId,
            atUtc = r.At,
            actor = r.Actor,
            action = r.Action,
            target = r.Target,
            details = r.Details,
            ipAddress = r.IpAddress
        }));
    }

    [HttpGet("export.csv")]
    public async Task<IActionResult> ExportCsv([FromQuery] int top = 5000,
        [FromQuery] string actor = null, [FromQuery] string action = null,
        [FromQuery] DateTime? fromUtc = null, [FromQuery] DateTime? toUtc = null,
        CancellationToken ct = default)
    {
        // Always starts at offset 0 and clamps top to 1–5000, so top=0 becomes 1 and top=9999
        // becomes 5000.
        var page = await _audit.QueryAsync(actor, action, fromUtc, toUtc, 0, Math.Clamp(top, 1, 5000), ct);
        List<AuditLog> rows = page.Rows;
        var sb = new StringBuilder();
        sb.Append("AuditLogId,AtUtc,Actor,Action,Target,Details,IpAddress\r\n");
        foreach (var r in rows)
        {
            sb.Append(r.AuditLogId).Append(',');
            // Written in UTC with no zone marker, so the header name AtUtc carries that meaning.
            sb.Append(r.At.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append(',');
            sb.Append(CsvEscape(r.Actor)).Append(',');
            sb.Append(CsvEscape(r.Action)).Append(',');
            sb.Append(CsvEscape(r.Target)).Append(',');
            sb.Append(CsvEscape(r.Details)).Append(',');
            sb.Append(CsvEscape(r.IpAddress));
            sb.Append("\r\n");
        }
        // The UTF-8 byte-order mark lets spreadsheet programs detect the encoding of non-ASCII
        // actors or details.
        byte[] bom = { 0xEF, 0xBB, 0xBF };
        byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
        var withBom = new byte[bom.Length + body.Length];
        Buffer.BlockCopy(bom, 0, withBom, 0, bom.Length);
        Buffer.BlockCopy(body, 0, withBom, bom.Length, body.Length);
        // These headers keep exported audit data out of caches.
        Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        Response.Headers.Pragma = "no-cache";
        Response.Headers.Expires = "0";
        Response.Headers.XContentTypeOptions = "nosniff";
        return File(withBom, "text/csv; charset=utf-8", $"selrito-audit-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv");
    }

    /// <summary>
    /// Every text column goes through the shared Csv.Escape helper, so quoting rules live in one
    /// place.
    /// </summary>
    static string CsvEscape(string value) => SelriTo.Web.Util.Csv.Escape(value);
}
