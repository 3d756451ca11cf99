using System.Runtime.CompilerServices;
using System.Text;
using SelriTo.Core.AI;
using SelriTo.Core.Domain;
using SelriTo.Core.Licensing;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Ai;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.Interfaces;
using SelriTo.Web;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Exposes the configured AI provider (chatbot) over the API.
/// GET  /api/v1/chatbot/status         → returns whether the provider is enabled and reachable
/// POST /api/v1/chatbot/chat           → single-turn chat (agent tooling uses this)
/// POST /api/v1/chatbot/handoff        → widget hands a visitor conversation transcript to the live channel so agents see what was already said
/// POST /api/v1/chatbot/widget         → one turn of the full assistant on the public widget (anonymous)
/// </summary>
[ApiController]
[Route("api/v1/[controller]")]
[Authorize]
public class ChatbotController : ControllerBase
{
    /// <summary>
    /// Request-size caps. MaxVisitorIdLength is also reused as the cap for visitor names and
    /// department names.
    /// </summary>
    private const int MaxMessagesPerRequest = 50;
    private const int MaxMessageContentLength = 8000;
    private const int MaxVisitorIdLength = 100;
    private const int MaxHandoffTranscriptLines = 40;
    private const int MaxHandoffTranscriptContentLength = 4000;

    private readonly ChatbotConfig _config;
    private readonly IChatbotService? _chatbot;
    private readonly ChatbotFlowService? _flow;
    private readonly ILicenseService? _license;
    private readonly ChatPortalService _portalService;

    public ChatbotController(
        ChatbotConfig config,
        ChatPortalService portalService,
        IChatbotService? chatbot = null,
        ChatbotFlowService? flow = null,
        ILicenseService? license = null)
    {
        _config = config;
        _portalService = portalService;
        _chatbot = chatbot;
        _flow = flow;
        _license = license;
    }

    /// <summary>On the entry tier the AI service isn't offered at all.</summary>
    private bool LicenceAllowsAi => _license?.GetCurrentLicense().AllowsAiChatbot ?? true;

    [HttpGet("status")]
    public async Task<IActionResult> GetStatus(CancellationToken ct)
    {
        // Headers go on first so that every early-return error response below also carries
        // no-store and nosniff.
        ApplyNoStoreNosniffHeaders(Response);
        if (!_config.Enabled || _chatbot == null)
            return Ok(new { enabled = false, provider = _config.Provider, message = "Chatbot is disabled. Set Chatbot:Enabled=true in appsettings.json." });

        var reachable = await _chatbot.IsAvailableAsync(ct);
        return Ok(new
        {
            enabled = true,
            provider = _chatbot.ProviderName,
            model = _config.Model,
            reachable,
            message = reachable
                ? $"{_chatbot.ProviderName} is connected and ready."
                : ProviderUnavailableMessage(_chatbot.ProviderName, _config.ApiEndpoint),
        });
    }

    [HttpPost("chat")]
    public async Task<IActionResult> Chat([FromBody] ChatRequest body, CancellationToken ct)
    {
        ApplyNoStoreNosniffHeaders(Response);
        // Shape validation runs before the licence and config checks, so a malformed body gets a
        // 400 even on a tier or config where the bot is off.
        if (!TryValidateChatRequest(body, out var validationError))
            return BadRequest(new { error = validationError });
        if (!LicenceAllowsAi)
            return PaidFeatureResponse.Locked(PaidFeature.AiChatbot, PlanTier.Freelancer);
        if (!_config.Enabled || _chatbot == null)
            return BadRequest(new { error = "Chatbot is not enabled." });

        // The availability probe runs before any prompt is built, so an unreachable provider
        // answers 503 without spending a send.
        var reachable = await _chatbot.IsAvailableAsync(ct);
        if (!reachable)
            return StatusCode(503, new { error = $"{_chatbot.ProviderName} is not available." });

        var request = new ChatbotRequest
        {
            SystemPrompt = _config.SystemPrompt,
            Messages = body.Messages.Select(m => new ChatbotMessage
            {
                Role = m.Role.ToLowerInvariant() switch { "user" => ChatbotRole.User, "assistant" => ChatbotRole.Assistant, _ => ChatbotRole.System },
                Content = m.Content,
            }).ToList(),
            Model = _config.Model,
            Temperature = _config.Temperature,
            MaxTokens = _config.MaxTokens,
            // Spend and usage are attributed to agent chat.
            Feature = "agent_chat",
        };

        ChatbotResponse response;
        try
        {
            // Only network and timeout failures become a 503 here. Any other exception from the
            // provider propagates.
            response = await _chatbot.SendMessageAsync(request, ct);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            // Network failure (DNS, connection refused, timeout) — surface a clean,
            // sanitized 503 instead of letting the raw exception escape.
            return StatusCode(503, new { error = $"{_chatbot.ProviderName} is not available." });
        }

        return Ok(new
        {
            content = response.Content,
            model = response.Model,
            shouldHandoff = response.ShouldHandoff,
            handoffReason = response.HandoffReason,
            tokensUsed = response.TokensUsed,
        });
    }

    /// <summary>
    /// POST /api/v1/chatbot/handoff
    ///
    /// Hand the widget's bot transcript to the live chat queue, so the
    /// receiving agent sees the conversation context (what the visitor
    /// already asked, what the bot already suggested) instead of starting
    /// cold.
    ///
    /// The transcript is server-side already populated by
    /// ChatbotFlowService.ProcessMessageAsync on the same visitorId,
    /// so the widget doesn't re-upload it — we only get the visitor id
    /// plus the live visitor id its workflow is about to hand off into.
    ///
    /// Anonymous so the public widget can call it without an agent token;
    /// uses the "Widget" CORS policy like the rest of the widget API.
    /// </summary>
    [HttpPost("handoff")]
    [AllowAnonymous]
    [EnableCors("Widget")]
    public IActionResult Handoff([FromBody] HandoffRequest req)
    {
        ApplyNoStoreNosniffHeaders(Response);
        if (req == null) return BadRequest(new { error = "Request body is required." });
        if (string.IsNullOrWhiteSpace(req.VisitorId)) return BadRequest(new { error = "visitorId is required" });
        if (req.VisitorId.Length > MaxVisitorIdLength)
            return BadRequest(new { error = "visitorId is too long" });
        // A null LiveVisitorId is allowed and means "use VisitorId". A present but blank or
        // over-long value is rejected rather than silently falling back.
        if (req.LiveVisitorId != null &&
            (string.IsNullOrWhiteSpace(req.LiveVisitorId) || req.LiveVisitorId.Length > MaxVisitorIdLength))
            return BadRequest(new { error = "liveVisitorId is invalid" });

        // The live-channel lookup uses the live id when one is given, while the bot history below
        // is always keyed by the widget VisitorId.
        var item = _portalService.AgentChannel.FindCustomer(req.LiveVisitorId ?? req.VisitorId);
        if (item == null) return NotFound(new { error = "Customer not found in live channel. Visitor must hit /crossdomain/customerwait first." });

        // With no flow service or no history there is nothing to attach. The live item's
        // BotTranscript is left as it was, and the conversation state is not ended.
        var history = _flow?.GetConversationHistory(req.VisitorId);
        if (history == null || history.Count == 0)
            return Ok(new { ok = true, count = 0 });

        // Blank messages are filtered before TakeLast, so they never use up one of the 40 slots.
        // For example, 55 non-blank messages keep the last 40, in order. Each entry is trimmed and
        // cut to 4000 characters. Every entry gets the handoff time, not the time it was said.
        item.BotTranscript = history
            .Where(m => !string.IsNullOrWhiteSpace(m.Content))
            .TakeLast(MaxHandoffTranscriptLines)
            .Select(m => new BotTranscriptEntry
            {
                Role = m.Role switch { ChatbotRole.User => "user", ChatbotRole.Assistant => "assistant", _ => "system" },
                Content = TrimTo(m.Content, MaxHandoffTranscriptContentLength),
                Timestamp = DateTime.UtcNow,
            })
            .ToList();

        // §1b — what the bot did for this visitor, for the agent's benefit: which
        // capability ran, what value it filled in, what it flagged. Recorded on the
        // conversation as it happened, now merged in before the conversation state is
        // discarded. These are the bot's own notes, never the agent's activity log.
        foreach (var note in _flow!.GetActionNotes(req.VisitorId))
        {
            // Notes are appended after the message lines, so they fall outside the 40-line cap and
            // come last in the transcript.
            item.BotTranscript.Add(new BotTranscriptEntry
            {
                Role = "note",
                Content = TrimTo(note, MaxHandoffTranscriptContentLength),
                Timestamp = DateTime.UtcNow,
            });
        }

        // The flow's conversation state (history + pending booking) has done
        // its job — drop it so a future visitor reusing this id starts fresh.
        _flow?.EndConversation(req.VisitorId);

        return Ok(new { ok = true, count = item.BotTranscript.Count });
    }

    public record HandoffRequest(string VisitorId, string? LiveVisitorId = null);

    /// <summary>
    /// One turn of the full assistant on the public widget.
    ///
    /// POST /api/v1/chatbot/widget
    ///
    /// Unlike <c>/chat</c> — which is single-turn and driven by agent tooling — this keeps a
    /// per-visitor conversation and runs the complete flow: knowledge base (via MCP) → capability
    /// → handoff. It is the same engine that answers on WhatsApp, reused with a replyFn that
    /// returns the text instead of sending it.
    ///
    /// Anonymous (the widget has no JWT) and visitorId-gated: the flow keys conversation state
    /// by visitor id.
    /// </summary>
    [HttpPost("widget")]
    [AllowAnonymous]
    [EnableCors("Widget")]
    public async Task<IActionResult> WidgetTurn([FromBody] WidgetTurnRequest req, CancellationToken ct)
    {
        ApplyNoStoreNosniffHeaders(Response);
        if (req == null) return BadRequest(new { error = "Request body is required." });
        // Visitor id and message are validated before the availability checks, so bad input gets a
        // 400 even when the bot is off.
        if (!WidgetChatbot.TryValidateTurn(req.VisitorId, req.Message, out var error))
            return BadRequest(new { error });
        // An unavailable bot answers 404 rather than 400, the same answer an audience-silenced
        // visitor gets below.
        if (!WidgetChatbot.IsWidgetBotAvailable(_config.Enabled, _config.WidgetEnabled,
                _chatbot != null && _flow != null, LicenceAllowsAi))
            return NotFound(new { error = "Widget chatbot is not enabled." });

        // Decide whether this visitor should see the bot at all, BEFORE touching the flow, so a
        // silenced visitor never starts a provider conversation. The page and department travel in
        // the request body.
        if (!await AudienceAllowsAsync(req.Page, req.Department, ct))
            return NotFound(new { error = "Widget chatbot is not enabled." });

        var visitorId = req.VisitorId;

        // One budget: the flow's own count.
        if (WidgetChatbot.IsBudgetExhausted(_flow!.GetMessageCount(visitorId), _config.WidgetMaxTurnsPerVisitor))
        {
            // Recorded as a 'handoff' turn, not a plain turn — it IS a handoff.
            await RecordBotTurnAsync(visitorId, handedOff: true, reason: "Bot turn budget reached", ct);
            return Ok(new { reply = "Let me bring in one of our team to take this further.", action = "handoff", reason = "Bot turn budget reached" });
        }

        // The first message starts a conversation and carries the display name, which defaults to
        // "Visitor" and is capped at 100 characters. Later messages continue the existing state.
        var result = _flow.HasConversation(visitorId)
            ? await _flow.ProcessMessageAsync(visitorId, req.Message, ct)
            : await _flow.StartConversationAsync(visitorId, TrimTo(req.VisitorName ?? "Visitor", MaxVisitorIdLength), req.Message, ct);

        // Any action other than Continue counts as a handoff for the volume report. The three
        // recordings are best-effort, and each one swallows everything but cancellation.
        await RecordBotTurnAsync(visitorId, result.Action != ChatbotAction.Continue, result.HandoffReason, ct);
        await RecordContentGapAsync(result, ct);
        await RecordSourceUseAsync(result, ct);

        return Ok(new
        {
            reply = result.Message,
            action = result.Action == ChatbotAction.Continue ? "continue" : "handoff",
            reason = result.HandoffReason,
            // Source attribution (knowledge-base rollout §6).
            citations = BotCitations.ForWidget(result.Citations, $"{Request.Scheme}://{Request.Host}")
                .Select(c => new { title = c.title, url = c.url }),

            // Capability S4: non-null while the bot is waiting for a yes/no. The id goes
            // back when the visitor clicks Confirm, and the widget polls it for the outcome.
            pendingAction = result.PendingAction == null ? null : new { runId = result.PendingAction.RunId, mode = result.PendingAction.Mode },
        });
    }

    /// <summary>
    /// The widget's poll for an action's outcome.
    ///
    /// POST /api/v1/chatbot/actions/{id}/poll
    ///
    /// Nothing happens here — it reports where the action got to, and once an outcome is
    /// available it delivers it back into the conversation.
    ///
    /// Joined to the visitor so a guessed id learns nothing.
    /// </summary>
    [HttpPost("actions/{id:int}/poll")]
    [AllowAnonymous]
    [EnableCors("Widget")]
    public async Task<IActionResult> PollAction(int id, [FromBody] WidgetActionRequest req, CancellationToken ct)
    {
        ApplyNoStoreNosniffHeaders(Response);
        var tools = ActionTools();
        // A missing service, a missing body and a bad visitor id all give the same 404 as an
        // unknown run, so callers can't tell them apart.
        if (tools == null || req is null || !ValidVisitor(req.VisitorId)) return NotFound(new { error = "No such request." });

        var run = await tools.GetRunForVisitorAsync(id, req.VisitorId, ct);
        if (run == null) return NotFound(new { error = "No such request." }); // same answer for a foreign id and a missing one

        return Ok(await DeliverAsync(tools, run, req.VisitorId, ct));
    }

    /// <summary>
    /// The widget's yes/no. Yes dispatches the action and returns the outcome if it has
    /// already cleared; no answers the conversation directly.
    ///
    /// POST /api/v1/chatbot/actions/{id}/confirm
    /// </summary>
    [HttpPost("actions/{id:int}/confirm")]
    [AllowAnonymous]
    [EnableCors("Widget")]
    public async Task<IActionResult> ConfirmAction(int id, [FromBody] WidgetActionRequest req, CancellationToken ct)
    {
        ApplyNoStoreNosniffHeaders(Response);
        var tools = ActionTools();
        if (tools == null || req is null || !ValidVisitor(req.VisitorId)) return NotFound(new { error = "No such request." });

        var outcome = await tools.ConfirmAsync(id, req.VisitorId, req.Confirm, ct);
        if (outcome.Run == null) return NotFound(new { error = "No such request." });

        // Locked still returns 200 with a handoff reply, so the widget moves the visitor to a
        // person instead of showing an error.
        if (outcome.Locked)
        {
            return Ok(new { status = outcome.Run.Status, reply = "Let me bring in one of our team to take this further.", action = "handoff", reason = "AI actions not available" });
        }

        // An error on a run that is nevertheless decided falls through to delivery, so an outcome
        // that was reached is still passed to the visitor.
        if (outcome.Error != null && !AiToolService.IsDecided(outcome.Run))
        {
            // The visitor lost a race (it expired between the yes and the answer) and
            // no outcome has been minted.
            return Conflict(new { error = outcome.Error, status = outcome.Run.Status });
        }

        return Ok(await DeliverAsync(tools, outcome.Run, req.VisitorId, ct));
    }

    /// <summary>
    /// Deliver an action's outcome into the conversation — at most once, whichever
    /// endpoint gets there first. Answers "there is nothing to deliver yet" for an
    /// unanswered yes, which is distinct from "there is nothing to deliver, ever".
    /// </summary>
    private async Task<object> DeliverAsync(AiToolService tools, AiActionRun run, string visitorId, CancellationToken ct)
    {
        var undecided = !AiToolService.IsDecided(run);
        // Nothing is delivered while the run is undecided or after it was marked delivered. The
        // Delivered flag is only a fast path, because it can be stale.
        var none = undecided || run.Delivered;

        if (!none)
        {
            // The claim is the real at-most-once gate. If poll and confirm race, only the one
            // whose claim succeeds resumes the conversation.
            var claimed = await tools.ClaimDeliveryAsync(run.AiActionRunId, ct);
            if (!claimed) none = true; // the other endpoint got here first; don't answer the visitor twice
        }

        if (none)
        {
            // A null reply with "continue" tells the widget to keep polling or waiting. It is not
            // a handoff.
            return new { status = run.Status, reply = (string?)null, action = "continue", reason = (string?)null };
        }

        var (message, ok, failure) = AiToolService.OutcomeForBot(run);
        // The outcome is fed back into the flow as the bot's next turn, and that turn is counted
        // like any other.
        var result = await _flow!.ResumeAfterActionAsync(visitorId, run.ToolName, message, ok, failure, ct);
        await RecordBotTurnAsync(visitorId, result.Action != ChatbotAction.Continue, result.HandoffReason, ct);

        return new
        {
            status = run.Status,
            reply = result.Message,
            action = result.Action == ChatbotAction.Continue ? "continue" : "handoff",
            reason = result.HandoffReason,
        };
    }

    /// <summary>The ai-tool service, or null when the bot or the widget is off.</summary>
    private AiToolService? ActionTools()
    {
        if (!WidgetChatbot.IsWidgetBotAvailable(_config.Enabled, _config.WidgetEnabled,
                _chatbot != null && _flow != null, LicenceAllowsAi))
            return null;

        // If AiToolService is not registered, this returns null and the action endpoints answer
        // 404.
        return HttpContext.RequestServices.GetService<AiToolService>();
    }

    private static bool ValidVisitor(string? visitorId) =>
        !string.IsNullOrWhiteSpace(visitorId) && visitorId.Length <= MaxVisitorIdLength;

    public class WidgetActionRequest
    {
        public string? VisitorId { get; set; }
        public bool Confirm { get; set; }
    }

    public record BotFeedbackRequest(string VisitorId, string Kind);

    /// <summary>
    /// Mark the bot's last reply as helpful/not helpful, or that this conversation reads as one
    /// that needed someone.
    ///
    /// POST /api/v1/chatbot/feedback
    ///
    /// Recorded against the visitor's bot turn, so the rate it produces is over the questions the
    /// bot answered and not over the ones it handed over without trying. Anonymous and
    /// origin-gated like the widget endpoint, but joined to the visitor: feedback is only
    /// accepted against a recent conversation that exists, so the endpoint cannot be aimed at an
    /// arbitrary visitor id.
    /// </summary>
    [HttpPost("feedback")]
    [AllowAnonymous]
    [EnableCors("Widget")]
    public async Task<IActionResult> Feedback([FromBody] BotFeedbackRequest req, CancellationToken ct)
    {
        ApplyNoStoreNosniffHeaders(Response);
        if (req is null || string.IsNullOrWhiteSpace(req.VisitorId) || req.VisitorId.Length > MaxVisitorIdLength)
            return BadRequest(new { error = "visitorId is required" });

        if (!BotFeedback.IsValid(req.Kind))
            return BadRequest(new { error = "kind must be helpful, not_helpful or human" });

        var reports = HttpContext.RequestServices.GetService<IReportRepository>();
        // Feedback is accepted only against a bot turn from the last two hours; any other case,
        // including a missing repository, gives 404.
        var recorded = reports != null && await reports.RecordBotFeedbackAsync(
            req.VisitorId, req.Kind, DateTime.UtcNow, TimeSpan.FromHours(2), ct);

        return recorded
            ? Ok(new { ok = true })
            : NotFound(new { error = "No recent bot conversation." });
    }

    /// <summary>Record which knowledge-base articles this turn's answer was built on (knowledge-base rollout §6).</summary>
    private async Task RecordSourceUseAsync(ChatbotFlowResult result, CancellationToken ct)
    {
        if (result.Citations.Count == 0) return;
        try
        {
            var knowledge = HttpContext.RequestServices.GetService<IKnowledgeRepository>();
            if (knowledge != null)
                await knowledge.AddSourceUsesAsync(BotCitations.Uses(result.Citations, DateTime.UtcNow), ct);
        }
        // Best-effort, like the volume turns: never into a reply.
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>
    /// Feeds the bot-volume report: one row per visitor turn, ended or not. Best-effort —
    /// the reply matters far more than the number.
    /// </summary>
    private async Task RecordBotTurnAsync(string visitorId, bool handedOff, string? reason, CancellationToken ct)
    {
        try
        {
            var reports = HttpContext.RequestServices.GetService<IReportRepository>();
            if (reports != null)
                await reports.RecordBotTurnAsync(visitorId, handedOff, reason, DateTime.UtcNow, TimeSpan.FromMinutes(30), ct);
        }
        // Best-effort: never into a reply. But a cancelled request should unwind, not be swallowed.
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>
    /// Log what the bot could not answer, so the KB meeting has a ranked list instead of a memory.
    /// </summary>
    private async Task RecordContentGapAsync(ChatbotFlowResult result, CancellationToken ct)
    {
        // A gap is logged only when the question is non-blank and a reason is set.
        if (string.IsNullOrWhiteSpace(result.GapQuestion) || result.GapReason == null) return;

        try
        {
            var copilot = HttpContext.RequestServices.GetService<IAiCopilotRepository>();
            if (copilot == null) return;

            var question = PiiScrubber.Scrub(result.GapQuestion);
            // Scrubbing runs before truncation, so the scrubber sees the full text. The stored
            // question is at most 500 characters.
            if (question.Length > 500) question = question[..500];

            await copilot.AddContentGapAsync(new AiContentGap
            {
                Question = question,
                Reason = result.GapReason,
                Detail = result.HandoffReason?.Length > 200 ? result.HandoffReason[..200] : result.HandoffReason,
                AskedAt = DateTime.UtcNow,
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>
    /// Whether the bot should be on for the visitor looking at this page.
    ///
    /// On when there is no settings store or no configuration.
    /// </summary>
    private async Task<bool> AudienceAllowsAsync(string? page, string? department, CancellationToken ct)
    {
        var settings = HttpContext.RequestServices.GetService<ISettingsRepository>();
        if (settings == null) return true;

        var config = BotAudience.Parse(await settings.LoadSettingAsync("Chatbot.Audience", ct));
        // With no saved audience setting, or one that parses to the default, the bot is offered to
        // everyone.
        if (config == BotAudience.Config.Default) return true;

        // Operating hours are loaded only in "outside_hours" mode. Every other mode treats the
        // visitor as within hours.
        var withinHours = config.Mode != "outside_hours"
            || WidgetController.IsWithinOperatingHours(
                await settings.LoadSettingAsync("Widget.OperatingHours", ct), DateTime.UtcNow);

        // Page and department are trimmed and capped, at 500 and 100 characters, before the
        // decision. Null arrives as an empty string.
        return BotAudience.Decide(config, withinHours, TrimTo(page ?? "", 500), TrimTo(department ?? "", MaxVisitorIdLength)).Offer;
    }

    public class WidgetTurnRequest
    {
        public string? VisitorId { get; set; }
        public string? VisitorName { get; set; }
        public string? Message { get; set; }
        /// <summary>The page the visitor is on.</summary>
        public string? Page { get; set; }
        /// <summary>The widget department the visitor chose, if one was configured.</summary>
        public string? Department { get; set; }
    }

    private static bool TryValidateChatRequest(ChatRequest? body, out string error)
    {
        error = string.Empty;
        if (body == null)
        {
            error = "Request body is required.";
            return false;
        }
        if (body.Messages == null)
        {
            error = "Messages are required.";
            return false;
        }
        if (body.Messages.Count == 0)
        {
            error = "At least one message is required.";
            return false;
        }
        if (body.Messages.Count > MaxMessagesPerRequest)
        {
            error = $"Too many messages. Maximum is {MaxMessagesPerRequest}.";
            return false;
        }
        // Null entries are rejected before the checks below, because those lambdas dereference
        // each message.
        if (body.Messages.Any(m => m == null))
        {
            error = "Messages cannot contain null entries.";
            return false;
        }
        if (body.Messages.Any(m => string.IsNullOrWhiteSpace(m.Content)))
        {
            error = "Message content is required.";
            return false;
        }
        if (body.Messages.Any(m => !IsAllowedChatRole(m.Role)))
        {
            error = "Message role must be 'user' or 'assistant'.";
            return false;
        }
        // The length check comes after the blank-content check, so Content is non-null here.
        if (body.Messages.Any(m => m.Content.Length > MaxMessageContentLength))
        {
            error = $"Message content is too long. Maximum is {MaxMessageContentLength} characters.";
            return false;
        }
        return true;
    }

    private static bool IsAllowedChatRole(string role)
    {
        return string.Equals(role, "user", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task WriteSseDataAsync(HttpResponse response, string value, CancellationToken ct)
    {
        // Bursty provider chunks become one SSE data event per text line.
        // A chunk containing a newline becomes multiple data lines; spec-compliant
        // clients and the visitor stream parser concatenate those as one payload.
        await response.WriteAsync(FormatSseData(value), ct);
    }

    /// <summary>
    /// Sets operator/browser-cache headers for dynamic POST responses only.
    /// JavaScript never supplies X-Accel-Buffering or Cache-Control: those are
    /// origin/intermediary streaming controls, not browser request headers, so
    /// keep them server-controlled here.  Because Content-Type is
    /// application/json these headers are not buffering instructions for Anubis
    /// or another gzip/WAF layer; they cannot bypass in-flight encoder buffering.
    /// Keep this separate from future static JS/CSS markers, which deliberately
    /// use a MIME exception because it changes cacheability, not response streaming.
    /// This method is reused by the status, chat, handoff and widget responses.
    /// </summary>
    private static void ApplyNoStoreNosniffHeaders(HttpResponse response)
    {
        response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        response.Headers.Pragma = "no-cache";
        response.Headers.Expires = "0";
        response.Headers.XContentTypeOptions = "nosniff";
    }

    /// <summary>
    /// Framing for one SSE <c>data:</c> event: LF-normalised, split per line with
    /// one <c>data:</c> field each, blank-line terminated. A lone CR or a chunk
    /// with newlines cannot inject a fake protocol frame. Public for edge tests.
    /// </summary>
    public static string FormatSseData(string? value)
    {
        // CRLF is replaced before a lone CR. The other order would turn "\r\n" into "\n\n" and add
        // an empty data line. For example, "a\r\nb" becomes "data: a\ndata: b\n\n".
        var text = (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = text.Split('\n');
        var builder = new StringBuilder();
        foreach (var line in lines)
            builder.Append("data: ").Append(line).Append('\n');
        // The blank line ends the event. Without it, the next write would join this payload.
        builder.Append('\n');
        return builder.ToString();
    }

    /// <summary>
    /// Visitor-safe reachability text for <c>GET /chatbot/status</c>. The provider
    /// endpoint already passed fabricated-host validation; the host/path is cleared
    /// (no userinfo or query/fragment) before interpolation into the message, and
    /// only the <c>default endpoint</c> placeholder when nothing is configured.
    /// </summary>
    public static string ProviderUnavailableMessage(string providerName, string? endpoint)
    {
        // The endpoint is shown only in the sanitised form, capped at 2048. When nothing usable
        // remains, the placeholder text is shown instead.
        var shown = SafeUrl.ForVisitorPageContext(endpoint, 2048) ?? "default endpoint";
        return $"{providerName} is not reachable at {shown}.";
    }

    private static string TrimTo(string value, int maxLength)
    {
        // The value is trimmed before the length test, so surrounding whitespace doesn't count
        // toward the cap. A 150-character name comes back as its first 100 characters.
        var trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}
