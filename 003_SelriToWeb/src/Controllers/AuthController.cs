using System.Security.Claims;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Auth.Sso;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/[controller]")]
public class AuthController : ControllerBase
{
    /// <summary>
    /// The same record serves both login steps. `TotpCode` is left out on the first post.
    /// </summary>
    public record LoginRequest(string Username, string Password, string? TotpCode = null);

    public record TotpEnableRequest(string Code);

    public record ChangePasswordRequest(string CurrentPassword, string NewPassword);

    private readonly IUserRepository _users;
    private readonly TokenService _tokenService;
    private readonly ILicenseService _licenseService;
    private readonly ILogger<AuthController> _logger;
    private readonly AuditLogService _audit;
    private const int MaxFailedAttempts = 5;
    private const int LockoutMinutes = 15;
    private const int MaxUsernameLength = 100;
    private const int MaxPasswordInputLength = 256;
    private const int MaxThrottleEntries = 5000;
    /// <summary>
    /// Static so the counts outlive each request's controller instance and are shared by every
    /// request in the process. Five failures per key lock it for 15 minutes, and at most 5000 keys
    /// are tracked.
    /// </summary>
    private static readonly LoginAttemptThrottle _throttle = new(MaxFailedAttempts, TimeSpan.FromMinutes(LockoutMinutes), MaxThrottleEntries);

    public AuthController(
        IUserRepository users,
        TokenService tokenService,
        ILicenseService licenseService,
        ILogger<AuthController> logger,
        AuditLogService audit)
    {
        _users = users;
        _tokenService = tokenService;
        _licenseService = licenseService;
        _logger = logger;
        _audit = audit;
    }

    /// <summary>
    /// Authenticates against the SampleUser table by login name and password.
    ///
    /// When the account has TOTP enabled, the first call returns
    /// `{ requiresTwoFactor = true }` with no token; the client re-posts with
    /// `totpCode` populated to complete sign-in.
    /// </summary>
    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request, CancellationToken ct)
    {
        // Checked before the body is read, so an unlicensed install answers 503 to any request.
        var license = _licenseService.GetCurrentLicense();
        if (!_licenseService.IsLicensed)
            return StatusCode(503, new { message = license.InvalidReason ?? "SelriTo license validation failed. Place selrito.lic in the application root." });

        if (request is null)
            return BadRequest(new { message = "Request body is required" });

        // Only the username is trimmed. A whitespace-only password is refused, but a password's
        // own spaces are kept.
        var username = request.Username?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(request.Password))
            return BadRequest(new { message = "Username and password are required" });

        // Length caps are applied before any lookup or hashing, so oversized input never reaches
        // them.
        if (username.Length > MaxUsernameLength)
            return BadRequest(new { message = $"Username must be {MaxUsernameLength} characters or fewer" });

        if (request.Password.Length > MaxPasswordInputLength)
            return BadRequest(new { message = $"Password must be {MaxPasswordInputLength} characters or fewer" });

        // With no remote address, every such client shares the "unknown" part of the key.
        var clientIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var throttleKey = GetThrottleKey(clientIp, username);

        // Checked before the lookup and password check, so a locked source gets 429 even with the
        // right password and learns nothing from verification.
        if (_throttle.IsLockedOut(throttleKey))
        {
            _logger.LogWarning("Login attempt for '{Username}' from locked out source: {Ip}", username, clientIp);
            await _audit.RecordAsync(username, "auth.locked", username, null, clientIp, ct);
            return StatusCode(429, new { message = "Too many failed attempts. Please try again later." });
        }

        var user = await _users.GetSampleUserByLoginAsync(username, ct);
        // An unknown user and a wrong password give the same reply and both count as a failure.
        if (user == null || !PasswordHashing.VerifyPassword(request.Password, user.Password))
        {
            _throttle.RecordFailedAttempt(throttleKey);
            _logger.LogWarning("Failed login attempt for user '{Username}' from {Ip}", username, clientIp);
            await _audit.RecordAsync(username, "auth.fail", username, null, clientIp, ct);
            return Unauthorized(new { message = "Invalid credentials" });
        }

        // A workforce on single sign-on cannot also sign in with a local
        // password; administrators are exempt so they can still reach the
        // system when the provider is unavailable.
        var isAdmin = user.IsAdmin == 1;
        // This runs only after the password is proven, so the single-sign-on refusal is shown only
        // to someone who already knew it. The throttle is not cleared on this path.
        if (!isAdmin
            && (await SsoPolicy.PasswordSignInRefusedAsync(HttpContext.RequestServices, ct)))
        {
            await _audit.RecordAsync(user.LoginName ?? username, "auth.password_refused_sso", user.LoginName ?? username, null, clientIp, ct);
            return StatusCode(403, new
            {
                message = "This organisation signs in with single sign-on. Use the single sign-on button.",
                ssoRequired = true,
            });
        }

        if (user.TotpEnabled && !string.IsNullOrWhiteSpace(user.TotpSecret))
        {
            // No code yet means a 200 with no token and no failure recorded. The client re-posts
            // the password with the code, and both are checked again.
            if (string.IsNullOrWhiteSpace(request.TotpCode))
                return Ok(new { requiresTwoFactor = true });

            var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!Totp.Verify(user.TotpSecret!, request.TotpCode!, nowUnix))
            {
                // A wrong code counts against the same key as a wrong password, so passwords and
                // codes share one five-attempt budget.
                _throttle.RecordFailedAttempt(throttleKey);
                _logger.LogWarning("Failed 2FA for user '{Username}' from {Ip}", username, clientIp);
                await _audit.RecordAsync(user.LoginName ?? username, "auth.2fa.fail", user.LoginName ?? username, null, clientIp, ct);
                return Unauthorized(new { message = "Invalid credentials" });
            }
        }

        // Cleared only once every required factor has passed.
        _throttle.Clear(throttleKey);

        await _audit.RecordAsync(user.LoginName ?? username, "auth.success", user.LoginName ?? username, null, clientIp, ct);

        // Only here is the plaintext known, so a legacy hash can be rewritten only at sign-in.
        // Failure is logged and swallowed, so sign-in still succeeds and the rewrite is tried
        // again next time.
        if (PasswordHashing.NeedsUpgrade(user.Password))
        {
            try
            {
                user.Password = PasswordHashing.HashPassword(request.Password);
                await _users.UpdateSampleUserAsync(user, ct);
                _logger.LogInformation("Upgraded password storage for '{Username}' to PBKDF2.", username);
                await _audit.RecordAsync(user.LoginName ?? username, "auth.password_upgraded", user.LoginName ?? username, "legacy hash rewritten as PBKDF2-SHA256", clientIp, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Password storage upgrade failed for '{Username}'", username);
            }
        }

        _logger.LogInformation("User '{Username}' logged in from {Ip}", username, clientIp);

        return Ok(await LoginResponses.BuildAsync(HttpContext, _tokenService, user, ct));
    }

    /// <summary>
    /// Returns the current user if the JWT is valid. The frontend uses this to
    /// re-hydrate user state after a page refresh. The response carries what
    /// the UI needs to decide what to show — the flat permission list and
    /// whether the account is still holding the install package's demo password.
    /// </summary>
    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        // The NameIdentifier claim holds the login name, which the other endpoints pass to the
        // user lookup. The display name falls back to it.
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        var displayName = User.FindFirstValue(System.Security.Claims.ClaimTypes.Name) ?? userId;
        if (string.IsNullOrWhiteSpace(userId)) return Unauthorized(new { message = "Invalid token" });

        var state = await SessionBinding.GetStateAsync(HttpContext.RequestServices, userId, ct);

        // `mustEnrol` is what tells the sign-in-again guard to put this person
        // on the 2FA setup screen rather than letting them in. It is never true
        // for an access token, and only for those the policy applies to.
        var required = await TwoFactorPolicy.GetAsync(HttpContext.RequestServices, ct);
        // Either the role claim or the stored admin flag is enough for the policy to apply. The
        // `isAdmin` field below reads the role claim alone.
        var applies = User.IsInRole("Admin") || state.IsAdmin;

        return Ok(new
        {
            userId,
            displayName,
            isAdmin = User.IsInRole("Admin"),
            // The permissions this caller was granted. The client uses this for
            // navigation only — the server re-checks on every request.
            permissions = Permissions.All
                .Select(p => p.Item1)
                .Where(p => Permissions.Can(User, p))
                .ToArray(),
            passwordIsPreset = SeedCredentials.IsSeedPassword(state.PasswordHash),
            mustEnrol = !AccessTokens.IsAccessToken(User)
                && TwoFactorPolicy.MustEnrol(required, applies,
                    state.TotpEnabled, TwoFactorPolicy.IsSsoSession(User)),
            twoFactorPolicy = TwoFactorPolicy.AppliesTo(required, applies)
                ? TwoFactorPolicy.ToName(required) : "off",
        });
    }

    /// <summary>
    /// Lets a signed-in user choose their own password — against the
    /// sample_user table the same way login works, with no application role
    /// asked for. Sessions held on the old password are refused afterwards, so
    /// the response returns a fresh sign-in for the caller to continue with.
    /// </summary>
    [HttpPost("change-password")]
    [Authorize]
    [DenyAccessTokens]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request, CancellationToken ct)
    {
        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized(new { message = "Invalid token" });

        // Only empty is refused here. A whitespace-only new password goes on to the policy check.
        if (request == null || string.IsNullOrEmpty(request.CurrentPassword) || string.IsNullOrEmpty(request.NewPassword))
            return BadRequest(new { message = "currentPassword and newPassword are required." });

        if (request.CurrentPassword.Length > MaxPasswordInputLength || request.NewPassword.Length > MaxPasswordInputLength)
            return BadRequest(new { message = $"Password must be {MaxPasswordInputLength} characters or fewer" });

        // The same throttle the login path uses: without it a long-lived token
        // is an unlimited oracle against its own holder's current password.
        var clientIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var throttleKey = GetThrottleKey(clientIp, login);
        if (_throttle.IsLockedOut(throttleKey))
            return StatusCode(429, new { message = "Too many failed attempts. Please try again later." });

        var user = await _users.GetSampleUserByLoginAsync(login, ct);
        // A missing account is answered as a bad token and is not counted by the throttle.
        if (user == null) return Unauthorized(new { message = "Invalid token" });

        if (!PasswordHashing.VerifyPassword(request.CurrentPassword, user.Password))
        {
            _throttle.RecordFailedAttempt(throttleKey);
            await _audit.RecordAsync(login, "auth.password_change_failed", login, "wrong current password", clientIp, ct);
            return BadRequest(new { message = "The current password is not correct." });
        }

        // Ordinal, so passwords differing only in case count as different. This runs after the
        // current password is proven, so it reveals nothing beforehand.
        if (string.Equals(request.CurrentPassword, request.NewPassword, StringComparison.Ordinal))
            return BadRequest(new { message = "Choose a password different from the current one." });

        // One place judges what is acceptable, so this screen and the
        // first-run setup cannot drift apart on the same word.
        if (!PasswordPolicy.IsAcceptable(request.NewPassword, out var policyReason))
            return BadRequest(new { message = policyReason });

        // Cleared only once the new password is accepted. A correct current password followed by a
        // refused new one leaves earlier failures counted.
        _throttle.Clear(throttleKey);

        // Read before the overwrite, because afterwards the stored hash is the new one.
        var wasSeed = SeedCredentials.IsSeedPassword(user.Password);
        user.Password = PasswordHashing.HashPassword(request.NewPassword);
        await _users.UpdateSampleUserAsync(user, ct);

        // One record per session, not a revocation list: any session still held
        // on the old password is refused on its next request.
        SessionBinding.Forget(login);

        await _audit.RecordAsync(login, "auth.password_changed", login,
            wasSeed ? "replaced the install package's demo password" : null, clientIp, ct);

        // The caller's own session is refused after Forget, so it continues on this fresh sign-in.
        return Ok(await LoginResponses.BuildAsync(HttpContext, _tokenService, user, ct));
    }

    /// <summary>
    /// Stateless JWT — kept simple: full client-side logout.
    /// The frontend should clear its session and any cached authentication state after calling this endpoint.
    /// </summary>
    [HttpPost("logout")]
    [Authorize]
    public IActionResult Logout()
    {
        // Nothing is kept server-side for this session, so there is nothing to revoke here.
        return NoContent();
    }

    /// <summary>
    /// Generates a fresh TOTP secret for the currently authenticated user.
    /// The secret is returned in plaintext for QR code rendering but TotpEnabled
    /// stays false until the user proves the secret works via /api/v1/auth/2fa/enable.
    /// </summary>
    [HttpPost("2fa/setup")]
    [Authorize]
    [DenyAccessTokens]
    public async Task<IActionResult> SetupTotp(CancellationToken ct)
    {
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(userId)) return Unauthorized(new { message = "Invalid token" });

        var user = await _users.GetSampleUserByLoginAsync(userId, ct);
        if (user == null) return Unauthorized(new { message = "Invalid token" });

        // A secret already in use is never replaced here. Re-enrolling needs a disable first.
        if (user.TotpEnabled)
            return BadRequest(new { message = "Two-factor authentication is already enabled. Disable it first to re-enrol." });

        // Calling setup again before enabling replaces the pending secret, so an earlier QR code
        // stops working.
        var secret = Totp.GenerateSecret();
        user.TotpSecret = secret;
        user.TotpEnabled = false;
        await _users.UpdateSampleUserAsync(user, ct);

        return Ok(new
        {
            secret,
            otpAuthUri = Totp.BuildOtpAuthUri("SelriTo", user.Email ?? userId, secret)
        });
    }

    /// <summary>
    /// Proves the user has the authenticator app set up correctly by posting a
    /// current TOTP code. Flips TotpEnabled on so the next login will demand a code.
    /// </summary>
    [HttpPost("2fa/enable")]
    [Authorize]
    [DenyAccessTokens]
    public async Task<IActionResult> EnableTotp([FromBody] TotpEnableRequest request, CancellationToken ct)
    {
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(userId)) return Unauthorized(new { message = "Invalid token" });
        if (request == null || string.IsNullOrWhiteSpace(request.Code))
            return BadRequest(new { message = "Verification code is required" });

        var user = await _users.GetSampleUserByLoginAsync(userId, ct);
        if (user == null) return Unauthorized(new { message = "Invalid token" });

        // Enabling needs the secret stored by setup. After a disable clears it, setup must run
        // again.
        if (string.IsNullOrWhiteSpace(user.TotpSecret))
            return BadRequest(new { message = "Start enrolment first." });

        var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!Totp.Verify(user.TotpSecret!, request.Code, nowUnix))
            return BadRequest(new { message = "That code is not valid. Check your authenticator app's clock and try again." });

        user.TotpEnabled = true;
        await _users.UpdateSampleUserAsync(user, ct);

        // This person just satisfied the requirement they were being held to, so
        // drop their record: the guard would otherwise keep reading "unenrolled"
        // from the cached session state.
        SessionBinding.Forget(userId);

        // 2FA is the first switch on an account's authenticators, so it needs a
        // record of its own.
        var clientIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        await _audit.RecordAsync(userId, "auth.2fa.enabled", userId, null, clientIp, ct);

        return Ok(new { totpEnabled = true });
    }

    /// <summary>
    /// Disables TOTP for the current user. Requires a current valid code so the
    /// disable action itself can't be done unattended by an attacker who only has
    /// the password.
    /// </summary>
    [HttpPost("2fa/disable")]
    [Authorize]
    [DenyAccessTokens]
    public async Task<IActionResult> DisableTotp([FromBody] TotpEnableRequest request, CancellationToken ct)
    {
        var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(userId)) return Unauthorized(new { message = "Invalid token" });

        var user = await _users.GetSampleUserByLoginAsync(userId, ct);
        if (user == null) return Unauthorized(new { message = "Invalid token" });

        // Already off is answered as success without asking for a code, so repeating the call is
        // harmless.
        if (!user.TotpEnabled)
            return Ok(new { totpEnabled = false });

        if (request == null || string.IsNullOrWhiteSpace(request.Code))
            return BadRequest(new { message = "Verification code is required" });

        // Turning 2FA off is how a stolen session stops having to clear it, so an
        // organisation that requires it needs this first: otherwise one active
        // session is enough to remove the protection the policy exists to provide.
        var required = await TwoFactorPolicy.GetAsync(HttpContext.RequestServices, ct);
        // The policy is checked before the code, so a refused disable never gets as far as code
        // verification.
        if (TwoFactorPolicy.AppliesTo(required, user.IsAdmin == 1))
            return BadRequest(new
            {
                message = "Your organisation requires two-factor sign-in, so it cannot be turned off. If you lost your authenticator, ask an administrator to reset it.",
                policyRequired = "two_factor_required_by_policy",
            });

        var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!Totp.Verify(user.TotpSecret, request.Code, nowUnix))
            return BadRequest(new { message = "That code is not valid." });

        user.TotpEnabled = false;
        // The secret is dropped along with the flag, so an old authenticator entry can never be
        // re-enabled without a new setup.
        user.TotpSecret = null;
        await _users.UpdateSampleUserAsync(user, ct);

        // The requirement is gone, so the cached "must enrol" must go with it —
        // otherwise this very person stays blocked until the cache lapses.
        SessionBinding.Forget(userId);

        // Removing 2FA is a sensitive change, so it is recorded on its own
        // rather than folded into an unrelated event.
        {
            var clientIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            await _audit.RecordAsync(userId, "auth.2fa.disabled", userId, null, clientIp, ct);
        }

        return Ok(new { totpEnabled = false });
    }

    private static string GetThrottleKey(string ip, string username) =>
        $"{ip}|{username.Trim().ToUpperInvariant()}";
}
