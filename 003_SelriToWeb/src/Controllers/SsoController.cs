using System.Net.Http;
using System.Security.Claims;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Auth.Sso;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Single sign-on against the company's own identity provider (paid feature 17), over OpenID
/// Connect or SAML 2.0.
///
/// The OpenID Connect flow is the ordinary one:
///
///   1. The admin works out, from the identity provider, the authority URL, the client ID and
///      the client secret, fills them in on the Single sign-on page and switches it on.
///   2. Someone presses "Sign in with your company account" on the dashboard login page.
///   3. GET /api/v1/sso/oidc/start sends them to the identity provider; the provider sends them
///      back to GET /api/v1/sso/oidc/callback, which finds their account here by email and, with
///      just-in-time provisioning switched on, creates the account on first sign-in.
///   4. The callback hands off a one-time code and the browser goes to the dashboard login page
///      (a desktop app gets it on its loopback address). It does NOT come back with any tokens
///      itself - a token in the address bar is read by the browser's history, the server's
///      access log and whatever page it lands on next.
///   5. The dashboard finds the code, swaps it for the same sign-in envelope a password login
///      gets, and stores it the usual way.
///
/// The sign-on must be configured BEFORE it can be switched on; switching it on while it is
/// incomplete is refused. Password sign-in is always there, whatever the setting.
///
/// Every callback that did not complete the flow - cancelled, bad signature, nobody matching the
/// account - is audited. A sign-on that quietly stops working is otherwise impossible to diagnose.
/// </summary>
[ApiController]
[Route("api/v1/sso")]
public class SsoController : ControllerBase
{
    private const string BrowserCookie = "selrito_sso";
    private const string LoginPage = "/dashboard/login";

    private readonly ISettingsRepository _settings;
    private readonly IUserRepository _users;
    private readonly IFeatureGate _gate;
    private readonly OidcClient _oidc;
    private readonly SsoStateStore _store;
    private readonly ChannelSecretProtector _protector;
    private readonly TokenService _tokens;
    private readonly ILicenseService _license;
    private readonly AuditLogService _audit;
    private readonly ILogger<SsoController> _logger;

    public SsoController(
        ISettingsRepository settings,
        IUserRepository users,
        IFeatureGate gate,
        OidcClient oidc,
        SsoStateStore store,
        ChannelSecretProtector protector,
        TokenService tokens,
        ILicenseService license,
        AuditLogService audit,
        ILogger<SsoController> logger)
    {
        _settings = settings;
        _users = users;
        _gate = gate;
        _oidc = oidc;
        _store = store;
        _protector = protector;
        _tokens = tokens;
        _license = license;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Both values are read on every call, so a change saved by an admin applies to the next
    /// request. An empty secret counts as "no secret" for every caller.
    /// </summary>
    private async Task<(SsoSettings Settings, string Secret)> LoadAsync(CancellationToken ct)
    {
        var settings = SsoSettings.Parse(await _settings.LoadSettingAsync("Sso.Config", ct));
        var secret = _protector.Unprotect(await _settings.LoadSettingAsync("Sso.ClientSecret", ct));
        return (settings, secret);
    }

    /// <summary>The callback address the admin registers with the identity provider.</summary>
    private string CallbackUri(SsoSettings settings) =>
        BaseUrl(settings) + "/api/v1/sso/oidc/callback";

    /// <summary>
    /// PublicBaseUrl, when set, overrides the host the request came in on. The trailing slash is
    /// trimmed so that appending a path starting with '/' never yields a double slash.
    /// </summary>
    private string BaseUrl(SsoSettings settings) =>
        (settings.PublicBaseUrl ?? $"{Request.Scheme}://{Request.Host}{Request.PathBase}").TrimEnd('/');

    /// <summary>
    /// What a sign-on button needs to know, and nothing that is not already true of an anonymous
    /// visitor. Deliberately says nothing about the error from a failed sign-in - the login page
    /// reads it out of its address bar.
    /// </summary>
    [HttpGet("public")]
    [AllowAnonymous]
    public async Task<IActionResult> Public(CancellationToken ct)
    {
        var (settings, secret) = await LoadAsync(ct);
        var active = SsoPolicy.IsActive(_gate, settings, !string.IsNullOrEmpty(secret));
        return Ok(new
        {
            enabled = active,
            displayName = active ? settings.DisplayName : null,
            requireSso = active && settings.RequireSso,
            protocol = active ? settings.Protocol : null,
            // Where the button sends the browser. The right endpoint depends on the protocol,
            // so the login page cannot be hard-wired to either.
            startUrl = active
                ? (settings.IsSaml ? "/api/v1/sso/saml/start" : "/api/v1/sso/oidc/start")
                : null,
            passwordSignInAvailable = active,
        });
    }

    [HttpGet("oidc/start")]
    [AllowAnonymous]
    public async Task<IActionResult> Start(
        [FromQuery(Name = "desktop_redirect")] string? desktopRedirect,
        [FromQuery(Name = "desktop_challenge")] string? desktopChallenge,
        CancellationToken ct)
    {
        // The desktop return is checked before anything else, so a bad loopback address is refused
        // on the dashboard login page and is never used as a redirect target.
        if (!TryDesktop(desktopRedirect, desktopChallenge, out var desktop, out var refusal))
            return refusal!;

        var (settings, secret) = await LoadAsync(ct);
        if (!SsoPolicy.IsActive(_gate, settings, !string.IsNullOrEmpty(secret)) || settings.IsSaml)
            return Fail("Single sign-on is not switched on.", desktop);

        OpenIdConnectConfiguration config;
        try
        {
            config = await _oidc.GetConfigurationAsync(settings.Authority, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "SSO discovery failed for {Authority}", settings.Authority);
            return Fail("The identity provider could not be reached. Try again, or sign in with a password if you are an administrator.", desktop);
        }

        // Every start draws fresh values. Only the hash of the browser key is stored; the raw key
        // lives only in the cookie.
        var state = OidcClient.NewRandom(32);
        var verifier = OidcClient.NewRandom(32);
        var nonce = OidcClient.NewRandom(48);
        var browserKey = OidcClient.NewRandom(32);
        var redirectUri = CallbackUri(settings);

        // The pending entry is keyed by state and lapses after PendingLifetime. The cookie's
        // MaxAge uses the same span, so both lapse together.
        _store.AddPending(state, new SsoStateStore.Pending(
            nonce, verifier, SsoStateStore.Hash(browserKey), redirectUri,
            DateTime.UtcNow.Add(SsoStateStore.PendingLifetime),
            desktop?.Redirect, desktop?.Challenge));
        // Path limits the cookie to the sign-on endpoints, so no other request carries it.
        Response.Cookies.Append(BrowserCookie, browserKey, new CookieOptions
        {
            HttpOnly = true, Secure = Request.IsHttps,
            // Lax, not Strict - this cookie has to come back on the cross-site return from the
            // identity provider, and Strict withholds it exactly then.
            SameSite = SameSiteMode.Lax, Path = "/api/v1/sso",
            MaxAge = SsoStateStore.PendingLifetime,
        });

        return Redirect(OidcClient.BuildAuthorizeUrl(config, settings, redirectUri, state, verifier, nonce));
    }

    [HttpGet("oidc/callback")]
    [AllowAnonymous]
    public async Task<IActionResult> Callback(
        [FromQuery] string? code, [FromQuery] string? state,
        [FromQuery] string? error, [FromQuery(Name = "error_description")] string? errorDescription,
        CancellationToken ct)
    {
        var ip = ClientIp.Get(HttpContext);
        // The cookie is read and deleted on every callback. A second callback in the same browser
        // arrives without it and finds no pending entry.
        var browserKey = TakeBrowserCookie();

        // `state` is taken first and is the gate: nobody can come back through here without
        // having started in this browser. This must not wait for settings - a request that
        // fails there should still spend its pending entry, and it already has.
        var pending = _store.TakePending(state, browserKey);

        // The provider error is checked before the pending entry. A provider refusal is still
        // audited when the state is unknown, and with no pending entry Fail goes to the dashboard
        // login page.
        if (!string.IsNullOrEmpty(error))
        {
            await _audit.RecordAsync("sso", "auth.sso.fail", null,
                "provider error: " + Trim(error) + " " + Trim(errorDescription), ip, ct);
            // The description comes from the query string and is shown to the user, cut to 200
            // characters.
            return Fail(pending, "The identity provider did not sign you in"
                + (string.IsNullOrWhiteSpace(errorDescription) ? "." : ": " + Trim(errorDescription)));
        }

        if (pending is null || string.IsNullOrEmpty(code))
        {
            await _audit.RecordAsync("sso", "auth.sso.fail", null,
                "unknown, expired or replayed state", ip, ct);
            return Fail(pending, "That sign-in link has expired or was opened in a different browser. Start again.");
        }

        // Settings are reloaded at the callback, so switching sign-on off or over to SAML between
        // start and callback refuses the sign-in.
        var (settings, secret) = await LoadAsync(ct);
        if (!SsoPolicy.IsActive(_gate, settings, !string.IsNullOrEmpty(secret)) || settings.IsSaml)
            return Fail(pending, "Single sign-on is not switched on.");

        try
        {
            var config = await _oidc.GetConfigurationAsync(settings.Authority, ct);

            // Belt and braces: the discovery document points the code at this token endpoint, and
            // the client secret goes with it. Refuse if it is not https.
            if (!SsoSettings.IsAcceptableAuthority(config.TokenEndpoint ?? ""))
                return Fail(pending, "The identity provider's token endpoint is not https.");

            // The redirect URI comes from the pending entry, not from recomputing it now. The
            // token endpoint requires it to equal the one sent in the authorize request, even if
            // the public base URL has changed since.
            var tokens = await _oidc.ExchangeCodeAsync(
                config, settings, secret, code, pending.RedirectUri, pending.CodeVerifier, ct);
            if (tokens.IdToken is null)
            {
                await _audit.RecordAsync("sso", "auth.sso.fail", null,
                    "code exchange: " + Trim(tokens.Error), ip, ct);
                return Fail(pending, "The identity provider refused the sign-in code. Check the client ID and secret on the Single sign-on page.");
            }

            var result = await OidcClient.ValidateIdTokenAsync(config, settings, tokens.IdToken, pending.Nonce);

            // The key set may have rolled without its URL changing - look again once.
            if (result.Error == "signing key not found")
            {
                _oidc.Refresh(settings.Authority);
                config = await _oidc.GetConfigurationAsync(settings.Authority, ct);
                result = await OidcClient.ValidateIdTokenAsync(config, settings, tokens.IdToken, pending.Nonce);
            }

            if (result.Identity is null)
            {
                await _audit.RecordAsync("sso", "auth.sso.fail", null, "id_token: " + result.Error, ip, ct);
                return Fail(pending, "The identity provider's answer could not be verified.");
            }

            var (login, failure) = await ResolveAgentAsync(settings, result.Identity, ip, ct);
            if (login is null)
                return Fail(pending, failure!);

            return SignedIn(login, pending.DesktopRedirect, pending.DesktopChallenge);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "SSO callback failed");
            await _audit.RecordAsync("sso", "auth.sso.fail", null, ex.GetType().Name, ip, ct);
            return Fail(pending, "Single sign-on failed. Try again; an administrator can check the server log.");
        }
    }

    /// <summary>
    /// Finds (or, with just-in-time provisioning, creates) the account a verified identity
    /// belongs to, and audits the outcome. For SAML the caller has already normalized the
    /// claims into the same shape.
    /// </summary>
    private async Task<(string? Login, string? Failure)> ResolveAgentAsync(
        SsoSettings settings, System.Security.Claims.ClaimsIdentity identity,
        string ip, CancellationToken ct)
    {
        // A new SsoAccounts is made per call over the same repositories.
        var accounts = new SsoAccounts(_users, _settings);
        var outcome = await accounts.ResolveAsync(settings, identity, ct);
        if (outcome.User is null)
        {
            // The audit actor is the email when one was found, otherwise "sso".
            await _audit.RecordAsync(outcome.Email ?? "sso", "auth.sso.fail", outcome.Email, outcome.Error, ip, ct);
            return (null, outcome.Error ?? "Sign-in refused.");
        }

        // The audit actor is LoginName, or NickName when LoginName is null.
        var login = outcome.User.LoginName ?? outcome.User.NickName;
        if (outcome.Created)
            await _audit.RecordAsync(login, "agent.create", login, "just-in-time from single sign-on", ip, ct);
        await _audit.RecordAsync(login, "auth.sso.success", login,
            settings.IsSaml ? "saml" : null, ip, ct);
        return (login, null);
    }

    // --- SAML 2.0 --------------------------------------------------------------------------

    /// <summary>The metadata the admin pastes into the identity provider.</summary>
    [HttpGet("saml/metadata")]
    [AllowAnonymous]
    public async Task<IActionResult> SamlMetadata(CancellationToken ct)
    {
        var (settings, _) = await LoadAsync(ct);
        // Anonymous, because the identity provider fetches it. The secret is discarded.
        return Content(SamlSso.BuildMetadata(settings, BaseUrl(settings)), "application/samlmetadata+xml");
    }

    /// <summary>
    /// Starts a SAML sign-in: remembers RelayState and the request ID, sends the browser to the
    /// identity provider as an HTTP-Redirect AuthnRequest.
    /// </summary>
    [HttpGet("saml/start")]
    [AllowAnonymous]
    public async Task<IActionResult> SamlStart(
        [FromQuery(Name = "desktop_redirect")] string? desktopRedirect,
        [FromQuery(Name = "desktop_challenge")] string? desktopChallenge,
        CancellationToken ct)
    {
        if (!TryDesktop(desktopRedirect, desktopChallenge, out var desktop, out var refusal))
            return refusal!;

        var (settings, secret) = await LoadAsync(ct);
        if (!settings.IsSaml || !SsoPolicy.IsActive(_gate, settings, !string.IsNullOrEmpty(secret)))
            return Fail("Single sign-on is not switched on.", desktop);

        var state = OidcClient.NewRandom(32);
        var browserKey = OidcClient.NewRandom(32);
        // The RelayState is a fresh random value, just like OIDC state.
        var (redirectUrl, requestId) = SamlSso.BuildRedirect(settings, BaseUrl(settings), state);

        // The RedirectUri slot holds the ACS URL for SAML.
        _store.AddPending(state, new SsoStateStore.Pending(
            requestId, "", SsoStateStore.Hash(browserKey),
            SamlSso.AcsUrl(BaseUrl(settings)),
            DateTime.UtcNow.Add(SsoStateStore.PendingLifetime),
            desktop?.Redirect, desktop?.Challenge));
        Response.Cookies.Append(BrowserCookie, browserKey, new CookieOptions
        {
            HttpOnly = true, Secure = Request.IsHttps,
            SameSite = SameSiteMode.Lax, Path = "/api/v1/sso",
            MaxAge = SsoStateStore.PendingLifetime,
        });

        return Redirect(redirectUrl);
    }

    /// <summary>
    /// The identity provider posts the answer here, through the browser.
    /// Same tail as OIDC: find the account, hand off a one-time code, off to the dashboard.
    /// </summary>
    [HttpPost("saml/acs")]
    [AllowAnonymous]
    [RequestSizeLimit(512 * 1024)]   // a SAML response is a few KB
    public async Task<IActionResult> SamlAcs(CancellationToken ct)
    {
        var ip = ClientIp.Get(HttpContext);

        // A non-form body is refused before any pending entry is taken. It goes to the dashboard
        // page, since no desktop return is known yet.
        if (!Request.HasFormContentType)
            return Fail("The identity provider's answer was not a SAML POST.");

        var form = await Request.ReadFormAsync(ct);

        // RelayState is the gate - taking it first means a response we then refuse still
        // spends the entry.
        var pending = _store.TakePendingByState(form["RelayState"].ToString());
        if (pending is null)
        {
            await _audit.RecordAsync("sso", "auth.sso.fail", null,
                "saml: unknown, expired or replayed RelayState (IdP-initiated sign-in is not accepted)", ip, ct);
            return Fail("That sign-in has expired or was not started here. Start again from the sign-in page.");
        }

        var (settings, secret) = await LoadAsync(ct);
        if (!settings.IsSaml || !SsoPolicy.IsActive(_gate, settings, !string.IsNullOrEmpty(secret)))
            return Fail(pending, "Single sign-on is not switched on.");

        var result = SamlSso.ReadResponse(settings, BaseUrl(settings), form);
        if (result.Identity is null)
        {
            _logger.LogInformation("SAML response refused: {Error}", result.Error);
            await _audit.RecordAsync("sso", "auth.sso.fail", null, "saml: " + Trim(result.Error), ip, ct);
            return Fail(pending, "The identity provider's answer could not be verified.");
        }

        // The Response must be answering OUR request, not one that was stolen and replayed.
        if (!string.Equals(result.InResponseTo, pending.Nonce, StringComparison.Ordinal))
        {
            await _audit.RecordAsync("sso", "auth.sso.fail", null,
                "saml: InResponseTo does not match the request", ip, ct);
            return Fail(pending, "The identity provider's answer was for a different sign-in. Start again.");
        }

        var (login, failure) = await ResolveAgentAsync(
            settings, SamlSso.Normalize(result.Identity, settings), ip, ct);
        if (login is null)
            return Fail(pending, failure!);

        // A cross-site POST does not carry this site's Lax cookies, so the browser binding is
        // checked on a second hop: a 303 to a GET in this browser, carrying only a short-lived
        // opaque handle.
        Response.Headers.Location = "/api/v1/sso/saml/finish?t="
            + Uri.EscapeDataString(_store.AddSamlFinish(
                login, pending.BrowserKeyHash, pending.DesktopRedirect, pending.DesktopChallenge));
        return StatusCode(StatusCodes.Status303SeeOther);
    }

    /// <summary>
    /// Second hop of the SAML finish - <see cref="SsoStateStore.AddSamlFinish"/> - which turns
    /// the short-lived handle from the browser's URL into the same one-time code the OIDC
    /// callback produces directly, binding it to the same cookie the /start hop set.
    /// </summary>
    [HttpGet("saml/finish")]
    [AllowAnonymous]
    public async Task<IActionResult> SamlFinish([FromQuery] string? t, CancellationToken ct)
    {
        var key = TakeBrowserCookie();
        // Succeeds only if the cookie presented here matches the hash stored when the sign-in
        // started. A finish opened in another browser therefore gets no code.
        var entry = _store.TakeSamlFinishEntry(t, key);
        if (entry is null)
        {
            await _audit.RecordAsync("sso", "auth.sso.fail", null,
                "saml: finished in a different browser, or expired", ClientIp.Get(HttpContext), ct);
            return Fail("That sign-in was started in a different browser, or has expired. Start again.");
        }

        return SignedIn(entry.Login, entry.DesktopRedirect, entry.DesktopChallenge);
    }

    /// <summary>
    /// Reads the identity provider's half of the SAML settings from its metadata - pasted XML or
    /// a URL to fetch it from - so the admin never copies the entity ID, the sign-on URL or the
    /// certificate by hand. Nothing is saved; anything unreadable is refused.
    /// </summary>
    [HttpPost("saml/import-metadata")]
    [Authorize(Roles = "Admin")]
    [SelriTo.Web.Auth.DenyAccessTokens]
    public async Task<IActionResult> ImportSamlMetadata(
        [FromBody] MetadataImportRequest request,
        [FromServices] IHttpClientFactory httpFactory,
        CancellationToken ct)
    {
        // Pasted XML wins when both XML and a URL are sent.
        var xml = request?.Xml;
        if (string.IsNullOrWhiteSpace(xml) && !string.IsNullOrWhiteSpace(request?.Url))
        {
            var url = request.Url.Trim();
            if (!SsoSettings.IsAcceptableAuthority(url))
                return BadRequest(new { error = "The metadata URL must be https:// (http:// only for localhost)." });

            try
            {
                var http = httpFactory.CreateClient("sso-metadata");
                http.Timeout = TimeSpan.FromSeconds(15);
                // Headers only are read first, so the declared length is checked before the body
                // is read.
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                    return BadRequest(new { error = $"The metadata URL answered {(int)response.StatusCode}." });
                if (response.Content.Headers.ContentLength > 1_000_000)
                    return BadRequest(new { error = "The metadata is larger than 1 MB." });
                xml = await response.Content.ReadAsStringAsync(ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                return BadRequest(new { error = "Could not fetch the metadata: " + ex.Message });
            }
        }

        if (string.IsNullOrWhiteSpace(xml))
            return BadRequest(new { error = "Paste the metadata XML or give its URL." });

        var (metadata, problem) = SamlSso.ParseIdpMetadata(xml);
        if (metadata is null)
            return BadRequest(new { error = "Could not read that metadata: " + problem });

        return Ok(new
        {
            entityId = metadata.EntityId,
            ssoUrl = metadata.SsoUrl,
            certificates = metadata.Certificates,
            certificateDetails = metadata.Certificates.Select<string, object>(SamlCertificates.Describe),
        });
    }

    /// <summary>
    /// Swaps the one-time code for the session it stands for. Refused first on an unlicensed
    /// server, for the same reason as password login.
    /// </summary>
    [HttpPost("exchange")]
    [AllowAnonymous]
    public async Task<IActionResult> Exchange([FromBody] ExchangeRequest request, CancellationToken ct)
    {
        // The licence check comes before the code is taken, so a refusal here leaves the one-time
        // code unspent.
        if (!_license.IsLicensed)
            return StatusCode(StatusCodes.Status503ServiceUnavailable,
                new { error = _license.GetCurrentLicense().InvalidReason ?? "SelriTo license validation failed." });

        // The verifier only proves something for a desktop hop - a dashboard hop's entry has
        // none, and is taken without one.
        var login = _store.TakeHandoff(request?.Code, request?.CodeVerifier);
        if (login is null)
            return Unauthorized(new { error = "That sign-in has expired. Start again." });

        // The account is looked up again, because it may have been deleted between the callback
        // and the exchange.
        var user = await _users.GetSampleUserByLoginAsync(login, ct);
        if (user is null)
            return Unauthorized(new { error = "That account no longer exists." });

        return Ok(await LoginResponses.BuildAsync(HttpContext, _tokens, user, ct, true));
    }

    // --- returns into the app --------------------------------------------------------------

    /// <summary>
    /// Validates a desktop return. Returns a refusal, never redirects to an unvalidated URI - that
    /// would hand a one-time code to whoever asked for it.
    /// </summary>
    private bool TryDesktop(string? redirect, string? challenge,
        out Desktop? desktop, out IActionResult? refusal)
    {
        desktop = null;
        // With neither parameter present, this is the dashboard flow. If only one is present, it
        // goes on to validation below and is refused.
        if (string.IsNullOrEmpty(redirect) && string.IsNullOrEmpty(challenge))
        {
            refusal = null;
            return true;
        }

        var normalized = DesktopSignIn.NormalizeRedirect(redirect);
        if (normalized is null)
        {
            // The refusal goes to the dashboard login page, not to the address that was refused.
            refusal = Fail("The app asked to finish signing in at an address that is not this computer (only http://127.0.0.1 or localhost is allowed).");
            return false;
        }

        // A code sent to the loopback port must be worthless to anyone who did not start the
        // sign-in, so the app sends a challenge too; it is checked when the code is exchanged.
        if (!DesktopSignIn.IsValidChallenge(challenge))
        {
            refusal = Fail("The app's sign-in request is incomplete (desktop_challenge must be an S256 code challenge).");
            return false;
        }

        // The normalized redirect is kept, not the raw query value.
        desktop = new Desktop(normalized!, challenge!);
        refusal = null;
        return true;
    }

    private IActionResult SignedIn(string login, string? desktopRedirect, string? desktopChallenge)
    {
        // A desktop app gets its hop straight back to its loopback address; everyone else to the
        // dashboard login page. The challenge rides along and is checked when the code is
        // exchanged, exactly as for a password login.
        if (desktopRedirect is not null && desktopChallenge is not null)
            return Redirect(DesktopSignIn.Return(desktopRedirect, "sso_code",
                _store.AddHandoff(login, desktopChallenge)));

        return Redirect(LoginPage + "?sso_code="
            + Uri.EscapeDataString(_store.AddHandoff(login, null)));
    }

    /// <summary>
    /// A desktop return is used only when both the redirect and the challenge were stored.
    /// Otherwise the error goes to the dashboard login page.
    /// </summary>
    private IActionResult Fail(SsoStateStore.Pending? pending, string message) =>
        Fail(message, pending?.DesktopRedirect is { } r && pending.DesktopChallenge is { } c
            ? new Desktop(r, c) : null);

    private IActionResult Fail(string message, Desktop? desktop = null)
    {
        if (desktop is not null)
            return Redirect(DesktopSignIn.Return(desktop.Redirect, "sso_error", message));

        return Redirect(LoginPage + "?sso_error=" + Uri.EscapeDataString(message));
    }

    /// <summary>
    /// Caps text for audit entries and messages at 200 characters, and null becomes "". A
    /// 250-character value keeps its first 200.
    /// </summary>
    private static string Trim(string? s) => (s ?? "").Length <= 200 ? s ?? "" : s![..200];

    // --- admin configuration ---------------------------------------------------------------

    /// <summary>What the Single sign-on page reads.</summary>
    [HttpGet("settings")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetSettings(CancellationToken ct)
    {
        var (settings, secret) = await LoadAsync(ct);

        return Ok(new
        {
            settings,
            hasClientSecret = !string.IsNullOrEmpty(secret),
            // What to register with the identity provider.
            callbackUri = CallbackUri(settings),
            metadataUri = BaseUrl(settings) + "/api/v1/sso/saml/metadata",
            acsUri = SamlSso.AcsUrl(BaseUrl(settings)),
            spEntityId = SamlSso.SpEntityId(settings, BaseUrl(settings)),
            licensed = _gate.IsEnabled(PaidFeature.SsoOidc),
            readyToUse = SsoPolicy.IsActive(_gate, settings, !string.IsNullOrEmpty(secret)),
        });
    }

    /// <summary>
    /// Saves the configuration. The client secret is SEPARATE: omitting or blanking it keeps the
    /// stored one, so the boxes are not blanked every time the page is opened.
    ///
    /// Cannot switch sign-on on while it cannot work.
    /// </summary>
    [HttpPut("settings")]
    [Authorize(Roles = "Admin")]
    [SelriTo.Web.Auth.DenyAccessTokens]
    public async Task<IActionResult> SaveSettings([FromBody] SaveRequest request, CancellationToken ct)
    {
        var settings = request?.Settings;
        if (settings is null)
            return BadRequest(new { error = "Send { \"settings\": { ... } }." });

        if (settings.Normalize() is { } problem)
            return BadRequest(new { error = problem });

        // The paid-feature check applies only when switching sign-on on. A disabled configuration
        // can be saved without the licence.
        if (settings.Enabled && PaidFeatureResponse.Check(_gate, PaidFeature.SsoOidc) is { } refused)
            return refused;

        // The default role has to be a role that exists - an unknown name would give the new
        // account no permission sections at all, which reads as "no access" with no reason.
        if (settings.DefaultRole is { } defaultRole)
        {
            var known = Permissions.ParseDefinitions(await _settings.LoadSettingAsync("Roles.Definitions", ct));
            if (!known.Any(r => string.Equals(r.Name, defaultRole, StringComparison.OrdinalIgnoreCase)))
                return BadRequest(new { error = "There is no role called '" + defaultRole + "'. Create it on the Roles page first." });
        }

        // The previous settings are read before saving so their cached metadata can be dropped
        // below.
        var previous = SsoSettings.Parse(await _settings.LoadSettingAsync("Sso.Config", ct));

        // Clearing takes precedence over a new secret sent in the same request.
        if (request!.ClearClientSecret)
        {
            await _settings.SaveSettingAsync("Sso.ClientSecret", "", ct);
        }
        else if (!string.IsNullOrWhiteSpace(request.ClientSecret))
        {
            // The stored secret is trimmed. The length is checked on the untrimmed value.
            if (request.ClientSecret.Length > 2000)
                return BadRequest(new { error = "The client secret is too long." });
            await _settings.SaveSettingAsync(
                "Sso.ClientSecret", _protector.Protect(request.ClientSecret.Trim()), ct);
        }

        // Re-read after the branches above, so this reflects a clear, a new secret, or the one
        // already stored.
        var hasSecret = !string.IsNullOrEmpty(_protector.Unprotect(await _settings.LoadSettingAsync("Sso.ClientSecret", ct)));

        if (settings.Enabled && !settings.IsComplete(hasSecret))
            return BadRequest(new
            {
                error = settings.IsSaml
                    ? "To switch SAML sign-on on, fill in the identity provider's entity ID, sign-on URL and signing certificate (Import metadata does all three)."
                    : "To switch single sign-on on, fill in the authority, client ID and client secret."
            });

        await _settings.SaveSettingAsync("Sso.Config", settings.Serialize(), ct);

        // The old metadata may still be cached under the previous authority.
        if (!string.IsNullOrEmpty(previous.Authority)) _oidc.Forget(previous.Authority);
        // The new authority is dropped from the cache too, so the first sign-in after saving
        // fetches fresh metadata.
        _oidc.Forget(settings.Authority);
        // Existing tokens would otherwise keep their old grant until they expire.
        AccessTokens.ForgetSsoPolicy();

        // The audit line records the domain count and flags, never the secret.
        await _audit.RecordAsync(HttpContext, "sso.settings", settings.Authority,
            $"protocol={settings.Protocol} enabled={settings.Enabled} requireSso={settings.RequireSso} jit={settings.JitProvisioning} domains={settings.AllowedDomains.Count}", ct);

        return Ok(new { success = true, readyToUse = SsoPolicy.IsActive(_gate, settings, hasSecret) });
    }

    /// <summary>
    /// Reads the identity provider's published OpenID Connect metadata and reports what it found,
    /// without changing anything. The admin's way of checking the authority URL is right before
    /// saving it.
    /// </summary>
    [HttpPost("test")]
    [Authorize(Roles = "Admin")]
    [SelriTo.Web.Auth.DenyAccessTokens]
    public async Task<IActionResult> Test([FromBody] SsoSettings? draft, CancellationToken ct)
    {
        // A trailing slash is trimmed so the discovery path is appended cleanly.
        var authority = (draft?.Authority ?? "").Trim().TrimEnd('/');
        if (!SsoSettings.IsAcceptableAuthority(authority))
            return BadRequest(new { error = "The authority must be an https:// URL." });

        try
        {
            // Forgetting first means the test always fetches, rather than reporting a cached copy.
            _oidc.Forget(authority);
            var configuration = await _oidc.GetConfigurationAsync(authority, ct);
            return Ok(new
            {
                ok = true,
                issuer = configuration.Issuer,
                authorizationEndpoint = configuration.AuthorizationEndpoint,
                tokenEndpoint = configuration.TokenEndpoint,
                signingKeys = configuration.SigningKeys.Count,
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogInformation(ex, "SSO discovery test failed for {Authority}", authority);
            // A failed test is still a 200, with ok=false, so the page shows the message rather
            // than an HTTP error.
            return Ok(new { ok = false, error = "Could not read " + authority + "/.well-known/openid-configuration." });
        }
    }

    public sealed record MetadataImportRequest(string? Xml, string? Url);

    public sealed record ExchangeRequest(string Code, string? CodeVerifier = null);
    private sealed record Desktop(string Redirect, string Challenge);

    public sealed class SaveRequest
    {
        public SsoSettings? Settings { get; set; }
        /// <summary>The new secret. Null or blank keeps the one already stored.</summary>
        public string? ClientSecret { get; set; }
        /// <summary>True removes the stored secret.</summary>
        public bool ClearClientSecret { get; set; }
    }

    /// <summary>
    /// Reads the browser-binding cookie whether it carries the current name or the one the
    /// product shipped under before, so a sign-in started under the old name still finishes.
    /// Both are deleted in the same breath, so the fallback does not outlive one round trip.
    /// </summary>
    private string? TakeBrowserCookie()
    {
        const string legacy = "sydelio_sso";
        var key = Request.Cookies[BrowserCookie] ?? Request.Cookies[legacy];

        // The deletes use the same Path the cookie was set with. A delete on another path would
        // leave it in place.
        Response.Cookies.Delete(BrowserCookie, new CookieOptions { Path = "/api/v1/sso" });
        if (Request.Cookies.ContainsKey(legacy))
            Response.Cookies.Delete(legacy, new CookieOptions { Path = "/api/v1/sso" });

        return key;
    }
}
