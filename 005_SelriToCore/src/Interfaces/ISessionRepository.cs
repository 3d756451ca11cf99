/*
 * Declares the storage contract for support sessions. Sessions are read by id, customer or agent,
 * searched by date range with optional filters, listed through a ConversationQuery, and created,
 * updated, patched or bulk-deleted. Snoozed sessions that are due and sessions carrying a given
 * tag are returned as ids only, so callers load or patch each session on their own.
 */
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ISessionRepository
{
    Task<SupportSession?> GetByIdAsync(int sessionId, CancellationToken ct = default);
    /// <summary>
    /// Returns one session or null, unlike GetByCustomerIdAsync, which returns all of that
    /// customer's sessions.
    /// </summary>
    Task<SupportSession?> GetLastByCustomerIdAsync(string customerId, CancellationToken ct = default);
    Task<IReadOnlyList<SupportSession>> GetByCustomerIdAsync(string customerId, CancellationToken ct = default);
    Task<IReadOnlyList<SupportSession>> GetByAgentIdAsync(string agentId, CancellationToken ct = default);
    /// <summary>
    /// Every filter after the date range is optional and nullable, as is maxResults, so the
    /// narrowest call passes only start and end.
    /// </summary>
    Task<IReadOnlyList<SupportSession>> SearchAsync( DateTime start, DateTime end, string? agentId = null, string? departmentId = null, string? customer = null, string? email = null, string? ipAddress = null, string? culture = null, string? tags = null, int? maxResults = null, CancellationToken ct = default);
    /// <summary>
    /// The customer id is required here, and only the agent and department filters can be added to
    /// it.
    /// </summary>
    Task<IReadOnlyList<SupportSession>> SearchByCustomerIdAsync( DateTime start, DateTime end, string customerId, string? agentId = null, string? departmentId = null, int? maxResults = null, CancellationToken ct = default);
    Task<int> GetCustomerSessionCountAsync(string customerId, CancellationToken ct = default);
    Task<int> CountAsync(DateTime start, DateTime end, string? agentId = null, CancellationToken ct = default);
    /// <summary>
    /// QueryConversationsAsync and CountConversationsAsync take the same ConversationQuery, so one
    /// query object yields both the list and its count.
    /// </summary>
    Task<IReadOnlyList<SupportSession>> QueryConversationsAsync(ConversationQuery q, CancellationToken ct = default);
    Task<int> CountConversationsAsync(ConversationQuery q, CancellationToken ct = default);
    Task<IReadOnlyList<SupportSession>> GetRecentWebSessionsAsync(int max, CancellationToken ct = default);
    /// <summary>
    /// The mutate delegate receives the stored session and returns a bool, unlike the voice call
    /// repository's Action. The nullable result covers the case of no matching session.
    /// </summary>
    Task<SupportSession?> PatchAsync(int sessionId, Func<SupportSession, bool> mutate, CancellationToken ct = default);
    /// <summary>
    /// Returns at most max ids of snoozed sessions, judged against the now passed in.
    /// </summary>
    Task<IReadOnlyList<int>> GetDueSnoozedIdsAsync(DateTime nowUtc, int max, CancellationToken ct = default);
    Task<IReadOnlyList<int>> GetIdsByTagAsync(string tag, CancellationToken ct = default);
    Task CreateAsync(SupportSession session, CancellationToken ct = default);
    Task UpdateAsync(SupportSession session, CancellationToken ct = default);
    /// <summary>
    /// Takes the same filters as SearchAsync except maxResults, so a search with the same arguments
    /// lists the sessions these filters cover.
    /// </summary>
    Task DeleteAsync( DateTime start, DateTime end, string? agentId = null, string? departmentId = null, string? customer = null, string? email = null, string? ipAddress = null, string? culture = null, string? tags = null, CancellationToken ct = default);
}
