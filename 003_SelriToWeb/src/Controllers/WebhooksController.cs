using SelriTo.Core.Domain;
using SelriTo.Infrastructure.Data;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Admin-only operational surface for the durable outbound-webhook outbox. Lets
/// an operator see failing/stuck deliveries (a long-running retry loop is
/// otherwise invisible until it exhausts and dead-letters) and purge old
/// terminal rows.
///
/// Admin-only by role: outbox rows can carry message-derived event payloads, so
/// exposing them to any authenticated user would be a data leak.
/// </summary>
[ApiController]
[Route("api/v1/webhooks")]
[Authorize(Roles = "Admin")]
public class WebhooksController : ControllerBase
{
    private readonly SelriToDbContext _db;
    private readonly AuditLogService _audit;

    public WebhooksController(SelriToDbContext db, AuditLogService audit)
    {
        _db = db;
        _audit = audit;
    }

    private const int MaxTop = 500;

    /// <summary>
    /// List outbox rows, optionally filtered by status. Returns the most recent
    /// first so a just-stuck job shows up at the top. The Url is stripped to
    /// redacted form so a deliverer's secret query token is never leaked in
    /// the response.
    /// </summary>
    [HttpGet("outbox")]
    public async Task<IActionResult> GetOutbox(
        [FromQuery] string? status = null,
        [FromQuery] int top = 100,
        CancellationToken ct = default)
    {
        // Out-of-range values are pulled into 1..500 rather than rejected, so top=0 or a negative
        // returns one row and a huge value returns 500.
        top = Math.Clamp(top, 1, MaxTop);

        var query = _db.WebhookOutbox.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(status))
        {
            // Normalize a case-insensitive input back to the canonical spelling
            // and reject anything else outright so a typo returns 400, not an
            // empty page.
            string? normalizedStatus = NormalizeStatus(status);
            if (normalizedStatus is null)
            {
                return BadRequest(new { error = "status must be 'Pending', 'Delivered', or 'Failed'." });
            }
            query = query.Where(w => w.Status == normalizedStatus);
        }

        var rows = await query
            .OrderByDescending(w => w.WebhookOutboxId)
            .Take(top)
            .ToListAsync(ct);

        // Aggregate counts so the operator sees a triage summary atop the list.
        var counts = await _db.WebhookOutbox.AsNoTracking()
            .GroupBy(w => w.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        return Ok(new
        {
            counts = counts.ToDictionary(c => c.Status, c => c.Count),
            items = rows.Select(w => new
            {
                id = w.WebhookOutboxId,
                eventType = w.EventType,
                // Outbound POST target. Redacted so a deliverer's secret query
                // token is never returned over the API.
                url = SafeUrl.ForAuditTarget(w.Url, 2048),
                status = w.Status,
                attemptCount = w.AttemptCount,
                createdAt = w.CreatedAt,
                nextAttemptAt = w.NextAttemptAt,
                deliveredAt = w.DeliveredAt,
                lastError = w.LastError
            })
        });
    }

    private static readonly HashSet<string> AllowedStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Pending",
        "Delivered",
        "Failed",
    };

    private static string? NormalizeStatus(string value)
    {
        var trimmed = value.Trim();
        // Returns the set's own entry, not the caller's text, so " failed " becomes "Failed" and
        // the database filter compares exact canonical strings.
        return AllowedStatuses.FirstOrDefault(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Requeue a Failed (or stuck-Pending) row: flip to Pending, clear the
    /// backoff schedule and attempt count, and wake the deliverer. The row is
    /// still finite and will dead-letter again if it keeps failing.
    /// </summary>
    [HttpPost("outbox/{id:long}/retry")]
    public async Task<IActionResult> Retry(long id, CancellationToken ct)
    {
        var row = await _db.WebhookOutbox.FirstOrDefaultAsync(w => w.WebhookOutboxId == id, ct);
        if (row is null)
        {
            return NotFound();
        }
        // Any status other than Delivered is accepted, so an already-Pending row is also reset and
        // rescheduled.
        if (row.Status == "Delivered")
        {
            return BadRequest(new { error = "This webhook was already delivered." });
        }

        // Resetting AttemptCount to zero gives the row a full fresh retry budget, and
        // NextAttemptAt set to now makes it due at once instead of waiting out the old backoff.
        row.Status = "Pending";
        row.AttemptCount = 0;
        row.NextAttemptAt = DateTime.UtcNow;
        row.LastError = null;
        // Saved before the audit record and the wake call, so the deliverer woken below reads the
        // row as Pending.
        await _db.SaveChangesAsync(ct);

        await _audit.RecordAsync(HttpContext, "webhook.retry", id.ToString(), row.EventType, ct);
        // Resolved per request and optional: if the service is not registered the row is still
        // requeued and is picked up on the deliverer's own schedule.
        HttpContext?.RequestServices.GetService<ChatApiNotificationService>()?.WakeOutbox();
        return Ok(new { requeued = true });
    }

    /// <summary>
    /// Purge terminal rows by status. status MUST be "Delivered" or "Failed" —
    /// purging Pending (queued/retrying) rows would silently destroy in-flight
    /// deliveries, so it is not a valid target.
    /// </summary>
    [HttpPost("outbox/purge")]
    public async Task<IActionResult> Purge([FromQuery] string status, CancellationToken ct)
    {
        // A missing status is treated as empty and falls through to the 400 below.
        string normalized = (status ?? string.Empty).Trim();
        if (string.Equals(normalized, "Delivered", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "Delivered";
        }
        else if (string.Equals(normalized, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "Failed";
        }
        else
        {
            return BadRequest(new { error = "status must be 'Delivered' or 'Failed'." });
        }

        // ExecuteDeleteAsync runs a single set-based DELETE on the database without loading rows,
        // and returns the number deleted, which is zero when nothing matches.
        var deleted = await _db.WebhookOutbox
            .Where(w => w.Status == normalized)
            .ExecuteDeleteAsync(ct);

        // The audit target is the status and the detail carries the row count, since individual
        // ids are not known after a bulk delete.
        await _audit.RecordAsync(HttpContext, "webhook.purge", normalized, $"deleted={deleted}", ct);
        return Ok(new { deleted });
    }
}
