/*
 * Code-behind for an admin-only Blazor page that lists agents and lets an admin add, edit and
 * delete them, set each agent's chat cap, and reset their two-factor sign-in. Reload fetches the
 * agent list through ApiClient and, for admins, the global MaxSessions setting. Add and edit share
 * one set of form fields, and _editingAgent decides whether a create or an update request is sent.
 * Delete and two-factor reset are two-step: a confirm method stores the target agent, and a second
 * method acts on it. Form saves, deletes and resets call Reload after success, while a capacity
 * save updates the agent in place.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Pages;

[Authorize]
[Authorize(Roles = "Admin")]
[Route("/agents")]
public partial class Agents : ComponentBase
{
    [Inject] private ApiClient Api { get; set; } = null!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;

    private List<AgentInfo>? _agents;
    private string? _errorMessage;
    private bool _showForm;
    private AgentInfo? _editingAgent;
    private string _formLoginName = "";
    private string _formNickName = "";
    private string _formPassword = "";
    private string _formEmail = "";
    private bool _formIsAdmin;
    private string? _formError;
    private bool _saving;
    private AgentInfo? _deletingAgent;
    private AgentInfo? _resettingAgent;
    private int _globalMaxSessions;
    /// <summary>
    /// Last capacity-save outcome per agent, keyed by UserId. Reload does not clear it, so messages
    /// survive a list refresh.
    /// </summary>
    private readonly Dictionary<int, (bool ok, string text)> _capacityStatus = new();

    /// <summary>
    /// False when nobody is signed in, so every handler that checks it does nothing.
    /// </summary>
    private bool IsAdmin => Auth.CurrentUser?.IsAdmin ?? false;

    /// <summary>Whether this agent is the account signed in right now. An admin cannot reset their
    /// own two-factor sign-in from this page.</summary>
    private bool IsSelf(AgentInfo agent) =>
        string.Equals(agent.LoginName, Auth.CurrentUser?.UserId, StringComparison.OrdinalIgnoreCase);

    protected override async Task OnInitializedAsync()
    {
        await Reload();
    }

    /// <summary>Saves one agent's own chat cap (blank = follow the global setting).</summary>
    private async Task SaveCapacityAsync(AgentInfo agent, string? raw)
    {
        // Blank input becomes null, meaning the agent follows the global cap. For example, "7"
        // saves 7, while "150" or "abc" only records an error and makes no API call.
        int? value = null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            if (!int.TryParse(raw, out var n) || n < 0 || n > 100)
            {
                _capacityStatus[agent.UserId] = (false, "0-100, or empty");
                return;
            }
            value = n;
        }

        try
        {
            await Api.SetAgentCapacityAsync(agent.UserId, value);
            // The local object is changed only after the API call succeeds, so the list shows the
            // new cap without a reload.
            agent.MaxChats = value;
            _capacityStatus[agent.UserId] = (true, "Saved");
        }
        catch (Exception ex)
        {
            _capacityStatus[agent.UserId] = (false, ex.Message);
        }
    }

    private async Task Reload()
    {
        _errorMessage = null;
        // Clearing the list first means a failed fetch leaves _agents null with _errorMessage set,
        // rather than showing the previous rows.
        _agents = null;
        try
        {
            _agents = await Api.GetAgentsAsync();

            if (IsAdmin)
            {
                try
                {
                    var settings = await Api.GetSettingsAsync();
                    // A missing or non-numeric MaxSessions value falls back to 0.
                    _globalMaxSessions = int.TryParse(settings.GetValueOrDefault("MaxSessions", "0"), out var m) ? m : 0;
                }
                catch { /* not fatal — the per-agent inputs still work without the global hint */ }
            }
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    private async Task ShowAddForm()
    {
        // Every field is cleared so values from an earlier edit do not carry over, and a null
        // _editingAgent puts the form in create mode.
        if (!IsAdmin) return;
        _editingAgent = null;
        _formLoginName = "";
        _formNickName = "";
        _formPassword = "";
        _formEmail = "";
        _formIsAdmin = false;
        _formError = null;
        _showForm = true;
    }

    private void EditAgent(AgentInfo agent)
    {
        if (!IsAdmin) return;
        _editingAgent = agent;
        _formLoginName = agent.LoginName;
        _formNickName = agent.NickName;
        // The password starts empty. On update, a blank password is sent as null.
        _formPassword = "";
        _formEmail = agent.Email ?? "";
        // The agent's admin flag is an int, and only 1 counts as admin.
        _formIsAdmin = agent.IsAdmin == 1;
        _formError = null;
        _showForm = true;
    }

    private void CancelForm()
    {
        _showForm = false;
        _editingAgent = null;
        _formError = null;
    }

    private async Task SaveAgent()
    {
        if (!IsAdmin) return;
        _formError = null;
        _saving = true;

        try
        {
            // The update path sends no LoginName and runs none of the required-field checks used
            // for creation.
            if (_editingAgent != null)
            {
                // Update existing agent
                var request = new UpdateAgentRequest
                {
                    NickName = _formNickName,
                    Email = _formEmail,
                    IsAdmin = _formIsAdmin,
                    Password = string.IsNullOrWhiteSpace(_formPassword) ? null : _formPassword,
                };
                await Api.UpdateAgentAsync(_editingAgent.UserId, request);
            }
            else
            {
                // Create new agent
                if (string.IsNullOrWhiteSpace(_formLoginName))
                {
                    // Checks run in order: login name, password, display name. Only the first
                    // missing field is reported.
                    _formError = "Login name is required";
                    _saving = false;
                    return;
                }
                if (string.IsNullOrWhiteSpace(_formPassword))
                {
                    _formError = "Password is required";
                    _saving = false;
                    return;
                }
                if (string.IsNullOrWhiteSpace(_formNickName))
                {
                    _formError = "Display name is required";
                    _saving = false;
                    return;
                }

                var request = new CreateAgentRequest
                {
                    LoginName = _formLoginName,
                    NickName = _formNickName,
                    Password = _formPassword,
                    Email = _formEmail,
                    IsAdmin = _formIsAdmin,
                };
                await Api.CreateAgentAsync(request);
            }

            // The form closes only after the API call succeeds. On an exception it stays open and
            // shows _formError.
            _showForm = false;
            _editingAgent = null;
            await Reload();
        }
        catch (Exception ex)
        {
            _formError = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    private void ConfirmDelete(AgentInfo agent)
    {
        if (!IsAdmin) return;
        _deletingAgent = agent;
    }

    private void CancelDelete()
    {
        _deletingAgent = null;
    }

    private async Task DeleteAgent()
    {
        // Acts only on an agent that was first chosen through ConfirmDelete.
        if (!IsAdmin || _deletingAgent == null) return;
        _saving = true;

        try
        {
            await Api.DeleteAgentAsync(_deletingAgent.UserId);
            _deletingAgent = null;
            await Reload();
        }
        catch (Exception ex)
        {
            // A failure is shown as the page-level error and closes the confirmation, and the list
            // is not reloaded.
            _errorMessage = ex.Message;
            _deletingAgent = null;
        }
        finally
        {
            _saving = false;
        }
    }

    private void ConfirmResetTwoFactor(AgentInfo agent)
    {
        // IsSelf compares LoginName with the current user's UserId, ignoring case, so an admin
        // cannot pick their own account here.
        if (!IsAdmin || IsSelf(agent)) return;
        _resettingAgent = agent;
    }

    private void CancelResetTwoFactor()
    {
        _resettingAgent = null;
    }

    private async Task ResetTwoFactor()
    {
        // IsSelf is not checked again here; refusing self relies on ConfirmResetTwoFactor, the
        // only place that sets _resettingAgent.
        if (!IsAdmin || _resettingAgent == null) return;
        _saving = true;

        try
        {
            await Api.ResetAgentTwoFactorAsync(_resettingAgent.UserId);
            _resettingAgent = null;
            // The list's 2FA badge is stale; reload so it reflects the now-disabled state.
            await Reload();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
            _resettingAgent = null;
        }
        finally
        {
            _saving = false;
        }
    }
}
