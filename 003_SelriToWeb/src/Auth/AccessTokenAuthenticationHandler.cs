using System.Security.Claims;
using System.Text.Encodings.Web;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SelriTo.Web.Auth;

/// <summary>
/// Validates <c>Authorization: Bearer</c> requests carrying a personal access token (a value that
/// starts with <c>zat_</c>). Any other header, such as a bearer JWT, gets "no result" so the other
/// schemes can handle it.
/// </summary>
public sealed class AccessTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>How stale the recorded <c>LastUsedAt</c> may get before it is refreshed; one statement
    /// per request would be silly for a token that is used a lot.</summary>
    private static readonly TimeSpan TouchEvery = TimeSpan.FromMinutes(1);

    public AccessTokenAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string header = Request.Headers.Authorization.ToString();
        // The prefix test includes the scheme, so only a bearer value starting with zat_ is
        // claimed; a lower-case "bearer" or any other token falls through to the other schemes as
        // no result.
        if (!header.StartsWith("Bearer zat_", StringComparison.Ordinal))
            return AuthenticateResult.NoResult();

        // The slice drops the scheme name, and the trim removes stray whitespace before the value
        // is hashed and looked up.
        string raw = header["Bearer ".Length..].Trim();
        // Anything over 100 characters is refused before hashing or a repository call.
        if (raw.Length > 100)
            return AuthenticateResult.Fail("Malformed access token.");

        var repo = Context.RequestServices.GetRequiredService<IAccessTokenRepository>();
        // Lookup is by hash of the raw value, so the repository never receives the token text
        // itself.
        ApiAccessToken? token = await repo.GetByHashAsync(AccessTokens.Hash(raw), Context.RequestAborted);
        DateTime now = DateTime.UtcNow;
        if (token == null || !AccessTokens.IsUsable(token, now))
            return AuthenticateResult.Fail("The access token is unknown, revoked or expired.");

        // A null PasswordHash in the owner's state is read as the owner no longer existing.
        var state = await SessionBinding.GetStateAsync(Context.RequestServices, token.LoginName, Context.RequestAborted);
        if (state.PasswordHash == null)
            return AuthenticateResult.Fail("The access token's owner no longer exists.");

        // Agents' tokens are refused while single sign-on is required; administrators' are not.
        bool ssoRequired = !state.IsAdmin && await AccessTokens.SsoRequiredAsync(Context.RequestServices, Context.RequestAborted);
        // Only the three listed outcomes change the flow; any other result of CheckBinding falls
        // through and the token is accepted.
        switch (AccessTokens.CheckBinding(token, state, ssoRequired))
        {
            case AccessTokens.Binding.PasswordChanged:
                return AuthenticateResult.Fail("The access token was issued before its owner's password changed.");

            case AccessTokens.Binding.SsoRequired:
                return AuthenticateResult.Fail("Single sign-on is required: access tokens of agents do not work while it is.");

            // Binding happens before the ticket is issued, so this request already runs under the
            // adopted fingerprint.
            case AccessTokens.Binding.Bind:
                // Pre-binding token: adopt the current password's fingerprint so a later change of
                // password cuts it off.
                await repo.BindPasswordAsync(token.TokenId, PasswordFingerprint.Of(state.PasswordHash), Context.RequestAborted);
                break;
        }

        // Best effort: failing to record last use must not fail an otherwise valid request.
        if (token.LastUsedAt == null || now - token.LastUsedAt.Value > TouchEvery)
        {
            // Cancellation is rethrown so an aborted request stops here; any other failure is only
            // logged at debug level.
            try
            {
                await repo.TouchAsync(token.TokenId, now, ClientIp.GetOrNull(Context), Context.RequestAborted);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.LogDebug(ex, "Could not record access token use");
            }
        }

        // The name claim and the name claim type are both the login name; rights come from the
        // owner's current state below, not from the token.
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, token.LoginName),
            new Claim(ClaimTypes.Name, token.LoginName),
            new Claim("zat_scope", token.Scope),
            new Claim("zat_id", token.TokenId.ToString()),
        }, "zat", ClaimTypes.Name, ClaimTypes.Role);
        SessionBinding.ApplyCurrentRights(identity, state);

        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), "zat"));
    }

    /// <summary>
    /// Every challenge sends the same body, whichever reason made authentication fail.
    /// </summary>
    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
        await Response.WriteAsJsonAsync(new { error = "The access token is unknown, revoked or expired." });
    }
}
