using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>API tokens: the safe way to hand an LLM (or an assistant) narrow, time-boxed, revocable access. A token acts as the account it was issued to, scoped to read or read+write, and dies when that account's password changes.</summary>
[ApiController]
[Route("api/v1/access-tokens")]
[Authorize]
// A token can never mint, list or revoke tokens: a leaked read token must not be able to quietly mint itself a
// write token, and the web console's hard line says an LLM doesn't get token administration under any scope.
[DenyAccessTokens]
public class AccessTokensController : ControllerBase
{
    /// <summary>A "never expires" token for someone you've lost touch with is a liability, so expiry is optional but bounded when set.</summary>
    private const int MaxExpiryDays = 3650;

    private readonly IAccessTokenRepository _tokens;
    private readonly AuditLogService _audit;

    public AccessTokensController(IAccessTokenRepository tokens, AuditLogService audit)
    {
        _tokens = tokens;
        _audit = audit;
    }

    /// <summary>
    /// Falls back to "" when there is no NameIdentifier claim, so lookups find nothing for an
    /// identity without one.
    /// </summary>
    private string Me => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? "";

    /// <summary>The raw token never comes back out of this shape - it's only in the create response.</summary>
    private static object View(ApiAccessToken t, DateTime now) => new
    {
        tokenId = t.TokenId,
        loginName = t.LoginName,
        name = t.Name,
        prefix = t.Prefix,
        scope = t.Scope,
        createdAt = t.CreatedAt,
        expiresAt = t.ExpiresAt,
        lastUsedAt = t.LastUsedAt,
        lastUsedIp = t.LastUsedIp,
        revokedAt = t.RevokedAt,
        // "expired" is what makes a quiet expiry visible in the admin view without the admin having to compare two
        // timestamps themselves: without it, every token that simply ran out of time is indistinguishable from one
        // that's still live.
        status = t.RevokedAt is not null        ? "revoked"
               : t.ExpiresAt is { } exp && exp <= now ? "expired"
               : "active",
    };

    /// <summary>A user's own tokens. Admins pass all=true for the community-wide list.</summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] bool all = false, CancellationToken ct = default)
    {
        // A non-admin asking for all=true is refused outright instead of silently getting their
        // own list.
        if (all && !User.IsInRole("Admin")) return Forbid();
        var now = DateTime.UtcNow;
        var mine = await _tokens.ListAsync(all ? null : Me, ct);
        return Ok(mine.Select(t => View(t, now)));
    }

    public sealed record CreateRequest(string Name, string Scope, int? ExpiresInDays);

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateRequest request, CancellationToken ct)
    {
        // A bare {} must be caught here instead of being named "" and quietly written as a read token.
        var name = request?.Name?.Trim();
        // Control characters are refused because the name is echoed into audit details and
        // listings.
        if (string.IsNullOrEmpty(name) || name.Length > AccessTokens.MaxNameLength
                                       || name.Any(char.IsControl))
            return BadRequest(new { error = $"Give the token a name of 1-{AccessTokens.MaxNameLength} characters." });

        // A missing scope defaults to the narrower "read"; the check is case-insensitive, so
        // "Write" is accepted and stored as "write".
        var scope = (request.Scope ?? "read").Trim().ToLowerInvariant();
        if (scope != "read" && scope != "write")
            return BadRequest(new { error = "Scope must be \"read\" or \"write\"." });

        // A null ExpiresInDays means no expiry; when set, 1 to MaxExpiryDays inclusive, so a zero
        // or negative day count can't create a token that is already expired.
        if (request.ExpiresInDays is { } d && (d < 1 || d > MaxExpiryDays))
            return BadRequest(new { error = $"Expiry must be between 1 and {MaxExpiryDays} days, or left empty for none." });

        var now = DateTime.UtcNow;

        // The cap counts only active tokens as of now, so revoked and expired ones free a slot.
        // Two concurrent creates can both see 24 and both succeed, since the check and the insert
        // are separate calls.
        var active = await _tokens.CountActiveAsync(Me, now, ct);
        if (active >= AccessTokens.MaxActivePerAgent)
            return BadRequest(new { error = $"You already have {AccessTokens.MaxActivePerAgent} active tokens. Revoke one first." });

        var raw = AccessTokens.NewToken();
        // The fingerprint of the current password hash is stored with the token, which is what
        // ties the token to this password: after a password change the fingerprint no longer
        // matches.
        var hash = await SessionBinding.GetPasswordHashAsync(HttpContext.RequestServices, Me, ct);
        var saved = await _tokens.AddAsync(new ApiAccessToken
        {
            PasswordFingerprint = PasswordFingerprint.Of(hash),
            LoginName = Me,
            Name = name,
            TokenHash = AccessTokens.Hash(raw),
            Prefix = AccessTokens.PrefixOf(raw),
            Scope = scope,
            CreatedAt = now,
            ExpiresAt = request.ExpiresInDays is { } n ? now.AddDays(n) : null,
        }, ct);

        await _audit.RecordAsync(HttpContext, "access_token.create", Me, $"id={saved.TokenId} scope={scope} name={name}", ct);

        // This is the only response that carries the raw token; only its hash and prefix are
        // stored, so it can't be shown again later.
        return Ok(new { token = raw, info = View(saved, now) });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Revoke(int id, CancellationToken ct)
    {
        var token = await _tokens.GetByIdAsync(id, ct);
        // Returning 404 rather than 403 on someone else's token also keeps this from being a way to enumerate which
        // token ids exist anywhere on the server.
        if (token is null || (!User.IsInRole("Admin") && !string.Equals(token.LoginName, Me, StringComparison.OrdinalIgnoreCase)))
            return NotFound(new { error = "No such token." });

        await _tokens.RevokeAsync(id, DateTime.UtcNow, ct);
        // The audit entry names the token's owner, not the caller, so an admin revoke is filed
        // under the affected member.
        await _audit.RecordAsync(HttpContext, "access_token.revoke", token.LoginName, $"id={id} name={token.Name}", ct);
        return Ok(new { revoked = true });
    }
}
