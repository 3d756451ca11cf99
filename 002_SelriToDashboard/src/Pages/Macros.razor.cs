/*
 * Backs the macros page: on initialization it reads the macros-manage permission, loads labels,
 * agents, departments and canned responses as lookup lists that may stay empty, and then loads the
 * macro list. Editing works on a separate copy held in _editing, created by New or Edit. SaveAsync
 * sends that copy to the API, closes the editor and reloads the list. DeleteAsync asks the browser
 * for confirmation before deleting and reloading. _errorMessage and _okMessage report the outcome
 * of the last operation.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages
{
    [Authorize]
    [Route("/macros")]
    public partial class Macros
    {
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private JwtAuthStateProvider Auth { get; set; } = default!;
        [Inject] private ApiClient Api { get; set; } = default!;

        /// <summary>
        /// Stays null until LoadAsync first completes; a failed load sets it to an empty list
        /// rather than leaving it null.
        /// </summary>
        private List<MacroInfo>? _macros;
        private List<LabelInfo> _labels = [];
        private List<AgentInfo> _agents = [];
        private List<DepartmentInfo> _departments = [];
        private List<CannedResponseInfo> _canned = [];

        /// <summary>
        /// Null whenever no editor is open; SaveAsync does nothing while it is null.
        /// </summary>
        private MacroInfo? _editing;
        private string? _errorMessage;
        private string? _okMessage;
        private bool _busy;
        private bool _canManageTeam;

        protected override async Task OnInitializedAsync()
        {
            var state = await Auth.GetAuthenticationStateAsync();
            _canManageTeam = DashboardPermissions.Can(state.User, "perm:macros.manage");

            // Each lookup call has its own try, so one failure leaves only that list at its
            // initial empty value without stopping the others or the macro load.
            try { _labels = await Api.GetLabelsAsync(); }
            catch ( Exception ) { /* optional */ }
            try
            {
                var agents = await Api.GetAgentsAsync();
                // Sorted case-insensitively by login name, so "bob" comes before "Carol".
                _agents = [..
                    agents.OrderBy(a =>
                        a.LoginName, StringComparer.OrdinalIgnoreCase)];
            }
            catch ( Exception ) { /* optional */ }
            try { _departments = await Api.GetDepartmentsAsync(); }
            catch ( Exception ) { /* optional */ }
            try { _canned = await Api.GetCannedResponsesAsync(false); }
            catch ( Exception ) { /* optional */ }

            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // On failure the list becomes empty and the exception text is shown instead.
            try { _macros = await Api.GetMacrosAsync(); }
            catch ( Exception ex )
            {
                _macros = [];
                _errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Builds a short lower-case summary from the action's label, adding a space and the value;
        /// for example, an add_label action with value "vip" gives the lower-cased label followed
        /// by " vip". The five listed types, and any action with a null or empty value, show the
        /// label alone.
        /// </summary>
        private static string DescribeAction(RuleActionModel a)
        {
            var label = AutomationText.ActionLabel(a.Type).ToLowerInvariant();
            var hidesValue = a.Type is "send_message" or "add_note" or "unassign"
                or "mute_conversation" or "unmute_conversation";
            return label + (hidesValue || string.IsNullOrEmpty(a.Value) ? "" : " " + a.Value);
        }

        private void New()
        {
            _okMessage = null;
            // A new macro starts as personal and already holds one add_label action.
            _editing = new MacroInfo
            {
                Visibility = "personal",
                Actions =
                [
                    new RuleActionModel { Type = "add_label" },
                ],
            };
        }

        private void Edit(MacroInfo m)
        {
            _okMessage = null;
            // Copies the macro and builds a new list of new action objects, so form edits change
            // this copy rather than the macro shown in the list.
            _editing = new MacroInfo
            {
                MacroId = m.MacroId,
                Name = m.Name,
                Visibility = m.Visibility,
                Actions = m.Actions.Select(a =>
                    new RuleActionModel
                    {
                        Type = a.Type,
                        Value = a.Value,
                        Extra = a.Extra
                    }).ToList()
            };
        }

        private async Task SaveAsync()
        {
            // Returns early if no macro is being edited or a save or delete is running, so a
            // double submit sends only one request.
            if (_editing == null || _busy)
            {
                return;
            }

            _busy = true;
            _errorMessage = null;
            try
            {
                await Api.SaveMacroAsync(_editing);
                _okMessage = $"Macro '{_editing.Name}' saved.";
                // Cleared only after a successful save; if the API call throws, the editor stays
                // open with the user's input.
                _editing = null;
                await LoadAsync();
            }
            catch ( Exception ex ) { _errorMessage = ex.Message; }
            finally { _busy = false; }
        }

        private async Task DeleteAsync(MacroInfo m)
        {
            // Uses the browser's confirm dialog, and cancelling returns before any API call is
            // made.
            if (!await JS.InvokeAsync<bool>($"confirm",
                $"Delete the macro '{m.Name}'?"))
            {
                return;
            }

            _busy = true;
            try
            {
                await Api.DeleteMacroAsync(m.MacroId);
                _okMessage = $"Macro deleted.";
                await LoadAsync();
            }
            catch ( Exception ex ) { _errorMessage = ex.Message; }
            finally { _busy = false; }
        }
    }
}
