using System.Text.Json;
using System.Text.RegularExpressions;
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services;

namespace SelriTo.Web.Channels;

/// <summary>
/// The rules of SMS and WhatsApp broadcast campaigns: which inboxes carry them, what a draft
/// must hold, the {{contact.*}} placeholders, and the consent keywords customers reply with.
/// </summary>
public static partial class SmsCampaignRules
{
    /// <summary>The most contacts one campaign sends to.</summary>
    public const int MaxRecipients = 5000;
    public const int MaxMessageLength = 1600;
    public const int MaxNameLength = 100;

    /// <summary>The contact fields a message can name, as {{contact.field}}.</summary>
    public static readonly IReadOnlyList<string> Fields = ["name", "first_name", "email", "company"];

    /// <summary>
    /// Matching is case-sensitive. Keyword upper-cases the reply before looking it up.
    /// </summary>
    private static readonly HashSet<string> StopWords = ["STOP", "STOPALL", "UNSUBSCRIBE", "CANCEL", "END", "QUIT"];
    private static readonly HashSet<string> StartWords = ["START", "UNSTOP"];

    /// <summary>
    /// Allows spaces inside the braces. Field names are letters and underscores, and case is folded
    /// by the callers.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*contact\.([A-Za-z_]+)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();

    /// <summary>
    /// The channel types accepted as campaign inboxes.
    /// </summary>
    public static bool IsCampaignChannel(string? channelType) =>
        channelType is ChannelTypes.TwilioSms or ChannelTypes.TwilioWhatsApp or ChannelTypes.WhatsApp;

    /// <summary>A reply that is only a consent keyword: STOP (and its synonyms) or START.</summary>
    public static SmsKeyword Keyword(string? text)
    {
        // "stop!" and " Stop. " become "STOP". "stop please" is not a keyword, since only the
        // whole trimmed reply counts.
        var word = (text ?? "").Trim().TrimEnd('.', '!').ToUpperInvariant();
        return StopWords.Contains(word) ? SmsKeyword.OptOut : StartWords.Contains(word) ? SmsKeyword.OptIn : SmsKeyword.None;
    }

    /// <summary>The stored template values; empty when there are none or the JSON is damaged.</summary>
    public static IReadOnlyList<string> ReadVariables(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        // A JSON "null" gives an empty list rather than null.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch (JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>A text with its placeholders filled in, or null and the first field the contact lacks.</summary>
    public sealed record Personalised(string? Text, string? Missing);

    /// <summary>
    /// Fills {{contact.name}}, {{contact.first_name}}, {{contact.email}} and {{contact.company}}.
    /// A contact without a value that is used gets no text, so nobody is sent a half-filled message.
    /// </summary>
    public static Personalised Personalise(string text, Contact contact)
    {
        string? missing = null;
        // Only the first missing field is kept. Later empty placeholders are still replaced with
        // "" but the text is discarded.
        var filled = Placeholder().Replace(text, m =>
        {
            var field = m.Groups[1].Value.ToLowerInvariant();
            var value = field switch
            {
                "name" => contact.Name,
                "first_name" => contact.Name?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
                "email" => contact.Email,
                "company" => contact.Company,
                _ => null,
            };
            if (string.IsNullOrWhiteSpace(value)) { missing ??= field; return ""; }
            return value.Trim();
        });
        // "Hi {{contact.first_name}}" with Name "Ana Lopez" gives ("Hi Ana", null). With no name
        // it gives (null, "first_name").
        return missing is null ? new(filled, null) : new(null, missing);
    }

    /// <summary>The first {{contact.x}} that names no known field, or null.</summary>
    public static string? UnknownPlaceholder(string? text) =>
        Placeholder().Matches(text ?? "").Select(m => m.Groups[1].Value.ToLowerInvariant())
            .FirstOrDefault(f => !Fields.Contains(f));

    /// <summary>What is wrong with a draft, as a sentence for the editor; null when it can be saved.</summary>
    public static string? ValidateDraft(string? name, Inbox? inbox, string? message, ChannelTemplate? template,
        IReadOnlyList<string>? variables, DateTime? scheduledAt, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Give the campaign a name.";
        // Length is measured after trimming. The same applies to the message below.
        if (name.Trim().Length > MaxNameLength) return $"The name is limited to {MaxNameLength} characters.";
        if (inbox is null) return "Choose the SMS or WhatsApp inbox to send from.";
        if (!IsCampaignChannel(inbox.ChannelType)) return "Campaigns are sent through an SMS or WhatsApp inbox.";

        if (template is not null)
        {
            if (!WhatsAppTemplates.Supports(inbox.ChannelType))
                return "Templates are a WhatsApp feature; an SMS campaign sends a typed message.";
            if (template.InboxId != inbox.InboxId) return "That template belongs to another inbox.";
            if (WhatsAppTemplates.ValidateVariables(template, variables) is { } invalid)
                return char.ToUpperInvariant(invalid[0]) + invalid[1..] + ".";
            // Template variables may hold placeholders too, so each is checked against Fields.
            if ((variables ?? Array.Empty<string>()).Select(UnknownPlaceholder).FirstOrDefault(f => f is not null) is { } field)
                return $"{{{{contact.{field}}}}} is not a contact field; use one of {string.Join(", ", Fields)}.";
        }
        else
        {
            if (WhatsAppTemplates.Supports(inbox.ChannelType))
                return "WhatsApp only delivers an approved template to someone who has not written in the last 24 hours, so a WhatsApp campaign sends a template.";
            if (string.IsNullOrWhiteSpace(message)) return "Write the message.";
            if (message.Trim().Length > MaxMessageLength) return $"The message is limited to {MaxMessageLength} characters.";
            if (UnknownPlaceholder(message) is { } field)
                return $"{{{{contact.{field}}}}} is not a contact field; use one of {string.Join(", ", Fields)}.";
        }

        // One minute of grace. At 12:00:00, a time of 11:59:30 passes and 11:58:59 is refused.
        if (scheduledAt is { } at && at < nowUtc.AddMinutes(-1)) return "The send time is in the past.";
        // Scheduling is capped at 90 days ahead.
        if (scheduledAt is { } later && later > nowUtc.AddDays(90)) return "A campaign can be scheduled at most 90 days ahead.";
        return null;
    }
}

/// <summary>Who a campaign reaches: its segment's contacts with a phone identity, less opt-outs and repeats.</summary>
public sealed class SmsCampaignService(IChannelCampaignRepository campaigns, IChannelRepository channels,
    IContactRepository contacts, ContactService contactService, SmsCampaignSender? sender = null)
{
    /// <summary>The most segment members looked at.</summary>
    public const int MaxSegmentContacts = 50_000;

    public sealed record Member(int ContactId, string Phone);

    public sealed record Audience(IReadOnlyList<Member> Eligible, int NoPhone, int OptedOut, int Duplicates);

    /// <summary>The campaign's audience now, or null and why it cannot be worked out.</summary>
    public async Task<(Audience? Audience, string? Error)> AudienceAsync(ChannelCampaign campaign, CancellationToken ct)
    {
        var inbox = await channels.GetInboxAsync(campaign.InboxId, ct);
        if (inbox is null || !SmsCampaignRules.IsCampaignChannel(inbox.ChannelType))
            return (null, "The campaign's inbox no longer exists or cannot send campaigns.");
        if (await contacts.GetSegmentAsync(campaign.SegmentId, ct) is not { } segment)
            return (null, "The campaign's segment no longer exists.");
        ContactFilter.TryParse(segment.FilterJson, out var filter);
        if (filter.Resolve(await contactService.GetDefinitionsAsync(ct), DateTime.UtcNow, out var query) is { } bad)
            return (null, "The segment's filter no longer applies: " + bad);

        // Scope All looks past the usual contact scope. At most 50,000 members are read, and
        // erased contacts are then dropped.
        var members = (await contacts.QueryAllAsync(query with { Scope = ContactScope.All }, MaxSegmentContacts, ct))
            .Where(c => c.ErasedAt is null).ToList();
        var phones = await campaigns.PhoneIdentitiesAsync(members.Select(c => c.ContactId).ToList(), ct);
        // Opt-outs are matched against the phone strings exactly as stored.
        var optedOut = await campaigns.OptedOutAmongAsync(phones.Values.Distinct().ToList(), ct);
        var eligible = new List<Member>();
        var seen = new HashSet<string>();
        int noPhone = 0, opted = 0, duplicates = 0;
        foreach (var contact in members)
        {
            // Each contact lands in exactly one bucket, in this order: no phone, opted out,
            // duplicate, eligible. Duplicates compare digits only, so "+1 555-0100" and "15550100"
            // collide, and the first contact keeps the number.
            if (!phones.TryGetValue(contact.ContactId, out var phone)) noPhone++;
            else if (optedOut.Contains(phone)) opted++;
            else if (!seen.Add(new string(phone.Where(char.IsAsciiDigit).ToArray()))) duplicates++;
            else eligible.Add(new Member(contact.ContactId, phone.Length > 32 ? phone[..32] : phone));
        }
        return (new Audience(eligible, noPhone, opted, duplicates), null);
    }

    /// <summary>
    /// Confirms a draft: fixes its recipients (when the count the admin reviewed still holds) and
    /// schedules it for the sender. Returns the campaign, or null and why not.
    /// </summary>
    public async Task<(ChannelCampaign? Campaign, string? Error)> ConfirmAsync(ChannelCampaign campaign,
        int? expectedRecipients, string confirmedBy, CancellationToken ct)
    {
        // Only drafts are confirmed, so a scheduled or sending campaign cannot gain recipients a
        // second time.
        if (campaign.Status != "draft") return (null, $"Only a draft can be confirmed; this campaign is {campaign.Status}.");
        var now = DateTime.UtcNow;
        var inbox = await channels.GetInboxAsync(campaign.InboxId, ct);
        var template = campaign.TemplateId is { } templateId ? await channels.GetTemplateAsync(templateId, ct) : null;
        if (campaign.TemplateId is not null && template is null)
            return (null, "The campaign's template no longer exists; sync the inbox's templates.");
        // The draft is validated again at confirm time against the current inbox, template and
        // clock.
        if (SmsCampaignRules.ValidateDraft(campaign.Name, inbox, campaign.Message, template,
                SmsCampaignRules.ReadVariables(campaign.TemplateVariablesJson), campaign.ScheduledAt, now) is { } invalid)
            return (null, invalid);

        var (audience, failure) = await AudienceAsync(campaign, ct);
        if (audience is null) return (null, failure);
        var count = audience.Eligible.Count;
        if (count == 0) return (null, "Nobody in the segment can be sent this campaign.");
        // The 5,000 cap is checked after opt-outs and duplicates are removed, so a segment above
        // 5,000 can still pass.
        if (count > SmsCampaignRules.MaxRecipients)
            return (null, $"The audience is {count} contacts; a campaign sends to at most {SmsCampaignRules.MaxRecipients}. Narrow the segment.");
        // A changed count means the audience moved since the admin reviewed it. Confirming would
        // then send to people not reviewed.
        if (expectedRecipients is { } expected && expected != count)
            return (null, $"The audience is now {count} contacts, not the {expected} reviewed; review it again.");

        // Recipients are stored before the status turns "scheduled", so a due campaign already has
        // its rows.
        await campaigns.AddRecipientsAsync(campaign.CampaignId, audience.Eligible.Select(m => (m.ContactId, m.Phone)).ToList(), ct);
        campaign.Status = "scheduled";
        // ConfirmedBy is cut to 50 characters.
        campaign.ConfirmedBy = confirmedBy.Length > 50 ? confirmedBy[..50] : confirmedBy;
        campaign.ConfirmedAt = now;
        campaign.ConfirmedCount = count;
        campaign.HeldReason = null;
        await campaigns.UpdateAsync(campaign, ct);
        // Without a sender the campaign still goes out, at the next 15-second poll.
        sender?.Wake();
        return (campaign, null);
    }
}

/// <summary>
/// Sends confirmed campaigns once they are due, a few messages a second, each in the recipient's
/// own conversation on the campaign's inbox (so replies land beside it) and through the channel
/// outbox like any reply. A campaign whose licence or inbox is missing waits with a reason.
/// </summary>
public sealed class SmsCampaignSender(IServiceScopeFactory scopes, ILogger<SmsCampaignSender> logger) : BackgroundService
{
    public const string SenderId = "campaign";
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    /// <summary>The pause between two messages.</summary>
    public static readonly TimeSpan Pace = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Maximum count 1, so several Wake calls before a pass collapse into one extra pass. The
    /// full-semaphore exception is swallowed.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>Look at the due campaigns now rather than at the next poll.</summary>
    public void Wake() { try { _wake.Release(); } catch (SemaphoreFullException) { } }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed pass is logged and the loop waits for the next poll. Only cancellation ends
            // the loop.
            try { await RunDueAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { logger.LogWarning(ex, "Campaign sending pass failed"); }
            try { await _wake.WaitAsync(PollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Works through every due campaign; returns how many messages were queued.</summary>
    public async Task<int> RunDueAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var sp = scope.ServiceProvider;
        var campaigns = sp.GetRequiredService<IChannelCampaignRepository>();
        var channels = sp.GetRequiredService<IChannelRepository>();
        var gate = sp.GetRequiredService<IFeatureGate>();
        var sent = 0;
        foreach (var campaign in await campaigns.GetDueAsync(DateTime.UtcNow, ct))
        {
            var inbox = await channels.GetInboxAsync(campaign.InboxId, ct);
            var template = campaign.TemplateId is { } templateId ? await channels.GetTemplateAsync(templateId, ct) : null;
            // The licence reason takes precedence over the inbox reason, which takes precedence
            // over the template reason.
            var held = !gate.IsEnabled(PaidFeature.BulkMessaging)
                ? "Campaigns are not included in the current licence; nothing is sent until they are."
                : inbox is null || !inbox.Enabled ? "The campaign's inbox is switched off or was deleted."
                : campaign.TemplateId is not null && template is null ? "The campaign's template no longer exists; sync the inbox's templates."
                : null;
            if (held is not null)
            {
                // Written only when the reason changes, so a held campaign is not rewritten every
                // poll.
                if (campaign.HeldReason != held) { campaign.HeldReason = held; await campaigns.UpdateAsync(campaign, ct); }
                continue;
            }
            campaign.Status = "sending";
            // Keeps the first start time when a campaign is picked up again after a held or
            // interrupted pass.
            campaign.StartedAt ??= DateTime.UtcNow;
            campaign.HeldReason = null;
            await campaigns.UpdateAsync(campaign, ct);
            // The held check above rules out a null inbox.
            sent += await SendCampaignAsync(sp, campaign, inbox!, template, ct);
        }
        return sent;
    }

    private async Task<int> SendCampaignAsync(IServiceProvider sp, ChannelCampaign campaign, Inbox inbox,
        ChannelTemplate? template, CancellationToken ct)
    {
        var campaigns = sp.GetRequiredService<IChannelCampaignRepository>();
        var contacts = sp.GetRequiredService<IContactRepository>();
        var service = sp.GetRequiredService<ChannelService>();
        var variables = SmsCampaignRules.ReadVariables(campaign.TemplateVariablesJson);
        var sent = 0;
        while (true)
        {
            // A cancelled campaign stops between batches; its queued rows were already skipped.
            if ((await campaigns.GetAsync(campaign.CampaignId, ct))?.Status != "sending") return sent;
            // Recipients are taken 20 at a time, so a cancellation is noticed within one batch.
            var batch = await campaigns.NextQueuedAsync(campaign.CampaignId, 20, ct);
            if (batch.Count == 0)
            {
                campaign.Status = "completed";
                campaign.CompletedAt = DateTime.UtcNow;
                await campaigns.UpdateAsync(campaign, ct);
                logger.LogInformation("Campaign {CampaignId} completed", campaign.CampaignId);
                return sent;
            }
            foreach (var recipient in batch)
            {
                await SendOneAsync(campaigns, contacts, service, campaign, inbox, template, variables, recipient, ct);
                // Skipped and failed recipients are not counted but are still saved.
                if (recipient.Status == RecipientStatus.Sent) sent++;
                recipient.UpdatedAt = DateTime.UtcNow;
                await campaigns.UpdateRecipientAsync(recipient, ct);
                // 250 ms between messages gives at most 4 per second, so 5,000 recipients take at
                // least about 21 minutes.
                await Task.Delay(Pace, ct);
            }
        }
    }

    private static async Task SendOneAsync(IChannelCampaignRepository campaigns, IContactRepository contacts,
        ChannelService service, ChannelCampaign campaign, Inbox inbox, ChannelTemplate? template,
        IReadOnlyList<string> variables, ChannelCampaignRecipient recipient, CancellationToken ct)
    {
        void Skip(string why) { recipient.Status = RecipientStatus.Skipped; recipient.Error = why; }
        // Opt-out is checked again at send time, since a STOP can arrive after confirmation.
        if (await campaigns.IsOptedOutAsync(recipient.Phone, ct)) { Skip("opted out"); return; }
        if (await contacts.GetAsync(recipient.ContactId, ct) is not { ErasedAt: null } contact) { Skip("the contact was deleted"); return; }

        var text = template is null ? SmsCampaignRules.Personalise(campaign.Message ?? "", contact) : null;
        var values = variables.Select(v => SmsCampaignRules.Personalise(v, contact)).ToList();
        // A typed message reports its own missing field. A template reports the first variable
        // that could not be filled.
        if ((text is { Text: null } ? text.Missing : values.FirstOrDefault(v => v.Text is null)?.Missing) is { } missing)
        {
            Skip($"the contact has no {missing.Replace('_', ' ')}");
            return;
        }

        // The customer's own thread on this inbox: WhatsApp Cloud names it without the "+".
        var threadId = inbox.ChannelType == ChannelTypes.WhatsApp ? recipient.Phone.TrimStart('+') : recipient.Phone;
        var session = await service.EnsureThreadAsync(inbox, new InboundChannelMessage(threadId,
            $"campaign:{campaign.CampaignId}:{recipient.ContactId}", recipient.Phone, contact.Name,
            text?.Text ?? campaign.Name, Array.Empty<InboundMedia>(), Phone: recipient.Phone), ct);
        var result = template is null
            ? await service.ReplyAsync(session, SenderId, campaign.Name, text!.Text!, null, false, ct, evenIfResolved: true)
            : await service.SendTemplateAsync(session, SenderId, campaign.Name, template.ChannelTemplateId,
                values.Select(v => v.Text!).ToList(), ct, countsAsReply: false);

        // The session is recorded even when sending fails.
        recipient.SessionId = session.SessionId;
        // Delivery by e-mail also counts as sent.
        if (result.Outcome is ChannelService.ReplyOutcome.Sent or ChannelService.ReplyOutcome.SentByEmail)
        {
            recipient.Status = RecipientStatus.Sent;
            recipient.MessageId = result.MessageId;
            recipient.SentAt = DateTime.UtcNow;
            recipient.Error = null;
        }
        else
        {
            recipient.Status = RecipientStatus.Failed;
            // The stored error is cut to 300 characters.
            recipient.Error = result.Error is { Length: > 300 } long_ ? long_[..300] : result.Error;
        }
    }
}
