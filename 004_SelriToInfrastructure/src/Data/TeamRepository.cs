/*
 * Reads and writes teams, their member lists and the team assigned to each support session,
 * through an Entity Framework Core context. Member lists are the agent user id strings held in
 * member rows, returned sorted case-insensitively. SaveAsync either inserts or updates the team
 * row and then replaces its whole membership set. DeleteAsync first clears the team from any
 * sessions that reference it and only then removes the team row.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class TeamRepository : ITeamRepository
{
    private readonly SelriToDbContext _db;

    public TeamRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<(Team Team, IReadOnlyList<string> Members)>> GetAllAsync(CancellationToken ct = default)
    {
        // Two queries fetch every team and every member row, and the grouping happens in memory.
        // For example, team 3 with rows "bob" and "Alice" yields ["Alice", "bob"], and a team with
        // no rows gets an empty list.
        var teams = await _db.Teams.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct);
        var members = await _db.TeamMembers.AsNoTracking().ToListAsync(ct);
        var byTeam = members.GroupBy(m => m.TeamId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(m => m.AgentUserId).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
        return teams.Select(t => (t, byTeam.TryGetValue(t.TeamId, out var ids) ? ids : (IReadOnlyList<string>)Array.Empty<string>())).ToList();
    }

    public async Task<(Team Team, IReadOnlyList<string> Members)?> GetAsync(int teamId, CancellationToken ct = default)
    {
        var team = await _db.Teams.AsNoTracking().FirstOrDefaultAsync(t => t.TeamId == teamId, ct);
        if (team is null)
        {
            return null;
        }

        // Reached only when the team exists, so an existing team with no members returns an empty
        // list rather than null.
        var members = await _db.TeamMembers.AsNoTracking().Where(m => m.TeamId == teamId).Select(m => m.AgentUserId).ToListAsync(ct);
        return (team, members.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public async Task<Team> SaveAsync(Team team, IReadOnlyCollection<string> members, CancellationToken ct = default)
    {
        Team entity;
        // A TeamId of 0 marks a new team. Only the editable fields are copied, and CreatedAt is
        // set here.
        if (team.TeamId == 0)
        {
            entity = new Team { Name = team.Name, Icon = team.Icon, Color = team.Color, Description = team.Description, CreatedAt = DateTime.UtcNow };
            _db.Teams.Add(entity);
        }
        else
        {
            // FirstAsync throws when no team has this id, so a non-zero id must refer to an
            // existing row.
            entity = await _db.Teams.FirstAsync(t => t.TeamId == team.TeamId, ct);
            entity.Name = team.Name;
            entity.Icon = team.Icon;
            entity.Color = team.Color;
            entity.Description = team.Description;
        }

        // This save must come first so a new team has its database-assigned TeamId before member
        // rows refer to it.
        await _db.SaveChangesAsync(ct);

        // ExecuteDeleteAsync runs straight against the database and removes every existing
        // membership. Distinct then keeps one row per id ignoring case, so "Ann" and "ann" become
        // a single member.
        await _db.TeamMembers.Where(m => m.TeamId == entity.TeamId).ExecuteDeleteAsync(ct);
        foreach (var userId in members.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _db.TeamMembers.Add(new TeamMember { TeamId = entity.TeamId, AgentUserId = userId });
        }

        await _db.SaveChangesAsync(ct);
        // Detaches all tracked entities, including the returned team.
        _db.ChangeTracker.Clear();
        return entity;
    }

    public async Task<bool> DeleteAsync(int teamId, CancellationToken ct = default)
    {
        // Sessions pointing at the team have their TeamId set to null before the team row is
        // removed. This update runs even when the team turns out not to exist.
        await _db.SupportSessions.Where(c => c.TeamId == teamId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.TeamId, (int?)null), ct);
        await _db.SaveChangesAsync(ct);

        var team = await _db.Teams.FirstOrDefaultAsync(t => t.TeamId == teamId, ct);
        if (team is null)
        {
            return false;
        }

        _db.Teams.Remove(team);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<IReadOnlyList<int>> GetTeamIdsForAgentAsync(string agentUserId, CancellationToken ct = default)
    {
        // Both sides are lowercased, so the match ignores case.
        var login = agentUserId.ToLower();
        return await _db.TeamMembers.AsNoTracking().Where(m => m.AgentUserId.ToLower() == login).Select(m => m.TeamId).ToListAsync(ct);
    }

    public async Task<bool> SetConversationTeamAsync(int sessionId, int? teamId, CancellationToken ct = default)
    {
        // A null teamId clears the assignment. A non-null id must name an existing team, otherwise
        // the method returns false. It returns true only if a session row was updated.
        if (teamId.HasValue && !await _db.Teams.AnyAsync(t => t.TeamId == teamId.Value, ct))
        {
            return false;
        }

        var affected = await _db.SupportSessions.Where(c => c.SessionId == sessionId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.TeamId, teamId), ct);
        return affected > 0;
    }
}
