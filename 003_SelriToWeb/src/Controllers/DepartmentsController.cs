/*
 * Serves the api/v1/departments HTTP endpoints for listing, creating, renaming, describing and
 * deleting departments, and for assigning agents to them. Department data is read and written
 * through the department repository. The user repository is used only to check that an agent login
 * exists before it is assigned. Names and descriptions are trimmed and length-checked before
 * anything is written, so bad input gets a 400 or 409 with nothing changed, and each write that
 * changes something then records an audit entry. The public listing is anonymous and limited to
 * ids and names; every other endpoint needs an authenticated caller, and writes also need the
 * perm:departments.manage policy.
 */
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

[ApiController]
[Route("api/v1/[controller]")]
[Authorize]
public class DepartmentsController : ControllerBase
{
    /// <summary>
    /// Both limits apply to the trimmed value, so a 51-character name is rejected even if the raw
    /// input had surrounding spaces that pushed it past 50.
    /// </summary>
    private const int MaxDepartmentNameLength = 50;
    private const int MaxDepartmentDescriptionLength = 255;

    private readonly IDepartmentRepository _departments;
    private readonly IUserRepository _users;
    private readonly AuditLogService _audit;

    public DepartmentsController(IDepartmentRepository departments, IUserRepository users, AuditLogService audit)
    {
        _departments = departments;
        _users = users;
        _audit = audit;
    }

    // Operator-facing: returns departments with agent assignments.
    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        // Agents are reduced to their AgentUserId strings, so callers see only the stored logins.
        var all = await _departments.GetAllAsync(ct);
        return Ok(all.Select(d => new
        {
            id = d.DepartmentId,
            name = d.DepartmentName,
            description = d.Description,
            agents = d.Agents.Select(a => a.AgentUserId),
        }));
    }

    // Widget-safe: names + IDs only — no agent assignments, no descriptions.
    // This is what the embed fetches every time the user opens the department
    // picker; deliberately cached no-store so changes in the operator portal
    // take effect on the next open instead of waiting out a cache window.
    [HttpGet("public")]
    [AllowAnonymous]
    [EnableCors("Widget")]
    public async Task<IActionResult> GetPublic(CancellationToken ct)
    {
        // The headers are written onto the live response before the body is produced, so the
        // serialized list goes out with them.
        ApplyNoStoreHeaders(Response);
        var all = await _departments.GetAllAsync(ct);
        return Ok(all.Select(d => new { id = d.DepartmentId, name = d.DepartmentName }));
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id, CancellationToken ct)
    {
        var dept = await _departments.GetByIdAsync(id, ct);
        if (dept == null) return NotFound();

        return Ok(new
        {
            id = dept.DepartmentId,
            name = dept.DepartmentName,
            description = dept.Description,
            agents = dept.Agents.Select(a => a.AgentUserId),
        });
    }

    [HttpPost]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> Create([FromBody] CreateDepartmentRequest request, CancellationToken ct)
    {
        if (request == null)
        {
            return BadRequest(new { error = "Request body is required." });
        }

        // With requireValue true, a null, empty or all-space name fails with the "required"
        // message rather than the length message.
        if (!TryNormalizeDepartmentName(request.Name, requireValue: true, out var name, out var nameError))
        {
            return BadRequest(new { error = nameError });
        }

        var all = await _departments.GetAllAsync(ct);
        // Case-insensitive, so an existing "Sales" blocks creating "sales".
        var nameExists = all.Any(d => string.Equals(d.DepartmentName, name, StringComparison.OrdinalIgnoreCase));

        if (nameExists) return Conflict(new { error = $"A department named '{name}' already exists." });

        // The description is checked after the duplicate test, so a duplicate name with an
        // over-long description returns 409, not 400.
        if (!TryNormalizeDepartmentDescription(request.Description, out var description, out var descriptionError))
        {
            return BadRequest(new { error = descriptionError });
        }

        // AddAsync takes only the name, so the description has to be stored in a second step
        // against the new id.
        await _departments.AddAsync(name, ct);

        // Get the new department's ID
        var updatedAll = await _departments.GetAllAsync(ct);
        // The match is exact and case-sensitive on the trimmed name; if no row matches, the
        // description step is skipped and the call still returns success.
        var newDept = updatedAll.LastOrDefault(d => d.DepartmentName == name);
        if (newDept != null && description != null)
        {
            await _departments.UpdateDescriptionAsync(newDept.DepartmentId, description, ct);
        }

        await _audit.RecordAsync(HttpContext, "department.create", name, null, ct);
        return Ok(new { success = true });
    }

    [HttpPut("{id:int}")]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] UpdateDepartmentRequest request, CancellationToken ct)
    {
        if (request == null)
        {
            return BadRequest(new { error = "Request body is required." });
        }

        var dept = await _departments.GetByIdAsync(id, ct);
        if (dept == null) return NotFound();

        // Name stays null when the request omits it or sends only whitespace, which Update treats
        // as keeping the current name rather than as an error.
        string? name = null;
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            // Blank values are excluded just above, so only the length check can fail here.
            if (!TryNormalizeDepartmentName(request.Name, requireValue: false, out name, out var nameError))
            {
                return BadRequest(new { error = nameError });
            }

            var all = await _departments.GetAllAsync(ct);
            // The department's own id is excluded, so renaming "Sales" to "SALES" is allowed.
            var nameExists = all.Any(d => d.DepartmentId != id && string.Equals(d.DepartmentName, name, StringComparison.OrdinalIgnoreCase));

            if (nameExists) return Conflict(new { error = $"A department named '{name}' already exists." });
        }

        // A null description leaves the current one untouched, while "" or "   " trims to "" and
        // is written, which clears it.
        if (!TryNormalizeDepartmentDescription(request.Description, out var description, out var descriptionError))
        {
            return BadRequest(new { error = descriptionError });
        }

        if (name != null)
        {
            await _departments.RenameAsync(id, name, ct);
        }

        if (description != null)
        {
            await _departments.UpdateDescriptionAsync(id, description, ct);
        }

        // Record audit for updates
        var changed = new List<string>();
        if (name != null) changed.Add("name");
        if (description != null) changed.Add("description");
        // If neither field was supplied, nothing was written, no audit entry is made, and the
        // response is still success.
        if (changed.Count > 0)
        {
            // The audit target is the new name after a rename, otherwise the stored name; the
            // detail reads like "name,description".
            await _audit.RecordAsync(HttpContext, "department.update", name ?? dept.DepartmentName,
                string.Join(",", changed), ct);
        }

        return Ok(new { success = true });
    }

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var dept = await _departments.GetByIdAsync(id, ct);
        if (dept == null) return NotFound();

        // The name used in the audit entry was read before removal, so it is still available after
        // the row is gone.
        await _departments.RemoveAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "department.delete", dept.DepartmentName, null, ct);

        return NoContent();
    }

    [HttpPost("{id:int}/agents")]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> AddAgent(int id, [FromBody] AgentAssignRequest request, CancellationToken ct)
    {
        if (request == null)
        {
            return BadRequest(new { error = "Request body is required." });
        }

        // A whitespace-only login is rejected; from here on the trimmed login is used for the
        // lookup, the duplicate check, storage and audit.
        if (string.IsNullOrWhiteSpace(request.AgentUserId))
        {
            return BadRequest(new { error = "Agent user ID is required" });
        }
        var agentLogin = request.AgentUserId.Trim();

        var dept = await _departments.GetByIdAsync(id, ct);
        if (dept == null) return NotFound();

        // The assignment is stored as a login, and the pick-up path matches it
        // against the caller's authenticated preferred_username. Accepting an
        // email here used to "succeed" and then silently never match, so the
        // department looked assigned while its queue delivered to no one.
        var agent = await _users.GetSampleUserByLoginAsync(agentLogin, ct);
        // An unknown login returns 400 rather than 404, so a 404 from this endpoint means only
        // that the department id was not found.
        if (agent == null)
        {
            return BadRequest(new { error = $"No agent found with login '{agentLogin}'." });
        }

        // Case-insensitive, so "Alice" counts as already assigned when "alice" is stored.
        if (dept.Agents.Any(a => string.Equals(a.AgentUserId, agentLogin, StringComparison.OrdinalIgnoreCase)))
        {
            return Conflict(new { error = $"'{agentLogin}' is already assigned to {dept.DepartmentName}." });
        }

        // The caller's trimmed text is stored, not any value taken from the agent record returned
        // above.
        await _departments.AddAgentAsync(id, agentLogin, ct);
        await _audit.RecordAsync(HttpContext, "department.agent.add", dept.DepartmentName, $"agent={agentLogin}", ct);

        return Ok(new { success = true });
    }

    [HttpDelete("{id:int}/agents/{agentUserId}")]
    [Authorize(Policy = "perm:departments.manage")]
    public async Task<IActionResult> RemoveAgent(int id, string agentUserId, CancellationToken ct)
    {
        var dept = await _departments.GetByIdAsync(id, ct);
        if (dept == null) return NotFound();

        // The route value is passed to the repository and the audit as given, without the trimming
        // or lookup AddAgent applies, and the audit entry is written whether or not that login was
        // assigned.
        await _departments.RemoveAgentAsync(id, agentUserId, ct);
        await _audit.RecordAsync(HttpContext, "department.agent.remove", dept.DepartmentName, $"agent={agentUserId}", ct);

        return NoContent();
    }

    private static void ApplyNoStoreHeaders(HttpResponse response)
    {
        response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        response.Headers.Pragma = "no-cache";
        response.Headers.Expires = "0";
        response.Headers.XContentTypeOptions = "nosniff";
    }

    private static bool TryNormalizeDepartmentName(string? value, bool requireValue, out string name, out string error)
    {
        // Null becomes an empty string, so callers always get a non-null trimmed name back.
        name = value?.Trim() ?? string.Empty;
        error = string.Empty;

        if (requireValue && string.IsNullOrWhiteSpace(name))
        {
            error = "Department name is required";
            return false;
        }

        // The whitespace guard lets an empty name pass when requireValue is false, so only a value
        // that is actually present is length-checked.
        if (!string.IsNullOrWhiteSpace(name) && name.Length > MaxDepartmentNameLength)
        {
            error = $"Department name must be {MaxDepartmentNameLength} characters or fewer.";
            return false;
        }

        return true;
    }

    private static bool TryNormalizeDepartmentDescription(string? value, out string? description, out string error)
    {
        // Null means "not supplied" and is kept apart from the empty string, which callers write
        // as a cleared description.
        description = null;
        error = string.Empty;

        if (value == null)
        {
            return true;
        }

        description = value.Trim();
        if (description.Length > MaxDepartmentDescriptionLength)
        {
            error = $"Department description must be {MaxDepartmentDescriptionLength} characters or fewer.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// These records are bound from the JSON request body; UpdateDepartmentRequest makes both
    /// fields optional so a partial update can send just one.
    /// </summary>
    public record CreateDepartmentRequest(string Name, string? Description = null);
    public record UpdateDepartmentRequest(string? Name = null, string? Description = null);
    public record AgentAssignRequest(string AgentUserId);
}
