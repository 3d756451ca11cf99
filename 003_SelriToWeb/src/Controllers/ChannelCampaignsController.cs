/*
 * Serves the REST endpoints that list, create, edit, preview, confirm, cancel and delete
 * bulk-message campaigns, each tied to one inbox and one contact segment. Create and Update pass
 * the request through ValidateAsync, which resolves the inbox and template, turns the schedule
 * into UTC and checks the segment before building a ChannelCampaign. Only a draft can be updated.
 * Confirm hands the campaign to SmsCampaignService, and Cancel moves a draft, scheduled or sending
 * campaign to "cancelled". Responses that return a campaign shape it through SummaryAsync, using
 * the inbox and segment maps from LookupsAsync, and each action that changes a campaign records an
 * audit entry after the change.
 */
namespace SelriTo.Web.Controllers;

using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

/// <summary>
/// Campaigns: one message to one contact segment on one channel inbox.
///
/// A campaign names the inbox (which is what chooses the channel, and the
/// template list in the picker), a segment, and either an approved template
/// with its variables or a typed message.
/// </summary>
[ApiController]
[Route("api/v1/channel-campaigns")]
[Authorize(Policy = "perm:triggers.manage")]
public class ChannelCampaignsController : ControllerBase
{
    /// <summary>
    /// The most recipient rows a campaign's page reads and shows.
    /// </summary>
    private const int MaxRecipientRows = 500;

    private readonly IChannelCampaignRepository _campaigns;
    private readonly IChannelRepository _channels;
    private readonly IContactRepository _contacts;
    /// <summary>
    /// Answers whether a paid feature is licensed; List and Options report it as the licensed flag,
    /// and Confirm checks it directly besides the attribute checks.
    /// </summary>
    private readonly IFeatureGate _gate;
    private readonly AuditLogService _audit;

    public ChannelCampaignsController(
        IChannelCampaignRepository campaigns,
        IChannelRepository channels,
        IContactRepository contacts,
        IFeatureGate gate,
        AuditLogService audit)
    {
        _campaigns = campaigns;
        _channels = channels;
        _contacts = contacts;
        _gate = gate;
        _audit = audit;
    }

    /// <summary>
    /// Who created or confirmed a campaign.
    /// </summary>
    private string Me => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";

    /// <summary>
    /// Flattens a campaign into the anonymous shape the page reads, with one repository call for
    /// its counts. Inbox and segment names come from the prebuilt maps, so a campaign whose inbox
    /// or segment is gone gets null names rather than an error. Called in a loop, as List does,
    /// this costs one CountsAsync query per campaign.
    /// </summary>
    private async Task<object> SummaryAsync(
        ChannelCampaign c,
        IReadOnlyDictionary<int, Inbox> inboxes,
        IReadOnlyDictionary<int, string> segments,
        CancellationToken ct)
    {
        var counts = await _campaigns.CountsAsync(c.CampaignId, ct);

        return new
        {
            id = c.CampaignId,
            name = c.Name,
            inboxId = c.InboxId,
            inboxName = inboxes.TryGetValue(c.InboxId, out var inbox) ? inbox.Name : null,
            channelType = inboxes.TryGetValue(c.InboxId, out var i) ? i.ChannelType : null,
            segmentId = c.SegmentId,
            segmentName = segments.TryGetValue(c.SegmentId, out var seg) ? seg : null,
            message = c.Message,
            templateId = c.TemplateId,
            templateVariables = SmsCampaignRules.ReadVariables(c.TemplateVariablesJson),
            status = c.Status,
            scheduledAt = c.ScheduledAt,
            createdBy = c.CreatedBy,
            createdAt = c.CreatedAt,
            confirmedBy = c.ConfirmedBy,
            confirmedAt = c.ConfirmedAt,
            confirmedCount = c.ConfirmedCount,
            startedAt = c.StartedAt,
            completedAt = c.CompletedAt,
            heldReason = c.HeldReason,
            counts
        };
    }

    /// <summary>
    /// Builds id-keyed maps of every inbox and segment, so summaries resolve names without a query
    /// each; ToDictionary throws if two rows share an id.
    /// </summary>
    private async Task<(IReadOnlyDictionary<int, Inbox> Inboxes, IReadOnlyDictionary<int, string> Segments)> LookupsAsync(CancellationToken ct)
    {
        var inboxes = (await _channels.GetInboxesAsync(ct)).ToDictionary(i => i.InboxId);
        var segments = (await _contacts.GetSegmentsAsync(ct)).ToDictionary(s => s.SegmentId, s => s.Name);
        return (inboxes, segments);
    }

    /// <summary>
    /// Reading is not gated by the licence: the campaigns come back with the BulkMessaging flag,
    /// and only the write actions carry RequiresFeature. All summaries share one set of lookups.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var (inboxes, segments) = await LookupsAsync(ct);

        var result = new List<object>();
        foreach (var c in await _campaigns.GetAllAsync(ct))
        {
            result.Add(await SummaryAsync(c, inboxes, segments, ct));
        }

        return Ok(new { licensed = _gate.IsEnabled(PaidFeature.BulkMessaging), campaigns = result });
    }

    /// <summary>
    /// What a campaign can be sent over: the inboxes that can carry a
    /// campaign, each with the templates WhatsApp has approved, and the
    /// segments someone might pick.
    /// </summary>
    [HttpGet("options")]
    public async Task<IActionResult> Options(CancellationToken ct)
    {
        var inboxes = new List<object>();
        // Inboxes whose channel type cannot carry a campaign are left out entirely, while disabled
        // inboxes stay in with their enabled flag.
        foreach (var i in (await _channels.GetInboxesAsync(ct)).Where(i => SmsCampaignRules.IsCampaignChannel(i.ChannelType)))
        {
            // Only WhatsApp has platform templates to send.
            var templates = WhatsAppTemplates.Supports(i.ChannelType)
                ? (await _channels.GetTemplatesAsync(i.InboxId, ct))
                    .Where(t => string.Equals(t.Status, "approved", StringComparison.OrdinalIgnoreCase))
                    .Select(t => (object)new { id = t.ChannelTemplateId, name = t.Name, language = t.Language, body = t.Body, variables = t.VariableCount })
                    .ToList()
                : new List<object>();

            // Non-WhatsApp inboxes appear with an empty template list, and the approved filter
            // matches the status in any letter case.
            inboxes.Add(new { id = i.InboxId, name = i.Name, channelType = i.ChannelType, enabled = i.Enabled, templates });
        }

        // Segments are listed unfiltered, with only id and name.
        var segments = (await _contacts.GetSegmentsAsync(ct)).Select(s => new { id = s.SegmentId, name = s.Name });
        return Ok(new { licensed = _gate.IsEnabled(PaidFeature.BulkMessaging), inboxes, segments });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        var c = await _campaigns.GetAsync(id, ct);
        if (c is null)
        {
            return NotFound();
        }

        var (inboxes, segments) = await LookupsAsync(ct);

        // At most MaxRecipientRows rows are read, however large the campaign.
        var recipients = await _campaigns.GetRecipientsAsync(id, MaxRecipientRows, ct);

        // One batched call fetches deliveries only for recipients that already have a message id;
        // recipients still queued without one have no delivery and show a null deliveryStatus.
        var deliveries = await _channels.GetDeliveriesAsync(recipients.Where(r => r.MessageId.HasValue).Select(r => r.MessageId!.Value).ToList(), ct);

        // Names for the page — one query each, kept only for what is shown.
        var names = new Dictionary<int, string>();
        // Each distinct contact costs one GetAsync call, so a full page of 500 recipients can mean
        // up to 500 queries. Contacts that no longer exist get no entry and show a null name.
        foreach (var r in recipients.Take(MaxRecipientRows))
        {
            // The ContainsKey test skips contacts already named. A contact that was not found has
            // no entry, so it is looked up again each time it repeats.
            if (!names.ContainsKey(r.ContactId) && await _contacts.GetAsync(r.ContactId, ct) is { } contact)
            {
                names[r.ContactId] = contact.Name;
            }
        }

        return Ok(new
        {
            campaign = await SummaryAsync(c, inboxes, segments, ct),
            recipients = recipients.Select(r =>
            {
                // The delivery is null when the recipient has no message id or no delivery row
                // matches it. For example, a recipient "sent" with delivery "Failed" is shown as
                // "failed", while "sent" with any other delivery status stays "sent". The test is
                // case-sensitive against "Failed", while deliveryStatus is lowercased for the
                // response.
                var delivery = r.MessageId is { } m && deliveries.TryGetValue(m, out var o) ? o : null;

                // Sent is the campaign's word — what went out.
                // Failed is the delivery's — what the platform reported back.
                var status = r.Status == "sent" && delivery?.Status == "Failed" ? "failed" : r.Status;

                // error takes the platform's LastError only when the failure came from the
                // delivery. Otherwise the recipient row's own error is shown, so a recipient that
                // failed before sending keeps its own message.
                return new
                {
                    id = r.RecipientId,
                    contactId = r.ContactId,
                    name = names.TryGetValue(r.ContactId, out var n) ? n : null,
                    phone = r.Phone,
                    status,
                    deliveryStatus = delivery?.Status.ToLowerInvariant(),
                    error = status == "failed" && delivery?.Status == "Failed" ? delivery.LastError : r.Error,
                    sessionId = r.SessionId,
                    sentAt = r.SentAt
                };
            })
        });
    }

    /// <summary>
    /// Validates a campaign write and resolves the inbox and template.
    /// </summary>
    private async Task<(ChannelCampaign? Campaign, IActionResult? Error)> ValidateAsync(CampaignRequest? request, CancellationToken ct)
    {
        // Returns either a built campaign or an error result, never both. Callers test Error
        // first, then use Campaign with the null-forgiving operator.
        if (request is null)
        {
            return (null, BadRequest(new { error = "Request body is required." }));
        }

        // The inbox the campaign sends from.
        var inbox = request.InboxId is { } inboxId ? await _channels.GetInboxAsync(inboxId, ct) : null;

        // The template, if one is named.
        var template = request.TemplateId is { } templateId ? await _channels.GetTemplateAsync(templateId, ct) : null;
        // A named template id that resolves to nothing is rejected here. A missing or unknown
        // InboxId is not checked here; it passes a null inbox on to ValidateDraft.
        if (request.TemplateId is not null && template is null)
        {
            return (null, BadRequest(new { error = "That template does not exist; sync the inbox's templates." }));
        }

        // ToUniversalTime converts by the offset the value carries, and SpecifyKind then marks it
        // Utc. For example, 10:00 bound from a +02:00 string becomes 08:00 UTC. A value with
        // unspecified kind is treated as server-local time.
        var scheduled = request.ScheduledAt is { } t
            ? DateTime.SpecifyKind(t.ToUniversalTime(), DateTimeKind.Utc)
            : (DateTime?)null;

        // Null entries become empty strings and every entry is trimmed, so [" a ", null] becomes
        // ["a", ""]. A missing list stays null rather than empty.
        var variables = request.TemplateVariables?.Select(v => (v ?? "").Trim()).ToList();

        // Name, inbox, message or template, variables and schedule are judged together by
        // ValidateDraft against the current UTC time; any non-null return is the error text sent
        // back.
        if (SmsCampaignRules.ValidateDraft(request.Name, inbox, request.Message, template, variables, scheduled, DateTime.UtcNow) is { } error)
        {
            return (null, BadRequest(new { error }));
        }

        // A campaign with no segment has nobody to send to, and the failure
        // would otherwise be discovered when the draft was confirmed.
        if (request.SegmentId is not { } segmentId ||
            await _contacts.GetSegmentAsync(segmentId, ct) is null)
        {
            return (null, BadRequest(new { error = "Choose the contact segment to send to (Contacts, Segments)." }));
        }

        // With a template, the typed message is dropped and the variables are stored as a JSON
        // array, "[]" when none were sent. Without one, the trimmed message is kept and no
        // variables are stored. Name, inbox and message are dereferenced with the null-forgiving
        // operator.
        return (new ChannelCampaign
        {
            Name = request.Name!.Trim(),
            InboxId = inbox!.InboxId,
            SegmentId = segmentId,
            Message = template is not null ? null : request.Message!.Trim(),
            TemplateId = template?.ChannelTemplateId,
            TemplateVariablesJson = template is null
                ? null
                : System.Text.Json.JsonSerializer.Serialize(variables ?? new List<string>()),

            ScheduledAt = scheduled
        }, null);
    }

    [HttpPost]
    [RequiresFeature(PaidFeature.BulkMessaging)]
    public async Task<IActionResult> Create([FromBody] CampaignRequest request, CancellationToken ct)
    {
        var (toSave, error) = await ValidateAsync(request, ct);
        if (error is not null)
        {
            return error;
        }

        var campaign = toSave!;
        // A new campaign always starts as a draft, whatever the request says.
        campaign.Status = "draft";
        // The creator id is cut to its first 50 characters, so a 60-character id keeps 50.
        campaign.CreatedBy = Me.Length > 50 ? Me.Substring(0, 50) : Me;
        campaign.CreatedAt = DateTime.UtcNow;

        var saved = await _campaigns.AddAsync(campaign, ct);
        // The audit detail records where the campaign sends, e.g. "inbox=3 segment=7".
        await _audit.RecordAsync(HttpContext, "channel_campaign.create", saved.Name, $"inbox={saved.InboxId} segment={saved.SegmentId}", ct);

        var (inboxes, segments) = await LookupsAsync(ct);
        return Ok(await SummaryAsync(saved, inboxes, segments, ct));
    }

    [HttpPut("{id:int}")]
    [RequiresFeature(PaidFeature.BulkMessaging)]
    public async Task<IActionResult> Update(int id, [FromBody] CampaignRequest request, CancellationToken ct)
    {
        var current = await _campaigns.GetAsync(id, ct);
        if (current is null)
        {
            return NotFound();
        }

        // Scheduled, sending, cancelled and other non-draft campaigns answer 409 before the body
        // is even validated.
        if (current.Status != "draft")
        {
            return Conflict(new { error = $"Only a draft can be changed; this campaign is {current.Status}." });
        }

        var (toSave, error) = await ValidateAsync(request, ct);
        if (error is not null)
        {
            return error;
        }

        var campaign = toSave!;
        // Fields are copied onto the loaded entity rather than saving the new one, so the id,
        // status, creator and confirmation fields stay as they were.
        current.Name = campaign.Name;
        current.InboxId = campaign.InboxId;
        current.SegmentId = campaign.SegmentId;
        current.Message = campaign.Message;
        current.TemplateId = campaign.TemplateId;
        current.TemplateVariablesJson = campaign.TemplateVariablesJson;
        current.ScheduledAt = campaign.ScheduledAt;

        await _campaigns.UpdateAsync(current, ct);
        await _audit.RecordAsync(HttpContext, "channel_campaign.update", current.Name, null, ct);

        var (inboxes, segments) = await LookupsAsync(ct);
        return Ok(await SummaryAsync(current, inboxes, segments, ct));
    }

    /// <summary>
    /// The audience a confirmation would send to, and one contact's message
    /// rendered.
    /// </summary>
    [HttpGet("{id:int}/preview")]
    public async Task<IActionResult> Preview(int id, [FromServices] SmsCampaignService service, CancellationToken ct)
    {
        var c = await _campaigns.GetAsync(id, ct);
        if (c is null)
        {
            return NotFound();
        }

        // The service decides the audience; when it returns none, its failure text becomes the 400
        // error.
        var (audience, failure) = await service.AudienceAsync(c, ct);
        if (audience is null)
        {
            return BadRequest(new { error = failure });
        }

        string? sample = null;
        // The sample is rendered for the first eligible contact only. An empty audience, or a
        // first contact that no longer exists, leaves sample null.
        if (audience.Eligible.Count > 0 && await _contacts.GetAsync(audience.Eligible[0].ContactId, ct) is { } first)
        {
            // For a template, each stored variable is personalised for that contact, falling back
            // to the raw variable when Personalise gives no text, and then filled into the
            // template body. Otherwise the typed message is personalised. A template id whose
            // template is gone falls back to the message.
            sample = c.TemplateId is { } templateId &&
                await _channels.GetTemplateAsync(templateId, ct) is { } template
                    ? WhatsAppTemplates.Render(template.Body, SmsCampaignRules.ReadVariables(c.TemplateVariablesJson).Select(v => SmsCampaignRules.Personalise(v, first).Text ?? v).ToList())
                    : SmsCampaignRules.Personalise(c.Message ?? "", first).Text;
        }

        // overCap flags audiences above the 5000 cap: 5001 eligible gives true, 5000 gives false.
        // Contacts with no phone, opted-out contacts and duplicates are reported as the service
        // counts them.
        return Ok(new
        {
            eligible = audience.Eligible.Count,
            noPhone = audience.NoPhone,
            optedOut = audience.OptedOut,
            duplicates = audience.Duplicates,
            overCap = audience.Eligible.Count > 5000,
            cap = 5000,
            sample
        });
    }

    [HttpPost("{id:int}/confirm")]
    [DenyAccessTokens]
    [RequiresFeature(PaidFeature.BulkMessaging)]
    public async Task<IActionResult> Confirm(
        int id,
        [FromBody] ConfirmRequest? request,
        [FromServices] SmsCampaignService service,
        [FromServices] SmsCampaignSender sender,
        CancellationToken ct)
    {
        var campaign = await _campaigns.GetAsync(id, ct);
        if (campaign is null)
        {
            return NotFound();
        }

        // Besides the BulkMessaging attribute, this checks PaidFeature.Campaigns and returns the
        // gate's own blocked response unchanged.
        if (PaidFeatureResponse.Check(_gate, PaidFeature.Campaigns) is { } blocked)
        {
            return blocked;
        }

        // A missing body passes a null recipient count on to the service. Any refusal from
        // ConfirmAsync is reported as a 409 carrying its failure text.
        var (confirmed, failure) = await service.ConfirmAsync(campaign, request?.Recipients, Me, ct);
        if (confirmed is null)
        {
            return Conflict(new { error = failure });
        }

        // The audit detail reads like "recipients=120 now" for an immediate send. A scheduled send
        // gets " at " and the time in universal sortable format instead.
        await _audit.RecordAsync(HttpContext, "channel_campaign.confirm", confirmed.Name, $"recipients={confirmed.ConfirmedCount}{(confirmed.ScheduledAt is { } at ? $" at {at:u}" : " now")}", ct);

        var (inboxes, segments) = await LookupsAsync(ct);
        return Ok(await SummaryAsync(confirmed, inboxes, segments, ct));
    }

    [HttpPost("{id:int}/cancel")]
    public async Task<IActionResult> Cancel(int id, CancellationToken ct)
    {
        var campaign = await _campaigns.GetAsync(id, ct);
        if (campaign is null)
        {
            return NotFound();
        }

        // Only draft, scheduled or sending campaigns can be cancelled. Completed or already
        // cancelled ones answer 409 with their current status.
        if (campaign.Status is not ("scheduled" or "sending" or "draft"))
        {
            return Conflict(new { error = $"This campaign is already {campaign.Status}." });
        }

        campaign.Status = "cancelled";
        // CompletedAt is stamped at cancellation, so a cancelled campaign shows when it stopped.
        campaign.CompletedAt = DateTime.UtcNow;
        // The status is saved before queued recipients are skipped. The number skipped goes only
        // into the audit detail.
        await _campaigns.UpdateAsync(campaign, ct);

        var skipped = await _campaigns.SkipQueuedAsync(id, "the campaign was cancelled", ct);
        await _audit.RecordAsync(HttpContext, "channel_campaign.cancel", campaign.Name, $"skipped={skipped}", ct);

        var (inboxes, segments) = await LookupsAsync(ct);
        return Ok(await SummaryAsync(campaign, inboxes, segments, ct));
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var campaign = await _campaigns.GetAsync(id, ct);
        if (campaign is null)
        {
            return NotFound();
        }

        // Drafts and campaigns in any other status can be deleted straight away; scheduled and
        // sending ones must go through Cancel first.
        if (campaign.Status is "sending" or "scheduled")
        {
            return Conflict(new { error = "Cancel the campaign before deleting it." });
        }

        await _campaigns.DeleteAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "channel_campaign.delete", campaign.Name, null, ct);

        return Ok(new { deleted = true });
    }

    /// <summary>
    /// Every property is nullable, so a missing field reaches ValidateAsync as null and gets a 400
    /// there rather than failing model binding.
    /// </summary>
    public sealed class CampaignRequest
    {
        public string? Name { get; set; }
        public int? InboxId { get; set; }
        public int? SegmentId { get; set; }
        public string? Message { get; set; }
        public int? TemplateId { get; set; }
        public List<string>? TemplateVariables { get; set; }
        public DateTime? ScheduledAt { get; set; }
    }

    public sealed class ConfirmRequest
    {
        /// <summary>
        /// Passed unchanged to SmsCampaignService.ConfirmAsync; null when the body or the field is
        /// absent.
        /// </summary>
        public int? Recipients { get; set; }
    }
}
