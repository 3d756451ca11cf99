using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Web.Channels;

/// <summary>
/// The channel pipeline: inbound messages become conversations (one per external thread, with
/// the customer's contact found by channel identity), and agent replies are stored and queued in
/// ChannelOutbox for <see cref="ChannelOutboxWorker"/> to deliver.
/// </summary>
public sealed class ChannelService
{
    /// <summary>Named HttpClient for provider APIs and the API channel's callbacks.</summary>
    public const string HttpClientName = "channels";
    /// <summary>Named HttpClient for media downloads from hosts a payload names.</summary>
    public const string MediaClientName = "channels-media";
    /// <summary>The settings row with this server's public base address.</summary>
    public const string PublicBaseSetting = "Channels.PublicBaseUrl";
    public const int MaxTextLength = 20_000;

    public enum ReplyOutcome { Sent, SentByEmail, Locked, Refused, Closed, NotConfigured }

    /// <summary>A reply's fate: the stored message id and "queued", or why nothing was sent.</summary>
    public sealed record ReplyResult(ReplyOutcome Outcome, int? MessageId, string Status, string? Error);

    /// <summary>What one webhook delivery stored, and the conversations it touched.</summary>
    public sealed record IngestResult(int Stored, int Duplicates, int SurveyAnswers, IReadOnlyList<int> SessionIds);

    private static readonly Dictionary<string, IChannelProvider> Providers = new IChannelProvider[]
    {
        new ApiChannel(), new TelegramChannel(), new TwilioChannel(false), new TwilioChannel(true),
        new WhatsAppCloudChannel(), new MetaMessagingChannel(false), new MetaMessagingChannel(true),
        new LineChannel(), new EmailChannel(),
    }.ToDictionary(p => p.ChannelType, StringComparer.Ordinal);

    private readonly IChannelRepository _channels;
    private readonly ISessionRepository _sessions;
    private readonly ISettingsRepository _settings;
    private readonly ChannelSecretProtector _protector;
    private readonly IFeatureGate _gate;
    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _config;
    private readonly ChannelOutboxSignal _signal;
    private readonly ChannelMediaStore _media;
    private readonly IServiceProvider _services;
    private readonly ILogger<ChannelService> _logger;

    public ChannelService(IChannelRepository channels, ISessionRepository sessions, ISettingsRepository settings,
        ChannelSecretProtector protector, IFeatureGate gate, IHttpClientFactory http, IConfiguration config,
        ChannelOutboxSignal signal, ChannelMediaStore media, IServiceProvider services, ILogger<ChannelService> logger)
    {
        _channels = channels; _sessions = sessions; _settings = settings; _protector = protector; _gate = gate;
        _http = http; _config = config; _signal = signal; _media = media; _services = services; _logger = logger;
    }

    /// <summary>The provider of a channel type; null for types without one (voice).</summary>
    public static IChannelProvider? ProviderFor(string? channelType) =>
        channelType is not null && Providers.TryGetValue(channelType, out var p) ? p : null;

    /// <summary>The path the platforms deliver an inbox's messages to.</summary>
    public static string WebhookPath(int inboxId) => $"/api/v1/channels/{inboxId}/webhook";

    /// <summary>The receipt key of a provider message, unique across inboxes and at most 200 characters.</summary>
    public static string ExternalIdFor(int inboxId, string key)
    {
        var id = inboxId.ToString(CultureInfo.InvariantCulture) + ":" + key;
        return id.Length <= 200 ? id
            : inboxId.ToString(CultureInfo.InvariantCulture) + ":#" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
    }

    /// <summary>Message text as stored: line breaks unified, control characters dropped, trimmed and capped.</summary>
    public static string CleanText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Replace("\r\n", "\n").Replace('\r', '\n'))
            if (c is '\n' or '\t' || !char.IsControl(c)) sb.Append(c);
        var clean = sb.ToString().Trim();
        return clean.Length > MaxTextLength ? clean[..MaxTextLength] : clean;
    }

    /// <summary>Whether private addresses may be contacted (Webhooks:AllowPrivateTargets).</summary>
    public static bool AllowPrivateTargets(IConfiguration config) => config.GetValue<bool>("Webhooks:AllowPrivateTargets");

    /// <summary>
    /// The primary handler of the channel clients: private addresses are refused except the
    /// configured provider hosts (and everything when private targets are allowed).
    /// </summary>
    public static SocketsHttpHandler CreateHandler(IConfiguration config)
    {
        var endpoints = ChannelEndpoints.From(config);
        return WebhookTarget.CreatePinnedHandler(AllowPrivateTargets(config),
            (host, port) => endpoints.IsProviderHost(new UriBuilder("http", host, port).Uri));
    }

    /// <summary>The clients, provider addresses and services channel code runs with.</summary>
    public ChannelContext Context() => new(_http.CreateClient(HttpClientName), _http.CreateClient(MediaClientName),
        ChannelEndpoints.From(_config), _services, AllowPrivateTargets(_config));

    /// <summary>The inbox's settings with its secrets decrypted.</summary>
    public InboxSettings Settings(Inbox inbox) => InboxConfig.Decrypt(inbox, _protector);

    /// <summary>This server's public base address (no trailing slash), or null when unset.</summary>
    public async Task<string?> GetPublicBaseAsync(CancellationToken ct)
    {
        var value = (await _settings.LoadSettingAsync(PublicBaseSetting, ct))?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Makes the replies held for an inbox (bad credentials, queue order) due now.</summary>
    public async Task<int> ReleaseHeldRepliesAsync(int inboxId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var released = await _channels.ReleaseInboxAsync(inboxId, DateTime.UtcNow);
        if (released > 0) _signal.Wake();
        return released;
    }

    // ------------------------------------------------------------------ inbound --

    /// <summary>
    /// Stores verified, parsed messages: each in its thread's conversation (opened when new), a
    /// redelivered message once only, its media downloaded into the attachment store. A reply to
    /// a live survey is scored; an SMS STOP or START changes the number's campaign consent.
    /// </summary>
    public async Task<IngestResult> IngestAsync(Inbox inbox, InboxSettings settings,
        IReadOnlyList<InboundChannelMessage> messages, CancellationToken ct)
    {
        int stored = 0, duplicates = 0, answers = 0;
        var sessionIds = new List<int>();
        var provider = ProviderFor(inbox.ChannelType);
        foreach (var m in messages)
        {
            var externalId = ExternalIdFor(inbox.InboxId, m.ExternalMessageId);
            if (await _channels.MessageExistsAsync(externalId, ct)) { duplicates++; continue; }

            var session = inbox.ChannelType == ChannelTypes.Email && m.UnverifiedSender is null
                && await EmailSessionAsync(inbox, settings, m, ct) is { } joined
                    ? joined
                    : await EnsureThreadAsync(inbox, m, ct);
            var (text, html) = await MediaAsync(inbox, settings, provider, m, ct);

            // A reply to a live survey is its answer, not a new request: it is scored (its receipt
            // keeps a redelivery from scoring twice), noted, and the conversation stays resolved.
            if (_services.GetService<ChannelSurveyService>() is { } surveys
                && await surveys.TryCaptureReplyAsync(session, text, externalId, ct) is { } captured)
            {
                answers++;
                if (!sessionIds.Contains(session.SessionId)) sessionIds.Add(session.SessionId);
                await surveys.AfterCaptureAsync(session, captured, ct);
                continue;
            }

            var message = new SupportMessage
            {
                MsgTime = DateTime.UtcNow, SessionId = session.SessionId, MsgType = "N",
                Sender = Clamp(string.IsNullOrWhiteSpace(m.SenderName) ? session.DisplayName : m.SenderName, 100),
                SenderId = session.CustomerId, Text = text, Html = html,
                InboxId = inbox.InboxId, ExternalMessageId = externalId,
            };
            if (!await _channels.TryAddMessageAsync(message, ct)) { duplicates++; continue; }
            stored++;
            if (!sessionIds.Contains(session.SessionId)) sessionIds.Add(session.SessionId);

            if (m.EmailThread?.MessageId is { } headerId)
                await RecordEmailAsync(inbox.InboxId, session.SessionId, message.MessageId, headerId, "in",
                    m.Email, string.Join(",", m.EmailThread.Cc), ct);
            await ConsentAsync(inbox, session, text, ct);
            await AfterCustomerMessageAsync(inbox, session, message, ct);
        }
        return new IngestResult(stored, duplicates, answers, sessionIds);
    }

    /// <summary>
    /// The conversation of an external thread in this inbox (followed through merges), opened
    /// when there is none yet. The customer's contact comes from their channel identity.
    /// </summary>
    public async Task<SupportSession> EnsureThreadAsync(Inbox inbox, InboundChannelMessage m, CancellationToken ct)
    {
        var threadId = Clamp(m.ThreadId, 200);
        if (await _channels.FindThreadSessionAsync(inbox.InboxId, threadId, ct) is { } found)
            return await FollowMergesAsync(found, ct);

        var now = DateTime.UtcNow;
        var name = string.IsNullOrWhiteSpace(m.SenderName) ? m.IdentityValue : m.SenderName;
        var session = new SupportSession
        {
            BeginTime = now, ActiveTime = now,
            DepartmentId = inbox.DepartmentId ?? 0,
            AgentUserId = string.Empty, AssigneeId = string.Empty,
            CustomerId = Clamp(m.UnverifiedSender is null ? m.IdentityValue : threadId, 100),
            DisplayName = Clamp(name, 100),
            Email = ContactRules.NormalizeEmail(m.Email) is { Length: <= 254 } email ? email : null,
            IPAddress = string.Empty, Culture = string.Empty, Browser = string.Empty,
            Platform = Clamp(ChannelTypes.Get(inbox.ChannelType)?.Label ?? inbox.ChannelType, 200),
            Question = Clamp(CleanText(m.Text), 1000),
            PageTitle = string.IsNullOrWhiteSpace(m.Subject) ? null : Clamp(m.Subject, 500),
            Status = ConversationState.Open,
            InboxId = inbox.InboxId,
            ExternalThreadId = threadId,
            ContactId = await ContactForAsync(inbox, m, now, ct),
        };
        await _sessions.CreateAsync(session, ct);
        try
        {
            if (_services.GetService<IConversationLifecycle>() is { } lifecycle)
                await lifecycle.OnConversationCreatedAsync(session.SessionId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Conversation-created hooks failed for channel conversation {SessionId}", session.SessionId);
        }
        return session;
    }

    private async Task<SupportSession> FollowMergesAsync(SupportSession session, CancellationToken ct)
    {
        for (var hops = 0; session.MergedIntoId is { } target && hops < 5; hops++)
            session = await _sessions.GetByIdAsync(target, ct) ?? session;
        return session;
    }

    /// <summary>
    /// The contact behind a channel identity, created (or found by email) the first time. A
    /// sender that failed verification gets none.
    /// </summary>
    private async Task<int?> ContactForAsync(Inbox inbox, InboundChannelMessage m, DateTime now, CancellationToken ct)
    {
        if (m.UnverifiedSender is not null || string.IsNullOrWhiteSpace(m.IdentityValue)
            || _services.GetService<IContactRepository>() is not { } contacts)
            return null;
        var kind = ChannelTypes.IdentityKind(inbox.ChannelType, inbox.InboxId);
        var identifier = Clamp(m.IdentityValue, 200);
        var display = string.IsNullOrWhiteSpace(m.SenderName) ? null : Clamp(m.SenderName, 100);
        if (await _channels.FindIdentityAsync(kind, identifier, ct) is { } known)
        {
            await _channels.TouchIdentityAsync(known.IdentityId, now, display, ct);
            return known.ContactId;
        }

        var email = ContactRules.NormalizeEmail(m.Email);
        var contact = email is null ? null : await contacts.GetByEmailAsync(email, ct);
        if (contact?.ErasedAt is not null) contact = null;
        contact ??= await contacts.CreateAsync(new Contact
        {
            Name = Clamp(ContactRules.NameFor(display, email), 100),
            Email = email, EmailNormalized = email,
            Phone = ContactRules.Clean(m.Phone, 40),
            CreatedAt = now, UpdatedAt = now, LastSeenAt = now,
        }, ct);
        var identity = new ContactChannelIdentity
        {
            ContactId = contact.ContactId, Kind = kind, Identifier = identifier, InboxId = inbox.InboxId,
            DisplayName = display, CreatedAt = now, LastSeenAt = now,
        };
        // A concurrent delivery that stored the identity first wins; its contact is used.
        if (!await _channels.TryAddIdentityAsync(identity, ct)
            && await _channels.FindIdentityAsync(kind, identifier, ct) is { } raced)
            return raced.ContactId;
        return contact.ContactId;
    }

    /// <summary>
    /// The conversation an inbound email continues: the one its Message-ID headers point at (when
    /// the sender is its correspondent or was copied on it), or, for mail without thread headers,
    /// the sender's open conversation with the same subject active within the inbox's window.
    /// </summary>
    private async Task<SupportSession?> EmailSessionAsync(Inbox inbox, InboxSettings settings,
        InboundChannelMessage m, CancellationToken ct)
    {
        var from = ContactRules.NormalizeEmail(m.Email);
        if (m.EmailThread is not { } info || from is null) return null;
        if (info.Candidates.Count > 0)
        {
            foreach (var row in await _channels.FindEmailThreadMessagesAsync(inbox.InboxId, info.Candidates.ToList(), ct))
            {
                if (await _sessions.GetByIdAsync(row.SessionId, ct) is not { } s) continue;
                var participants = (row.Participants ?? "").Split(',', StringSplitOptions.TrimEntries);
                if (string.Equals(EmailChannel.RecipientFor(s), from, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(row.FromAddress, from, StringComparison.OrdinalIgnoreCase)
                    || participants.Contains(from, StringComparer.OrdinalIgnoreCase))
                    return await FollowMergesAsync(s, ct);
            }
            return null;
        }

        var days = int.TryParse(settings.Get("subjectThreadDays"), out var d) ? Math.Clamp(d, 0, 365) : 7;
        if (days == 0 || string.IsNullOrEmpty(info.SubjectKey)) return null;
        foreach (var s in await _channels.FindEmailSenderSessionsAsync(inbox.InboxId, from, DateTime.UtcNow.AddDays(-days), 10, ct))
            if (s.MergedIntoId is null && ConversationState.EffectiveStatus(s) != ConversationState.Resolved
                && EmailThreading.SubjectKey(s.PageTitle ?? "") == info.SubjectKey)
                return s;
        return null;
    }

    private async Task RecordEmailAsync(int inboxId, int sessionId, int? messageId, string headerId, string direction,
        string? from, string? participants, CancellationToken ct)
    {
        if (EmailThreading.NormalizeMessageId(headerId) is not { } normalized) return;
        try
        {
            await _channels.AddEmailThreadMessageAsync(new EmailThreadMessage
            {
                InboxId = inboxId, SessionId = sessionId, MessageId = messageId, HeaderMessageId = normalized,
                Direction = direction, FromAddress = from is null ? null : Clamp(from, 254),
                Participants = string.IsNullOrEmpty(participants) ? null : Clamp(participants, 1000),
                CreatedAt = DateTime.UtcNow,
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not record email thread row for conversation {SessionId}", sessionId);
        }
    }

    /// <summary>Downloads a message's media into the attachment store; the text names what could not be kept.</summary>
    private async Task<(string Text, string? Html)> MediaAsync(Inbox inbox, InboxSettings settings,
        IChannelProvider? provider, InboundChannelMessage m, CancellationToken ct)
    {
        var text = CleanText(m.Text);
        if (provider is null || m.Media is not { Count: > 0 }) return (text, null);
        var links = new List<string>();
        var names = new List<string>();
        var missing = 0;
        var context = Context();
        foreach (var media in m.Media.Take(10))
        {
            FetchedMedia? fetched = null;
            try { fetched = await provider.FetchMediaAsync(context, settings, media, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Media download for inbox {InboxId} failed", inbox.InboxId);
            }
            var (stored, reason) = fetched is null ? (null, null) : await _media.SaveAsync(fetched.Bytes, fetched.ContentType, fetched.FileName, ct);
            if (stored is null)
            {
                missing++;
                if (reason is not null) _logger.LogInformation("Inbound attachment on inbox {InboxId} not kept: {Reason}", inbox.InboxId, reason);
                continue;
            }
            links.Add(ChannelMediaStore.AnchorHtml(stored));
            names.Add(stored.FileName);
        }
        if (text.Length == 0 && names.Count > 0) text = "Attachment: " + string.Join(", ", names);
        if (missing > 0) text = (text + $"\n[{missing} attachment(s) could not be downloaded]").Trim();
        return (text, links.Count == 0 ? null : string.Join("<br>", links));
    }

    /// <summary>STOP-style keywords opt a number out of campaigns; START opts it back in.</summary>
    private async Task ConsentAsync(Inbox inbox, SupportSession session, string text, CancellationToken ct)
    {
        if (!SmsCampaignRules.IsCampaignChannel(inbox.ChannelType) || string.IsNullOrEmpty(session.ExternalThreadId)
            || _services.GetService<IChannelCampaignRepository>() is not { } campaigns)
            return;
        switch (SmsCampaignRules.Keyword(text))
        {
            case SmsKeyword.OptOut:
                await campaigns.OptOutAsync(session.ExternalThreadId, "stop_keyword", inbox.InboxId, ct);
                _logger.LogInformation("Conversation {SessionId}: the customer opted out of campaign messages", session.SessionId);
                break;
            case SmsKeyword.OptIn:
                await campaigns.OptInAsync(session.ExternalThreadId, ct);
                break;
        }
    }

    /// <summary>The customer wrote: the conversation waits for a reply, rules and bots run, open pages hear of it.</summary>
    private async Task AfterCustomerMessageAsync(Inbox inbox, SupportSession session, SupportMessage message, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        await _sessions.PatchAsync(session.SessionId, s => { s.ActiveTime = now; s.AwaitingReplySince ??= now; return true; }, ct);
        try
        {
            if (_services.GetService<IConversationLifecycle>() is { } lifecycle)
                await lifecycle.OnVisitorMessageAsync(session.SessionId, ct, message.Text);
            if (_services.GetService<AgentBotService>() is { } bots)
                await bots.OnCustomerMessageAsync(session, message, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Message hooks failed for channel conversation {SessionId}", session.SessionId);
        }
        if (_services.GetService<ConversationRealtime>() is { } realtime)
            await realtime.PublishActivityAsync(await _sessions.GetByIdAsync(session.SessionId, ct) ?? session,
                "message", message.Text, message.Sender, inbox.InboxId);
    }

    // ----------------------------------------------------------------- outbound --

    /// <summary>
    /// The customer-service window of a conversation: open, the customer's last message and when
    /// the window closes. Channels without a window are always open.
    /// </summary>
    public async Task<(bool Open, DateTime? LastInbound, DateTime? Closes)> ReplyWindowAsync(
        SupportSession session, Inbox inbox, CancellationToken ct)
    {
        var last = string.IsNullOrEmpty(session.CustomerId) ? null
            : await _channels.LastInboundAtAsync(session.SessionId, session.CustomerId, ct);
        if (!ChannelTypes.HasReplyWindow(inbox.ChannelType)) return (true, last, null);
        var closes = last + ChannelTypes.ReplyWindow;
        return (closes > DateTime.UtcNow, last, closes);
    }

    /// <summary>
    /// Stores a reply on a channel conversation and queues it for delivery. A resolved
    /// conversation takes no reply unless <paramref name="evenIfResolved"/> (automated follow-ups);
    /// a windowed channel takes free text only inside its 24-hour window.
    /// </summary>
    public async Task<ReplyResult> ReplyAsync(SupportSession session, string agentId, string agentName, string text,
        StoredAttachment? attachment, bool countsAsReply, CancellationToken ct, string? interactiveJson = null,
        IReadOnlyList<string>? choices = null, bool evenIfResolved = false)
    {
        var (inbox, refusal) = await CheckAsync(session, ct);
        if (refusal is not null) return refusal;
        if (!evenIfResolved && ConversationState.EffectiveStatus(session) == ConversationState.Resolved)
            return new(ReplyOutcome.Closed, null, "closed", "This conversation is resolved; reopen it to reply.");
        if (ChannelTypes.HasReplyWindow(inbox!.ChannelType) && !(await ReplyWindowAsync(session, inbox, ct)).Open)
            return new(ReplyOutcome.Closed, null, "closed",
                "More than 24 hours have passed since the customer's last message, so only an approved template can be sent.");
        if (attachment is not null && ChannelTypes.Get(inbox.ChannelType)?.SupportsOutboundAttachments == false)
            return Refused("This channel cannot carry files; send the text only.");

        var interactive = interactiveJson is null ? null : InteractiveMessage.Parse(interactiveJson, out _);
        text = CleanText(interactive?.FallbackText() ?? text);
        if (text.Length == 0 && attachment is not null) text = "Attachment: " + attachment.FileName;
        if (text.Length == 0) return Refused("Write a message or attach a file.");
        choices ??= interactive?.Choices() is { Count: > 0 } offered ? offered : null;
        return await QueueAsync(session, inbox, agentId, agentName, text, attachment, interactive?.ToJson(), choices,
            null, countsAsReply, ct);
    }

    /// <summary>Sends an approved WhatsApp template (the way back to a customer outside the window).</summary>
    public async Task<ReplyResult> SendTemplateAsync(SupportSession session, string agentId, string agentName,
        int templateId, IReadOnlyList<string>? variables, CancellationToken ct, bool countsAsReply = true)
    {
        var (inbox, refusal) = await CheckAsync(session, ct);
        if (refusal is not null) return refusal;
        if (!WhatsAppTemplates.Supports(inbox!.ChannelType)) return Refused("Templates are for WhatsApp conversations.");
        if (await _channels.GetTemplateAsync(templateId, ct) is not { } template || template.InboxId != inbox.InboxId)
            return Refused("That template is not one of this inbox's; sync the inbox's templates.");
        var values = (variables ?? Array.Empty<string>()).Select(v => (v ?? "").Trim()).ToList();
        if (WhatsAppTemplates.ValidateVariables(template, values) is { } invalid) return Refused(invalid);
        var text = CleanText(WhatsAppTemplates.Render(template.Body, values));
        return await QueueAsync(session, inbox, agentId, agentName, text.Length > 0 ? text : template.Name, null, null, null,
            new OutboundTemplate(template.Name, template.Language, values, template.ProviderRef), countsAsReply, ct);
    }

    private static ReplyResult Refused(string error) => new(ReplyOutcome.Refused, null, "refused", error);

    private async Task<(Inbox? Inbox, ReplyResult? Refusal)> CheckAsync(SupportSession session, CancellationToken ct)
    {
        if (session.InboxId is not { } inboxId || await _channels.GetInboxAsync(inboxId, ct) is not { } inbox)
            return (null, new(ReplyOutcome.NotConfigured, null, "not_configured", "This conversation has no channel inbox."));
        if (ChannelTypes.IsPaid(inbox.ChannelType) && !_gate.IsEnabled(PaidFeature.MultipleChannels))
            return (inbox, new(ReplyOutcome.Locked, null, "locked", "This channel is not included in the licence."));
        if (ProviderFor(inbox.ChannelType) is null
            || (inbox.ChannelType == ChannelTypes.Email && EmailChannel.Mode(Settings(inbox)) == "missed_chat"))
            return (inbox, new(ReplyOutcome.NotConfigured, null, "not_configured", "Replies are not sent over this inbox."));
        if (!inbox.Enabled) return (inbox, Refused("This inbox is switched off; turn it on to reply."));
        if (session.MergedIntoId is not null)
            return (inbox, new(ReplyOutcome.Closed, null, "closed", "This conversation was merged into another; reply there."));
        return (inbox, null);
    }

    /// <summary>Stores the agent's message, queues its delivery and wakes the outbox worker.</summary>
    private async Task<ReplyResult> QueueAsync(SupportSession session, Inbox inbox, string agentId, string agentName,
        string text, StoredAttachment? attachment, string? interactiveJson, IReadOnlyList<string>? choices,
        OutboundTemplate? template, bool countsAsReply, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var message = new SupportMessage
        {
            MsgTime = now, SessionId = session.SessionId, MsgType = "N",
            Sender = Clamp(agentName, 100), SenderId = Clamp(agentId, 100), Text = text,
            Html = attachment is null ? null : ChannelMediaStore.AnchorHtml(attachment),
            InboxId = inbox.InboxId, Interactive = interactiveJson,
        };
        await _channels.TryAddMessageAsync(message, ct);
        await _sessions.PatchAsync(session.SessionId, s =>
        {
            s.ActiveTime = now;
            if (countsAsReply)
            {
                s.FirstAgentReplyAt ??= now;
                s.AwaitingReplySince = null;
                if (string.IsNullOrEmpty(s.AgentUserId)) s.AgentUserId = Clamp(agentId, 50);
            }
            return true;
        }, ct);

        var publicBase = await GetPublicBaseAsync(ct);
        var email = inbox.ChannelType == ChannelTypes.Email;
        var outbound = new OutboundChannelMessage(
            email ? EmailChannel.RecipientFor(session) ?? "" : session.ExternalThreadId ?? "",
            text,
            attachment is null ? null : new OutboundAttachment(attachment.FilePath, attachment.FileName,
                attachment.ContentType, (publicBase ?? "") + attachment.RelativeUrl),
            $"selrito-{inbox.InboxId}-{message.MessageId}",
            session.SessionId, message.MessageId, agentId, agentName,
            Template: template, Choices: choices);
        if (email) outbound = await WithEmailHeadersAsync(outbound, session, inbox, publicBase, ct);

        await _channels.EnqueueAsync(new ChannelOutbox
        {
            InboxId = inbox.InboxId, SessionId = session.SessionId, MessageId = message.MessageId,
            PayloadJson = JsonSerializer.Serialize(outbound), Status = ChannelOutboxState.Pending,
            NextAttemptAt = now, CreatedAt = now,
        }, ct);
        _signal.Wake();

        if (_services.GetService<ConversationRealtime>() is { } realtime)
            await realtime.PublishActivityAsync(session, "reply", text, agentName, inbox.InboxId);
        return new(email ? ReplyOutcome.SentByEmail : ReplyOutcome.Sent, message.MessageId, "queued", null);
    }

    /// <summary>
    /// Subject and threading headers of an email reply, so the customer's mail client files it in
    /// their thread and their answer finds this conversation again (the Message-ID is recorded now).
    /// </summary>
    private async Task<OutboundChannelMessage> WithEmailHeadersAsync(OutboundChannelMessage outbound,
        SupportSession session, Inbox inbox, string? publicBase, CancellationToken ct)
    {
        var thread = await _channels.GetEmailThreadAsync(session.SessionId, 20, ct);
        var host = Uri.TryCreate(publicBase, UriKind.Absolute, out var uri) ? uri.Host : "selrito.local";
        var id = $"<selrito.{session.SessionId}.{outbound.MessageId}.{Guid.NewGuid():N}@{host}>";
        var lastIn = thread.LastOrDefault(t => t.Direction == "in")?.HeaderMessageId;
        var subject = EmailThreading.NormalizeSubject(session.PageTitle ?? "");
        await RecordEmailAsync(inbox.InboxId, session.SessionId, outbound.MessageId, id, "out", null, outbound.ThreadId, ct);
        return outbound with
        {
            Subject = subject.Length == 0 ? "Re: your message" : "Re: " + subject,
            MessageIdHeader = id,
            InReplyTo = lastIn is null ? null : "<" + lastIn + ">",
            References = thread.Count == 0 ? null : string.Join(" ", thread.Select(t => "<" + t.HeaderMessageId + ">")),
        };
    }

    private static string Clamp(string? value, int max)
    {
        var v = (value ?? "").Trim();
        return v.Length > max ? v[..max] : v;
    }
}
