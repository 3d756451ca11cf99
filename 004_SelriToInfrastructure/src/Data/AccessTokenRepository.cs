/*
 * Stores, looks up and updates API access token rows through an Entity Framework Core context.
 * Every method that returns a token hands back an untracked instance. Revocation, last-use
 * recording and password binding run as single UPDATE statements in the database without loading
 * entities. Each update returns its affected row count, so a caller can tell whether a row
 * matched.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class AccessTokenRepository : IAccessTokenRepository
{
    private readonly SelriToDbContext _db;
    public AccessTokenRepository(SelriToDbContext db) { _db = db; }

    public Task<ApiAccessToken?> GetByHashAsync(string tokenHash, CancellationToken ct = default)
        => _db.ApiAccessTokens.AsNoTracking().FirstOrDefaultAsync(t => t.TokenHash == tokenHash, ct);

    /// <summary>
    /// A null loginName skips the filter and lists every token, newest first.
    /// </summary>
    public async Task<IReadOnlyList<ApiAccessToken>> ListAsync(string? loginName, CancellationToken ct = default)
        => await _db.ApiAccessTokens.AsNoTracking()
                    .Where(t => loginName == null || t.LoginName == loginName)
                    .OrderByDescending(t => t.CreatedAt)
                    .ToListAsync(ct);

    public Task<ApiAccessToken?> GetByIdAsync(int tokenId, CancellationToken ct = default)
        => _db.ApiAccessTokens.AsNoTracking().FirstOrDefaultAsync(t => t.TokenId == tokenId, ct);

    public async Task<ApiAccessToken> AddAsync(ApiAccessToken token, CancellationToken ct = default)
    {
        _db.ApiAccessTokens.Add(token);
        await _db.SaveChangesAsync(ct);
        // Detaching makes the result untracked like the lookups return, so later edits to it are
        // not written by another SaveChangesAsync on this context.
        _db.Entry(token).State = EntityState.Detached;  // return detached
        return token;
    }

    /// <summary>
    /// A token counts as active only if it is unrevoked and its expiry is absent or strictly later
    /// than nowUtc; one expiring exactly at nowUtc is not counted.
    /// </summary>
    public Task<int> CountActiveAsync(string loginName, DateTime nowUtc, CancellationToken ct = default)
        => _db.ApiAccessTokens.CountAsync(t => t.LoginName == loginName
                                            && t.RevokedAt == null
                                            && (t.ExpiresAt == null || t.ExpiresAt > nowUtc), ct);

    /// <summary>Revoking an already revoked token keeps its first revocation time.</summary>
    public Task<int> RevokeAsync(int tokenId, DateTime nowUtc, CancellationToken ct = default)
        => _db.ApiAccessTokens.Where(t => t.TokenId == tokenId && t.RevokedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.RevokedAt, nowUtc), ct);

    /// <summary>
    /// Already revoked tokens are skipped, so the returned count covers only tokens revoked by this
    /// call.
    /// </summary>
    public Task<int> RevokeAllForAsync(string loginName, DateTime nowUtc, CancellationToken ct = default)
        => _db.ApiAccessTokens.Where(t => t.LoginName == loginName && t.RevokedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.RevokedAt, nowUtc), ct);

    /// <summary>
    /// Revoked tokens are not filtered out. A null ip overwrites any stored address, and an unknown
    /// tokenId returns 0.
    /// </summary>
    public Task<int> TouchAsync(int tokenId, DateTime nowUtc, string? ip, CancellationToken ct = default)
        => _db.ApiAccessTokens.Where(t => t.TokenId == tokenId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.LastUsedAt, nowUtc).SetProperty(t => t.LastUsedIp, ip), ct);

    /// <summary>Binds only a token not bound yet, so a concurrent first use cannot rebind it.</summary>
    public Task<int> BindPasswordAsync(int tokenId, string fingerprint, CancellationToken ct = default)
        => _db.ApiAccessTokens.Where(t => t.TokenId == tokenId && t.PasswordFingerprint == null)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.PasswordFingerprint, fingerprint), ct);
}
