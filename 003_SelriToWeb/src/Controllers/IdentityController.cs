using System.ComponentModel.DataAnnotations;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Channels;
using SelriTo.Web.Middleware;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Issue #85: the widget-to-developer-backend secret. The host page asks its own server for a
/// signature over { link, assertedEmail } and passes both to SelriToWidget.init; the secret never
/// reaches the browser. Same shape as the inbound channel secret: generated and rotated here,
/// never read back, one-time reveal gated by a step-up sign-in, base64url protected at rest
/// (ChannelSecretProtector, no data migration). Access tokens cannot drive it (issue #82).
/// Configured against the same SettingsRepository rows as the inbox settings, saved explicitly
/// (rotation only, never a form save-all: issue #58).
/// </summary>
[ApiController]
[Route("api/v1/widget-identity")]
[Authorize(Roles = "Admin")]
public class WidgetIdentityController : ControllerBase
{
    private readonly ISettingsRepository _settings;
    private readonly ChannelSecretProtector _protector;
    private readonly AuditLogService _audit;

    public WidgetIdentityController(ISettingsRepository settings, ChannelSecretProtector protector, AuditLogService audit)
    {
        _settings = settings;
        _protector = protector;
        _audit = audit;
    }

    /// <summary>
    /// Null means no usable secret: the protector yields null for the empty value that Remove
    /// saves.
    /// </summary>
    private async Task<string?> SecretAsync(CancellationToken ct)
        => _protector.Unprotect(await _settings.LoadSettingAsync("Widget.IdentitySecret", ct));

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] bool reveal = false, CancellationToken ct = default)
    {
        // The secret is never returned from this cookie-reachable GET (issue #82): a stolen cookie
        // over CORS must not be able to read it. Reveal is a POST gated by a step-up sign-in.
        if (reveal)
        {
            return BadRequest(
                new { error = "The secret is revealed with POST /api/v1/widget-identity/secret/reveal from a dashboard sign-in.", code = "reveal_moved" });
        }
        // revealed is null here, so the GET reports only whether a secret exists, never its value.
        return Ok(await StateAsync(revealed: null, ct));
    }

    /// <summary>
    /// Unmasks the secret for the one-time copy, gated by the step-up confirmation and a cookie
    /// credential (DenyAccessTokens). Audited, same policy as api tokens and inbox secrets.
    /// </summary>
    [HttpPost("secret/reveal")]
    [DenyAccessTokens]
    public async Task<IActionResult> Reveal(CancellationToken ct)
    {
        var secret = await SecretAsync(ct);
        // Auditing only when a secret exists keeps empty reveals out of the audit log; the
        // response shape is the same either way.
        if (secret is not null)
        {
            await _audit.RecordAsync(HttpContext, "widget.identity.reveal", null, null, ct);
        }
        return Ok(await StateAsync(secret, ct));
    }

    /// <summary>
    /// hasSecret and enforced are computed from a fresh read, not from the revealed argument, so a
    /// Get and a Reveal report the same state.
    /// </summary>
    private async Task<object> StateAsync(string? revealed, CancellationToken ct)
    {
        var secret = await SecretAsync(ct);
        // Only the string "true" in any case counts as required; a missing or other value reads as
        // false.
        var required = string.Equals(
            await _settings.LoadSettingAsync("Widget.IdentityRequired", ct), "true", StringComparison.OrdinalIgnoreCase);
        return new
        {
            hasSecret = secret is not null,
            secret = revealed,
            required,
            // Only meaningful with a secret: the widget refuses the mode otherwise.
            enforced = required && secret is not null,
        };
    }

    /// <summary>
    /// Mints a fresh secret. Rotation hits every website still using the old one, so the dashboard
    /// confirms first; old secrets invalidate instantly because verification reads the current value.
    /// </summary>
    [HttpPost("secret")]
    [DenyAccessTokens]
    public async Task<IActionResult> Rotate(CancellationToken ct)
    {
        // The new value is returned once in this response and stored only in protected form.
        var secret = WidgetIdentity.NewSecret();
        await _settings.SaveSettingAsync("Widget.IdentitySecret", _protector.Protect(secret), ct);
        await _audit.RecordAsync(HttpContext, "widget.identity.rotate", null, null, ct);
        return Ok(new { secret });
    }

    /// <summary>
    /// Removes the secret.
    /// </summary>
    [HttpDelete("secret")]
    [DenyAccessTokens]
    public async Task<IActionResult> Remove(CancellationToken ct)
    {
        // Removing the secret leaves Widget.IdentityRequired untouched; StateAsync then reports
        // enforced as false while required may still read true.
        await _settings.SaveSettingAsync("Widget.IdentitySecret", "", ct);
        await _audit.RecordAsync(HttpContext, "widget.identity.remove", null, null, ct);
        return Ok(new { hasSecret = false });
    }

    // Enabling the requirement without a secret is refused: there would be nothing to validate against.
    [HttpPut("required")]
    [DenyAccessTokens]
    public async Task<IActionResult> SetRequired([FromBody] RequiredRequest? request, CancellationToken ct)
    {
        if (request is null)
        {
            return BadRequest(new { error = "Send { \"required\": true | false }." });
        }
        // A null body deserializes to a 400 above, so request.Required is set here; only turning
        // the requirement on needs a secret.
        if (request.Required && (await SecretAsync(ct)) is null)
        {
            return BadRequest(new { error = "Generate a secret first; there is nothing to validate against." });
        }
        await _settings.SaveSettingAsync("Widget.IdentityRequired", request.Required ? "true" : "false", ct);
        // The audit entry records the new value, True or False, so toggles are traceable.
        await _audit.RecordAsync(HttpContext, "widget.identity.required", null, request.Required.ToString(), ct);
        return Ok(new { required = request.Required });
    }

    public sealed record RequiredRequest(bool Required);
}

/// <summary>
/// The dashboard-managed embed set the widget tag used to carry as data attributes (issue #85): the
/// path-pinned origin allow-list and the feature defaults. The widget js stays static: these values
/// ride the runtime config the DB-backed script route injects. Saved explicitly (allow-list edit, theme
/// change, preference save): never a form save-all (issue #58).
/// </summary>
[ApiController]
[Route("api/v1/widget-settings")]
[Authorize(Roles = "Admin")]
public class WidgetSettingsController : ControllerBase
{
    private readonly ISettingsRepository _settings;
    private readonly WidgetOriginPolicy _origins;
    private readonly AuditLogService _audit;

    public WidgetSettingsController(ISettingsRepository settings, WidgetOriginPolicy origins, AuditLogService audit)
    {
        _settings = settings;
        _origins = origins;
        _audit = audit;
    }

    public sealed record WidgetSettingsDto(IReadOnlyList<string> AllowedDomains, string Theme, ContinuityDto Continuity);

    public sealed record ContinuityDto(bool Enabled, int AskAfterMinutes);

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // ParseContinuity and Theme normalize whatever is stored, so the GET always returns a
        // complete DTO even from empty rows.
        var continuity = WidgetBehaviour.ParseContinuity(await _settings.LoadSettingAsync("Widget.EmailContinuity", ct));
        var domains = WidgetOrigins.Parse(await _settings.LoadSettingAsync("Widget.AllowedDomains", ct))
            .Select(e => e.ToString()).ToList();
        var theme = await _settings.LoadSettingAsync("Widget.Theme", ct);
        return Ok(new WidgetSettingsDto(domains, WidgetBehaviour.Theme(theme), new ContinuityDto(continuity.Enabled, continuity.AskAfterMinutes)));
    }

    [HttpPut]
    [DenyAccessTokens]
    public async Task<IActionResult> Save([FromBody] WidgetSettingsDto? request, CancellationToken ct)
    {
        if (request is null)
        {
            return BadRequest(new { error = "Request body is required." });
        }

        string? domains = null;
        if (request.AllowedDomains is not null)
        {
            // Entries are joined with newlines to reuse the same parser the stored form uses, so
            // the saved value and the saved check agree.
            var (entries, unusable) = WidgetOrigins.Normalize(string.Join("\n", request.AllowedDomains));
            if (unusable.Count > 0)
            {
                // Refuse the whole save, like the path form: a half-applied allow-list is the kind of
                // silently-broken config that costs an afternoon to find.
                return BadRequest(new { error = "Some allowed domains could not be used: " + string.Join("; ", unusable), unusable });
            }
            // An empty list serializes to an empty string, which the audit below records as every
            // site allowed.
            domains = WidgetOrigins.Serialize(entries);
        }
        if (request.Theme is not null && !WidgetBehaviour.IsValidTheme(request.Theme))
        {
            return BadRequest(new { error = "Theme must be auto, light or dark." });
        }
        // Range 1 to 60 inclusive: 0 or 61 minutes is refused before anything is written.
        if (request.Continuity is { } c && (c.AskAfterMinutes < 1 || c.AskAfterMinutes > 60))
        {
            return BadRequest(new { error = "Ask for an email after 1 to 60 minutes." });
        }

        // All validation runs before any write, so a refused request leaves every setting as it
        // was; null fields are left unchanged.
        if (domains is not null)
        {
            await _settings.SaveSettingAsync("Widget.AllowedDomains", domains, ct);
            // The origin policy caches the allow-list; without invalidating it, the old list would
            // keep applying after the save.
            _origins.Invalidate();
            await _audit.RecordAsync(HttpContext, "widget.allowed-domains", null,
                domains.Length == 0 ? "cleared (every site allowed)" : $"{domains.Split('\n').Length} domain(s)", ct);
        }
        if (request.Theme is not null)
        {
            await _settings.SaveSettingAsync("Widget.Theme", WidgetBehaviour.Theme(request.Theme), ct);
        }
        if (request.Continuity is { } c2)
        {
            await _settings.SaveSettingAsync("Widget.EmailContinuity",
                WidgetBehaviour.SerializeContinuity(new WidgetBehaviour.Continuity(c2.Enabled, c2.AskAfterMinutes)), ct);
            await _audit.RecordAsync(HttpContext, "widget.email-continuity", null, c2.Enabled ? "on" : "off", ct);
        }
        // The response is reread from storage, so the client sees the normalized values that were
        // saved.
        return await Get(ct);
    }
}
