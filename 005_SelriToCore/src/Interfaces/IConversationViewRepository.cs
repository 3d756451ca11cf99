/*
 * Stores saved conversation views for agent logins, plus each agent's signature and time-zone
 * preference.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IConversationViewRepository
{
    Task<IReadOnlyList<ConversationView>> GetVisibleAsync(string login, CancellationToken ct = default);
    Task<ConversationView?> GetAsync(int viewId, CancellationToken ct = default);
    /// <summary>
    /// Owned views are counted per login, while shared views get one overall count.
    /// </summary>
    Task<int> CountOwnedAsync(string login, CancellationToken ct = default);
    Task<int> CountSharedAsync(CancellationToken ct = default);
    Task<ConversationView> AddAsync(ConversationView view, CancellationToken ct = default);
    Task UpdateAsync(ConversationView view, CancellationToken ct = default);
    Task DeleteAsync(int viewId, CancellationToken ct = default);
    Task<AgentSignature?> GetSignatureAsync(string login, CancellationToken ct = default);
    /// <summary>
    /// Saving a signature takes only the login and the body.
    /// </summary>
    Task SaveSignatureAsync(string login, string body, CancellationToken ct = default);
    Task<AgentPreference?> GetPreferenceAsync(string login, CancellationToken ct = default);
    /// <summary>
    /// The time-zone id is nullable.
    /// </summary>
    Task SaveTimeZoneAsync(string login, string? timeZoneId, CancellationToken ct = default);
}
