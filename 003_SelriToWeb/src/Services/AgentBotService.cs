using System.Net.Http.Headers;
using System.Text;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// External answering bots (<see cref="AgentBot"/>): which bot takes a new conversation, the
/// customer's messages sent to its webhook, its answers posted into the conversation, and the
/// hand-over to people (asked by the bot, the visitor or an agent, or when it stays silent past
/// its reply timeout). A conversation is held by at most one bot, once; handed over it stays with
/// people.
/// </summary>
public sealed class AgentBotService
{
    /// <summary>The sender id of bot messages (read as the AI speaker by the copilot).</summary>
    public const string SenderId = "bot";
    private static readonly TimeSpan DeliveryTimeout = TimeSpan.FromSeconds(10);

    public enum AnswerOutcome { Posted, NotActive, Refused }

    public sealed record AnswerResult(AnswerOutcome Outcome, int? MessageId, string? Error);

    private readonly IAgentBotRepository _bots;
    private readonly ISessionRepository _sessions;
    private readonly IServiceProvider _services;
    private readonly IFeatureGate _gate;
    private readonly ChannelSecretProtector _protector;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<AgentBotService> _logger;

    public AgentBotService(IAgentBotRepository bots, ISessionRepository sessions, IServiceProvider services,
        IFeatureGate gate, ChannelSecretProtector protector, IHttpClientFactory http, ILogger<AgentBotService> logger)
    {
        _bots = bots;
        _sessions = sessions;
        _services = services;
        _gate = gate;
        _protector = protector;
        _http = http;
        _logger = logger;
    }

    private bool Licensed => _gate.IsEnabled(PaidFeature.AgentBots);

    /// <summary>
    /// The bot that answers a new widget conversation for this department: an enabled web-chat bot
    /// routed to it, else one routed to no department. Null when none (or the feature is off).
    /// </summary>
    public async Task<AgentBot?> WebBotForAsync(string? department, CancellationToken ct)
    {
        if (!Licensed) return null;
        var candidates = (await _bots.GetAllAsync(ct)).Where(b => b.Enabled && b.WebChat).ToList();
        if (candidates.Count == 0) return null;

        int? departmentId = null;
        if (!string.IsNullOrWhiteSpace(department) && _services.GetService<IDepartmentRepository>() is { } departments)
            departmentId = (await departments.GetAllAsync(ct)).FirstOrDefault(d =>
                string.Equals(d.DepartmentName.Trim(), department.Trim(), StringComparison.OrdinalIgnoreCase))?.DepartmentId;

        return (departmentId is int id ? candidates.FirstOrDefault(b => AgentBotProtocol.ParseIds(b.DepartmentIds).Contains(id)) : null)
               ?? candidates.FirstOrDefault(b => AgentBotProtocol.ParseIds(b.DepartmentIds).Count == 0);
    }

    /// <summary>The conversation's bot row while a bot holds it; null otherwise.</summary>
    public async Task<AgentBotConversation?> ActiveAsync(int sessionId, CancellationToken ct)
    {
        var row = await _bots.GetConversationAsync(sessionId, ct);
        return row?.State == "active" ? row : null;
    }

    /// <summary>Gives a new conversation to a bot; false when it already had one.</summary>
    public Task<bool> StartAsync(AgentBot bot, SupportSession session, CancellationToken ct)
        => _bots.TryStartConversationAsync(new AgentBotConversation
        {
            SessionId = session.SessionId, AgentBotId = bot.AgentBotId, State = "active", StartedAt = DateTime.UtcNow,
        }, ct);

    /// <summary>
    /// The customer wrote. A channel conversation no bot has held yet goes to the bot routed to
    /// its inbox (and department); while a bot holds the conversation the message goes to its
    /// webhook, and an answer in the webhook's response is posted at once.
    /// </summary>
    public async Task OnCustomerMessageAsync(SupportSession session, SupportMessage message, CancellationToken ct)
    {
        if (!Licensed) return;
        var row = await _bots.GetConversationAsync(session.SessionId, ct);
        if (row is null && session.InboxId is int inboxId)
        {
            var bot = (await _bots.GetAllAsync(ct)).FirstOrDefault(b => b.Enabled
                && AgentBotProtocol.ParseIds(b.InboxIds).Contains(inboxId)
                && AgentBotProtocol.ParseIds(b.DepartmentIds) is var d && (d.Count == 0 || d.Contains(session.DepartmentId)));
            if (bot is not null && await StartAsync(bot, session, ct))
                row = await _bots.GetConversationAsync(session.SessionId, ct);
        }
        if (row?.State != "active") return;

        var holder = await _bots.GetAsync(row.AgentBotId, ct);
        if (holder is null || !holder.Enabled)
        {
            await HandOffAsync(session.SessionId, "the bot is not available", true, ct);
            return;
        }

        row.AwaitingBotSince ??= DateTime.UtcNow;
        await _bots.UpdateConversationAsync(row, ct);

        var answer = await DeliverAsync(holder, "message_created",
            AgentBotProtocol.EventJson("message_created", holder, session, message), ct);
        if (answer is not null && (answer.Reply is not null || answer.Interactive is not null || answer.Handoff))
        {
            var result = await ApplyAnswerAsync(holder, session.SessionId, answer, ct);
            if (result.Outcome != AnswerOutcome.Posted)
                _logger.LogInformation("Inline answer of bot {BotId} on {SessionId} not posted: {Error}",
                    holder.AgentBotId, session.SessionId, result.Error);
        }
    }

    /// <summary>Posts a bot's answer into a conversation it holds, then hands over when it asked to.</summary>
    public async Task<AnswerResult> ApplyAnswerAsync(AgentBot bot, int sessionId, AgentBotAnswer answer, CancellationToken ct)
    {
        var row = await _bots.GetConversationAsync(sessionId, ct);
        if (row is null || row.AgentBotId != bot.AgentBotId || row.State != "active")
            return new(AnswerOutcome.NotActive, null, "This conversation is not (or no longer) handled by this bot.");
        var session = await _sessions.GetByIdAsync(sessionId, ct);
        if (session is null)
            return new(AnswerOutcome.NotActive, null, "The conversation no longer exists.");

        int? messageId = null;
        string? warning = null;
        if (answer.Reply is not null || answer.Interactive is not null)
        {
            var text = answer.Reply ?? "";
            if (session.InboxId is null)
            {
                if (_services.GetService<ChatPortalService>()?.IsLiveSession(sessionId) == true)
                    return new(AnswerOutcome.Refused, null, "The visitor is in a live chat with a person now.");
                var web = _services.GetRequiredService<WebConversationService>();
                var saved = await web.AddTeamMessageAsync(session, SenderId, bot.Name, text, null, answer.Interactive, false, ct);
                messageId = saved.MessageId;
                if (_services.GetService<ConversationRealtime>() is { } realtime)
                    await realtime.PublishActivityAsync(session, "message", saved.Text, bot.Name, null);
            }
            else
            {
                var sent = await _services.GetRequiredService<ChannelService>().ReplyAsync(session, SenderId, bot.Name, text,
                    null, false, ct, answer.Interactive?.ToJson());
                if (sent.Outcome is not (ChannelService.ReplyOutcome.Sent or ChannelService.ReplyOutcome.SentByEmail))
                    return new(AnswerOutcome.Refused, null, sent.Error ?? "The channel refused the message.");
                messageId = sent.MessageId;
                if (sent.Outcome == ChannelService.ReplyOutcome.SentByEmail) warning = "Delivered by e-mail.";
            }
        }

        row.AwaitingBotSince = null;
        await _bots.UpdateConversationAsync(row, ct);
        if (answer.Handoff)
            await HandOffAsync(sessionId, answer.HandoffReason ?? "the bot handed the conversation over", true, ct);
        return new(AnswerOutcome.Posted, messageId, warning);
    }

    /// <summary>
    /// Ends the bot's hold on a conversation and leaves it to people: a private note says why and
    /// the conversation waits for a reply. The bot is told unless <paramref name="viaPanel"/>
    /// (it asked for the hand-over itself). No-op when no bot holds the conversation.
    /// </summary>
    public async Task HandOffAsync(int sessionId, string reason, bool viaPanel, CancellationToken ct)
    {
        var row = await _bots.GetConversationAsync(sessionId, ct);
        if (row is null || row.State != "active") return;
        var now = DateTime.UtcNow;
        reason = Clip(string.IsNullOrWhiteSpace(reason) ? "handed over" : reason.Trim(), AgentBotProtocol.MaxReasonLength);
        row.State = "handed_off";
        row.HandedOffAt = now;
        row.HandoffReason = reason;
        row.AwaitingBotSince = null;
        await _bots.UpdateConversationAsync(row, ct);

        var bot = await _bots.GetAsync(row.AgentBotId, ct);
        var session = await _sessions.PatchAsync(sessionId, s => { s.AwaitingReplySince ??= now; return true; }, ct);
        try
        {
            if (_services.GetService<IConversationRepository>() is { } notes)
                await notes.AddNoteAsync(new ConversationNote
                {
                    SessionId = sessionId, AuthorId = SenderId, AuthorName = Clip(bot?.Name ?? "Bot", 50),
                    Body = Clip($"The bot handed this conversation to the team: {reason}.", 4000), CreatedAt = now,
                }, [], ct);
            if (session is not null && _services.GetService<ConversationRealtime>() is { } realtime)
                await realtime.PublishActivityAsync(session, "handoff", reason, bot?.Name, session.InboxId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Hand-over note for conversation {SessionId} failed", sessionId);
        }

        if (!viaPanel && bot is not null && session is not null)
            await DeliverAsync(bot, "conversation_handed_off",
                AgentBotProtocol.EventJson("conversation_handed_off", bot, session, null, reason), ct);
    }

    /// <summary>Hands over the conversations whose bot let its reply timeout pass; returns how many.</summary>
    public async Task<int> HandOffOverdueAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var handed = 0;
        var timeouts = new Dictionary<int, int>();
        foreach (var row in await _bots.GetOverdueAsync(now, 100, ct))
        {
            if (!timeouts.TryGetValue(row.AgentBotId, out var seconds))
                timeouts[row.AgentBotId] = seconds = (await _bots.GetAsync(row.AgentBotId, ct))?.ReplyTimeoutSeconds ?? 0;
            if (row.AwaitingBotSince is not DateTime since || since.AddSeconds(Math.Max(10, seconds)) > now) continue;
            await HandOffAsync(row.SessionId, $"the bot did not answer within {Math.Max(10, seconds)} seconds", false, ct);
            handed++;
        }
        return handed;
    }

    /// <summary>
    /// Posts one signed event to the bot's webhook and records the outcome on the bot; the answer
    /// in the response body, if it holds one. Never throws for a delivery failure.
    /// </summary>
    private async Task<AgentBotAnswer?> DeliverAsync(AgentBot bot, string eventName, string body, CancellationToken ct)
    {
        string? error = null;
        AgentBotAnswer? answer = null;
        try
        {
            var secret = _protector.Unprotect(bot.SecretProtected) ?? "";
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            using var request = new HttpRequestMessage(HttpMethod.Post, bot.WebhookUrl)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Event", eventName);
            BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Timestamp", timestamp);
            BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Signature", AgentBotProtocol.Sign(secret, timestamp, body));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(DeliveryTimeout);
            using var response = await _http.CreateClient("webhooks").SendAsync(request, timeout.Token);
            var text = await response.Content.ReadAsStringAsync(timeout.Token);
            if (!response.IsSuccessStatusCode) error = $"HTTP {(int)response.StatusCode}";
            else if (!string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith('{'))
            {
                answer = AgentBotProtocol.ParseAnswer(text, out var parseError);
                if (answer is null) error = "answer refused: " + parseError;
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            error = ex is OperationCanceledException ? "timed out" : ex.GetType().Name + ": " + ex.Message;
        }

        try
        {
            var fresh = await _bots.GetAsync(bot.AgentBotId, ct);
            if (fresh is not null)
            {
                fresh.LastEventAt = DateTime.UtcNow;
                fresh.LastError = error is null ? null : Clip(error, 500);
                await _bots.UpdateAsync(fresh, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Could not record the delivery to bot {BotId}", bot.AgentBotId);
        }
        if (error is not null)
            _logger.LogWarning("Event to bot {BotId} failed: {Error}", bot.AgentBotId, error);
        return answer;
    }

    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];
}

/// <summary>Every 10 seconds hands over the bot conversations whose bot let its reply timeout pass.</summary>
public sealed class AgentBotTimeoutService(IServiceScopeFactory scopes, ILogger<AgentBotTimeoutService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    using var scope = scopes.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<AgentBotService>().HandOffOverdueAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Bot reply-timeout sweep failed");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
