/*
 * Declares the storage operations for API access tokens. Tokens are looked up by hash or id or
 * listed for an optional login name; they can be added, counted as active, revoked one at a time
 * or all for a login, stamped with use time and IP, and bound to a password fingerprint.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IAccessTokenRepository
{
    Task<ApiAccessToken?> GetByHashAsync(string tokenHash, CancellationToken ct = default);
    Task<IReadOnlyList<ApiAccessToken>> ListAsync(string? loginName, CancellationToken ct = default);
    Task<ApiAccessToken?> GetByIdAsync(int tokenId, CancellationToken ct = default);
    Task<ApiAccessToken> AddAsync(ApiAccessToken token, CancellationToken ct = default);
    /// <summary>
    /// Each time-dependent operation takes the current UTC instant from the caller.
    /// </summary>
    Task<int> CountActiveAsync(string loginName, DateTime nowUtc, CancellationToken ct = default);
    Task<int> RevokeAsync(int tokenId, DateTime nowUtc, CancellationToken ct = default);
    Task<int> RevokeAllForAsync(string loginName, DateTime nowUtc, CancellationToken ct = default);
    Task<int> TouchAsync(int tokenId, DateTime nowUtc, string? ip, CancellationToken ct = default);
    Task<int> BindPasswordAsync(int tokenId, string fingerprint, CancellationToken ct = default);
}
