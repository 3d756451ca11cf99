/*
 * Declares storage for teams. Members are plain string ids and are returned beside each team as a
 * tuple, and a session's team can be set or cleared.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ITeamRepository
{
    Task<IReadOnlyList<(Team Team, IReadOnlyList<string> Members)>> GetAllAsync(CancellationToken ct = default);
    Task<(Team Team, IReadOnlyList<string> Members)?> GetAsync(int teamId, CancellationToken ct = default);
    /// <summary>
    /// Members are passed separately from the team, and the saved Team is returned.
    /// </summary>
    Task<Team> SaveAsync(Team team, IReadOnlyCollection<string> members, CancellationToken ct = default);
    Task<bool> DeleteAsync(int teamId, CancellationToken ct = default);
    Task<IReadOnlyList<int>> GetTeamIdsForAgentAsync(string agentUserId, CancellationToken ct = default);
    /// <summary>
    /// A null teamId clears the session's team.
    /// </summary>
    Task<bool> SetConversationTeamAsync(int sessionId, int? teamId, CancellationToken ct = default);
}
