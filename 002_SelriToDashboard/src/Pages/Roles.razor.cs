/*
 * Loads roles and agents through the API client and keeps a separate, editable copy of the roles
 * for the permission matrix. Each save or assignment goes to the server, then reloads both lists,
 * so local edits are replaced by server state.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Pages;

/// <summary>Administrator-only role management: permission matrix + role assignment.</summary>
[Authorize]
[Authorize(Roles = "Admin")]
public partial class Roles : ComponentBase
{
    [Inject] private ApiClient Api { get; set; } = default!;
    private RolesInfo? _info;
    private List<RoleInfo> _roles = new(); // editable copy
    private List<AgentInfo> _agents = new();
    private string? _errorMessage;
    private string? _statusMessage;
    private bool _saving;

    protected override Task OnInitializedAsync() => Reload();

    private async Task Reload()
    {
        _errorMessage = null;
        try
        {
            _info = await Api.GetRolesAsync();
            // Copies each permission list, so toggling permissions changes `_roles` only and
            // leaves `_info` as loaded.
            _roles = _info.Roles.Select(r => new RoleInfo { Name = r.Name, Permissions = r.Permissions.ToList() }).ToList();
            var all = await Api.GetAgentsAsync();
            _agents = all.OrderBy(a => a.NickName).ToList();
        }
        catch (Exception ex)
        {
            // If the agent fetch fails, `_roles` already holds the new roles while `_agents` keeps
            // the previous list.
            _errorMessage = "Could not load roles: " + ex.Message;
        }
    }

    private void AddRole()
    {
        // With two roles where "New role" is taken, n starts at 3 and the loop tries "New role 4".
        var n = _roles.Count + 1;
        var name = "New role";
        while (_roles.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            name = $"New role {++n}";
        _roles.Add(new RoleInfo { Name = name });
        _statusMessage = null;
    }

    private void RemoveRole(int index)
    {
        _roles.RemoveAt(index);
        _statusMessage = null;
    }

    private static void Toggle(RoleInfo role, string key, bool on)
    {
        // The `Contains` check keeps each permission key in the list at most once.
        if (on && !role.Permissions.Contains(key)) role.Permissions.Add(key);
        if (!on) role.Permissions.Remove(key);
    }

    private async Task SaveRoles()
    {
        _saving = true;
        _errorMessage = null;
        _statusMessage = null;
        try
        {
            await Api.SaveRolesAsync(_roles);
            // Reload runs only after a successful save, so a failed save keeps the unsaved edits.
            await Reload();
            _statusMessage = "Roles saved.";
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
        finally { _saving = false; }
    }

    private async Task Assign(string login, string? role)
    {
        _errorMessage = null;
        _statusMessage = null;
        try
        {
            // An empty role is sent as null, which the status message treats as a plain agent.
            await Api.AssignRoleAsync(login, string.IsNullOrEmpty(role) ? null : role);
            await Reload();
            _statusMessage = string.IsNullOrEmpty(role)
                ? $"{login} is now a plain agent."
                : $"{login} now has the {role} role.";
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }
}
