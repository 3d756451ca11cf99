/*
 * Serves the api/v1/agents endpoints for managing agent accounts and for each signed-in agent's
 * own profile, signature, preferences and avatar. Admin-only actions create, update and delete
 * accounts, reset two-factor sign-in and set per-agent chat caps, which are all kept in one
 * serialized "Agents.Capacity" setting. Non-admin callers get a reduced set of fields.
 * Self-service endpoints find the caller by the NameIdentifier claim and look the row up by login
 * name. Password, admin-flag, two-factor and delete changes call SessionBinding.Forget so live
 * sessions end, and account and avatar changes record an audit entry once stored. Avatars are
 * files in App_Data/avatars, named by a sanitized login and served without authentication.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/[controller]")]
[Authorize]
public class AgentsController : ControllerBase
{
    /// <summary>
    /// Length limits are measured after trimming, and the same limits apply when creating an
    /// account and when updating one.
    /// </summary>
    private const int MaxLoginNameLength = 50;
    private const int MaxNickNameLength = 50;
    private const int MaxEmailLength = 100;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes, which the upload error message shows as "2 MB".
    /// </summary>
    private const long MaxAvatarBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Matched without regard to case, so "IMAGE/PNG" passes this check and ExtensionForContentType
    /// still maps it to ".png".
    /// </summary>
    private static readonly HashSet<string> AllowedAvatarContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/png",
        "image/jpeg",
        "image/webp",
        "image/gif",
    };

    private readonly IUserRepository _users;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _environment;
    private readonly AuditLogService _audit;
    /// <summary>
    /// Optional. When it is absent, GetAll reports no per-agent overrides and SetCapacity answers
    /// 503.
    /// </summary>
    private readonly ISettingsRepository? _settings;

    public AgentsController(IUserRepository users, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment, AuditLogService audit, ISettingsRepository? settings = null)
    {
        _users = users;
        _environment = environment;
        _audit = audit;
        _settings = settings;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        // Non-admins get only id, login and display name. Email, admin flag and two-factor state
        // are left out of their response.
        var users = await _users.GetAllSampleUsersAsync(ct);
        if (!User.IsInRole("Admin"))
        {
            return Ok(users.Select(u => new { u.UserId, u.LoginName, u.NickName }));
        }

        // Each agent's per-agent chat-cap override (empty map when unset).
        var capacity = SelriTo.Core.Automation.AgentCapacity.Parse(_settings == null ? null : await _settings.LoadSettingAsync("Agents.Capacity", ct));
        // The cap is looked up by LoginName, so a user without a login name always shows maxChats
        // as null.
        return Ok(users.Select(u => new
        {
            u.UserId, u.LoginName, u.NickName, u.Email, u.IsAdmin, u.TotpEnabled,
            maxChats = u.LoginName != null && capacity.TryGetValue(u.LoginName, out int mc) ? (int?)mc : null,      // null = uses the global limit
        }));
    }

    /// <summary>
    /// Stores or clears one agent's entry in the shared capacity map. The whole map is read,
    /// changed and written back as one setting.
    /// </summary>
    [HttpPut("{id}/capacity")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SetCapacity(int id, [FromBody] CapacityRequest? request, CancellationToken ct)
    {
        // The checks run in this order: body present, settings store present, paid-feature gate,
        // range, then user lookup. So a blocked or out-of-range request never reaches the
        // repository.
        if (request == null) return BadRequest(new { message = "Request body is required." });
        if (_settings == null) return StatusCode(StatusCodes.Status503ServiceUnavailable);
        // Setting an override is a paid feature; clearing one is always allowed.
        if (request.MaxChats is not null
            && HttpContext.RequestServices.GetService<SelriTo.Core.Licensing.IFeatureGate>() is { } capGate
            && PaidFeatureResponse.Check(capGate, SelriTo.Core.Licensing.PaidFeature.PerAgentCapacity) is { } capBlocked)
            return capBlocked;
        // A real live limit is a plain non-negative integer; cap it to something sane.
        if (request.MaxChats is int maxChats && (maxChats < 0 || maxChats > MaxEmailLength))
            return BadRequest(new { message = $"maxChats must be 0 (no limit) to {MaxEmailLength}, or empty to use the global limit." });
        // A user with no LoginName is treated as missing, because the capacity map is keyed by
        // login name.
        var user = await _users.GetSampleUserByIdAsync(id, ct);
        if (user?.LoginName == null) return NotFound();

        var capacity = SelriTo.Core.Automation.AgentCapacity.Parse(await _settings.LoadSettingAsync("Agents.Capacity", ct));
        // For example, {"maxChats": 3} stores name→3, while {"maxChats": null} removes the entry
        // so the agent falls back to the global limit.
        if (request.MaxChats is int mc) capacity[user.LoginName] = mc; else capacity.Remove(user.LoginName);   // null clears the override
        await _settings.SaveSettingAsync("Agents.Capacity", SelriTo.Core.Automation.AgentCapacity.Serialize(capacity), ct);
        // The audit detail is "maxChats=N" when a cap is set and "global" when it is cleared.
        await _audit.RecordAsync(HttpContext, "agent.capacity", user.LoginName, request.MaxChats is int m2 ? $"maxChats={m2}" : "global", ct);
        return Ok(new { id, loginName = user.LoginName, maxChats = request.MaxChats });
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        // Same field split as GetAll. The admin view here leaves out TotpEnabled and the capacity
        // override.
        var user = await _users.GetSampleUserByIdAsync(id, ct);
        if (user is null)
            return NotFound();

        if (!User.IsInRole("Admin"))
        {
            return Ok(new { user.UserId, user.LoginName, user.NickName });
        }

        return Ok(new { user.UserId, user.LoginName, user.NickName, user.Email, user.IsAdmin });
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Create([FromBody] CreateAgentRequest? request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { message = "Request body is required." });

        // Validation runs before the duplicate check, so the name compared is the trimmed one.
        if (!TryNormalizeCreate(request, out var normalized, out var error))
            return BadRequest(new { message = error });

        var existing = await _users.GetAllSampleUsersAsync(ct);
        // Login names are unique without regard to case: "Alice" conflicts with an existing
        // "alice". The check scans the full user list.
        if (existing.Any(u => string.Equals(u.LoginName, normalized.LoginName, StringComparison.OrdinalIgnoreCase)))
            return Conflict(new { message = $"An agent with login name '{normalized.LoginName}' already exists" });

        // Only the hash of the password is stored. IsAdmin is kept as 1 or 0.
        var entity = new SampleUser
        {
            LoginName = normalized.LoginName,
            NickName = normalized.NickName,
            Password = PasswordHashing.HashPassword(normalized.Password),
            Email = normalized.Email,
            IsAdmin = normalized.IsAdmin ? 1 : 0,
        };

        var created = await _users.CreateSampleUserAsync(entity, ct);
        // The audit detail records only the admin flag, never the password.
        await _audit.RecordAsync(HttpContext, "agent.create", created.LoginName, $"isAdmin={normalized.IsAdmin}", ct);
        return CreatedAtAction(nameof(GetById), new { id = created.UserId }, new
        {
            created.UserId,
            created.LoginName,
            created.NickName,
            created.Email,
            created.IsAdmin,
        });
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Update(int id, [FromBody] UpdateAgentRequest? request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { message = "Request body is required." });

        var user = await _users.GetSampleUserByIdAsync(id, ct);
        if (user is null)
            return NotFound();

        // The row whose LoginName matches the signed-in account (same convention as /me).
        var currentLogin = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        // A blank NameIdentifier claim never counts as a self-update, so the self-demotion guard
        // only applies when the caller's login is known.
        var updatingCurrentUser = !string.IsNullOrWhiteSpace(currentLogin)
            && string.Equals(user.LoginName, currentLogin, StringComparison.OrdinalIgnoreCase);
        // Only an explicit false is refused. Leaving isAdmin null, or sending true for yourself,
        // passes.
        if (updatingCurrentUser && request.IsAdmin == false)
            return BadRequest(new { message = "You cannot remove administrator access from your own active account." });

        if (!TryNormalizeUpdate(request, out var normalized, out var error))
            return BadRequest(new { message = error });

        // Null or whitespace fields mean "leave unchanged". A blank display name therefore cannot
        // clear it, but an email of "  " trims to "" and does clear the stored email.
        if (!string.IsNullOrWhiteSpace(normalized.NickName)) user.NickName = normalized.NickName;
        if (normalized.Email != null) user.Email = normalized.Email;
        if (request.IsAdmin.HasValue)
        {
            user.IsAdmin = request.IsAdmin.Value ? 1 : 0;
            // Forgetting the session after a role change makes the agent's next request pick up
            // the new role instead of the old one.
            SessionBinding.Forget(user.LoginName ?? string.Empty);
        }
        if (!string.IsNullOrWhiteSpace(normalized.Password))
        {
            user.Password = PasswordHashing.HashPassword(normalized.Password);
            SessionBinding.Forget(user.LoginName ?? string.Empty);   // drop the agent's live session on a password change
        }

        // The changes list repeats the same conditions as the assignments above, so the audit
        // names exactly the fields that were written. It is an empty string when nothing changed.
        await _users.UpdateSampleUserAsync(user, ct);
        var changes = new List<string>();
        if (!string.IsNullOrWhiteSpace(normalized.NickName)) changes.Add("nickName");
        if (normalized.Email != null) changes.Add("email");
        if (request.IsAdmin.HasValue) changes.Add("isAdmin");
        if (!string.IsNullOrWhiteSpace(normalized.Password)) changes.Add("password");
        await _audit.RecordAsync(HttpContext, "agent.update", user.LoginName, string.Join(",", changes), ct);
        return Ok(new
        {
            user.UserId,
            user.LoginName,
            user.NickName,
            user.Email,
            user.IsAdmin,
        });
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var existing = await _users.GetSampleUserByIdAsync(id, ct);
        if (existing is null)
            return NotFound();

        // Refuse to delete the signed-in account.
        var currentLogin = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        // Login names are compared without regard to case, matching the rule used to find
        // duplicate names on create.
        if (!string.IsNullOrWhiteSpace(currentLogin) && string.Equals(existing.LoginName, currentLogin, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = "You cannot delete your own active account." });

        // The row is deleted first. Then the live session is dropped, access tokens are revoked as
        // of now, and push subscriptions are removed. Each of the two repositories is used only if
        // it is registered.
        await _users.DeleteSampleUserAsync(id, ct);
        SessionBinding.Forget(existing.LoginName ?? string.Empty);   // drop the deleted agent's live session immediately
        // Revoke the agent's access tokens so they stop authenticating once the account is gone.
        if (!string.IsNullOrEmpty(existing.LoginName))
        {
            var revokes = HttpContext.RequestServices.GetService<IAccessTokenRepository>();
            if (revokes != null) await revokes.RevokeAllForAsync(existing.LoginName, DateTime.UtcNow, ct);
            // …and drop the agent's browser push subscriptions.
            var pushRepo = HttpContext.RequestServices.GetService<IPushSubscriptionRepository>();
            if (pushRepo != null) await pushRepo.DeleteForLoginAsync(existing.LoginName, ct);
        }
        await _audit.RecordAsync(HttpContext, "agent.delete", existing.LoginName, null, ct);
        return NoContent();
    }

    [HttpPost("{id}/2fa/reset")]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> ResetTwoFactor(int id, CancellationToken ct)
    {
        var user = await _users.GetSampleUserByIdAsync(id, ct);
        if (user is null) return NotFound();

        var currentLogin = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        // Admins cannot reset their own two-factor here. The self-service path requires a current
        // code instead.
        if (!string.IsNullOrWhiteSpace(currentLogin) && string.Equals(user.LoginName, currentLogin, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = "Turn off two-factor sign-in for your own account from your profile, using a current code." });

        // Resetting an account that already has no two-factor is a no-op. It returns the same body
        // without writing, forgetting the session or auditing.
        if (!user.TotpEnabled && string.IsNullOrWhiteSpace(user.TotpSecret))
            return Ok(new { totpEnabled = false });

        // Both the flag and the secret are cleared, so turning two-factor on again must enroll a
        // new secret.
        user.TotpEnabled = false;
        user.TotpSecret = null;
        await _users.UpdateSampleUserAsync(user, ct);
        if (!string.IsNullOrEmpty(user.LoginName)) SessionBinding.Forget(user.LoginName);
        await _audit.RecordAsync(HttpContext, "agent.2fa.reset", user.LoginName, null, ct);
        return Ok(new { totpEnabled = false });
    }

    [HttpGet("me")]
    public async Task<IActionResult> GetMe(CancellationToken ct)
    {
        // The NameIdentifier claim holds the login name. Every "me" endpoint uses it to find the
        // caller's row.
        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();
        var user = await _users.GetSampleUserByLoginAsync(login, ct);
        if (user is null) return NotFound();
        return Ok(new { user.UserId, user.LoginName, user.NickName, user.Email, user.IsAdmin, user.TotpEnabled });
    }

    /// <summary>
    /// The signed-in agent's reply signature.
    /// </summary>
    [HttpGet("me/signature")]
    public async Task<IActionResult> GetSignature([FromServices] IConversationViewRepository store, CancellationToken ct)
    {
        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();
        var sig = await store.GetSignatureAsync(login, ct);
        // maxLength is sent with the body so a client can apply the same limit that SaveSignature
        // enforces.
        return Ok(new { signature = sig?.Body ?? "", maxLength = MaxSignatureLength });
    }

    /// <summary>Save the reply signature. A blank body clears it.</summary>
    [HttpPut("me/signature")]
    public async Task<IActionResult> SaveSignature([FromBody] SignatureRequest? request, [FromServices] IConversationViewRepository store, CancellationToken ct)
    {
        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();

        // CRLF is turned into LF before the length check. For example, "Hi\r\nBob" (7 chars)
        // becomes "Hi\nBob" (6 chars). A missing body or signature gives null, which is passed on
        // to the store as-is.
        var body = request?.Signature?.Replace("\r\n", "\n").Trim();
        if (body?.Length > MaxSignatureLength)
            return BadRequest(new { message = $"The signature must be at most {MaxSignatureLength} characters." });
        // Only LF may appear as a control character. A lone CR, a tab or a NUL is refused.
        if (body != null && body.Any(c => char.IsControl(c) && c != '\n'))
            return BadRequest(new { message = "The signature cannot contain control characters." });
        await store.SaveSignatureAsync(login, body, ct);
        return Ok(new { signature = body ?? "" });
    }

    /// <summary>
    /// Public, so the same limit is used by GetSignature's response and by SaveSignature's check.
    /// </summary>
    public const int MaxSignatureLength = 500;

    /// <summary>The signed-in agent's preferences: currently the time zone.</summary>
    [HttpGet("me/preferences")]
    public async Task<IActionResult> GetPreferences([FromServices] IConversationViewRepository store, CancellationToken ct)
    {
        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();
        var pref = await store.GetPreferenceAsync(login, ct);
        return Ok(new { timeZone = pref?.TimeZoneId });
    }

    /// <summary>Save preferences. A blank time zone clears it.</summary>
    [HttpPut("me/preferences")]
    public async Task<IActionResult> SavePreferences([FromBody] PreferencesRequest? request, [FromServices] IConversationViewRepository store, CancellationToken ct)
    {
        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();
        if (request == null) return BadRequest(new { message = "Request body is required." });

        // A whitespace-only time zone becomes null, which is saved and clears the preference.
        var timeZone = string.IsNullOrWhiteSpace(request.TimeZone) ? null : request.TimeZone.Trim();
        // The error echoes at most 64 characters of the rejected input, so a very long value
        // cannot inflate the response.
        if (timeZone != null && SelriTo.Web.Util.AgentTimeZone.Resolve(timeZone) == null)
            return BadRequest(new { message = $"'{(timeZone.Length > 64 ? timeZone[..64] : timeZone)}' is not a time zone this server knows (use an id like Europe/London)." });

        await store.SaveTimeZoneAsync(login, timeZone, ct);
        return Ok(new { timeZone });
    }

    [HttpPut("me")]
    [DenyAccessTokens]
    public async Task<IActionResult> UpdateMe([FromBody] UpdateMeRequest? request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { message = "Request body is required." });

        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();

        // The lookup is by login name from the claim, not by id, so agents can only change their
        // own row.
        var user = await _users.GetSampleUserByLoginAsync(login, ct);
        if (user is null) return NotFound();

        // Reuse the validation but the body for self-update doesn't carry isAdmin / loginName
        if (!TryNormalizeUpdate(new UpdateAgentRequest(
                NickName: request.NickName,
                Email: request.Email,
                IsAdmin: null,
                Password: request.Password), out var normalized, out var error))
            return BadRequest(new { message = error });

        // Unlike Update, the admin flag is never touched here, because TryNormalizeUpdate was
        // given IsAdmin null.
        if (!string.IsNullOrWhiteSpace(normalized.NickName)) user.NickName = normalized.NickName;
        if (normalized.Email != null) user.Email = normalized.Email;
        if (!string.IsNullOrWhiteSpace(normalized.Password))
        {
            // This also ends the caller's current session when its next request is checked, not
            // only other sessions.
            user.Password = PasswordHashing.HashPassword(normalized.Password);
            // A self-service password change ends this agent's other live sessions on their next request.
            SessionBinding.Forget(user.LoginName ?? string.Empty);
        }

        await _users.UpdateSampleUserAsync(user, ct);
        var changes = new List<string>();
        if (!string.IsNullOrWhiteSpace(normalized.NickName)) changes.Add("nickName");
        if (normalized.Email != null) changes.Add("email");
        if (!string.IsNullOrWhiteSpace(normalized.Password)) changes.Add("password");
        await _audit.RecordAsync(HttpContext, "agent.self-update", user.LoginName, string.Join(",", changes), ct);
        return Ok(new
        {
            user.UserId,
            user.LoginName,
            user.NickName,
            user.Email,
            user.IsAdmin,
        });
    }

    /// <summary>
    /// The out value is filled before any check, so callers always receive a result. They must
    /// still use it only when true is returned.
    /// </summary>
    private static bool TryNormalizeCreate(
        CreateAgentRequest request,
        out NormalizedCreateAgent normalized,
        out string error)
    {
        var loginName = request.LoginName?.Trim() ?? string.Empty;
        var nickName = request.NickName?.Trim() ?? string.Empty;
        // The password is not trimmed, so leading or trailing spaces are kept and hashed.
        var password = request.Password ?? string.Empty;
        var email = request.Email?.Trim() ?? string.Empty;

        normalized = new NormalizedCreateAgent(loginName, nickName, password, email, request.IsAdmin);
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(loginName))
        {
            error = "Login name is required";
            return false;
        }

        // When the policy rejects the password, its own message is passed back through error.
        if (!PasswordPolicy.IsAcceptable(password, out error))
            return false;

        if (string.IsNullOrWhiteSpace(nickName))
        {
            error = "Display name is required";
            return false;
        }

        if (loginName.Length > MaxLoginNameLength)
        {
            error = $"Login name must be {MaxLoginNameLength} characters or fewer.";
            return false;
        }

        if (nickName.Length > MaxNickNameLength)
        {
            error = $"Display name must be {MaxNickNameLength} characters or fewer.";
            return false;
        }

        if (email.Length > MaxEmailLength)
        {
            error = $"Email must be {MaxEmailLength} characters or fewer.";
            return false;
        }

        // Email is optional on create: an empty value skips the format check and is stored as "".
        if (!string.IsNullOrWhiteSpace(email) && !IsValidEmail(email))
        {
            error = "Email is invalid.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A null field means the caller did not send it. The checks only look at fields that are
    /// present.
    /// </summary>
    private static bool TryNormalizeUpdate(
        UpdateAgentRequest request,
        out NormalizedUpdateAgent normalized,
        out string error)
    {
        var nickName = request.NickName?.Trim();
        var email = request.Email?.Trim();
        // The password is checked only when it is not blank. A whitespace-only password is ignored
        // rather than refused.
        var password = request.Password;

        normalized = new NormalizedUpdateAgent(nickName, email, password);
        error = string.Empty;

        if (!string.IsNullOrWhiteSpace(nickName) && nickName!.Length > MaxNickNameLength)
        {
            error = $"Display name must be {MaxNickNameLength} characters or fewer.";
            return false;
        }

        if (email != null && email.Length > MaxEmailLength)
        {
            error = $"Email must be {MaxEmailLength} characters or fewer.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(email) && !IsValidEmail(email))
        {
            error = "Email is invalid.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(password) && !PasswordPolicy.IsAcceptable(password, out error))
            return false;

        return true;
    }

    private static bool IsValidEmail(string value)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(value);
            return string.Equals(addr.Address, value, StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The extra 32 KiB above the 2 MB avatar limit leaves room for the multipart boundaries and
    /// part headers around the file bytes.
    /// </summary>
    [HttpPost("me/avatar")]
    [RequestSizeLimit(MaxAvatarBytes + 32 * 1024)]
    public async Task<IActionResult> UploadMyAvatar([FromForm] IFormFile? file, CancellationToken ct)
    {
        // The checks go from cheapest to most costly: size, declared type, magic bytes, then the
        // login. Nothing is written until all of them pass.
        if (file is null || file.Length == 0)
            return BadRequest(new { message = "File is required." });

        if (file.Length > MaxAvatarBytes)
            return BadRequest(new { message = $"Avatar must be {MaxAvatarBytes / (1024 * 1024)} MB or smaller." });

        if (!AllowedAvatarContentTypes.Contains(file.ContentType))
            return BadRequest(new { message = "Only PNG, JPEG, WEBP, or GIF images are allowed." });

        // A declared image/* content type is not proof the file is one — hostile HTML/SVG/script can
        // lie under it. Sniff the leading bytes before anything else (cheapest possible rejection).
        if (!await ContentTypeMatchesMagicBytesAsync(file, ct))
            return BadRequest(new { message = "Avatar contents do not match the declared file type." });

        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();

        // The file name comes from the sanitized login. GetAvatar and DeleteAvatarForLogin
        // sanitize the same way, so all three find the same file.
        var normalized = NormalizeLoginForFileSystem(login);
        if (normalized.Length == 0) return BadRequest(new { message = "Login name is invalid." });

        // The declared type has already passed the allowed set, so this always gives one of the
        // four image extensions.
        var ext = ExtensionForContentType(file.ContentType);
        var folder = Path.Combine(_environment.ContentRootPath, "App_Data", "avatars");
        Directory.CreateDirectory(folder);

        // Remove any previous avatar files for this login (any extension).
        foreach (var f in Directory.EnumerateFiles(folder, normalized + ".*"))
        {
            // A delete that fails is ignored, and the upload goes on to write the new file.
            try { System.IO.File.Delete(f); } catch { }
        }

        // File.Create overwrites any file with the same name, so a repeat upload of the same type
        // replaces the old one.
        var storedPath = Path.Combine(folder, normalized + ext);
        await using (var s = System.IO.File.Create(storedPath))
        {
            await file.CopyToAsync(s, ct);
        }

        // The avatar URL is stable per login; no cache-busting query string.
        await _audit.RecordAsync(HttpContext, "agent.avatar.upload", login, $"contentType={file.ContentType};bytes={file.Length}", ct);
        // The URL carries the raw login, escaped. GetAvatar sanitizes it again when the URL is
        // requested.
        return Ok(new { ok = true, avatarUrl = "/api/v1/agents/avatar/" + Uri.EscapeDataString(login) });
    }

    [HttpDelete("me/avatar")]
    public async Task<IActionResult> DeleteMyAvatar(CancellationToken ct)
    {
        var login = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(login)) return Unauthorized();
        // DeleteAvatarForLogin picks the status code. The audit entry is written only when at
        // least one file was removed.
        var (result, removed) = DeleteAvatarForLogin(login);
        if (removed > 0) await _audit.RecordAsync(HttpContext, "agent.avatar.delete", login, $"removed={removed}", ct);
        return result;
    }

    /// <summary>
    /// Anonymous avatar fetch, so avatar images can load without an Authorization header.
    /// </summary>
    [HttpGet("avatar/{login}")]
    [AllowAnonymous]
    public IActionResult GetAvatar(string login)
    {
        // Every miss (blank login, unusable name, no folder, no file) gets the same uncached 204
        // reply.
        if (string.IsNullOrWhiteSpace(login)) return NoAvatar();
        var normalized = NormalizeLoginForFileSystem(login);
        if (normalized.Length == 0) return NoAvatar();

        var folder = Path.Combine(_environment.ContentRootPath, "App_Data", "avatars");
        if (!Directory.Exists(folder)) return NoAvatar();

        // Uploads remove older files for the login first, so normally at most one file matches. If
        // several do, the first one listed is served.
        var path = Directory.EnumerateFiles(folder, normalized + ".*").FirstOrDefault();
        if (path == null) return NoAvatar();

        // The type is taken from the stored extension, not from the upload request.
        var contentType = ContentTypeForExtension(Path.GetExtension(path));
        Response.Headers.CacheControl = "private, max-age=3600";
        // nosniff tells browsers to use the given Content-Type rather than guess one from the
        // bytes.
        Response.Headers.XContentTypeOptions = "nosniff";
        return PhysicalFile(path, contentType);
    }

    /// <summary>The no-avatar response: an empty body that is never cached, so a newly uploaded picture shows up at once.</summary>
    private IActionResult NoAvatar()
    {
        Response.Headers.CacheControl = "private, no-store";
        return NoContent();
    }

    /// <summary>
    /// Admin-only avatar removal. Same file deletion as the self-service variant above, but for any login.
    /// </summary>
    [HttpDelete("avatar/{login}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteAvatar(string login, CancellationToken ct)
    {
        // Unlike DeleteMyAvatar, the login comes from the route, so an admin can remove any
        // agent's picture.
        var (result, removed) = DeleteAvatarForLogin(login);
        if (removed > 0) await _audit.RecordAsync(HttpContext, "agent.avatar.admin-delete", login, $"removed={removed}", ct);
        return result;
    }

    /// <summary>Sniff the first bytes of the uploaded stream and confirm they match the claimed image type.</summary>
    private static async Task<bool> ContentTypeMatchesMagicBytesAsync(IFormFile file, CancellationToken ct)
    {
        // One ReadAsync call may return fewer than 16 bytes. Only the bytes actually read are
        // handed to the sniffer.
        await using var stream = file.OpenReadStream();
        // WebP needs enough bytes to see the "RIFF"…"WEBP" pair; 16 covers every signature we accept.
        var head = new byte[16];
        var read = await stream.ReadAsync(head.AsMemory(0, head.Length), ct);
        return ContentSniffer.MatchesMagicBytes(file.ContentType, head.AsSpan(0, read));
    }

    /// <summary>Alphanumerics, underscore and dash only, at most 50 characters — keeps the name safe as a file-name component.</summary>
    private static string NormalizeLoginForFileSystem(string login)
    {
        // For example, "  Jane.Doe+1 " is trimmed and lowercased, then "." and "+" are dropped,
        // giving "janedoe1". A login made only of other characters gives "", which callers refuse.
        var sanitized = new System.Text.StringBuilder(login.Length);
        var normalizedInput = login.Trim().ToLowerInvariant();
        for (var i = 0; i < normalizedInput.Length; i++)
        {
            var ch = normalizedInput[i];
            if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch is '_' or '-')
                sanitized.Append(ch);
        }

        // Longer results are cut to their first 50 characters.
        return sanitized.Length <= 50
            ? sanitized.ToString()
            : sanitized.ToString(0, 50);
    }

    private static string ExtensionForContentType(string contentType) => contentType.ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/webp" => ".webp",
        "image/gif" => ".gif",
        _ => ".bin",
    };

    /// <summary>
    /// ".jpeg" is accepted as well as ".jpg". Any other extension is served as
    /// application/octet-stream.
    /// </summary>
    private static string ContentTypeForExtension(string ext) => ext.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Returns 404 for a blank or unusable login and 204 when the folder does not exist. Otherwise
    /// it returns 204 or 404 depending on whether any file was deleted, together with the count so
    /// callers can decide whether to audit.
    /// </summary>
    private (IActionResult Result, int FilesRemoved) DeleteAvatarForLogin(string? login)
    {
        if (string.IsNullOrWhiteSpace(login)) return (NotFound(), 0);
        var normalized = NormalizeLoginForFileSystem(login);
        if (normalized.Length == 0) return (NotFound(), 0);

        var folder = Path.Combine(_environment.ContentRootPath, "App_Data", "avatars");
        if (!Directory.Exists(folder)) return (NoContent(), 0);
        var removed = 0;
        foreach (var f in Directory.EnumerateFiles(folder, normalized + ".*"))
        {
            // A file that cannot be deleted is skipped and not counted, so removed can be lower
            // than the number of matching files.
            try { System.IO.File.Delete(f); removed++; } catch { }
        }
        return (removed > 0 ? NoContent() : NotFound(), removed);
    }

    /// <summary>
    /// MaxChats 0 means no limit. Any other allowed value is a per-agent cap.
    /// </summary>
    public record CapacityRequest(int? MaxChats);   // null = uses the global live limit

    public sealed record SignatureRequest(string? Signature);

    public sealed record PreferencesRequest(string? TimeZone);   // blank/"" clears; otherwise a time zone id

    /// <summary>
    /// The IsAdmin JSON value is read through FlexibleBoolConverter and is false when it is not
    /// sent.
    /// </summary>
    public record CreateAgentRequest(string LoginName, string NickName, string Password, string? Email, [property: JsonConverter(typeof(SelriTo.Web.Util.FlexibleBoolConverter))] bool IsAdmin = false);

    /// <summary>
    /// Every member defaults to null, meaning "leave unchanged" for Update.
    /// </summary>
    public record UpdateAgentRequest(string? NickName = null, string? Email = null, [property: JsonConverter(typeof(SelriTo.Web.Util.FlexibleBoolConverter))] bool? IsAdmin = null, string? Password = null);

    /// <summary>
    /// The self-service body has no login name or admin flag, so agents cannot change either
    /// through it.
    /// </summary>
    public record UpdateMeRequest(string? NickName = null, string? Email = null, string? Password = null);

    /// <summary>
    /// Holds the trimmed values, with null inputs already turned into "", so Create can use them
    /// without null checks.
    /// </summary>
    private sealed record NormalizedCreateAgent(
        string LoginName,
        string NickName,
        string Password,
        string Email,
        bool IsAdmin);

    /// <summary>
    /// Keeps nulls for fields that were not sent, so Update and UpdateMe can tell "absent" apart
    /// from "set to empty".
    /// </summary>
    private sealed record NormalizedUpdateAgent(
        string? NickName,
        string? Email,
        string? Password);
}
