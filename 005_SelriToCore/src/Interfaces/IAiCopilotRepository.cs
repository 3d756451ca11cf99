/*
 * Declares storage for the AI copilot features. These are daily usage totals added as deltas, each
 * session's conversation language, message translations, FAQ suggestions, content gaps that can be
 * linked to a FAQ proposal or dismissed, AI tools with a log of their calls, and action runs that
 * move between statuses and expire. List methods take a max row count, and time-dependent methods
 * take instants from the caller.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IAiCopilotRepository
{
    Task AddUsageAsync(IReadOnlyCollection<AiUsageDelta> deltas, CancellationToken ct = default);
    Task<IReadOnlyList<AiUsageDaily>> GetUsageAsync(DateTime fromDay, DateTime toDay, CancellationToken ct = default);
    Task<ConversationLanguage?> GetLanguageAsync(int sessionId, CancellationToken ct = default);
    /// <summary>
    /// The language is stored together with a source string.
    /// </summary>
    Task SetLanguageAsync(int sessionId, string language, string source, CancellationToken ct = default);
    Task<IReadOnlyList<MessageTranslation>> GetTranslationsAsync(int sessionId, CancellationToken ct = default);
    Task AddTranslationAsync(MessageTranslation translation, CancellationToken ct = default);
    /// <summary>
    /// Maps translation ids to message ids in one batch call.
    /// </summary>
    Task SetTranslationMessageIdsAsync(IReadOnlyDictionary<int, int> translationToMessage, CancellationToken ct = default);
    Task<IReadOnlyList<FaqSuggestion>> ListFaqAsync(string? status, int max, CancellationToken ct = default);
    Task<FaqSuggestion?> GetFaqAsync(int id, CancellationToken ct = default);
    Task<FaqSuggestion> AddFaqAsync(FaqSuggestion suggestion, CancellationToken ct = default);
    Task UpdateFaqAsync(FaqSuggestion suggestion, CancellationToken ct = default);
    Task<bool> DeleteFaqAsync(int id, CancellationToken ct = default);
    Task AddContentGapAsync(AiContentGap gap, CancellationToken ct = default);
    /// <summary>
    /// Covers a UTC window; includeHandled controls whether gaps already linked or dismissed are
    /// returned.
    /// </summary>
    Task<IReadOnlyList<AiContentGap>> GetContentGapsAsync(DateTime fromUtc, DateTime toUtc, bool includeHandled, int max, CancellationToken ct = default);
    Task<IReadOnlyList<AiContentGap>> GetContentGapsByIdAsync(IReadOnlyCollection<int> ids, CancellationToken ct = default);
    /// <summary>Links the gaps to a FAQ proposal (when an id is given) and/or dismisses them; returns how many matched.</summary>
    Task<int> MarkContentGapsAsync(IReadOnlyCollection<int> ids, int? faqSuggestionId, bool dismissed, CancellationToken ct = default);
    Task<IReadOnlyList<AiTool>> GetToolsAsync(CancellationToken ct = default);
    Task<AiTool?> GetToolAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// exceptId, when given, is a tool id excluded from the check, so an existing tool can keep its
    /// own name.
    /// </summary>
    Task<bool> ToolNameTakenAsync(string name, int? exceptId, CancellationToken ct = default);
    Task<AiTool> AddToolAsync(AiTool tool, CancellationToken ct = default);
    Task UpdateToolAsync(AiTool tool, CancellationToken ct = default);
    Task<bool> DeleteToolAsync(int id, CancellationToken ct = default);
    Task AddToolCallAsync(AiToolCallLog entry, CancellationToken ct = default);
    Task<IReadOnlyList<AiToolCallLog>> GetToolCallsAsync(int? toolId, int max, CancellationToken ct = default);
    /// <summary>
    /// Counts the calls made to one tool since a given instant.
    /// </summary>
    Task<int> CountToolCallsSinceAsync(int toolId, DateTime sinceUtc, CancellationToken ct = default);
    Task<AiActionRun> AddActionRunAsync(AiActionRun run, CancellationToken ct = default);
    Task<AiActionRun?> GetActionRunAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Looks up by visitor key and tool id, and may return nothing.
    /// </summary>
    Task<AiActionRun?> FindPendingActionRunAsync(string visitorKey, int toolId, CancellationToken ct = default);
    Task<IReadOnlyList<AiActionRun>> ListActionRunsAsync(string? status, int max, CancellationToken ct = default);
    /// <summary>
    /// Takes the expected current status as well as the new one, plus who decided and when, and
    /// returns a bool.
    /// </summary>
    Task<bool> TransitionActionRunAsync(int id, string fromStatus, string toStatus, string? decidedBy, DateTime at, CancellationToken ct = default);
    Task UpdateActionRunAsync(AiActionRun run, CancellationToken ct = default);
    Task<bool> MarkActionRunDeliveredAsync(int id, CancellationToken ct = default);
    /// <summary>Marks pending runs past their ExpiresAt as expired (inputs dropped); returns how many.</summary>
    Task<int> ExpireActionRunsAsync(DateTime nowUtc, CancellationToken ct = default);
}
