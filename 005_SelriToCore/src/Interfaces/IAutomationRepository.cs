/*
 * Declares storage for automation. Ordered rules can be created, updated, deleted and reordered,
 * and each rule's runs per session are recorded, queried, checked and pruned. It also covers
 * macros visible to an owner, conversation attributes that hold text and numeric values, and SLA
 * checks, which read candidate sessions and record breaches.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IAutomationRepository
{
    Task<IReadOnlyList<AutomationRule>> GetRulesAsync(CancellationToken ct = default);
    Task<AutomationRule?> GetRuleAsync(int ruleId, CancellationToken ct = default);
    Task<AutomationRule> CreateRuleAsync(AutomationRule rule, CancellationToken ct = default);
    Task UpdateRuleAsync(AutomationRule rule, CancellationToken ct = default);
    Task DeleteRuleAsync(int ruleId, CancellationToken ct = default);
    /// <summary>
    /// The new order is given as a list of rule ids.
    /// </summary>
    Task ReorderRulesAsync(IReadOnlyList<int> ruleIds, CancellationToken ct = default);
    Task AddRunAsync(AutomationRuleRun run, CancellationToken ct = default);
    Task<IReadOnlyList<AutomationRuleRun>> GetRunsAsync(int? ruleId, int? sessionId, int max, CancellationToken ct = default);
    /// <summary>
    /// Asks whether a rule has already acted on a given session.
    /// </summary>
    Task<bool> HasActedAsync(int ruleId, int sessionId, CancellationToken ct = default);
    Task<int> PruneRunsAsync(DateTime olderThanUtc, CancellationToken ct = default);
    Task<IReadOnlyList<Macro>> GetMacrosVisibleToAsync(string ownerId, CancellationToken ct = default);
    Task<Macro?> GetMacroAsync(int macroId, CancellationToken ct = default);
    Task<Macro> CreateMacroAsync(Macro macro, CancellationToken ct = default);
    Task UpdateMacroAsync(Macro macro, CancellationToken ct = default);
    Task DeleteMacroAsync(int macroId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string?>> GetConversationAttributesAsync(int sessionId, CancellationToken ct = default);
    /// <summary>
    /// Each change carries both a text value and a numeric value, and either may be null.
    /// </summary>
    Task SetConversationAttributesAsync( int sessionId, IReadOnlyDictionary<string, (string? Value, double? NumValue)> changes, CancellationToken ct = default);
    Task<IReadOnlyList<SupportSession>> GetSlaCandidatesAsync(DateTime sinceUtc, int max, CancellationToken ct = default);
    /// <summary>
    /// Adding a breach reports success as a bool rather than returning the row.
    /// </summary>
    Task<bool> TryAddBreachAsync(SlaBreach breach, CancellationToken ct = default);
    Task<IReadOnlyList<SlaBreach>> GetBreachesAsync(int sessionId, CancellationToken ct = default);
}
