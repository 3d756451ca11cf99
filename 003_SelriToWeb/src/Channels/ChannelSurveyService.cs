using System.Text;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;
using SelriTo.Web.Services;

namespace SelriTo.Web.Channels;

/// <summary>
/// Post-conversation CSAT and NPS surveys.
///
/// When a supported conversation is resolved it may receive one survey. The
/// question goes out on the customer's own channel; for email a one-time link
/// takes the answer. The customer can also answer in their next message, where
/// it is captured.
///
/// CSAT results land on the same SupportSession rating fields CSAT has always
/// used, so the agent, team and bot rollups count them as feedback; NPS keeps
/// its raw 0-10 score on the survey record. Starting a fresh conversation after
/// a resolved one does not reopen a survey - a survey belongs to the
/// conversation it was offered on.
/// </summary>
public sealed class ChannelSurveyService
{
    /// <summary>The sender id for every automated send, so records can tell the
    /// platform's own messages apart in reports.</summary>
    public const string SenderId = "automation";
    public const string SenderName = "Survey";
    public const string RatingPath = "/api/v1/survey";

    private readonly IChannelSurveyRepository _surveys;
    private readonly IChannelRepository _channels;
    private readonly ISessionRepository _sessions;
    private readonly ChannelService _channelService;
    private readonly IServiceProvider _services;
    private readonly Microsoft.Extensions.Logging.ILogger<ChannelSurveyService> _logger;

    public ChannelSurveyService(IChannelSurveyRepository surveys, IChannelRepository channels,
        ISessionRepository sessions, ChannelService channelService, IServiceProvider services,
        Microsoft.Extensions.Logging.ILogger<ChannelSurveyService> logger)
    {
        _surveys = surveys; _channels = channels; _sessions = sessions;
        _channelService = channelService; _services = services; _logger = logger;
    }

    /// <summary>What offering a survey came to.</summary>
    public enum SendOutcome
    {
        /// <summary>Sent a survey.</summary>
        Sent,
        /// <summary>Not a survey channel, or not an external conversation.</summary>
        NotChannel,
        /// <summary>The inbox does not measure satisfaction.</summary>
        Off,
        /// <summary>This conversation was already asked; one survey each.</summary>
        AlreadySent,
        /// <summary>The customer asked not to be messaged again.</summary>
        OptedOut,
        /// <summary>WhatsApp's customer-service window has closed; a message
        /// now would be off-policy and might not arrive.</summary>
        OutsideWindow,
        /// <summary>The channel refused the message; see the log.</summary>
        Refused,
    }

    /// <summary>
    /// Offers the configured survey if this resolved conversation is owed one,
    /// sending the question on the customer's own channel. The resolution may
    /// have come from an agent or from the automation that closes quiet
    /// conversations. A refused or undeliverable message leaves no survey
    /// behind, so a later resolution can still offer one.
    /// </summary>
    public async Task<SendOutcome> OnResolvedAsync(int sessionId, CancellationToken ct = default)
    {
        var session = await _sessions.GetByIdAsync(sessionId, ct);
        // Internal conversations have no customer to ask. A thread that has
        // been merged away ended there, without a resolution of its own.
        if (session?.InboxId is not { } inboxId || session.MergedIntoId is not null
            || string.IsNullOrEmpty(session.ExternalThreadId)
            || ConversationState.EffectiveStatus(session) != "resolved")
            return SendOutcome.NotChannel;

        var inbox = await _channels.GetInboxAsync(inboxId, ct);
        if (inbox == null || !inbox.Enabled || !ChannelSurveyRules.Supports(inbox.ChannelType))
            return SendOutcome.Off;
        var settings = ChannelSurveyRules.Parse(inbox.SurveyJson);
        if (!settings.Enabled && !settings.NpsEnabled)
            return SendOutcome.Off;

        // A bounced address must not collect satisfaction answers its owner
        // never received, and a ticket channel files for its agents instead of
        // leaving the mailbox.
        if (inbox.ChannelType == "email")
        {
            // The null-forgiving operators rely on the earlier checks: session is non-null and
            // ExternalThreadId non-empty past the first guard.
            if (session!.ExternalThreadId!.StartsWith("unverified:", StringComparison.Ordinal)
                || EmailChannel.Mode(_channelService.Settings(inbox)) == "missed_chat")
                return SendOutcome.Off;
        }

        if (await _surveys.GetBySessionAsync(sessionId, ct) != null) return SendOutcome.AlreadySent;
        if (await OptedOutAsync(inbox, session, ct))
        {
            _logger.LogInformation("Survey for conversation {SessionId} skipped: the customer opted out of messages", sessionId);
            // A customer who has opted out owes us nothing: no survey and no
            // record, and the log says why the send did not happen. A send
            // that fails, conversely, leaves no survey either, so the next
            // resolution may still ask.
            return SendOutcome.OptedOut;
        }

        // Outside WhatsApp's 24-hour customer-service window a session message
        // gets no delivery receipt and can be refused by Meta outright, while
        // an approved template could find the customer long afterwards - so a
        // survey is only ever sent inside the window, and only once.
        if (ChannelTypes.HasReplyWindow(inbox.ChannelType))
        {
            // Only the first element, whether the window is open, matters here; the other parts of
            // the result are ignored.
            var (open, _, _) = await _channelService.ReplyWindowAsync(session, inbox, ct);
            if (!open)
            {
                _logger.LogInformation("Survey for conversation {SessionId} skipped: outside {Channel}'s 24-hour customer-service window",
                    sessionId, inbox.ChannelType);
                return SendOutcome.OutsideWindow;
            }
        }

        // CSAT and NPS play on one contact's timeline, not per conversation:
        // with both enabled a resolved chat owes the lighter question first and
        // the deeper one a while later, instead of a double send.
        var now = DateTime.UtcNow;
        // NPS cadence is tracked per contact hash, so a contact's last NPS counts across all their
        // conversations and inboxes.
        var contactKey = ChannelSurveyRules.ContactKeyHash(session);

        // One survey a time: NPS when its own cadence has lapsed, CSAT otherwise.
        var sendNps = settings.NpsEnabled
            && ChannelSurveyRules.NpsDue(settings, await _surveys.LastNpsSentAsync(contactKey, ct), now);
        string kind;
        if (sendNps) kind = "nps";
        else if (settings.Enabled) kind = "csat";
        else return SendOutcome.Off;

        var survey = new ChannelSurvey
        {
            SessionId = sessionId, InboxId = inboxId, ChannelType = inbox.ChannelType,
            Kind = kind, ContactKeyHash = contactKey, Nonce = SurveyTokens.NewNonce(),
            SentAt = now, ExpiresAt = now.AddHours(settings.WindowHours),
        };
        // TryAddAsync returning false means another resolution stored a survey for this session
        // first, so the race ends as AlreadySent rather than a second send.
        if (!await _surveys.TryAddAsync(survey, ct)) return SendOutcome.AlreadySent;

        // The link is for email; other channels answer with their own buttons.
        // Building it needs the signing key and this site's public address.
        string? link = null;
        // Without a key store or a public base address the email still goes out, just without a
        // rating link, so the customer can only answer by replying.
        if (inbox.ChannelType == "email"
            && _services.GetService(typeof(WidgetKeyStore)) is WidgetKeyStore keys
            && await _channelService.GetPublicBaseAsync(ct) is { } publicBase)
        {
            var key = await keys.GetAsync(ct);
            // The token carries survey id, nonce and expiry under the key; ReadLinkAsync checks
            // the signature and expiry with the same key before any lookup.
            link = publicBase + RatingPath
                + "?t=" + Uri.EscapeDataString(SurveyTokens.Sign(key, survey.SurveyId, survey.Nonce, survey.ExpiresAt));
        }

        var text = ChannelSurveyRules.MessageText(settings, kind, link);
        var choices = ChannelSurveyRules.HasButtons(inbox.ChannelType, kind)
            ? ChannelSurveyRules.Choices(kind) : null;
        ChannelService.ReplyResult result;
        try
        {
            // The survey is automated, and it must reach a customer whose
            // conversation the agents have already handed back.
            result = await _channelService.ReplyAsync(
                session, SenderId, SenderName, text, null,
                false, ct, null, choices, true);
        }
        catch
        {
            // A send that throws must not leave a survey without a message, or the conversation
            // would count as asked and never be offered again; the delete uses
            // CancellationToken.None so a cancelled request still removes it.
            await _surveys.DeleteAsync(survey.SurveyId, CancellationToken.None);
            throw;
        }
        // The is-pattern binds tighter than &&, so both Sent and SentByEmail count only when a
        // MessageId came back; a send with no id falls through and deletes the survey.
        if (result.Outcome is ChannelService.ReplyOutcome.Sent
            or ChannelService.ReplyOutcome.SentByEmail
            && result.MessageId is { } messageId)
        {
            await _surveys.SetMessageAsync(survey.SurveyId, messageId, ct);
            _logger.LogInformation("{Kind} survey queued on conversation {SessionId} ({Channel})",
                kind, sessionId, inbox.ChannelType);
            return SendOutcome.Sent;
        }

        // Nothing reached the customer, so the survey must not exist: a later
        // resolution is then free to offer one.
        await _surveys.DeleteAsync(survey.SurveyId, ct);
        _logger.LogInformation("Survey for conversation {SessionId} skipped: {Reason}",
            sessionId, result.Error ?? result.Outcome.ToString());
        return SendOutcome.Refused;
    }

    /// <summary>
    /// Has this contact said to stop messaging them? An SMS campaign opt-out
    /// counts on campaign channels, an unsubscribe from emailed follow-ups on
    /// email. Opted out of a campaign also means opted out of being asked how
    /// we did.
    /// </summary>
    private async Task<bool> OptedOutAsync(Inbox inbox, SupportSession session, CancellationToken ct)
    {
        // Campaign opt-outs are keyed by the external thread id, so only the address this
        // conversation used is checked.
        if (SmsCampaignRules.IsCampaignChannel(inbox.ChannelType)
            && _services.GetService(typeof(IChannelCampaignRepository)) is IChannelCampaignRepository campaigns)
            return await campaigns.IsOptedOutAsync(session.ExternalThreadId!, ct);
        // An address that does not normalise counts as not opted out and the survey may still be
        // sent.
        if (inbox.ChannelType == "email"
            && _services.GetService(typeof(IWebFollowUpRepository)) is IWebFollowUpRepository follow
            && ContactRules.NormalizeEmail(EmailChannel.RecipientFor(session)) is { } mail)
            return await follow.IsOptedOutAsync(mail, ct);
        return false;
    }

    /// <summary>
    /// Reads the customer's reply to a live survey and scores it. A numeric
    /// answer is CSAT's 1-5 (NPS's 0-10) on the next message; after a scored
    /// reply, the following message may add a comment.
    /// Returns null when the message is an ordinary reply.
    /// </summary>
    /// <returns>What the survey recorded, for the caller's notifications.</returns>
    public async Task<Captured?> TryCaptureReplyAsync(SupportSession session, string text, string? externalId, CancellationToken ct)
    {
        if (session.InboxId is not { } inboxId) return null;
        var survey = await _surveys.GetBySessionAsync(session.SessionId, ct);
        if (survey == null) return null;

        var now = DateTime.UtcNow;
        // A conversation reopened after the survey went out takes replies as ordinary messages,
        // even while the survey is still live.
        if (ConversationState.EffectiveStatus(session) != "resolved") return null;

        if (survey.RespondedAt == null)
        {
            // ExpiresAt is exclusive: a reply at exactly the expiry instant is no longer scored.
            if (now >= survey.ExpiresAt) return null;
            if (ChannelSurveyRules.ParseRating(text, survey.Kind) is not int score) return null;
            // TryRecordScoreAsync returning false means a concurrent reply or the rating link
            // scored first; the message is then treated as ordinary rather than scored twice.
            if (!await _surveys.TryRecordScoreAsync(survey.SurveyId, score, "reply", now, externalId, ct)) return null;
            await ApplyToConversationAsync(survey, score, null, ct);
            return new Captured(survey, score, null);
        }

        // The optional comment is taken only after a score given as a chat
        // reply, within the comment window.
        else if (survey.CommentAt == null && survey.Source == "reply"
            && now - survey.RespondedAt.Value < ChannelSurveyRules.CommentWindow)
        {
            var comment = ChannelSurveyRules.OwnText(text);
            // Only text that reads as a comment is taken.
            if (!ChannelSurveyRules.LooksLikeComment(comment, survey.Kind)) return null;
            // Comments are cut to the first 1000 characters, the same cap the rating page applies.
            if (comment.Length > 1000) comment = comment[..1000];
            if (!await _surveys.TryRecordCommentAsync(survey.SurveyId, comment, now, externalId, ct)) return null;
            await ApplyToConversationAsync(survey, null, comment, ct);
            return new Captured(survey, null, comment);
        }
        return null;
    }

    /// <summary>
    /// Notes what the customer answered on the conversation and, for a score,
    /// thanks the contact, so the agent who closed the conversation can see it.
    /// </summary>
    public async Task AfterCaptureAsync(SupportSession session, Captured answer, CancellationToken ct)
    {
        // Cancellation is rethrown; any other failure of the note or thank-you is only logged,
        // since the answer is already stored.
        try
        {
            var noun = ChannelTypes.Get(answer.Survey.ChannelType)?.Label ?? answer.Survey.ChannelType;
            await NoteAsync(session.SessionId, answer.Score == null
                ? "Survey comment from the customer: " + answer.Comment
                : $"{DescribeScore(answer.Survey.Kind, answer.Score.Value)} (replied on {noun}).", ct);

            if (answer.Score != null)
            {
                // A fresh copy, so this send cannot write stale fields back
                // over the ones the survey just changed.
                var current = await _sessions.GetByIdAsync(session.SessionId, ct) ?? session;
                var thanks = await _channelService.ReplyAsync(
                    current, SenderId, SenderName,
                    "Thank you for your feedback! If you would like to tell us more, just reply with a comment.",
                    null, false, ct, null, null, true);
                if (thanks.Outcome is not (ChannelService.ReplyOutcome.Sent or ChannelService.ReplyOutcome.SentByEmail))
                    _logger.LogInformation("Survey thank-you on conversation {SessionId} not sent: {Reason}",
                        session.SessionId, thanks.Error);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Survey follow-up on conversation {SessionId} failed", session.SessionId);
        }
    }

    // -----------------------------------------------------------------------
    // The email rating page
    // -----------------------------------------------------------------------

    public enum LinkState { Open, Invalid, Expired, Answered }

    /// <summary>Loads a survey link for the page; the title is the question asked.</summary>
    public async Task<(LinkState State, ChannelSurvey? Survey, string? Title)> ReadLinkAsync(string? token, CancellationToken ct = default)
    {
        // Without a key store no token can be verified, so every link reads as Invalid.
        if (_services.GetService(typeof(WidgetKeyStore)) is not WidgetKeyStore keys)
            return (LinkState.Invalid, null, null);

        var now = DateTime.UtcNow;
        var key = await keys.GetAsync(ct);
        var read = SurveyTokens.Read(key, token, now);
        if (read is not { } named) return (LinkState.Invalid, null, null);
        var (surveyId, nonce) = named;

        var survey = await _surveys.GetAsync(surveyId, ct);
        // The nonce is compared in fixed time so the response time does not reveal how much of a
        // guessed nonce matched; an unknown id and a wrong nonce give the same Invalid.
        if (survey == null || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(survey.Nonce), Encoding.ASCII.GetBytes(nonce)))
            return (LinkState.Invalid, null, null);
        // Answered is checked before expiry, so an answered survey still shows as answered after
        // its window closes.
        if (survey.RespondedAt != null) return (LinkState.Answered, survey, null);
        if (now >= survey.ExpiresAt) return (LinkState.Expired, survey, null);

        var inbox = await _channels.GetInboxAsync(survey.InboxId, ct);
        var parsed = ChannelSurveyRules.Parse(inbox?.SurveyJson);
        var title = (survey.Kind == "nps" ? parsed.NpsQuestion : parsed.Question)
            ?? (survey.Kind == "nps"
                ? "How likely are you to recommend us to a friend or colleague?"
                : "How would you rate the help you received?");
        return (LinkState.Open, survey, title);
    }

    /// <summary>Records an answer from the rating page. The optional comment
    /// rides along in the same form.</summary>
    public async Task<LinkState> AnswerLinkAsync(string? token, int score, string? comment, CancellationToken ct = default)
    {
        var (state, survey, _) = await ReadLinkAsync(token, ct);
        if (state != LinkState.Open || survey == null) return state;
        // A score outside the kind's range is Invalid and records nothing, since the form value
        // comes from the request.
        var (low, high) = ChannelSurveyRules.Range(survey.Kind);
        if (score < low || score > high) return LinkState.Invalid;

        var now = DateTime.UtcNow;
        // A false result here means the score landed between ReadLinkAsync and this call, so the
        // page reports Answered instead of overwriting the first answer.
        if (!await _surveys.TryRecordScoreAsync(survey.SurveyId, score, "link", now, null, ct))
            return LinkState.Answered;

        // Blank or whitespace comments are dropped; kept ones are trimmed before the
        // 1000-character cap.
        comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        if (comment != null && comment.Length > 1000) comment = comment[..1000];
        if (comment != null)
            await _surveys.TryRecordCommentAsync(survey.SurveyId, comment, now, null, ct);

        // The note is best-effort: a failure is logged and the answer stays recorded, while
        // cancellation still propagates.
        await ApplyToConversationAsync(survey, score, comment, ct);
        try
        {
            await NoteAsync(survey.SessionId, DescribeScore(survey.Kind, score) + " (on the email rating page)."
                + (comment == null ? "" : " Comment: " + comment), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Survey note on conversation {SessionId} failed", survey.SessionId);
        }
        return LinkState.Open;   // The caller renders the thank-you page.
    }

    /// <summary>Mirrors a CSAT survey onto the conversation fields the
    /// workspace already reports. NPS keeps its 0-10 score on the survey
    /// record instead; squeezing eleven points onto five would misstate
    /// the answer.</summary>
    private async Task ApplyToConversationAsync(ChannelSurvey survey, int? score, string? comment, CancellationToken ct)
    {
        // NPS answers never touch the conversation's rating fields.
        if (survey.Kind != "csat") return;
        await _sessions.PatchAsync(survey.SessionId, s =>
        {
            // A comment-only call leaves the existing rating untouched; a score call writes the
            // same value to both rating fields and sets the feedback flag.
            if (score is { } value)
            {
                s.FeedbackRating = value;
                s.AgentRating = value;
                s.FeedbackFlag = 1;
            }
            if (comment != null) s.FeedbackMessage = comment;
            return true;
        }, ct);
    }

    private static string DescribeScore(string kind, int score) => kind == "nps"
        ? $"The customer answered the NPS question: {score}/10 ({ChannelSurveyRules.Category(score)})"
        : $"The customer rated this conversation {score}/5";

    /// <summary>
    /// What a survey recorded, for the caller's notifications: both halves of a
    /// chat reply survey (a score, then a comment) ride in here.
    /// </summary>
    public sealed record Captured(ChannelSurvey Survey, int? Score, string? Comment);

    private async Task NoteAsync(int sessionId, string body, CancellationToken ct)
    {
        // Without a conversation repository the note is skipped silently.
        if (_services.GetService(typeof(IConversationRepository)) is not IConversationRepository conversations) return;
        await conversations.AddNoteAsync(new ConversationNote
        {
            SessionId = sessionId, AuthorId = "system", AuthorName = "SelriTo",
            Body = body.Length <= 4000 ? body : body[..4000], CreatedAt = DateTime.UtcNow,
        }, [], ct);
    }
}
