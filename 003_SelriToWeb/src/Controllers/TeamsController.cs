/*
 * Manages teams: List returns each team with its member logins, and Create and Update share
 * ValidateAsync. ValidateAsync cleans the request and checks the name clash, the team cap and the
 * member logins, returning either a ready Team with members or an error result. After saving, both
 * actions write an audit entry and reload the team so the response shows what was stored. Delete
 * removes the team and rewrites the AutoAssign.Teams setting so no assignment target keeps the
 * removed id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.Automation;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Departments ("teams") that auto-assignment can target
/// (<see cref="AgentAssignment"/>). Changes need departments.manage.
/// </summary>
[ApiController]
[Route("api/v1/teams")]
[Authorize]
public class TeamsController : ControllerBase
{
    private readonly ITeamRepository _teams;
    private readonly IUserRepository _users;
    private readonly AuditLogService _audit;

    public TeamsController(ITeamRepository teams, IUserRepository users, AuditLogService audit)
    {
        _teams = teams;
        _users = users;
        _audit = audit;
    }

    /// <summary>
    /// Shapes the snake_case JSON for a team, taking members from the repository result rather than
    /// from Team.
    /// </summary>
    private static object Dto(SelriTo.Core.Domain.Team t, IReadOnlyList<string> members)
        => new
        {
            team_id = t.TeamId,
            name = t.Name,
            icon = t.Icon,
            color = t.Color,
            description = t.Description,
            members,
            created_at = t.CreatedAt,
        };

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var all = await _teams.GetAllAsync(ct);
        return Ok(all.Select(t => Dto(t.Team, t.Members)));
    }

    /// <summary>
    /// Returns either Team and Members with a null Error, or two nulls with an Error. selfId is
    /// null for a create and the team's id for an update.
    /// </summary>
    private async Task<(SelriTo.Core.Domain.Team? Team, List<string>? Members, IActionResult? Error)>
        ValidateAsync(TeamRequest? request, int? selfId, CancellationToken ct)
    {
        if (request is null) return (null, null, BadRequest(new { error = "Request body is required." }));
        // Validate returns an error message or null, and hands back the cleaned name, icon and
        // color in clean.
        var err = TeamRules.Validate(request.Name, request.Icon, request.Color, out var clean);
        if (err != null) return (null, null, BadRequest(new { error = err }));
        // A blank description becomes null, and any other is trimmed before the 255 check, so
        // surrounding spaces do not count.
        var description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description!.Trim();
        if (description?.Length > 255)
            return (null, null, BadRequest(new { error = "The description must be 255 characters or fewer." }));

        var all = await _teams.GetAllAsync(ct);
        // The comparison ignores case: renaming team 3 to "Sales" clashes with team 5 "sales" but
        // not with team 3 itself. A clash gives 409.
        if (all.Any(t => t.Team.TeamId != selfId
                         && string.Equals(t.Team.Name, clean.Name, StringComparison.OrdinalIgnoreCase)))
            return (null, null, Conflict(new { error = $"A team named '{clean.Name}' already exists." }));
        // The cap applies only to creates, so with 100 teams a new one is refused while edits
        // still pass.
        if (selfId == null && all.Count >= 100)
            return (null, null, BadRequest(new { error = "Up to 100 teams." }));

        // Member picks: users with a login name only (validation in TeamRules).
        var users = await _users.GetAllSampleUsersAsync(ct);
        // Only users with a non-empty login count as agents, matched without regard to case.
        var agents = users.Where(u => !string.IsNullOrEmpty(u.LoginName))
            .Select(u => u.LoginName!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A null member list counts as empty. At most five invalid names are listed, so 7 unknown
        // logins show only the first 5.
        var (members, invalid) = TeamRules.Members(request.Members ?? new(), agents);
        if (invalid.Count > 0)
            return (null, null, BadRequest(new { error = $"Not an agent: {string.Join(", ", invalid.Take(5))}." }));
        if (members.Count > 500)
            return (null, null, BadRequest(new { error = "Up to 500 members." }));

        // A new team carries TeamId 0, and the caller reloads by the TeamId on SaveAsync's result.
        return (new SelriTo.Core.Domain.Team
        {
            TeamId = selfId ?? 0,
            Name = clean.Name,
            Icon = clean.Icon,
            Color = clean.Color,
            Description = description,
        }, members, null);
    }

    [HttpPost]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> Create([FromBody] TeamRequest request, CancellationToken ct)
    {
        var (team, members, error) = await ValidateAsync(request, null, ct);
        if (error != null) return error;
        // members is always non-null on success.
        var saved = await _teams.SaveAsync(team!, members!, ct);
        await _audit.RecordAsync(HttpContext, "team.create", saved.Name, $"{members!.Count} member(s)", ct);
        // The ! assumes the team just saved is found again. The response comes from this reload,
        // not from the request.
        var fresh = await _teams.GetAsync(saved.TeamId, ct);
        return Ok(Dto(fresh!.Value.Team, fresh.Value.Members));
    }

    [HttpPut("{id:int}")]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] TeamRequest request, CancellationToken ct)
    {
        // Existence is checked first, so an unknown id gives 404 even when the body is also
        // invalid.
        if (await _teams.GetAsync(id, ct) is null) return NotFound();
        var (team, members, error) = await ValidateAsync(request, id, ct);
        if (error != null) return error;
        var saved = await _teams.SaveAsync(team!, members!, ct);
        await _audit.RecordAsync(HttpContext, "team.update", saved.Name, $"{members!.Count} member(s)", ct);
        var fresh = await _teams.GetAsync(saved.TeamId, ct);
        return Ok(Dto(fresh!.Value.Team, fresh.Value.Members));
    }

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> Delete(int id, [FromServices] ISettingsRepository settings, CancellationToken ct)
    {
        var existing = await _teams.GetAsync(id, ct);
        if (existing is null) return NotFound();
        await _teams.DeleteAsync(id, ct);
        // Dependents: targets pointing at the deleted team are dropped.
        var targets = AgentAssignment.ParseTeamTargets(
            await settings.LoadSettingAsync("AutoAssign.Teams", ct));
        // The setting is rewritten only when some target holds this id. ToList copies the matching
        // keys first, so Remove does not change the sequence being enumerated.
        if (targets.Values.Contains(id))
        {
            foreach (var user in targets.Where(t => t.Value == id).Select(t => t.Key).ToList())
                targets.Remove(user);
            await settings.SaveSettingAsync("AutoAssign.Teams",
                AgentAssignment.SerializeTeamTargets(targets), ct);
        }
        // The audit uses the name read before deletion, since the team is gone by now.
        await _audit.RecordAsync(HttpContext, "team.delete", existing.Value.Team.Name, null, ct);
        return Ok(new { deleted = true });
    }

    /// <summary>
    /// Body for create and update. Every property may be null: Members falls back to empty and a
    /// blank Description becomes null in ValidateAsync.
    /// </summary>
    public sealed class TeamRequest
    {
        public string? Name { get; set; }
        public string? Icon { get; set; }
        public string? Color { get; set; }
        public string? Description { get; set; }
        public List<string>? Members { get; set; }
    }
}
