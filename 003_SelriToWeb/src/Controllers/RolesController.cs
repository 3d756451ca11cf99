using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Core.Licensing;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Reads the role catalogue and lets an administrator replace it. The definitions are one
/// settings row ("Roles.Definitions"); each agent's role is kept in "Roles.Assignments".
/// Defining roles and giving an agent a role need the licensed role-management feature.
/// </summary>
[ApiController]
[Route("api/v1/roles")]
[Authorize(Roles = "Admin")]
public class RolesController : ControllerBase
{
  /// <summary>
  /// Constructed with the repositories and audit service; the gate may be null, in which case roles
  /// read as not editable and giving a role is refused.
  /// </summary>
  readonly ISettingsRepository _settings;
  readonly IUserRepository _users;
  readonly AuditLogService _audit;
  readonly IFeatureGate? _gate;

  public record RoleInput(string Name, List<string> Permissions);
  public record SaveRolesRequest(List<RoleInput> Roles);

  public RolesController(ISettingsRepository settings, IUserRepository users,
    AuditLogService audit, IFeatureGate? gate = null)
  { _gate = gate; _settings = settings; _users = users; _audit = audit; }

  /// <summary>All permissions and the current roles, for the settings screen.</summary>
  [HttpGet]
  public async Task<IActionResult> Get(CancellationToken ct)
  {
    var roles = Permissions.ParseDefinitions(await _settings.LoadSettingAsync("Roles.Definitions", ct));
    var assignments = Permissions.ParseAssignments(await _settings.LoadSettingAsync("Roles.Assignments", ct));
    return Ok(new
    {
      permissions = Permissions.All.Select(p => new { key = p.Name, label = p.Label, description = p.Description }),
      roles = roles.Select(r => new { name = r.Name, permissions = r.Permissions }),
      assignments,
      // Lets the UI show whether roles can be changed under the current licence.
      rolesEditable = _gate?.IsEnabled(PaidFeature.RoleManagement) ?? false,
    });
  }

  /// <summary>
  /// Creating, editing and deleting roles, refused while the role-management feature is not
  /// licensed. Roles no longer defined are removed from assignments; nobody is left with a role
  /// that grants nothing. All session bindings are forgotten afterwards so the new roles apply.
  /// </summary>
  [HttpPut]
  [RequiresFeature(PaidFeature.RoleManagement)]
  [DenyAccessTokens]
  public async Task<IActionResult> Save([FromBody] SaveRolesRequest request, CancellationToken ct)
  {
    // A missing body or missing roles list is refused outright; an empty list is accepted and
    // clears every role.
    if (request?.Roles == null)
      return BadRequest(new { message = "Send { \"roles\": [ { \"name\": ..., \"permissions\": [...] } ] }." });
    // Checked before any parsing so an oversized request does no work.
    if (request.Roles.Count > Permissions.MaxRoles)
      return BadRequest(new { message = $"At most {Permissions.MaxRoles} roles." });

    var roles = new List<Permissions.RoleDefinition>();
    // Names are compared ignoring case, so "Support" and "support" count as the same role here and
    // when matching assignments below.
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var input in request.Roles)
    {
      // A null result means the name was rejected; the message sent back quotes the raw input.
      var name = Permissions.NormalizeName(input?.Name);
      if (name == null)
        return BadRequest(new { message = $"Role name '{input?.Name}' is not allowed: use 1-{Permissions.MaxRoleNameLength} characters, and not 'Admin'." });
      if (!names.Add(name))
        return BadRequest(new { message = $"Two roles are named '{name}'." });

      var scope = new List<string>();
      // A role with no permissions list is kept with an empty scope.
      foreach (var key in input.Permissions ?? new List<string>())
      {
        if (!Permissions.IsKnown(key))
          return BadRequest(new { message = $"Unknown permission '{key}'.", permissions = Permissions.All.Select(k => k.Name) });
        // Duplicate keys are dropped, keeping the order of first appearance.
        if (!scope.Contains(key))
          scope.Add(key);
      }
      roles.Add(new Permissions.RoleDefinition(name, scope));
    }

    // Definitions are written before assignments are pruned, so a failure after this point can
    // leave assignments naming roles that no longer exist.
    await _settings.SaveSettingAsync("Roles.Definitions", Permissions.SerializeDefinitions(roles), ct);

    var before = await _settings.LoadSettingAsync("Roles.Assignments", ct);
    var assignments = new Dictionary<string, string>(
      Permissions.ParseAssignments(before), StringComparer.OrdinalIgnoreCase);
    // The keys are collected into a list first because removing from the dictionary while
    // enumerating it would throw.
    var orphaned = assignments.Where(a => !names.Contains(a.Value)).Select(a => a.Key).ToList();
    foreach (var login in orphaned) assignments.Remove(login);
    // The assignments row is rewritten only when something was actually removed.
    if (orphaned.Count > 0)
      await _settings.SaveSettingAsync("Roles.Assignments", Permissions.SerializeAssignments(assignments), ct);

    // Runs after both saves so that no session is rebuilt from the old definitions.
    SessionBinding.ForgetAll();
    await _audit.RecordAsync(HttpContext, "roles.update", "Roles.Definitions",
      string.Join("; ", roles.Select(r => r.Name + "=[" + string.Join(",", r.Permissions) + "]")), ct);
    // The logins that lost their role are returned so the caller can tell the administrator.
    return Ok(new { roles = roles.Count, removedFromAgents = orphaned });
  }

  /// <summary>
  /// Gives one agent a role, or takes it away (<c>role</c> null or blank). The agent's session
  /// binding is forgotten afterwards.
  /// </summary>
  public record AssignRoleRequest(string? Role);

  [HttpPut("assignments/{login}")]
  [DenyAccessTokens]
  public async Task<IActionResult> Assign(string login, [FromBody] AssignRoleRequest request, CancellationToken ct)
  {
    // The agent must exist even when the role is only being taken away.
    var user = await _users.GetSampleUserByLoginAsync(login, ct);
    if (user == null) return NotFound(new { message = $"No agent '{login}'." });
    // The stored login spelling is preferred, so assignment keys follow the user record rather
    // than the URL casing.
    var loginName = user.LoginName ?? login;

    var before = await _settings.LoadSettingAsync("Roles.Assignments", ct);
    var assignments = new Dictionary<string, string>(
      Permissions.ParseAssignments(before), StringComparer.OrdinalIgnoreCase);

    string? roleName = null;
    // Taking a role away is not gated by the licence; only giving one is.
    if (!string.IsNullOrWhiteSpace(request?.Role))
    {
      var refused = _gate != null
        ? PaidFeatureResponse.Check(_gate, PaidFeature.RoleManagement)
        : PaidFeatureResponse.Locked(PaidFeature.RoleManagement) as IActionResult;
      if (refused != null) return refused;
      var definitions = Permissions.ParseDefinitions(await _settings.LoadSettingAsync("Roles.Definitions", ct));
      // The canonical casing from the definitions is stored, not the casing that was sent.
      roleName = definitions.FirstOrDefault(r => string.Equals(r.Name, request.Role.Trim(), StringComparison.OrdinalIgnoreCase))?.Name;
      if (roleName == null)
        return BadRequest(new { message = $"No role named '{request.Role}'." });
      assignments[loginName] = roleName;
    }
    else
    {
      assignments.Remove(loginName);
    }

    // Written on every call, even when nothing changed, so the audit entry always matches a save.
    await _settings.SaveSettingAsync("Roles.Assignments", Permissions.SerializeAssignments(assignments), ct);
    // Only this agent's binding is dropped, so other sessions keep their cached roles.
    SessionBinding.Forget(loginName);
    await _audit.RecordAsync(HttpContext, "roles.assign", loginName, "role=" + (roleName ?? "(none)"), ct);
    // An administrator already has every permission; make that visible rather than let a role
    // silently do nothing.
    return Ok(new
    {
      login = loginName,
      role = roleName,
      note = user.IsAdmin == 1 ? "This agent is an administrator and already has every permission." : null,
    });
  }
}
