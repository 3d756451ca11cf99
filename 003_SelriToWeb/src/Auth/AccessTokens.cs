using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using SelriTo.Core.Domain;
using SelriTo.Web.Auth.Sso;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Http;

namespace SelriTo.Web.Auth;

/// <summary>
/// Conventions for personal access tokens, in one place so the issuance endpoint, the authentication
/// scheme and the audit trail all agree on what a token is and where it may be used.
/// </summary>
public static class AccessTokens
{
    /// <summary>The authentication scheme a token signs in under.</summary>
    public const string Scheme = "zat";

    /// <summary>Prefix every token value starts with.</summary>
    public const string TokenPrefix = "zat_";

    /// <summary>Claim carrying a token's scope, so request handlers can tell a copilot from a reader.</summary>
    public const string ScopeClaim = "zat_scope";

    /// <summary>Claim carrying the row id, for attribution in audit logs and SignalR connection maps.</summary>
    public const string TokenIdClaim = "zat_id";

    /// <summary>Read-only access to the admin API.</summary>
    public const string ReadScope = "read";

    /// <summary>Full control of the admin API.</summary>
    public const string WriteScope = "write";

    /// <summary>Most live tokens one agent may hold at once.</summary>
    public const int MaxActivePerAgent = 25;

    public const int MaxNameLength = 100;

    /// <summary>Whether the request carries a bearer token rather than a session cookie.</summary>
    public static bool IsAccessTokenRequest(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        // Case-sensitive and requires the "zat_" prefix, so other bearer tokens are not treated as
        // access tokens.
        return header.StartsWith("Bearer " + TokenPrefix, StringComparison.Ordinal);
    }

    /// <summary>Create a fresh token value. Shown to its creator once, and stored only as a hash.</summary>
    public static string NewToken()
    {
        // 62 symbols over 40 positions gives about 40 × log2(62) ≈ 238 bits, the figure the Hash
        // remarks rely on.
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        Span<char> body = stackalloc char[40];
        // GetInt32 draws uniformly from the cryptographic generator, so no character is favoured
        // the way a modulo of a random byte would favour some.
        for (var i = 0; i < body.Length; i++) body[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        return TokenPrefix + new string(body);
    }

    /// <summary>
    /// SHA-256 of the token. Appropriate rather than a password hash because the token carries 238 bits of
    /// entropy: there is nothing to brute-force and a server-side lookup must be fast enough for every
    /// authenticated API call.
    /// </summary>
    public static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>First characters of the token, enough to recognise it in a list without revealing it.</summary>
    public static string PrefixOf(string token) => token.Length <= 12 ? token : token[..12];

    /// <summary>Whether a token row still grants access right now.</summary>
    public static bool IsUsable(ApiAccessToken token, DateTime nowUtc) =>
        token.RevokedAt == null && (token.ExpiresAt == null || token.ExpiresAt > nowUtc);

    /// <summary>
    /// Paths a token may never reach: minting or revoking tokens, sign-in settings, push subscriptions
    /// and the live sockets. A copilot must not be able to hand itself a longer-lived credential.
    /// </summary>
    public static bool IsForbiddenPath(PathString path) =>
        path.StartsWithSegments("/api/v1/access-tokens", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/api/v1/auth", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/api/v1/agents/me", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/api/v1/sso", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/api/v1/push", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/hubs", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the principal signed in with a personal access token.</summary>
    public static bool IsAccessToken(ClaimsPrincipal? user) =>
        user?.FindFirst(ScopeClaim) != null
        || (user?.Identities.Any(i => i.IsAuthenticated && i.AuthenticationType == Scheme) ?? false);

    /// <summary>Whether the matched endpoint forbids token callers, with or without a scope.</summary>
    public static bool IsDeniedEndpoint(HttpContext context) =>
        context.GetEndpoint()?.Metadata.GetMetadata<DenyAccessTokensAttribute>() != null;

    /// <summary>
    /// Decide a token's credential binding from the current password state and sign-in policy. A token
    /// whose recorded fingerprint no longer matches the password is refused; while the policy requires
    /// SSO, tokens of non-admin accounts are refused; an unbound token is bound on first use.
    /// </summary>
    /// <remarks>Pure, so the rules are testable without a database or an HTTP context.</remarks>
    public static Binding CheckBinding(ApiAccessToken token, SessionBinding.SessionState state, bool ssoRequired)
    {
        // The password check runs first, so a token made before a password change is refused as
        // PasswordChanged even when SSO is also required.
        if (token.PasswordFingerprint != null
            && !PasswordFingerprint.Matches(token.PasswordFingerprint, state.PasswordHash))
            return Binding.PasswordChanged;

        // Administrators keep token access under SSO-only policy.
        if (ssoRequired && !state.IsAdmin) return Binding.SsoRequired;

        return token.PasswordFingerprint == null ? Binding.Bind : Binding.Ok;
    }

    /// <summary>
    /// Whether this server's configuration bars password sign-in. Cached for thirty seconds, because every
    /// authenticated API request would otherwise cost a settings read.
    /// </summary>
    public static async Task<bool> SsoRequiredAsync(IServiceProvider services, CancellationToken ct)
    {
        // Static and shared across requests; two callers may both miss and both read settings, and
        // the later write wins.
        if (_ssoRequired.At > DateTime.UtcNow) return _ssoRequired.Required;
        var required = await SsoPolicy.PasswordSignInRefusedAsync(services, ct);
        _ssoRequired = (required, DateTime.UtcNow.AddSeconds(30));
        return required;
    }

    /// <summary>
    /// The default value has an At of DateTime.MinValue, which always counts as expired, so the
    /// first call and any call after ForgetSsoPolicy read settings.
    /// </summary>
    private static (bool Required, DateTime At) _ssoRequired;

    /// <summary>Drop the cached sign-in policy, so the next token request asks settings again.</summary>
    public static void ForgetSsoPolicy() => _ssoRequired = default;

    /// <summary>Whether the method is one of the reading verbs.</summary>
    public static bool IsReadMethod(string method) =>
        HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method);

    /// <summary>
    /// Enforce scope on every request made with a token: block reserved paths, block endpoints that opted
    /// out, and block state changes from read-only tokens.
    /// </summary>
    public static async Task EnforceLimits(HttpContext context, Func<Task> next)
    {
        // Only requests signed in with a token carry this claim; cookie sessions skip every check
        // below.
        var scope = context.User.FindFirst(ScopeClaim)?.Value;
        if (scope != null)
        {
            string? refusal = null;

            // GET /auth/me stays reachable, so a token can discover its own identity.
            var selfDescribing = HttpMethods.IsGet(context.Request.Method)
                                 && context.Request.Path.Equals("/api/v1/auth/me", StringComparison.OrdinalIgnoreCase);
            // Checks run in order and the first match wins, so a reserved path reports the path
            // message even for a write-scoped token.
            if (IsForbiddenPath(context.Request.Path) && !selfDescribing)
                refusal = "Access tokens cannot manage tokens, sign-in settings, push subscriptions or the live connection. Sign in to the dashboard for that.";
            else if (IsDeniedEndpoint(context))
                refusal = "Access tokens cannot change sign-in credentials, reveal secrets or manage administrators. Sign in to the dashboard for that.";
            else if (scope != WriteScope && !IsReadMethod(context.Request.Method))
                refusal = "This access token is read-only.";

            if (refusal != null)
            {
                // The response is written here and next is not called, so the request never
                // reaches the endpoint.
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { error = refusal, code = "token_scope" });
                return;
            }
        }

        await next();
    }

    /// <summary>Result of comparing a token against the server's current credential and sign-in policy.</summary>
    public enum Binding
    {
        /// <summary>Already bound, and the password has not changed since.</summary>
        Ok,

        /// <summary>First use: record the password's current state against this token.</summary>
        Bind,

        /// <summary>The stored fingerprint no longer matches the password.</summary>
        PasswordChanged,

        /// <summary>The sign-in policy requires SSO and the token's account is not an administrator.</summary>
        SsoRequired
    }
}
