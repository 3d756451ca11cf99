using System.Security.Cryptography;
using System.Text;

namespace SelriTo.Web.Auth.Sso;

/// <summary>
/// Sign-in from the desktop client through the configured identity provider.
///
/// <para>The flow is <b>authorization code with PKCE</b> (RFC 7636): the client
/// generates a fresh verifier per sign-in and holds it only in memory while the
/// browser is away, and the result is returned to a loopback redirect on the
/// client's own machine.</para>
/// </summary>
public static class DesktopSignIn
{
    public const int MaxRedirectLength = 200;

    /// <summary>
    /// Accepts only a loopback redirect on this machine. Returns null for anything
    /// else, and rebuilds the string rather than echoing it.
    /// </summary>
    public static string? NormalizeRedirect(string? raw)
    {
        // The length is checked before trimming, so surrounding whitespace counts toward the 200.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaxRedirectLength) return null;
        raw = raw.Trim();

        // ASCII, printable only: this is embedded into a redirect URI further down, and a
        // control character or whitespace there is how one of these goes wrong.
        if (raw.Any(c => c <= ' ' || c == '\\' || c > '~')) return null;
        // Checked on the raw text because Uri removes dot segments while parsing, and the rebuilt
        // path would no longer show them.
        if (raw.Contains("/.", StringComparison.Ordinal)) return null;

        // Only plain http is accepted; https and every other scheme are refused.
        if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return null;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp || !string.IsNullOrEmpty(uri.UserInfo)) return null;
        // The raw string is checked as well as the parsed parts, so any '?' or '#' is refused.
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || raw.Contains('?') || raw.Contains('#'))
            return null;

        // Scheme's own default means "no port named" whether or not one was typed, and
        // the client must always name one. A bare `http://127.0.0.1` that came back
        // anyway would be sent to port 80, which is not something the client listens on.
        if (uri.IsDefaultPort && !HasExplicitPort(raw)) return null;
        if (uri.Port is < 1 or > 65535) return null;

        // A reviewable allowlist rather than an IP-range computation: 127.0.0.0/8
        // is not one entry, and `localhost` has to be listed anyway because it is what
        // the client's UI says and resolves through the hosts file.
        var host = uri.Host.ToLowerInvariant();
        // Uri.Host keeps the brackets on IPv6 literals, hence "[::1]". Any other address,
        // including other 127.x addresses, is refused.
        if (host != "127.0.0.1" && host != "[::1]" && host != "localhost")
            return null;

        var path = uri.AbsolutePath;
        if (path.Length > 100 || path.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_')))
            return null;
        if (path.Contains("..", StringComparison.Ordinal)) return null;

        return $"http://{host}:{uri.Port}{path}";
    }

    /// <summary>
    /// Whether the typed port was the scheme's default or just absent — the one thing
    /// <see cref="Uri.Port"/> cannot tell apart.
    /// </summary>
    private static bool HasExplicitPort(string raw)
    {
        var rest = raw["http://".Length..];
        // The authority is everything before the first '/' after the scheme.
        var authority = rest.Split('/')[0];
        var colon = authority.LastIndexOf(':');
        return colon > 0 && colon > authority.LastIndexOf(']') && colon < authority.Length - 1;
    }

    /// <summary>
    /// Whether a string has the shape of an S256 PKCE challenge: 43 unpadded,
    /// URL-safe base64 characters.
    /// </summary>
    public static bool IsValidChallenge(string? challenge) =>
        challenge is { Length: 43 } && challenge.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>The S256 challenge of a verifier — RFC 7636 §4.2, unpadded and URL-safe.</summary>
    public static string ChallengeFor(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Whether the verifier produces the given challenge, compared in constant time.
    /// </summary>
    public static bool VerifierMatches(string challenge, string verifier)
    {
        // The verifier must be 43 to 128 characters; anything outside that range is rejected
        // before hashing.
        if (string.IsNullOrEmpty(verifier) || verifier.Length is < 43 or > 128) return false;
        // ChallengeFor always yields 43 characters: 32 SHA-256 bytes are 44 base64 characters
        // including one '=' pad. FixedTimeEquals returns false at once when the lengths differ, so
        // the timing is constant only for equal-length inputs.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(ChallengeFor(verifier)),
            Encoding.ASCII.GetBytes(challenge));
    }

    /// <summary>
    /// The redirect that ends a sign-in: the value travels on the query, escaped with
    /// <see cref="Uri.EscapeDataString"/>.
    /// </summary>
    public static string Return(string redirect, string key, string value) =>
        $"{redirect}?{key}={Uri.EscapeDataString(value)}";
}
