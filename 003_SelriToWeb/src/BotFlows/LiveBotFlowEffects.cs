using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelriTo.Core.AI;
using SelriTo.Core.BotFlows;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Services.Ai;
using SelriTo.Web.Util;

namespace SelriTo.Web.BotFlows;

/// <summary>
/// The real effect implementation, bound to one visitor's run. It starts the persisted AI chatbot's
/// flow for the conversation, runs and settles catalog tools through the tool service, and queues
/// agent-visible notes for anything the visitor cannot see in the widget.
/// </summary>
public sealed class LiveBotFlowEffects : IBotFlowEffects, IBotFlowNoteSource
{
    private readonly IServiceProvider _services;
    private readonly string _visitorId;
    private readonly string _visitorName;
    private readonly List<string> _notes = new();

    public LiveBotFlowEffects(IServiceProvider services, string visitorId, string visitorName)
    {
        _services = services;
        _visitorId = visitorId;
        _visitorName = visitorName;
    }

    /// <summary>The chatbot's own conversation key, distinct from the visitor id the agent sees.</summary>
    private string BotKey => "flow:" + _visitorId;

    public async Task<BotFlowAiAnswer> AnswerAsync(string question, CancellationToken ct)
    {
        var config = _services.GetService<ChatbotConfig>();
        var chatbot = _services.GetService<ChatbotFlowService>();
        var license = _services.GetService<ILicenseService>();
        if (config is not { Enabled: true } || chatbot == null
            || _services.GetService<IChatbotService>() == null
            || (license != null && !license.GetCurrentLicense().AllowsAiChatbot))
            // No chatbot to ask: bring a human in rather than failing in front of the visitor.
            return new BotFlowAiAnswer("Let me connect you with our team.", InterventionRequested: true);

        // The same per-visitor budget the widget chatbot enforces, so a flow loop cannot turn into an
        // uncapped AI bill. Hitting it hands over rather than erroring.
        if (WidgetChatbot.IsBudgetExhausted(chatbot.GetMessageCount(BotKey), config.WidgetMaxTurnsPerVisitor))
            return new BotFlowAiAnswer("Let me bring in one of our team to take this further.", InterventionRequested: true);

        // The first AI step opens the conversation with the visitor's name; later steps append to
        // it, so the turn count used by the budget check keeps growing across the flow.
        var result = chatbot.HasConversation(BotKey)
            ? await chatbot.ProcessMessageAsync(BotKey, question, ct)
            : await chatbot.StartConversationAsync(BotKey, _visitorName, question, ct);
        // Any chatbot action other than a plain reply (for example a handover) is reported as an
        // intervention request.
        return new BotFlowAiAnswer(result.Message, result.Action != ChatbotAction.Continue);
    }

    public async Task<BotFlowActionOutcome> RunActionAsync(string action, IReadOnlyDictionary<string, string> arguments, CancellationToken ct)
    {
        var tools = _services.GetService<AiToolService>();
        if (tools == null || !tools.ActionsEnabled) return new BotFlowActionOutcome("failed");

        var catalog = await _services.GetRequiredService<IAiCopilotRepository>().GetToolsAsync(ct);
        // Only enabled catalog tools with an exact, case-sensitive name match may run; an unknown
        // or disabled name fails the step rather than throwing.
        var tool = catalog.FirstOrDefault(t => t.Enabled && string.Equals(t.Name, action, StringComparison.Ordinal));
        if (tool == null) return new BotFlowActionOutcome("failed");

        // Fields the tool declares as numbers are sent as numbers when they parse; everything else as text.
        var declared = AiToolService.ParamsOf(tool)?.ToDictionary(p => p.Name, p => p.Type, StringComparer.Ordinal)
                       ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var values = new JsonObject();
        foreach (var (key, raw) in arguments)
        {
            // Invariant culture keeps "1.5" a number whatever the server locale; a value that does
            // not parse is sent as text, e.g. "abc" for a number field.
            if (declared.TryGetValue(key, out var type) && type == "number" &&
                decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n)) values[key] = n;
            else values[key] = raw;
        }

        var result = await tools.ExecuteAsync(new ChatbotToolCall
        {
            Id = "flow", Name = action, ArgumentsJson = values.ToJsonString()
        }, new AiToolContext(_visitorId, "bot", _visitorName), ct);

        // Notes are queued before the outcome is decided, so a pending or failed call still tells
        // agents what happened.
        if (!string.IsNullOrEmpty(result.AgentNote)) _notes.Add(result.AgentNote!);
        if (result.PendingRunId.HasValue)
            return new BotFlowActionOutcome(
                result.PendingMode == "visitor" ? "pending_visitor" : "pending_agent",
                RunId: result.PendingRunId.Value);
        return result.IsError
            ? new BotFlowActionOutcome("failed")
            : new BotFlowActionOutcome("done", ResultJson: result.Content);
    }

    public async Task<BotFlowActionOutcome> ConfirmActionAsync(int runId, bool confirm, CancellationToken ct)
    {
        var tools = _services.GetService<AiToolService>();
        if (tools == null) return new BotFlowActionOutcome("failed");
        var outcome = await tools.ConfirmAsync(runId, _visitorId, confirm, ct);
        // A locked, missing or still undecided run counts as failure for the flow, so the visitor
        // is never left waiting on a confirm that did nothing.
        if (outcome.Run == null || outcome.Locked || !AiToolService.IsDecided(outcome.Run))
            return new BotFlowActionOutcome("failed");
        // Claimed here so a concurrent PollActionAsync for the same run will not deliver the
        // result a second time.
        await tools.ClaimDeliveryAsync(runId, ct);
        return Decided(outcome.Run);
    }

    public async Task<BotFlowActionOutcome?> PollActionAsync(int runId, CancellationToken ct)
    {
        var tools = _services.GetService<AiToolService>();
        if (tools == null) return new BotFlowActionOutcome("failed");
        var run = await tools.GetRunForVisitorAsync(runId, _visitorId, ct);
        if (run == null) return new BotFlowActionOutcome("failed");
        if (!AiToolService.IsDecided(run)) return null; // Still awaiting a human: keep waiting.
        // Only the caller that claims delivery sends the result; otherwise this tick simply stays pending.
        if (run.Delivered || !await tools.ClaimDeliveryAsync(runId, ct)) return null;
        return Decided(run);
    }

    private BotFlowActionOutcome Decided(Core.Domain.AiActionRun run)
    {
        var (resultJson, isError, note) = AiToolService.OutcomeForBot(run);
        _notes.Add(note);
        return new BotFlowActionOutcome(isError ? "failed" : "done", ResultJson: resultJson);
    }

    /// <summary>Notes the last step wants agents to see, taken once.</summary>
    public List<string> DrainNotes()
    {
        // Copied before clearing so the caller gets this step's notes and the next step starts
        // empty.
        var notes = _notes.ToList();
        _notes.Clear();
        return notes;
    }
}
