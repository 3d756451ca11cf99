using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Auth.Sso;

/// <summary>
/// Short-lived, single-use SSO exchange state. Two tables:
///
/// * <b>pending</b> keyed by the OIDC <i>state</i> parameter, holding what must
///   round-trip through the identity provider: the nonce (replay defence), the PKCE
///   verifier (so the code can be redeemed) and the browser-key hash. Consumed by
///   the IdP callback.
/// * <b>handoff</b> keyed by a separate one-time <i>code</i> that travels only
///   browser-to-server (in a URL fragment), never through the IdP, so leaking it via
///   the IdP cannot steal the session.
///
/// Both entries are removed on first use (replay) and expire quickly; expiry is
/// checked against the current UTC time.
/// </summary>
public sealed class SsoStateStore
{
    /// <summary>
    /// ExpiresUtc is compared with DateTime.UtcNow, so it must be a UTC time.
    /// </summary>
    public sealed record Pending(string Nonce, string CodeVerifier, string BrowserKeyHash, string RedirectUri, DateTime ExpiresUtc, string? DesktopRedirect = null, string? DesktopChallenge = null);

    /// <summary>
    /// A completed SAML single logout (#843): the redirect carried out of the SLO
    /// callback, bound at logout start to the initiating browser. Consumed exactly once.
    /// </summary>
    public sealed record SamlFinished(string Login, string? DesktopRedirect, string? DesktopChallenge);

    public const int DefaultMaxEntries = 10_000;

    public static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan HandoffLifetime = TimeSpan.FromSeconds(60);

    private readonly int _maxEntries;
    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string Login, string? DesktopChallenge, DateTime ExpiresUtc)> _handoffs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (SamlFinished Finished, string BrowserKeyHash, DateTime ExpiresUtc)> _samlFinish = new(StringComparer.Ordinal);

    public SsoStateStore(int maxEntries = DefaultMaxEntries)
    {
        _maxEntries = maxEntries;
    }

    public void AddPending(string state, Pending pending)
    {
        Sweep();
        _pending[state] = pending;
    }

    /// <summary>
    /// Remove and return the pending exchange for <paramref name="state"/>, or null when
    /// unknown, already consumed, expired or bound to a different browser.
    /// </summary>
    public Pending? TakePending(string state, string? browserKey)
    {
        // The entry is removed before the expiry and browser checks, so a failed attempt still
        // uses it up and a state can never be retried.
        if (string.IsNullOrEmpty(state) || !_pending.TryRemove(state, out var pending))
            return null;

        // Strict less-than keeps an entry valid at exactly ExpiresUtc.
        if (pending.ExpiresUtc < DateTime.UtcNow)
            return null;

        // Hash yields 64 uppercase hex characters, so BrowserKeyHash must be stored in that same
        // form or this never matches. Comparing the equal-length hashes in constant time keeps
        // timing from showing how much matched.
        if (string.IsNullOrEmpty(browserKey)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Hash(browserKey)),
                Encoding.ASCII.GetBytes(pending.BrowserKeyHash)))
        {
            return null;
        }

        return pending;
    }

    /// <summary>Remove and return the pending entry for a provider state (SLO correlation).</summary>
    public Pending? TakePendingByState(string state)
    {
        // Unlike TakePending, no browser binding is checked here. The entry is still consumed on
        // first lookup.
        if (string.IsNullOrEmpty(state) || state.Length > 200 || !_pending.TryRemove(state, out var pending))
            return null;
        return pending.ExpiresUtc < DateTime.UtcNow ? null : pending;
    }

    /// <summary>Stash a completed SAML logout (#843) for the one-time status endpoint.</summary>
    public string AddSamlFinish(string login, string browserKeyHash, string? desktopRedirect = null, string? desktopChallenge = null)
    {
        Sweep();
        var token = OidcClient.NewRandom(32);
        // Only the token's hash is kept as the key, so the stored table holds nothing redeemable.
        // The raw token goes back to the caller once.
        _samlFinish[Hash(token)] = (new SamlFinished(login, desktopRedirect, desktopChallenge), browserKeyHash, DateTime.UtcNow.Add(HandoffLifetime));
        return token;
    }

    /// <summary>Redeem a completed SAML logout's login (one-time, browser-bound).</summary>
    public string? TakeSamlFinish(string token, string? browserKey)
        => TakeSamlFinishEntry(token, browserKey)?.Login;

    /// <summary>Redeem a completed SAML logout entry incl. the desktop-return fields (one-time, browser-bound).</summary>
    public SamlFinished? TakeSamlFinishEntry(string token, string? browserKey)
    {
        if (string.IsNullOrEmpty(token) || token.Length > 200
            || !_samlFinish.TryRemove(Hash(token), out var entry))
            return null;
        if (entry.ExpiresUtc < DateTime.UtcNow || string.IsNullOrEmpty(browserKey))
            return null;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(browserKey)),
            Encoding.ASCII.GetBytes(entry.BrowserKeyHash)) ? entry.Finished : null;
    }

    /// <summary>Stash a completed login behind a fresh single-use, browser-independent code.</summary>
    public string AddHandoff(string login, string? desktopChallenge = null)
    {
        Sweep();
        var code = OidcClient.NewRandom(32);
        _handoffs[Hash(code)] = (login, desktopChallenge, DateTime.UtcNow.Add(HandoffLifetime));
        return code;
    }

    /// <summary>
    /// Redeem a handoff code into its username (one-time). Desktop codes must also
    /// present the PKCE verifier whose challenge was registered in /authorize.
    /// </summary>
    public string? TakeHandoff(string code, string? codeVerifier = null)
    {
        // The length cap bounds the hashing work for oversized input before any lookup.
        if (string.IsNullOrEmpty(code) || code.Length > 200)
            return null;

        if (!_handoffs.TryRemove(Hash(code), out var entry))
            return null;

        if (entry.ExpiresUtc < DateTime.UtcNow)
            return null;

        // A null challenge marks a browser code, which is redeemed without a verifier.
        if (entry.DesktopChallenge != null && !DesktopSignIn.VerifierMatches(entry.DesktopChallenge, codeVerifier))
            return null;

        return entry.Login;
    }

    public static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Runs on every add. It drops expired entries from all three tables, then caps each one, at
    /// the cost of a full scan per add.
    /// </summary>
    private void Sweep()
    {
        var now = DateTime.UtcNow;
        foreach (var (key, value) in _pending)
            if (value.ExpiresUtc < now)
                _pending.TryRemove(key, out _);
        foreach (var (key, value) in _handoffs)
            if (value.ExpiresUtc < now)
                _handoffs.TryRemove(key, out _);
        foreach (var (key, value) in _samlFinish)
            if (value.ExpiresUtc < now)
                _samlFinish.TryRemove(key, out _);

        TrimOldest(_pending, v => v.ExpiresUtc, _maxEntries);
        TrimOldest(_handoffs, v => v.ExpiresUtc, _maxEntries);
        TrimOldest(_samlFinish, v => v.ExpiresUtc, _maxEntries);
    }

    private static void TrimOldest<T>(ConcurrentDictionary<string, T> table, Func<T, DateTime> expires, int maxEntries)
    {
        var overflow = table.Count - maxEntries;
        if (overflow <= 0)
            return;

        // Removes the overflow plus a tenth of the cap, earliest expiry first, so the following
        // adds stay under the cap instead of sorting the table again each time. With the default
        // 10,000 and 10,005 entries, 1,005 go. A cap under 10 gets no extra room.
        foreach (var (key, _) in table.OrderBy(kv => expires(kv.Value)).Take(overflow + maxEntries / 10).ToList())
            table.TryRemove(key, out _);
    }

    public int PendingCount => _pending.Count;
}
