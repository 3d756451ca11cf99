/*
 * Runs the enabled automation rules registered for one conversation event. Candidate rules come
 * from a shared cache, and the conversation is turned into a set of facts. Each rule whose
 * conditions match then passes a once-per-conversation check and the loop guard held in
 * AutomationContext. Its actions run inside an AutomationContext scope, and the run is written to
 * rule history and the audit log. After each rule that executes, the session and its facts are
 * reloaded, so later rules in the same pass see the changes earlier ones made.
 */
using System.Text.Json;
using SelriTo.Core.Automation;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Controllers;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

public sealed class AutomationRuleEngine
{
    private readonly AutomationRuleCache _cache;
    private readonly IAutomationRepository _automation;
    private readonly ISessionRepository _sessions;
    private readonly IContactRepository _contacts;
    private readonly ISettingsRepository _settings;
    private readonly AutomationActionExecutor _executor;
    private readonly AuditLogService _audit;
    private readonly ILogger<AutomationRuleEngine> _logger;
    /// <summary>
    /// Optional dependency: when no gate is registered, the null-conditional check in RunAsync is
    /// not true, so RunAsync returns before touching any rule.
    /// </summary>
    private readonly IFeatureGate? _gate;
    private readonly IChannelRepository? _channels;
    /// <summary>
    /// When no company repository is registered, company name and attributes stay empty in the
    /// facts.
    /// </summary>
    private readonly ICompanyRepository? _companies;

    public AutomationRuleEngine(IAutomationRepository automation, ISessionRepository sessions,
        IContactRepository contacts, ISettingsRepository settings,
        AutomationActionExecutor executor, AuditLogService audit, ILogger<AutomationRuleEngine> logger,
        AutomationRuleCache cache, IFeatureGate? gate = null, IChannelRepository? channels = null,
        ICompanyRepository? companies = null)
    {
        _channels = channels;
        _companies = companies;
        _gate = gate;
        _cache = cache;
        _automation = automation;
        _sessions = sessions;
        _contacts = contacts;
        _settings = settings;
        _executor = executor;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>Rules change rarely, events constantly - so the list is cached rather than
    /// queried per event.</summary>
    private async Task<IReadOnlyList<AutomationRule>> GetRulesAsync(CancellationToken ct)
    {
        // A null from the cache means nothing is stored, so the rules are loaded once from the
        // repository and cached for the following events.
        var cached = _cache.Get();
        if (cached is not null) return cached;
        var rules = await _automation.GetRulesAsync(ct);
        _cache.Set(rules);
        return rules;
    }

    /// <summary>Runs the rules for one conversation event.</summary>
    public async Task RunAsync(string eventName, int sessionId, string? messageText = null, CancellationToken ct = default)
    {
        // Automation is a paid plan feature.
        if (_gate?.IsEnabled(PaidFeature.Automation) != true) return;
        // Event names are compared with ordinal, case-sensitive equality, so a rule only sees
        // events spelled exactly like its own.
        var rules = (await GetRulesAsync(ct))
            .Where(r => r.Enabled && r.EventName == eventName).ToList();
        if (rules.Count == 0) return;
        // The session is read only after at least one candidate rule exists, which keeps events
        // with no rules free of database reads.
        var session = await _sessions.GetByIdAsync(sessionId, ct);
        if (session is null) return;

        // These facts are valid only until a rule executes; the loop rebuilds them after each
        // executed rule.
        var facts = await BuildFactsAsync(session, messageText, ct);
        foreach (var rule in rules)
        {
            if (!AutomationRules.Matches(AutomationRules.ParseConditionSet(rule.ConditionsJson), facts))
                continue;

            // OncePerConversation rules that have already acted on this conversation are
            // not evaluated again.
            if (rule.OncePerConversation && await _automation.HasActedAsync(rule.RuleId, sessionId, ct))
                continue;

            // Loop guard: a rule never fires for an event caused by itself, and never
            // re-runs within the chain of actions that led here - otherwise two rules that
            // undo each other ("on waiting" and "not waiting") ping-pong forever.
            if (AutomationContext.Chain.Contains(rule.RuleId) || AutomationContext.Depth >= 3)
            {
                // When a rule is both in the chain and at depth 3, the own-event reason is the one
                // recorded.
                var why = AutomationContext.Chain.Contains(rule.RuleId)
                    ? "not run: its own actions raised this event (loop guard)"
                    : "not run: 3 rules deep in one chain of events (loop guard)";
                // Skipped rules are still logged, so run history shows why a matching rule did
                // nothing.
                await LogRunAsync(rule, sessionId, eventName, "skipped", why, ct);
                continue;
            }

            List<ActionOutcome> outcomes;
            // Disposing the scope ends this rule's entry, so events raised by its actions see it
            // in Chain and at a greater Depth only while the actions run.
            using (AutomationContext.Enter(rule))
                outcomes = await _executor.ExecuteAsync(sessionId, AutomationRules.ParseActions(rule.ActionsJson),
                    new ActionRunOptions(AutomationContext.Actor ?? "automation", "Automation", null, true, rule.Name, rule.RuleId, messageText), ct);

            // For example, 3 outcomes with 1 failure give "partial", and 3 failures give "failed".
            // An empty outcome list gives failed == 0 and counts as "applied".
            var failed = outcomes.Count(o => !o.Ok);
            var outcome = failed == 0 ? "applied" : failed == outcomes.Count ? "failed" : "partial";
            var details = string.Join("; ", outcomes.Select(o => o.Type + ": " + o.Detail));
            await LogRunAsync(rule, sessionId, eventName, outcome, details, ct);
            // The audit detail is capped at 2000 characters, while the run log caps details at
            // 1000.
            await _audit.RecordAsync($"automation:{rule.RuleId}", "automation.rule", sessionId.ToString(),
                Truncate($"{rule.Name} ({eventName}) {outcome}: {details}", 2000), null, ct);

            // Actions may have changed the conversation - re-load before the next rule matches.
            session = await _sessions.GetByIdAsync(sessionId, ct);
            // If an action removed the conversation, the remaining rules are not evaluated.
            if (session is null) return;
            facts = await BuildFactsAsync(session, messageText, ct);
        }
    }

    private async Task LogRunAsync(AutomationRule rule, int sessionId, string eventName, string outcome, string details, CancellationToken ct)
    {
        // A failed history write is only logged and does not stop the rule loop; cancellation is
        // excluded from the catch and still propagates.
        try
        {
            // The name is recorded with the run, not just resolved for display: rules are
            // deleted and run history outlives them - "which rule ran" must outlive the lookup.
            await _automation.AddRunAsync(new AutomationRuleRun
            {
                RuleId = rule.RuleId, RuleName = Truncate(rule.Name, 100), SessionId = sessionId,
                EventName = eventName, At = DateTime.UtcNow, Outcome = outcome, Details = Truncate(details, 1000),
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not log automation run of rule {RuleId}", rule.RuleId);
        }
    }

    /// <summary>The conversation's current state, named for condition matching.</summary>
    public async Task<RuleFacts> BuildFactsAsync(SupportSession s, string? messageText, CancellationToken ct)
    {
        // Empty dictionaries stand in for a missing contact or company, so condition matching
        // always receives attributes rather than null.
        IReadOnlyDictionary<string, string> attributes = new Dictionary<string, string>();
        // An empty or whitespace session email counts as missing and falls back to the contact's
        // email.
        string? email = string.IsNullOrWhiteSpace(s.Email) ? null : s.Email;
        string? companyName = null;
        IReadOnlyDictionary<string, string> companyAttributes = new Dictionary<string, string>();
        if (s.ContactId is { } contactId)
        {
            attributes = await _contacts.GetAttributesAsync(contactId, ct);
            var contact = await _contacts.GetAsync(contactId, ct);
            email ??= contact?.Email;
            // Company facts need both a contact with a CompanyId and a registered company
            // repository; an unknown company leaves them empty.
            if (contact?.CompanyId is { } companyId && _companies is not null)
            {
                var company = await _companies.GetAsync(companyId, ct);
                if (company is not null)
                {
                    companyName = company.Name;
                    companyAttributes = await _companies.GetAttributesAsync(companyId, ct);
                }
            }
        }

        // Business hours are those that apply to the conversation's session.
        var hours = await BusinessHours.ForSessionAsync(s, _settings, _channels, ct);
        // WithinBusinessHours is evaluated at the moment the facts are built, so each rebuild in
        // the loop re-checks the clock.
        return new RuleFacts
        {
            Status = ConversationState.EffectiveStatus(s),
            Priority = ConversationState.EffectivePriority(s),
            Labels = SessionTags.Split(s.Tags),
            DepartmentId = s.DepartmentId,
            MessageText = messageText,
            ContactAttributes = attributes,
            CompanyName = companyName,
            CompanyAttributes = companyAttributes,
            Email = email,
            Culture = s.Culture,
            PageUrl = s.PageUrl,
            WithinBusinessHours = WidgetController.IsWithinOperatingHours(hours, DateTime.UtcNow),
        };
    }

    /// <summary>
    /// Cuts by UTF-16 length: "abcdef" with max 3 gives "abc", and strings at or under the limit
    /// are returned unchanged.
    /// </summary>
    private static string Truncate(string v, int max) => v.Length <= max ? v : v[..max];
}
