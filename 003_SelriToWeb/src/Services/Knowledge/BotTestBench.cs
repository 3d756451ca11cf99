/*
 * Lets staff question the chatbot outside a real visitor chat, either one question at a time
 * through AskAsync or as a replay of the stored test cases. StartRunAsync records a running run
 * sized to the case list. RunAsync then replays each case through AskCaseAsync, which calls
 * AskAsync without a conversation id, grades the reply with BotTestEvaluator and saves a result.
 * AskAsync first applies the saved audience settings, then continues or starts a conversation in
 * the shared flow service under the bench prefix. Each repository access opens its own service
 * scope.
 */
using SelriTo.Core.AI;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.Controllers;
using SelriTo.Web.Util;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Services.Knowledge;
public sealed class BotTestBench
{
    /// <summary>
    /// Caps the cases counted by StartRunAsync and replayed by RunAsync: with 130 saved cases, a
    /// run covers the first 100 in list order.
    /// </summary>
    public const int MaxCasesPerRun = 100;
    /// <summary>
    /// Marks bench conversation ids so they can be counted apart from other conversations, and so
    /// AskAsync only resumes ids it issued itself.
    /// </summary>
    public const string ConversationPrefix = "bench:";
    private readonly IServiceScopeFactory _scopes;
    private readonly ChatbotConfig _config;
    private readonly ILogger<BotTestBench> _logger;
    /// <summary>
    /// Optional: without a flow service, Available is false and AskAsync throws before doing
    /// anything.
    /// </summary>
    private readonly ChatbotFlowService? _flow;
    public BotTestBench(IServiceScopeFactory scopes, ChatbotConfig config, ILogger<BotTestBench> logger, ChatbotFlowService? flow = null)
    {
        _scopes = scopes;
        _config = config;
        _logger = logger;
        _flow = flow;
    }
    public bool Available { get => _config.Enabled && _flow is not null; }
    /// <summary>
    /// Counts the flow's conversations whose id carries the bench prefix, or zero when there is no
    /// flow service.
    /// </summary>
    public int ActiveBenchConversations { get => _flow?.CountConversations(ConversationPrefix) ?? 0; }
    /// <summary>
    /// Returns either the flow's reply or, when the saved audience settings would not offer the bot
    /// for this page and department, an empty answer with AudienceBlocked set.
    /// </summary>
    public async Task<BenchAnswer> AskAsync(string? conversationId, string question, string page, string department, CancellationToken ct = default)
    {
        if (!Available) throw new InvalidOperationException("The AI chatbot is not configured on this server.");
        var flow = _flow!;
        // A bench that declines outright still reports it as such, without inventing a transcript.
        if (!await AudienceAllowsAsync(page, department, ct))
        {
            if (conversationId is not null) flow.EndConversation(conversationId);
            return new BenchAnswer(conversationId ?? NewId(), "", true, "The bot audience does not include this page or department, so a visitor here reaches people.", Array.Empty<KnowledgeCitation>(), Array.Empty<KnowledgeHit>(), true);
        }
        // An id is reused only when it has the bench prefix and the flow still holds it. Any other
        // id, including one ended after a handoff, starts a new conversation under a fresh id.
        string? id = conversationId is not null && conversationId.StartsWith(ConversationPrefix, StringComparison.Ordinal) && flow.HasConversation(conversationId)
            ? conversationId : null;
        ChatbotFlowResult r = id != null
            ? await flow.ProcessMessageAsync(id, question, ct)
            : await flow.StartConversationAsync(id = NewId(), "Test bench", question, ct, "bot_test");
        // Every action other than Continue counts as a handoff. The conversation is ended
        // so it no longer counts toward ActiveBenchConversations.
        bool handedOff = r.Action != ChatbotAction.Continue;
        if (handedOff) flow.EndConversation(id);
        return new BenchAnswer(id, r.Message, handedOff, r.HandoffReason, r.Citations, r.Retrieved, false);
    }
    public async Task<int> StartRunAsync(string startedBy, CancellationToken ct = default)
    {
        // Only counts the cases here. RunAsync reads the list again and resets Total, so cases
        // added in between can change the figure.
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>();
        var count = Math.Min((await repo.ListTestCasesAsync(ct)).Count, MaxCasesPerRun);
        var run = await repo.AddTestRunAsync(new BotTestRun
        {
            StartedAt = DateTime.UtcNow, StartedBy = startedBy, Status = "running", Total = count
        }, ct);
        return run.BotTestRunId;
    }

    /// <summary>
    /// Ask every case again against the knowledge as it now is, in its own scope so
    /// it reflects what is saved rather than anything still being edited.
    /// </summary>
    public async Task RunAsync(int runId, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>();
        var run = await repo.GetTestRunAsync(runId, ct);
        // An unknown run id is ignored without logging or saving anything.
        if (run is null) return;
        try
        {
            var cases = (await repo.ListTestCasesAsync(ct)).Take(MaxCasesPerRun).ToList();
            run.Total = cases.Count;
            foreach (var c in cases)
            {
                // Cancellation is checked between cases and lands in the catch below, which marks
                // the run failed with the server-stopped message.
                ct.ThrowIfCancellationRequested();
                var result = await AskCaseAsync(runId, c, ct);
                await repo.AddTestResultAsync(result, ct);
                result.BotTestRunId = runId;
                c.LastRunAt = DateTime.UtcNow;
                c.LastPassed = result.Passed;
                await repo.UpdateTestCaseAsync(c, ct);
                if (result.Passed) run.Passed++; else run.FailedCount++;
                // Saved after each case, so a reader sees the progress.
                await repo.UpdateTestRunAsync(run, ct);
            }
            run.Status = "done";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bot test run {RunId} stopped", runId);
            run.Status = "failed";
            // Only what is safe to show - the exception can carry a connection string.
            run.Error = ex is OperationCanceledException
                ? "The server stopped during the run." : "The run stopped because of an error. The server log has the details.";
        }
        run.FinishedAt = DateTime.UtcNow;
        // CancellationToken.None lets the final status and finish time be saved even after the run
        // was cancelled.
        await repo.UpdateTestRunAsync(run, CancellationToken.None);
    }
    /// <summary>
    /// Throws only on cancellation. Any other error from AskAsync is logged, and the case is graded
    /// as an empty reply with no handoff and no citations.
    /// </summary>
    private async Task<BotTestResult> AskCaseAsync(int runId, BotTestCase c, CancellationToken token)
    {
        BenchAnswer? answer = null;
        try
        {
            answer = await AskAsync(null, c.Question, c.Page, c.Department, token);
            // A test case is a single turn, so a conversation the bot kept wraps up at once.
            if (!answer.HandedOff) _flow!.EndConversation(answer.ConversationId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Bot test case {CaseId} could not be asked", c.BotTestCaseId);
            answer = null;
        }
        var outcome = BotTestEvaluator.Evaluate(
            c.ExpectedFacts, c.ExpectHandoff, c.RequireCitation,
            answer?.Answer ?? "", answer?.HandedOff ?? false, answer?.Citations.Count ?? 0);
        var failures = outcome.Failures.ToList();
        // An unexpected handoff adds the flow's stated reason to the evaluator's failure list, but
        // it leaves Passed as the evaluator decided.
        if (answer is { HandedOff: true, HandoffReason: not null } && !c.ExpectHandoff)
            failures.Add("Handoff reason: " + answer.HandoffReason);
        return new BotTestResult
        {
            BotTestRunId = runId,
            BotTestCaseId = c.BotTestCaseId,
            Question = c.Question,
            Passed = outcome.Passed,
            HandedOff = answer?.HandedOff ?? false,
            Answer = answer?.Answer ?? "",
            Citations = System.Text.Json.JsonSerializer.Serialize(
                (answer?.Citations ?? Array.Empty<KnowledgeCitation>()).Select(x => new { x.Title, x.Url })),
            Failures = System.Text.Json.JsonSerializer.Serialize(failures)
        };
    }
    // The bench applies the audience a visitor would meet, read from the saved settings.
    private async Task<bool> AudienceAllowsAsync(string page, string department, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var settings = scope.ServiceProvider.GetService<ISettingsRepository>();
        // If no settings repository is registered, there are no audience rules to apply, so the
        // bot is offered.
        if (settings is null) return true;
        var config = BotAudience.Parse(await settings.LoadSettingAsync("Chatbot.Audience", ct));
        // Unset, the bot has always behaved exactly as it has for everyone.
        if (config == BotAudience.Config.Default) return true;
        // The operating hours setting is read only in outside_hours mode; in any other mode, hours
        // is simply true.
        var hours = config.Mode != "outside_hours"
            || WidgetController.IsWithinOperatingHours(
                await settings.LoadSettingAsync("Widget.OperatingHours", ct), DateTime.UtcNow);
        // A null page or department becomes empty, and they are cut to 500 and 100 characters
        // before the audience decides.
        return BotAudience.Decide(config, hours, Truncate(page ?? "", 500), Truncate(department ?? "", 100)).Offer;
    }
    /// <summary>
    /// Gives the bench prefix followed by 32 hex digits without hyphens.
    /// </summary>
    private static string NewId() => ConversationPrefix + Guid.NewGuid().ToString("N");
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
public sealed record BenchAnswer(string ConversationId, string Answer, bool HandedOff, string? HandoffReason, IReadOnlyList<KnowledgeCitation> Citations, IReadOnlyList<KnowledgeHit> Retrieved, bool AudienceBlocked);
