using System.ComponentModel.DataAnnotations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using SelriTo.Web.Voice;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Channel inboxes: each one maps a channel's conversations into a configured department.
/// Whether the paid channel integrations are allowed at all is decided by the license,
/// per the catalogue in <see cref="ChannelTypes"/>.
/// </summary>
[ApiController]
[Route("api/v1/inboxes")]
[Authorize(Roles = "Admin")]
public class InboxesController : ControllerBase
{
    private const int MaxInboxes = 100;
    private const int MaxNameLength = 100;

    private readonly IChannelRepository _channels;
    private readonly IDepartmentRepository _departments;
    private readonly ISettingsRepository _settings;
    private readonly ChannelService _service;
    private readonly ChannelSecretProtector _protector;
    private readonly IFeatureGate _gate;
    private readonly AuditLogService _audit;
    private readonly IConfiguration _config;

    public InboxesController(IChannelRepository channels, IDepartmentRepository departments, ISettingsRepository settings, ChannelService service, ChannelSecretProtector protector,
        IFeatureGate gate, AuditLogService audit, IConfiguration config)
    {
        _channels = channels;
        _departments = departments;
        _settings = settings;
        _service = service;
        _protector = protector;
        _gate = gate;
        _audit = audit;
        _config = config;
    }

    /// <summary>Whether the license includes the paid channel integrations.</summary>
    private bool ChannelsIncluded => _gate.IsEnabled(PaidFeature.Channels);

    /// <summary>
    /// Gates the paid providers' settings write paths: the license response when the channel type
    /// is paid and not included, otherwise null.
    /// </summary>
    private IActionResult? LockedFor(string channelType) =>
        ChannelTypes.IsPaid(channelType) ? PaidFeatureResponse.Check(_gate, PaidFeature.Channels) : null;

    /// <summary>The channel vocabulary plus every inbox with its conversation count, public receive address and delivery health.</summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var inboxes = await _channels.GetInboxesAsync(ct);
        var counts = await _channels.CountConversationsAsync(ct);
        var publicBase = await _service.GetPublicBaseAsync(ct);
        var health = await _channels.GetDeliveryHealthAsync(DateTime.UtcNow, ct);
        // An inbox absent from counts shows 0 conversations, and one absent from health shows
        // status "ok".
        return Ok(new
        {
            publicBaseUrl = publicBase,
            // Whether the paid providers' settings can be written right now.
            channelsIncluded = ChannelsIncluded,
            // The channel vocabulary, so the UI shapes its inbox forms from the same source
            // as the inbox payloads and their validation.
            channelTypes = ChannelTypes.All.Select(t => new
            {
                type = t.Type,
                label = t.Label,
                paid = t.Paid,
                locked = t.Paid && !ChannelsIncluded,
                supportsOutboundAttachments = t.SupportsOutboundAttachments,
                fields = t.Fields.Select(f => new { key = f.Key, label = f.Label, secret = f.Secret, required = f.Required, generated = f.Generated, help = f.Help, options = f.Options }),
                setup = t.Setup,
            }),
            inboxes = inboxes.Select(i => View(i, publicBase,
                counts.TryGetValue(i.InboxId, out var c) ? c : 0,
                health.GetValueOrDefault(i.InboxId))),
        });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null)
        {
            return NotFound();
        }
        // Counts and health come back for all inboxes and are looked up by id. An inbox missing
        // from counts gets 0, and one missing from health shows "ok".
        var counts = await _channels.CountConversationsAsync(ct);
        var health = await _channels.GetDeliveryHealthAsync(DateTime.UtcNow, ct);
        return Ok(View(inbox, await _service.GetPublicBaseAsync(ct), counts.TryGetValue(id, out var c) ? c : 0, health.GetValueOrDefault(id)));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] InboxRequest? request, CancellationToken ct)
    {
        if (request is null)
        {
            return BadRequest(new { error = "Request body is required." });
        }
        var type = ChannelTypes.Get(request.ChannelType);
        if (type is null)
        {
            return BadRequest(new { error = "channelType must be one of: " + string.Join(", ", ChannelTypes.All.Select(t => t.Type)) + "." });
        }
        // The type is resolved before the licence check so an unknown type gets the list of valid
        // ones rather than a licence response. Free types are never locked.
        if (LockedFor(type.Type) is { } locked)
        {
            return locked;
        }
        // Counts every stored inbox, enabled or not, so with 100 stored the next create is
        // refused. Update does not check this limit.
        if ((await _channels.GetInboxesAsync(ct)).Count >= MaxInboxes)
        {
            return BadRequest(new { error = $"At most {MaxInboxes} inboxes." });
        }
        var inbox = new Inbox
        {
            ChannelType = type.Type,
            Enabled = request.Enabled ?? true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            // A new inbox starts with the survey rules for its channel type.
            SurveyJson = ChannelSurveyRules.NewInboxJson(type.Type),
        };
        // Name and department are applied before the config because InboxConfig.Apply works on
        // this same object. Any refusal here returns before AddInboxAsync is called.
        if (await ApplyAsync(inbox, request, isCreate: true, ct) is { } badField)
        {
            return BadRequest(new { error = badField });
        }
        if (InboxConfig.Apply(inbox, request.Config, _protector, out var generated) is { } badConfig)
        {
            return BadRequest(new { error = badConfig });
        }
        // Runs after InboxConfig.Apply because it reads the callback from the inbox's ConfigJson,
        // not from the request.
        if (CheckCallback(inbox) is { } bad)
        {
            return BadRequest(new { error = bad });
        }
        // The returned inbox replaces the local one. The audit line and the view use its InboxId,
        // so they must come after the add.
        inbox = await _channels.AddInboxAsync(inbox, ct);
        await _audit.RecordAsync(HttpContext, "inbox.create", inbox.InboxId.ToString(), inbox.ChannelType + " \"" + inbox.Name + "\"", ct);
        // A new inbox has no conversations and no delivery health yet, so its health reads "ok".
        // The generated values are returned next to the view.
        return Ok(new { inbox = View(inbox, await _service.GetPublicBaseAsync(ct), 0), generated });
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] InboxRequest? request, CancellationToken ct)
    {
        if (request is null)
        {
            return BadRequest(new { error = "Request body is required." });
        }
        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null)
        {
            return NotFound();
        }
        // The channel type is immutable: it fixes which replier the inbox runs and which
        // settings it accepts. Changing it would strand the conversations under the old one.
        if (request.ChannelType is not null && ChannelTypes.Get(request.ChannelType)?.Type != inbox.ChannelType)
        {
            // An omitted channelType, or one naming the current type, is accepted. An unknown name
            // resolves to null and is refused here.
            return BadRequest(new { error = "An inbox's channel type cannot change; create a new inbox instead." });
        }
        // Disabling alone always goes through; any other change to a paid provider's inbox
        // is a write of its settings and is locked like the others.
        if ((request.Enabled == false && request.Name is null && request.DepartmentId is null && request.Config is null)
            == false && LockedFor(inbox.ChannelType) is { } locked)
        {
            // Setting enabled to true, even with nothing else, is not the "disabling alone" case,
            // so re-enabling a paid inbox needs the licence.
            return locked;
        }
        if (await ApplyAsync(inbox, request, isCreate: false, ct) is { } badField)
        {
            return BadRequest(new { error = badField });
        }
        // Starts empty so the response always carries a generated map, even when the settings were
        // not sent.
        var generated = new Dictionary<string, string>();
        if (request.Config is not null)
        {
            if (InboxConfig.Apply(inbox, request.Config, _protector, out generated) is { } badConfig)
            {
                return BadRequest(new { error = badConfig });
            }
            // The callback is only rechecked when settings were sent. A name or enabled change
            // keeps whatever callback is stored.
            if (CheckCallback(inbox) is { } bad)
            {
                return BadRequest(new { error = bad });
            }
        }
        // An omitted enabled keeps the current state. It is applied only after every check above
        // has passed.
        if (request.Enabled is { } enabled)
        {
            inbox.Enabled = enabled;
        }
        inbox.UpdatedAt = DateTime.UtcNow;
        await _channels.UpdateInboxAsync(inbox, ct);
        // Changed settings on an enabled inbox release the replies held for it.
        var released = request.Config is not null && inbox.Enabled
            ? await _service.ReleaseHeldRepliesAsync(id, ct) : 0;
        // released is 0 when settings were not sent or the inbox ends up disabled. The audit text
        // then leaves out the release part.
        await _audit.RecordAsync(HttpContext, "inbox.update", id.ToString(),
            $"\"{inbox.Name}\" enabled={inbox.Enabled}" + (request.Config is not null ? " (settings changed)" : "")
            + (released > 0 ? $"; {released} held replies released" : ""), ct);
        // Counts and health are read after the write, so the returned view reflects this update.
        var counts = await _channels.CountConversationsAsync(ct);
        var health = await _channels.GetDeliveryHealthAsync(DateTime.UtcNow, ct);
        return Ok(new { inbox = View(inbox, await _service.GetPublicBaseAsync(ct), counts.TryGetValue(id, out var c) ? c : 0, health.GetValueOrDefault(id)), generated, released });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null)
        {
            return NotFound();
        }
        // Type and name for the audit come from the row read before the delete.
        await _channels.DeleteInboxAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "inbox.delete", id.ToString(), inbox.ChannelType + " \"" + inbox.Name + "\"", ct);
        return NoContent();
    }

    /// <summary>Mints a fresh random value for one generated setting of the inbox.</summary>
    [HttpPost("{id:int}/rotate/{field}")]
    [DenyAccessTokens]
    public async Task<IActionResult> Rotate(int id, string field, CancellationToken ct)
    {
        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null)
        {
            return NotFound();
        }
        // Rotation writes a provider's settings, so the paid providers' write lock applies here too.
        if (LockedFor(inbox.ChannelType) is { } locked)
        {
            return locked;
        }
        // Null means the field is not a generated setting of this channel type; nothing is written
        // then.
        var value = InboxConfig.Rotate(inbox, field, _protector);
        if (value is null)
        {
            return BadRequest(new { error = "That setting is not a generated secret of this channel." });
        }
        inbox.UpdatedAt = DateTime.UtcNow;
        await _channels.UpdateInboxAsync(inbox, ct);
        await _audit.RecordAsync(HttpContext, "inbox.rotate", id.ToString(), field, ct);
        return Ok(new { field, value });
    }

    /// <summary>
    /// Pushes this server's receive address to the inbox's Telegram bot. The other providers
    /// take the webhook URL in their own console.
    /// </summary>
    [HttpPost("{id:int}/connect")]
    public async Task<IActionResult> Connect(int id, CancellationToken ct)
    {
        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null)
        {
            return NotFound();
        }
        // Checked before the licence so any other type gets this message, paid or not.
        if (inbox.ChannelType != "telegram")
        {
            return BadRequest(new { error = "Only Telegram inboxes are connected from here; the other providers take the webhook URL in their own console." });
        }
        if (LockedFor(inbox.ChannelType) is { } locked)
        {
            return locked;
        }
        var publicBase = await _service.GetPublicBaseAsync(ct);
        // With Webhooks:AllowPrivateTargets set, a plain http base also passes; without it, only
        // https does.
        if (publicBase is null
            || (!publicBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !_config.GetValue<bool>("Webhooks:AllowPrivateTargets")))
        {
            return BadRequest(new { error = "Set the public HTTPS address of this server first (Inboxes page, Public URL): Telegram only delivers to HTTPS." });
        }
        var settings = _service.Settings(inbox);
        var token = settings.Get("botToken");
        var webhookSecret = settings.Get("webhookSecret");
        // Both come from the stored settings. If either is missing, Telegram is never contacted.
        if (token is null || webhookSecret is null)
        {
            return BadRequest(new { error = "The bot token or webhook secret is missing; save the inbox again." });
        }
        var ctx = _service.Context();
        using var setWebhook = TelegramChannel.BuildSetWebhook(ctx.Endpoints, token, publicBase + ChannelService.WebhookPath(id), webhookSecret);
        var (status, body, networkError) = await ChannelHttp.SendAsync(ctx.Http, setWebhook, ct);
        // Audited before the outcome is checked, so refusals and network failures are recorded
        // too: "unreachable" when no status came back, otherwise the numeric HTTP code.
        await _audit.RecordAsync(HttpContext, "inbox.connect", id.ToString(), status is null ? "unreachable" : ((int)status).ToString(), ct);
        if (status is null)
        {
            return StatusCode(502, new { error = "Could not reach Telegram: " + networkError });
        }
        // Telegram's JSON "description" is preferred as the message. A body that does not parse
        // falls back to the status, e.g. "HTTP 401".
        if ((int)status >= 400)
        {
            string? description = null;
            if (ChannelHttp.TryParse(body, out var doc))
            {
                using (doc)
                {
                    description = ChannelHttp.Str(doc.RootElement, "description");
                }
            }
            return StatusCode(502, new { error = "Telegram refused: " + (description ?? $"HTTP {(int)status}") });
        }
        // For a Telegram inbox, HookPath gives this same WebhookPath, so this matches the
        // webhookUrl in the inbox view.
        return Ok(new { ok = true, webhookUrl = publicBase + ChannelService.WebhookPath(id) });
    }

    // The templates a WhatsApp sender is registered with, so the composer can offer them
    // instead of asking for a raw id and language.

    /// <summary>The templates synced for a WhatsApp inbox.</summary>
    [HttpGet("{id:int}/templates")]
    public async Task<IActionResult> Templates(int id, CancellationToken ct)
    {
        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null)
        {
            return NotFound();
        }
        if (!WhatsAppTemplates.Supports(inbox.ChannelType))
        {
            return BadRequest(new { error = "Only WhatsApp inboxes have message templates." });
        }
        var templates = await _channels.GetTemplatesAsync(id, ct);
        return Ok(templates.Select(TemplateDto));
    }

    /// <summary>Re-lists the templates from the provider; on error every previously synced row is kept.</summary>
    [HttpPost("{id:int}/templates/sync")]
    public async Task<IActionResult> SyncTemplates(int id, CancellationToken ct)
    {
        var inbox = await _channels.GetInboxAsync(id, ct);
        if (inbox is null)
        {
            return NotFound();
        }
        if (!WhatsAppTemplates.Supports(inbox.ChannelType))
        {
            return BadRequest(new { error = "Only WhatsApp inboxes have message templates." });
        }
        if (LockedFor(inbox.ChannelType) is { } locked)
        {
            return locked;
        }
        var (fetched, error) = await WhatsAppTemplates.FetchAsync(_service.Context(), inbox.ChannelType, _service.Settings(inbox), ct);
        if (fetched is null)
        {
            // ReplaceTemplatesAsync is not called on failure, which is what keeps the earlier
            // rows.
            await _audit.RecordAsync(HttpContext, "inbox.templates.sync", id.ToString(), "failed", ct);
            return StatusCode(502, new { error = "Could not list templates: " + error });
        }
        var (added, updated, removed) = await _channels.ReplaceTemplatesAsync(id, fetched, ct);
        await _audit.RecordAsync(HttpContext, "inbox.templates.sync", id.ToString(), $"added={added},updated={updated},removed={removed}", ct);
        // The list is re-read after the replace so it shows the stored rows, including their sync
        // times.
        return Ok(new
        {
            added,
            updated,
            removed,
            templates = (await _channels.GetTemplatesAsync(id, ct)).Select(TemplateDto),
        });
    }

    /// <summary>
    /// usable is true only for status "approved" in any letter case, e.g. "APPROVED". Any other
    /// status, or null, is not usable.
    /// </summary>
    public static object TemplateDto(ChannelTemplate t) => new
    {
        id = t.ChannelTemplateId,
        name = t.Name,
        language = t.Language,
        category = t.Category,
        status = t.Status,
        body = t.Body,
        variableCount = t.VariableCount,
        usable = string.Equals(t.Status, "approved", StringComparison.OrdinalIgnoreCase),
        syncedAt = t.SyncedAt,
    };

    /// <summary>Saves the server's receive base URL (used to build each inbox's webhook URL).</summary>
    [HttpPut("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] SettingsRequest? request, CancellationToken ct)
    {
        var publicBase = request?.PublicBaseUrl?.Trim().TrimEnd('/');
        // An empty or missing value skips validation and clears the setting. The 300-character
        // limit applies to the trimmed value.
        if (!string.IsNullOrEmpty(publicBase)
            && (!Uri.TryCreate(publicBase, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https") || uri.Query.Length != 0 || uri.UserInfo.Length != 0
                || publicBase.Length > 300))
        {
            return BadRequest(new { error = "The public URL must be an absolute http(s) address with no query, e.g. https://chat.example.com" });
        }
        // A cleared address is stored as an empty string but returned as null.
        await _settings.SaveSettingAsync("Channels.PublicBaseUrl", publicBase ?? string.Empty, ct);
        await _audit.RecordAsync(HttpContext, "inbox.settings", null, "public URL " + (string.IsNullOrEmpty(publicBase) ? "cleared" : publicBase), ct);
        return Ok(new { publicBaseUrl = string.IsNullOrEmpty(publicBase) ? null : publicBase });
    }

    // ---- helpers ----

    public sealed class InboxRequest
    {
        public string? Name { get; set; }
        public string? ChannelType { get; set; }
        public int? DepartmentId { get; set; }
        public bool? Enabled { get; set; }
        public Dictionary<string, string>? Config { get; set; }
    }

    public sealed record SettingsRequest(string? PublicBaseUrl);

    private async Task<string?> ApplyAsync(Inbox inbox, InboxRequest request, bool isCreate, CancellationToken ct)
    {
        // On create a name is required; on update it is checked only when sent. Length is counted
        // after trimming, so "  abc  " is 3 characters, and a whitespace-only name is refused.
        if ((isCreate || request.Name is not null) &&
            (string.IsNullOrWhiteSpace(request.Name) is { } empty && empty
                ? "name is required."
                : request.Name!.Trim().Length > MaxNameLength ? $"name must be at most {MaxNameLength} characters."
                : null) is { } nameError)
        {
            return nameError;
        }
        if (request.Name is not null)
        {
            inbox.Name = request.Name.Trim();
        }
        if (request.DepartmentId is not null)
        {
            // Zero or a negative id removes the department rather than being looked up.
            if (request.DepartmentId <= 0)
            {
                inbox.DepartmentId = null;
            }
            else if (await _departments.GetByIdAsync(request.DepartmentId.Value, ct) is null)
            {
                return "departmentId does not exist.";
            }
            else
            {
                inbox.DepartmentId = request.DepartmentId;
            }
        }
        return null;
    }

    /// <summary>Validates an inbox's completion callback as a webhook target (https and public, or private only when <c>Webhooks:AllowPrivateTargets</c> allows it).</summary>
    private string? CheckCallback(Inbox inbox)
    {
        if (inbox.ChannelType != "api")
        {
            return null; // only the API inbox has a completion callback
        }
        // An empty or whitespace callback is allowed and skips the target check.
        var callback = InboxConfig.ReadRaw(inbox.ConfigJson).GetValueOrDefault("callbackUrl");
        if (string.IsNullOrWhiteSpace(callback))
        {
            return null;
        }
        return !WebhookTarget.Validate(callback, _config.GetValue<bool>("Webhooks:AllowPrivateTargets"), out var reason)
            ? "Callback URL refused: it " + reason + ". Set Webhooks:AllowPrivateTargets if this receiver is deliberately internal."
            : null;
    }

    /// <summary>Where the platform is pointed at this inbox: the Twilio Voice webhooks for a phone
    /// inbox, the shared text-channel endpoint for everything else.</summary>
    private static string HookPath(Inbox inbox) =>
        inbox.ChannelType == "twilio_voice"
            ? TwilioVoice.IncomingPath(inbox.InboxId)
            : ChannelService.WebhookPath(inbox.InboxId);

    /// <summary>An inbox's settings, endpoint URL, conversation count and delivery health; secrets are returned only as <c>secretsSet</c>.</summary>
    private object View(Inbox inbox, string? publicBase, int conversations, ChannelDeliveryHealth? health = null)
    {
        var (settings, secretsSet) = InboxConfig.View(inbox, _protector);
        // An unknown type has no descriptor. It is labelled with its raw type and treated as paid,
        // so it shows locked whenever the licence lacks channels.
        var descriptor = ChannelTypes.Get(inbox.ChannelType);
        // Health status order: a rejected credential wins over held retries. Pending deliveries
        // alone leave the status "ok", and nextRetryAt is set only while something is held.
        return new
        {
            id = inbox.InboxId,
            name = inbox.Name,
            channelType = inbox.ChannelType,
            // The platform's display name.
            channelLabel = descriptor?.Label ?? inbox.ChannelType,
            // For the UI's locked affordances: the channel catalogue's paid flag together with the
            // license, without a round trip per row.
            paid = descriptor?.Paid ?? true,
            locked = (descriptor?.Paid ?? true) && !ChannelsIncluded,
            departmentId = inbox.DepartmentId,
            enabled = inbox.Enabled,
            businessHours = !string.IsNullOrWhiteSpace(inbox.BusinessHoursJson),
            awayEnabled = inbox.AwayEnabled,
            survey = ChannelSurveyRules.Parse(inbox.SurveyJson) is { } s && (s.Enabled || s.NpsEnabled),
            createdAt = inbox.CreatedAt,
            updatedAt = inbox.UpdatedAt,
            conversations,
            // Where the platform is pointed at this inbox.
            webhookPath = HookPath(inbox),
            webhookUrl = publicBase is null ? null : publicBase + HookPath(inbox),
            config = settings,
            secretsSet,
            // Whether this inbox's replies are being delivered: held deliveries still retrying,
            // recent failures, and a rejected credential behind them.
            health = new
            {
                status = health is null ? "ok" : health.CredentialsRejected ? "credentials_rejected"
                    : health.Held > 0 ? "retrying" : "ok",
                pending = health?.Pending ?? 0,
                held = health?.Held ?? 0,
                oldestPendingAt = health?.OldestPendingAt,
                nextRetryAt = health?.Held > 0 ? health.NextAttemptAt : null,
                failed24h = health?.Failed24h ?? 0,
                lastError = health?.LastError,
            },
        };
    }
}
