using System.ComponentModel.DataAnnotations;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers
{
    [ApiController]
    [Route("api/v1/[controller]")]
    [Authorize]
    // The shared settings store. Admin-only: it carries API keys and secrets.
    public class SettingsController : ControllerBase
    {
        /// <summary>
        /// Names are checked before any lookup; longer names or ones with characters other than
        /// letters, digits, '-', '.' and '_' get a 400 and never reach the repository.
        /// </summary>
        private const int MaxSettingNameLength = 50;
        private const int MaxSettingValueLength = 20000;
        /// <summary>
        /// Sent back instead of a stored secret, and recognised on write: a PUT of exactly this
        /// string to a sensitive name is ignored, so a secret shown masked survives a form
        /// round-trip.
        /// </summary>
        private const string MaskedSecretValue = "********";
        /// <summary>
        /// URLs that may carry credentials in their text; they are shown through the visitor-page
        /// URL filter instead of being fully masked, matched case-insensitively.
        /// </summary>
        private static readonly string[] SecretBearingUrlSettingNames =
        [
            "Chatbot.ApiEndpoint",
            "WebhookUrl",
            "ChatApiNotificationUrl"
        ];

        private readonly ISettingsRepository _settings;
        private readonly AuditLogService _audit;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public SettingsController(
            ISettingsRepository settings, AuditLogService audit,
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
            _settings = settings;
            _audit = audit;
        }

        /// <summary>
        /// Every value passes through MaskSettingValue, so secrets never leave in clear through the
        /// bulk read.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetAll(CancellationToken ct)
            => Ok((await _settings.GetAllSettingsAsync(ct)).ToDictionary(kv => kv.Key, kv => MaskSettingValue(kv.Key, kv.Value)));

        [HttpGet("{name}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Get(string name, CancellationToken ct)
        {
            if (!IsValidSettingName(name)) return BadRequest(new { error = "Invalid setting name." });

            var value = await _settings.LoadSettingAsync(name, ct);
            return value == null ? NotFound() : Ok(new { key = name, value = MaskSettingValue(name, value) });
        }

        /// <summary>
        /// True for null, whitespace or a literal "[]" after trimming; used to tell a deliberate
        /// "clear all" from a value ParseDefinition could not read.
        /// </summary>
        private static bool LooksLikeEmptyList(string? value)
        {
            var t = (value ?? "").Trim();
            return t.Length == 0 || t == "[]";
        }

        [HttpPut("{name}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Set(string name, [FromBody] SettingUpdateRequest request, CancellationToken ct)
        {
            if (!IsValidSettingName(name)) return BadRequest(new { error = "Invalid setting name." });
            if (request == null) return BadRequest(new { error = "Request body is required." });
            if (request.Value == null) return BadRequest(new { error = "Setting value is required." });
            if (request.Value.Length > MaxSettingValueLength) return BadRequest(new { error = "Setting value is too long." });
            // Security settings are checked by api/v1/security, so they are refused here.
            if (IsSecuritySettingName(name))
                return BadRequest(new { error = "Security settings are changed on the Security page (api/v1/security), which checks them first." });
            // An API token is refused all credential settings, returning the standard token-misuse response.
            if (AccessTokens.IsAccessToken(User) && IsCredentialSettingName(name))
                return DenyAccessTokensAttribute.Forbidden();
            // Webhooks are fired server-side, so the target must be an HTTP(S) URL and, unless allowed
            // by configuration, not a private/loopback address.
            if (IsWebhookEndpointSettingName(name) && !IsAllowedWebhookEndpointValue(request.Value))
                return BadRequest(new { error = "Webhook URL must be an absolute HTTP or HTTPS URL." });
            // Runs only after the scheme check above and only for a non-blank value; a blank value
            // passes both checks and is stored, which clears the target.
            if (IsWebhookEndpointSettingName(name) && !string.IsNullOrWhiteSpace(request.Value)
                && !Util.WebhookTarget.Validate(
                    request.Value, _configuration.GetValue<bool>("Webhooks:AllowPrivateTargets"), out var webhookProblem))
                return BadRequest(new { error = "Webhook URL refused: it " + webhookProblem + ". Set Webhooks:AllowPrivateTargets if this receiver is deliberately internal." });

            // Custom visitor fields are a JSON definition list, not a free-form string, so normalise
            // it here rather than writing the raw client value.
            if (string.Equals(name, "Widget.CustomFields", StringComparison.OrdinalIgnoreCase))
            {
                // The stored text is the re-serialised list, not the client's string, so what is
                // saved is always in the canonical form.
                var defs = Util.CustomFields.ParseDefinition(request.Value);
                // Reject a malformed value rather than silently wiping the definition: ParseDefinition
                // also returns empty for a genuinely empty list, which is the legitimate "clear all" case.
                if (defs.Count == 0 && !LooksLikeEmptyList(request.Value))
                    return BadRequest(new { error = "Custom fields must be a JSON array; each entry needs a name of letters, digits, '_' or '-'." });
                var json = Util.CustomFields.SerializeDefinition(defs);
                await _settings.SaveSettingAsync(name, json, ct);
                await _audit.RecordAsync(HttpContext, "settings.update", name, null, ct);
                return Ok(new { count = defs.Count });
            }

            // Masked secrets are answered with 200 before the read and save, so neither the stored
            // value nor the audit log changes.
            if (IsSensitiveSettingName(name) && request.Value == MaskedSecretValue)
                return Ok();

            // Read first: a masked secret-bearing URL sent back as shown must not overwrite the stored one.
            var existing = await _settings.LoadSettingAsync(name, ct);
            // Nothing is audited when the write is skipped, since nothing changed.
            if (ShouldSkipSettingWrite(name, request.Value, existing))
                return Ok();

            await _settings.SaveSettingAsync(name, request.Value, ct);

            // The CORS/framing policy caches the origin list the middleware reads, so the dashboard's
            // edits of this setting would otherwise not reach the widget until a restart.
            if (name.Equals("Widget.AllowedDomains", StringComparison.OrdinalIgnoreCase))
                HttpContext.RequestServices.GetService<Middleware.WidgetOriginPolicy>()?.Invalidate();

            // Flip the in-memory typing-preview gate now so the next keystroke honours the new state.
            if (name.Equals("Widget.TypingPreview", StringComparison.OrdinalIgnoreCase))
                HttpContext.RequestServices.GetService<Core.Conversations.TypingPreviewGate>()?.Set(Core.Conversations.TypingPreview.IsEnabled(request.Value));

            // The running chatbot reads its Chatbot.* rows; the edit applies now, not at the next start.
            if (name.StartsWith(SelriTo.Infrastructure.AI.ChatbotSettings.Prefix, StringComparison.OrdinalIgnoreCase)
                && HttpContext.RequestServices.GetService<SelriTo.Core.AI.ChatbotConfig>() is { } chatbot)
                SelriTo.Infrastructure.AI.ChatbotSettings.Apply(chatbot, name, request.Value);
            // A Roles.* edit (e.g. clearing Roles.Admins to fix a lockout) must take effect at once,
            // so the cached session bindings are dropped.
            if (name.StartsWith("Roles.", StringComparison.OrdinalIgnoreCase))
                Auth.SessionBinding.ForgetAll();

            // The value is deliberately left out of the audit entry; only the setting name is
            // recorded.
            await _audit.RecordAsync(HttpContext, "settings.update", name, null, ct);
            return Ok();
        }

        /// <summary>Send a synthetic CONVERSATION_START to the configured webhook endpoint.
        /// Runs the same delivery pipeline as production webhooks.</summary>
        [HttpPost("test-webhook")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> TestWebhook([FromServices] ChatApiNotificationService notifier, [FromServices] AuditLogService audit, CancellationToken ct)
        {
            // Only WebhookUrl is tested; ChatApiNotificationUrl is not read here.
            var endpoint = await _settings.LoadSettingAsync("WebhookUrl", ct);
            if (string.IsNullOrWhiteSpace(endpoint))
                return BadRequest(new { error = "No webhook URL is configured." });

            // The test posts a chat-shaped payload to the configured endpoint, so leave a trail, and
            // report a dispatch failure rather than letting it escalate to a 500.
            await audit.RecordAsync(HttpContext, "webhook.test",
                Util.SafeUrl.ForAuditTarget(endpoint, 120), null, ct);
            // The audit entry is written before dispatch, so a failed test is still recorded.
            try
            {
                await notifier.NotifyAsync("CONVERSATION_START", new
                {
                    fullName = "Test Visitor",
                    emailAddress = "test@example.com",
                    tags = "Test",
                    description = "This is a synthetic webhook test from the dashboard.",
                    unreadCount = 0,
                    queued = true
                });
                return Ok(new { success = true, message = "Test event dispatched. Check your receiver for the payload." });
            }
            catch (Exception ex)
            {
                // A failure is reported as 200 with success = false and a fixed message; the
                // exception text is never passed to the client.
                return Ok(new { success = false, message = SafeWebhookDispatchFailureMessage(ex) });
            }
        }

        /// <summary>
        /// Always returns the same fixed text, whatever the exception, so no receiver detail
        /// reaches the response.
        /// </summary>
        public static string SafeWebhookDispatchFailureMessage(Exception ex)
        {
            _ = ex;
            return "Dispatch failed. Check the receiver and server logs for details.";
        }

        private static bool IsValidSettingName(string? name)
            => !string.IsNullOrWhiteSpace(name)
               && name!.Length <= MaxSettingNameLength
               && name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_');

        /// <summary>
        /// Sensitive names win over the URL rule: a name containing "key", "secret", "password" or
        /// "token" is fully masked even if it is also a URL setting. Null or empty values come back
        /// unchanged, so callers can still see that a secret is unset.
        /// </summary>
        public static string? MaskSettingValue(string name, string? value)
        {
            if (IsSensitiveSettingName(name) && !string.IsNullOrEmpty(value))
                return MaskedSecretValue;
            if (IsSecretBearingUrlSettingName(name) && !string.IsNullOrWhiteSpace(value))
                return Util.SafeUrl.ForVisitorPageContext(value, MaxSettingValueLength) ?? string.Empty;
            return value;
        }

        public static bool ShouldSkipSettingWrite(string name, string? requestedValue, string? existingValue)
        {
            if (IsSensitiveSettingName(name) && requestedValue == MaskedSecretValue)
                return true;
            if (!IsSecretBearingUrlSettingName(name) ||
                string.IsNullOrWhiteSpace(requestedValue) ||
                string.IsNullOrWhiteSpace(existingValue))
                return false;

            var requested = requestedValue.Trim();
            var existing = existingValue.Trim();
            if (string.Equals(existing, requested, StringComparison.Ordinal))
                return false;

            // The comparison ignores case, matching however the client echoes the masked text.
            var maskedExisting = Util.SafeUrl.ForVisitorPageContext(existing, MaxSettingValueLength);
            return string.Equals(maskedExisting, requested, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank is allowed so a webhook can be switched off; otherwise only absolute http or https
        /// URLs pass.
        /// </summary>
        public static bool IsAllowedWebhookEndpointValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
                   (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A substring test, so any name containing these words counts, e.g. "Chatbot.ApiKey" or
        /// "MonkeyCount"; all of them are masked on read.
        /// </summary>
        private static bool IsSensitiveSettingName(string name)
            => name.Contains("key", StringComparison.OrdinalIgnoreCase)
               || name.Contains("secret", StringComparison.OrdinalIgnoreCase)
               || name.Contains("password", StringComparison.OrdinalIgnoreCase)
               || name.Contains("token", StringComparison.OrdinalIgnoreCase);

        private static bool IsSecretBearingUrlSettingName(string name)
            => SecretBearingUrlSettingNames.Any(setting => string.Equals(setting, name, StringComparison.OrdinalIgnoreCase));

        // API tokens must not change credentials or other security/identity/configuration settings,
        // regardless of role.
        public static bool IsCredentialSettingName(string name)
            => IsSensitiveSettingName(name)
               || IsSecretBearingUrlSettingName(name)
               || IsWebhookEndpointSettingName(name)
               || name.StartsWith("Roles.", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Sso.", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Slack.", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("DashboardApps.", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Linear.", StringComparison.OrdinalIgnoreCase)
               // The Shopify store + Admin API token make the signed-in visitor's personal order data appear
               // in the dashboard, so only an admin may change or clear that connection.
               || name.StartsWith("Shopify.", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Widget.Identity", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Widget.AllowedDomains", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Email.", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("Smtp", StringComparison.OrdinalIgnoreCase)
               || IsSecuritySettingName(name);

        // Security.* settings are written only through the Security controller.
        public static bool IsSecuritySettingName(string name)
            => name.StartsWith("Security.", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both names are also in SecretBearingUrlSettingNames, so they are masked on read as well
        /// as checked as targets on write.
        /// </summary>
        private static bool IsWebhookEndpointSettingName(string name)
            => string.Equals(name, "WebhookUrl", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "ChatApiNotificationUrl", StringComparison.OrdinalIgnoreCase);

        public record SettingUpdateRequest(string? Value);
    }
}
