using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Admin CRUD for the IP access-block list. A "block" is an IPv4 address or a CIDR range
/// (e.g. 10.0.0.0/8, or 203.0.113.7 for a single host) that the portal will refuse to serve.
/// The block cache in <see cref="SelriTo.Web.Legacy.SupportCustomerMiddleware"/> is invalidated
/// after every change here so a new block applies right away.
/// </summary>
[ApiController]
[Route("api/v1/ip-blocks")]
[Authorize]
public class IpBlocksController : ControllerBase
{
    private const int MaxReasonLength = 255;

    private readonly IIpBlockRepository _repo;
    private readonly AuditLogService _audit;

    public IpBlocksController(IIpBlockRepository repo, AuditLogService audit)
    {
        _repo = repo;
        _audit = audit;
    }

    // ---- List ----

    [HttpGet]
    [Authorize(Policy = "perm:ipblocks.manage")]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        var blocks = await _repo.GetAllAsync(ct);
        // Expired rows are still listed. isExpired is computed against the clock on each request.
        return Ok(blocks.Select(b => new
        {
            b.IpBlockId,
            b.Pattern,
            b.Reason,
            b.CreatedBy,
            b.CreatedAt,
            b.ExpiresAt,
            isExpired = b.ExpiresAt.HasValue && b.ExpiresAt.Value < DateTime.UtcNow
        }));
    }

    // ---- Create ----

    public record UpsertRequest(string Pattern, string? Reason = null, DateTime? ExpiresAt = null);

    [HttpPost]
    [Authorize(Policy = "perm:ipblocks.manage")]
    public async Task<IActionResult> Create([FromBody] UpsertRequest req, CancellationToken ct)
    {
        if (req is null)
        {
            return BadRequest(new { error = "Request body is required." });
        }
        if (string.IsNullOrWhiteSpace(req.Pattern))
        {
            return BadRequest(new { error = "Pattern is required (an IPv4 address or CIDR like 10.0.0.0/8)." });
        }

        var pattern = req.Pattern.Trim();
        if (!IpBlockMatcher.IsValidPattern(pattern))
        {
            return BadRequest(new { error = $"'{pattern}' is not a valid IPv4 address or CIDR." });
        }

        var reason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim();
        if (reason?.Length > MaxReasonLength)
        {
            return BadRequest(new { error = "Reason is too long." });
        }

        // A one-minute grace lets an expiry set to "now" on the client still pass after request
        // latency or slight clock drift. Later values always pass.
        if (req.ExpiresAt is { } exp && exp < DateTime.UtcNow.AddMinutes(-1))
        {
            return BadRequest(new { error = "ExpiresAt cannot be in the past." });
        }

        // Reject exact-duplicate active patterns early so the admin gets a clear message
        // instead of silently creating a redundant row.
        var now = DateTime.UtcNow;
        var active = await _repo.GetActiveAsync(now, ct);
        // Only textually equal patterns, ignoring case, count as duplicates. Overlapping ranges or
        // other spellings of the same range are not compared.
        if (active.Any(b => string.Equals(b.Pattern, pattern, StringComparison.OrdinalIgnoreCase)
                           && (!b.ExpiresAt.HasValue || b.ExpiresAt.Value >= now)))
        {
            return Conflict(new { error = $"An active IP block for '{pattern}' already exists." });
        }

        // Falls back to the identity name when there is no NameIdentifier claim. It stays null if
        // neither is present.
        var createdBy = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)
                        ?? User.Identity?.Name;

        var entity = new SelriTo.Core.Domain.IpBlock
        {
            Pattern = pattern,
            Reason = reason,
            CreatedBy = createdBy,
            ExpiresAt = req.ExpiresAt,
        };
        // Persist first, then invalidate the cache, so the next lookup reloads with the new row.
        // The audit runs last, so if it fails the block is already in effect.
        await _repo.AddAsync(entity, ct);
        SelriTo.Web.Legacy.SupportCustomerMiddleware.InvalidateIpBlockCache();
        await _audit.RecordAsync(HttpContext, "ipblock.create", pattern, reason, ct);
        return Ok(new { success = true, ipBlockId = entity.IpBlockId });
    }

    // ---- Delete ----

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "perm:ipblocks.manage")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // Loaded before deleting so the audit entry can still record the removed pattern.
        var existing = await _repo.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return NotFound();
        }

        await _repo.DeleteAsync(id, ct);
        SelriTo.Web.Legacy.SupportCustomerMiddleware.InvalidateIpBlockCache();
        await _audit.RecordAsync(HttpContext, "ipblock.delete", existing.Pattern, null, ct);
        return NoContent();
    }
}

/// <summary>
/// Pattern matching for IP block entries. Patterns are either a single IPv4 address
/// (10.1.2.3) or a standard IPv4 CIDR range (10.0.0.0/8).
/// </summary>
public static class IpBlockMatcher
{
    /// <summary>True if the string is a valid IPv4 address or IPv4 CIDR.</summary>
    public static bool IsValidPattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;

        var slash = pattern.IndexOf('/');
        var addrPart = slash < 0 ? pattern : pattern[..slash];
        if (!IPAddress.TryParse(addrPart, out var addr)) return false;
        if (addr.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        if (slash < 0)
        {
            // Plain IPv4 address.
            return true;
        }

        // CIDR: prefix length must be 0..32.
        return int.TryParse(pattern.AsSpan(slash + 1), out var len) && len is >= 0 and <= 32;
    }

    /// <summary>True if <paramref name="clientIp"/> falls inside <paramref name="pattern"/>.</summary>
    public static bool Matches(string pattern, string clientIp)
    {
        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrWhiteSpace(clientIp)) return false;
        if (!IPAddress.TryParse(clientIp, out var ip)) return false;
        // IPv6 clients, including IPv4-mapped forms, never match any pattern.
        if (ip.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var slash = pattern.IndexOf('/');
        if (slash < 0)
        {
            // Plain IP comparison.
            return IPAddress.TryParse(pattern.Trim(), out var patternIp) && patternIp.Equals(ip);
        }

        // CIDR comparison: compare the leading prefix bits of both addresses.
        if (!IPAddress.TryParse(pattern.AsSpan(0, slash), out var cidrIp))
        {
            return false;
        }

        if (!int.TryParse(pattern.AsSpan(slash + 1), out var prefix) || prefix is < 0 or > 32)
        {
            return false;
        }

        var ipBytes = ip.GetAddressBytes();
        var cidrBytes = cidrIp.GetAddressBytes();

        // Example: /20 gives fullBytes 2 and remainBits 4. The first two bytes must be equal, then
        // the top 4 bits of the third byte. /32 returns before indexing past byte 3. /0 matches
        // every IPv4 address.
        var fullBytes = prefix / 8;
        var remainBits = prefix % 8;
        for (var i = 0; i < fullBytes; i++)
        {
            if (ipBytes[i] != cidrBytes[i]) return false;
        }
        if (remainBits == 0) return true;

        // The byte cast drops the bits shifted past 8, so 0xFF << 4 = 0xFF0 becomes the mask 0xF0.
        var mask = (byte)(0xFF << (8 - remainBits));
        return (ipBytes[fullBytes] & mask) == (cidrBytes[fullBytes] & mask);
    }
}
