using System.Text.Json;
using SelriTo.Core.AI;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Controllers;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>
/// Lets an operator ask the bot a question and, separately, run the saved checklist. Both go
/// through the same <see cref="ChatbotFlowService.ProcessMessageAsync"/> a live visitor's turn
/// uses — so what the operator tries is the answer the visitor would get, not a staged copy.
/// </summary>
public sealed class BotTestBench
{
    public const int MaxCasesPerRun = 100;

    /// <summary>
    /// Bench conversations are told apart from real visitors by their ID, so the two never
    /// share a thread even though they share storage. Knowing this prefix also proves a
    /// conversation in a request belongs here, which is what keeps one tester from pointing
    /// the shared bot at someone else's conversation.
    /// </summary>
    public const string ConversationPrefix = "bench:";

    private readonly IServiceScopeFactory _scopes;
    private readonly ChatbotConfig _config;
    private readonly ILogger<BotTestBench> _logger;
    /// <summary>
    /// Flow is null when the bot is not registered. Available then stays false and every use of
    /// _flow! sits behind that check.
    /// </summary>
    private readonly ChatbotFlowService? _flow;

    public BotTestBench(
        IServiceScopeFactory scopes,
        ChatbotConfig config,
        ILogger<BotTestBench> logger,
        ChatbotFlowService? flow = null)
    {
        _scopes = scopes;
        _config = config;
        _logger = logger;
        _flow = flow;
    }

    /// <summary>False while the bot is switched off or its key is not set.</summary>
    public bool Available => _config.Enabled && _flow is not null;

    /// <summary>How many bench conversations the shared store currently holds — for the panel.</summary>
    public int ActiveBenchConversations => _flow?.CountConversations(ConversationPrefix) ?? 0;

    /// <summary>
    /// Asks one question. No <paramref name="conversationId"/> starts a thread; one passed in
    /// must be a bench conversation still in memory, otherwise a fresh one is started — a test
    /// must never end up handed a visitor's conversation to write answers into.
    /// <para>
    /// The audience the bot is offered to is checked here, ahead of the model: a bot that will
    /// not be offered on this page or to this department must not answer on it. When they are
    /// excluded the answer is a handoff carrying that reason.
    /// </para>
    /// </summary>
    public async Task<BenchAnswer> AskAsync(
        string? conversationId, string question, string? page, string? department,
        CancellationToken ct = default)
    {
        if (!Available)
            throw new InvalidOperationException("The AI chatbot is not configured on this server.");

        if (!await AudienceAllowsAsync(page, department, ct))
        {
            // The excluded path also ends the tester's existing bench conversation, so a follow-up
            // after the audience check fails cannot carry on an earlier thread. Only IDs with the
            // bench prefix are ever ended.
            if (conversationId is not null && conversationId.StartsWith(ConversationPrefix, StringComparison.Ordinal))
                _flow!.EndConversation(conversationId);

            // When the caller passes no ID, a fresh bench ID is made up for the answer even though
            // no conversation was started under it.
            return new BenchAnswer(conversationId ?? NewId(), "", HandedOff: true,
                "The bot audience does not include this page or department, so a visitor here reaches people.",
                System.Array.Empty<KnowledgeCitation>(), System.Array.Empty<KnowledgeHit>(), AudienceBlocked: true);
        }

        var flow = _flow!;

        // A conversation ID from the request is a request. Only one this tester started may be
        // answered on; anything else gets a new thread, so the shared visitor bot can never be
        // pointed at somebody else's conversation.
        var id = conversationId is not null && conversationId.StartsWith(ConversationPrefix, StringComparison.Ordinal)
                 && flow.HasConversation(conversationId)
            ? conversationId
            : null;

        ChatbotFlowResult turn;
        if (id is not null)
        {
            turn = await flow.ProcessMessageAsync(id, question, ct);
        }
        else
        {
            id = NewId();
            turn = await flow.StartConversationAsync(id, "Test bench", question, ct,
                "bot_test");
        }

        // A test has no reader to wait on, so once it has an answer there is nothing left for
        // the conversation to do.
        if (turn.Action != ChatbotAction.Continue)
            flow.EndConversation(id);

        return new BenchAnswer(id, turn.Message, turn.Action != ChatbotAction.Continue,
            turn.HandoffReason, turn.Citations, turn.Retrieved);
    }

    /// <summary>
    /// The audience arbitration the public widget answers with, so a test fires exactly the
    /// reply a visitor on the same page would get.
    /// </summary>
    private async Task<bool> AudienceAllowsAsync(string? page, string? department, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var settings = scope.ServiceProvider.GetService<ISettingsRepository>();
        // With no settings repository in this scope, the bench answers everywhere rather than
        // refusing every question.
        if (settings is null) return true;

        var config = BotAudience.Parse(await settings.LoadSettingAsync("Chatbot.Audience", ct));
        // An unchanged audience config means the bot is offered everywhere, so the hours and page
        // checks are skipped.
        if (config == BotAudience.Config.Default) return true;

        // Operating hours are read only when the mode is "outside_hours". In every other mode
        // inOffice is true and the hours setting is never loaded.
        var inOffice = config.Mode != "outside_hours"
                       || WidgetController.IsWithinOperatingHours(
                           await settings.LoadSettingAsync("Widget.OperatingHours", ct), DateTime.UtcNow);

        // Page is cut to 500 characters and department to 100 before the decision. Null is treated
        // as an empty string.
        return BotAudience.Decide(config, inOffice, Truncate(page ?? "", 500), Truncate(department ?? "", 100)).Offer;
    }

    /// <summary>
    /// Records a new run for the saved cases and returns its ID.
    /// </summary>
    public async Task<int> StartRunAsync(string? startedBy, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>();

        var cases = await repo.ListTestCasesAsync(ct);
        var run = await repo.AddTestRunAsync(new BotTestRun
        {
            StartedAt = DateTime.UtcNow,
            StartedBy = startedBy,
            Status = "running",
            Total = Math.Min(cases.Count, MaxCasesPerRun),
        }, ct);

        return run.BotTestRunId;
    }

    /// <summary>
    /// Runs every saved case in order and records a row per case.
    /// </summary>
    public async Task RunAsync(int runId, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>();

        var run = await repo.GetTestRunAsync(runId, ct);
        if (run is null) return;

        try
        {
            var cases = (await repo.ListTestCasesAsync(ct)).Take(MaxCasesPerRun).ToList();
            // Total is counted again because the saved cases can change between StartRunAsync and
            // this call. The value set at start is only the estimate shown before the run begins.
            run.Total = cases.Count;

            foreach (var testCase in cases)
            {
                // Cancellation is checked between cases, so a case already being asked finishes
                // before the run stops.
                ct.ThrowIfCancellationRequested();

                var result = await RunCaseAsync(testCase, runId, ct);

                await repo.AddTestResultAsync(result, ct);
                result.BotTestRunId = runId;

                testCase.LastRunAt = DateTime.UtcNow;
                testCase.LastPassed = result.Passed;
                await repo.UpdateTestCaseAsync(testCase, ct);

                if (result.Passed) run.Passed++;
                else run.FailedCount++;

                // The run row is saved after every case, so the panel's Passed and FailedCount
                // grow while the run is still going.
                await repo.UpdateTestRunAsync(run, ct);
            }

            run.Status = "done";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bot test run {RunId} stopped", runId);
            run.Status = "failed";
            // Only fixed text is stored - the exception can carry a connection string; the log
            // above has the details.
            run.Error = ex is OperationCanceledException
                ? "The server stopped during the run."
                : "The run stopped because of an error. The server log has the details.";
        }

        run.FinishedAt = DateTime.UtcNow;
        // CancellationToken.None is used so the final status and finish time are still saved when
        // the run was cancelled; passing ct here could leave the run stuck at "running".
        await repo.UpdateTestRunAsync(run, CancellationToken.None);
    }

    private async Task<BotTestResult> RunCaseAsync(BotTestCase c, int runId, CancellationToken ct)
    {
        string answer;
        bool handedOff;
        IReadOnlyList<KnowledgeCitation> citations;
        string? reason;

        try
        {
            // Each case is its own visitor. Carrying one thread through the whole checklist
            // would make case four's answer depend on what cases one to three left in the
            // thread — which is exactly the kind of dependence a regression test exists to
            // catch.
            var asked = await AskAsync(null, c.Question, c.Page, c.Department, ct);

            // A Continue turn leaves the thread open. AskAsync already ends any other outcome, so
            // this closes the rest and no case leaves a bench conversation behind in the shared
            // store.
            if (!asked.HandedOff) _flow!.EndConversation(asked.ConversationId);

            answer = asked.Answer;
            handedOff = asked.HandedOff;
            citations = asked.Citations;
            reason = asked.HandoffReason;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // One bad case must not sink the run. It is recorded as a failure.
            _logger.LogWarning(ex, "Bot test case {CaseId} could not be asked", c.BotTestCaseId);
            answer = "";
            handedOff = false;
            citations = Array.Empty<KnowledgeCitation>();
            reason = null;
        }

        var outcome = BotTestEvaluator.Evaluate(c.ExpectedFacts, c.ExpectHandoff, c.RequireCitation,
            answer, handedOff, citations.Count);

        var failures = outcome.Failures.ToList();
        // A handoff the case did not expect has its reason recorded next to the evaluator's
        // failures. This does not change Passed.
        if (handedOff && reason is not null && !c.ExpectHandoff)
            failures.Add("Handoff reason: " + reason);

        return new BotTestResult
        {
            BotTestRunId = runId,
            BotTestCaseId = c.BotTestCaseId,
            Question = c.Question,
            Passed = outcome.Passed,
            HandedOff = handedOff,
            Answer = answer,
            Citations = JsonSerializer.Serialize(citations.Select(x => new { x.Title, x.Url })),
            Failures = JsonSerializer.Serialize(failures),
        };
    }

    /// <summary>
    /// This gives "bench:" followed by 32 hex digits with no dashes, so every bench ID passes the
    /// prefix check in AskAsync.
    /// </summary>
    private static string NewId() => ConversationPrefix + Guid.NewGuid().ToString("N");

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}

/// <summary>One bench turn: the answer, whether it handed off (and why), what it cited and
/// retrieved, and whether the bot audience kept it from answering at all.</summary>
public sealed record BenchAnswer(string ConversationId, string Answer, bool HandedOff, string? HandoffReason,
    IReadOnlyList<KnowledgeCitation> Citations, IReadOnlyList<KnowledgeHit> Retrieved, bool AudienceBlocked = false);
