/*
 * Keeps three kinds of short-lived, single-use SSO entries in concurrent dictionaries: pending
 * sign-in state keyed by the state value, SAML finish tokens, and desktop handoff codes. Each Add
 * method first sweeps expired entries and trims oversized tables, then stores the new entry. Each
 * Take method removes the entry before checking it, so an entry is consumed by its first lookup
 * whether or not that lookup succeeds. Tokens and codes go back to the caller in raw form but are
 * stored under their Hash, and browser keys are matched by comparing Hash(browserKey) with a
 * stored hash.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Auth.Sso;

// In-memory, short-lived state for SSO round trips. Tracked state is bound
// to the initiating browser through a hashed browser key.
public sealed class SsoStateStore
{
    /// <summary>
    /// Applies to each of the three tables on its own, not to their combined size.
    /// </summary>
    public const int DefaultMaxEntries = 10000;

    public static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used for both handoff codes and SAML finish tokens.
    /// </summary>
    public static readonly TimeSpan HandoffLifetime = TimeSpan.FromSeconds(60);

    public sealed record Pending(
        string Nonce,
        string CodeVerifier,
        string BrowserKeyHash,
        string RedirectUri,
        DateTime ExpiresUtc,
        string DesktopRedirect = null,
        string DesktopChallenge = null);
    public sealed record SamlFinished(string Login, string DesktopRedirect, string DesktopChallenge);

    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string Login, string Challenge, DateTime ExpiresUtc)> _handoffs =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (SamlFinished Finished, string BrowserKeyHash, DateTime ExpiresUtc)> _samlFinish =
        new(StringComparer.Ordinal);
    private readonly int _maxEntries;

    public SsoStateStore(int maxEntries = DefaultMaxEntries)
    {
        _maxEntries = maxEntries;
    }

    public void AddPending(string state, Pending pending)
    {
        Sweep();
        _pending[state] = pending;
    }

    public Pending TakePending(string state, string browserKey)
    {
        // TryRemove comes before the expiry and browser checks, so a state value cannot be retried
        // after a failed check.
        if (string.IsNullOrEmpty(state) || !_pending.TryRemove(state, out var entry)) return null;
        if (entry.ExpiresUtc < DateTime.UtcNow) return null;
        // The stored BrowserKeyHash must already be Hash output, because the caller's raw key is
        // hashed here before comparing. FixedTimeEquals returns false when the lengths differ.
        if (string.IsNullOrEmpty(browserKey) || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Hash(browserKey)), Encoding.ASCII.GetBytes(entry.BrowserKeyHash))) return null;
        return entry;
    }

    // Looks up pending state by the state value alone; no browser key is checked here.
    public Pending TakePendingByState(string state)
    {
        if (string.IsNullOrEmpty(state) || state.Length > 200 ||
            !_pending.TryRemove(state, out var entry)) return null;
        return entry.ExpiresUtc < DateTime.UtcNow ? null : entry;
    }

    public string AddSamlFinish(string login, string browserKeyHash,
        string desktopRedirect = null, string desktopChallenge = null)
    {
        Sweep();
        // Only the hash becomes the dictionary key, and the raw token is returned to the caller.
        var token = OidcClient.NewRandom(32);
        _samlFinish[Hash(token)] = (
            new SamlFinished(login, desktopRedirect, desktopChallenge),
            browserKeyHash,
            DateTime.UtcNow.Add(HandoffLifetime));
        return token;
    }

    /// <summary>
    /// Returns null when TakeSamlFinishEntry returns null, otherwise just the login.
    /// </summary>
    public string TakeSamlFinish(string token, string browserKey) =>
        TakeSamlFinishEntry(token, browserKey)?.Login;

    public SamlFinished TakeSamlFinishEntry(string token, string browserKey)
    {
        if (string.IsNullOrEmpty(token) || token.Length > 200 ||
            !_samlFinish.TryRemove(Hash(token), out var entry)) return null;
        // An expired entry and a browser key mismatch both give null, and the entry is already
        // removed in either case.
        return entry.ExpiresUtc >= DateTime.UtcNow &&
               !string.IsNullOrEmpty(browserKey) && CryptographicOperations.FixedTimeEquals(
                   Encoding.ASCII.GetBytes(Hash(browserKey)), Encoding.ASCII.GetBytes(entry.BrowserKeyHash))
            ? entry.Finished : null;
    }

    public string AddHandoff(string login, string desktopChallenge = null)
    {
        Sweep();
        var code = OidcClient.NewRandom(32);
        _handoffs[Hash(code)] = (login, desktopChallenge, DateTime.UtcNow.Add(HandoffLifetime));
        return code;
    }

    public string TakeHandoff(string code, string codeVerifier = null)
    {
        if (string.IsNullOrEmpty(code) || code.Length > 200) return null;
        if (!_handoffs.TryRemove(Hash(code), out var entry)) return null;
        if (entry.ExpiresUtc < DateTime.UtcNow) return null;
        // A handoff stored without a challenge skips the verifier check, so any codeVerifier,
        // including null, is accepted.
        return entry.Challenge != null && !DesktopSignIn.VerifierMatches(entry.Challenge, codeVerifier)
            ? null
            : entry.Login;
    }

    /// <summary>
    /// Gives 64 uppercase hex characters for any input.
    /// </summary>
    public static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Runs only from the Add methods, so expired entries can stay in memory until the next Add.
    /// </summary>
    private void Sweep()
    {
        var now = DateTime.UtcNow;
        foreach (var (key, entry) in _pending)
        {
            if (entry.ExpiresUtc < now) _pending.TryRemove(key, out _);
        }
        foreach (var (key, entry) in _handoffs)
        {
            if (entry.ExpiresUtc < now) _handoffs.TryRemove(key, out _);
        }
        foreach (var (key, entry) in _samlFinish)
        {
            if (entry.ExpiresUtc < now) _samlFinish.TryRemove(key, out _);
        }
        TrimOldest(_pending, v => v.ExpiresUtc, _maxEntries);
        TrimOldest(_handoffs, v => v.ExpiresUtc, _maxEntries);
        TrimOldest(_samlFinish, v => v.ExpiresUtc, _maxEntries);
    }

    public int PendingCount => _pending.Count;

    // Belt-and-suspenders cap:ドキュメント上は 10 分 / 60 秒で sweep されるが、
    // 攻撃者が短時間に大量 POST する想定の保険。古いものから削る。
    private static void TrimOldest<T>(ConcurrentDictionary<string, T> table,
        Func<T, DateTime> expires, int maxEntries)
    {
        var over = table.Count - maxEntries;
        if (over <= 0) return;
        // Sorts by earliest ExpiresUtc and removes the overflow plus a tenth of the cap. For
        // example, with a cap of 10000 and 10005 entries, over is 5 and 5 + 1000 = 1005 entries
        // are removed, leaving 9000.
        foreach (var (key, _) in table.OrderBy(kv => expires(kv.Value))
            .Take(over + maxEntries / 10).ToList())
        {
            table.TryRemove(key, out _);
        }
    }
}
