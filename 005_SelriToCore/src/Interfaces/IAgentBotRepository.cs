/*
 * Declares storage for agent bots and their per-session conversations. Bots are listed, fetched by
 * id or token hash, added, updated and deleted. Conversation rows are read, started, updated,
 * listed as active session ids per bot, and gathered when overdue.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IAgentBotRepository
{
    Task<IReadOnlyList<AgentBot>> GetAllAsync(CancellationToken ct = default);
    Task<AgentBot?> GetAsync(int botId, CancellationToken ct = default);
    Task<AgentBot?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default);
    Task<AgentBot> AddAsync(AgentBot bot, CancellationToken ct = default);
    Task UpdateAsync(AgentBot bot, CancellationToken ct = default);
    Task DeleteAsync(int botId, CancellationToken ct = default);
    Task<AgentBotConversation?> GetConversationAsync(int sessionId, CancellationToken ct = default);
    /// <summary>
    /// Starting reports success as a bool instead of returning the row.
    /// </summary>
    Task<bool> TryStartConversationAsync(AgentBotConversation row, CancellationToken ct = default);
    Task UpdateConversationAsync(AgentBotConversation row, CancellationToken ct = default);
    Task<IReadOnlyList<int>> GetActiveSessionIdsAsync(int botId, CancellationToken ct = default);
    /// <summary>
    /// The caller supplies the current UTC instant and the largest number of rows wanted.
    /// </summary>
    Task<IReadOnlyList<AgentBotConversation>> GetOverdueAsync(DateTime nowUtc, int max, CancellationToken ct = default);
}
