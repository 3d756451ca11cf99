/*
 * Admin page for creating, editing and deleting agent teams, with a table of the current ones. On
 * start it loads the agent list, then the teams. The render method draws a header, an error or
 * success notice, an editor card while a draft exists, and the table. StartNew or StartEdit opens
 * a draft, and the form inputs and ToggleMember change it in place. SaveAsync and DeleteAsync call
 * the integrations API, set a status or error message and reload the table, so the shared fields
 * drive everything the page shows.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Agent teams. A team groups agents and conversations: a conversation can be handed to a team,
/// the conversation list and saved views filter by team, auto-assignment can pick from a team, and
/// the Reports page counts conversations per team. Teams are separate from departments, which route
/// the live queue, and being in a team grants no extra permissions.
/// </summary>
[Authorize]
[Authorize(Policy = "perm:departments.manage")]
[Route("/teams")]
public class Teams : ComponentBase
{
    /// <summary>
    /// Api only supplies the agent list for the member checkboxes. Every team read, save and delete
    /// goes through Integrations.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = null!;
    [Inject] private IntegrationsApi Integrations { get; set; } = null!;

    /// <summary>
    /// Null means the first load has not finished, and the table shows "Loading...". After a failed
    /// load LoadAsync sets it to an empty list, so the page shows the error and "No teams yet."
    /// instead of loading forever.
    /// </summary>
    private List<TeamInfo>? _teams;
    /// <summary>
    /// Only agents with a non-empty login, sorted case-insensitively by login. Each entry becomes
    /// one member checkbox. A member of a team whose login is not in this list gets no checkbox,
    /// but stays in the draft and is sent back on save.
    /// </summary>
    private List<AgentInfo> _agents = new();
    /// <summary>
    /// The draft being edited. Null hides the editor card. A null TeamId inside it marks a team
    /// that does not exist yet, and the editor header reads "New team".
    /// </summary>
    private TeamEdit? _edit;
    /// <summary>
    /// The error and status messages are cleared together at the start of each action, and each
    /// action then sets at most one of them.
    /// </summary>
    private string? _error;
    private string? _status;
    /// <summary>
    /// True only while SaveAsync waits on the API. It disables the Save button so one draft cannot
    /// be submitted twice. Delete is not blocked by it.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The literal sequence numbers let the Blazor diff match frames between renders. They must
        // stay fixed for each source position, and frames built inside a loop reuse the same
        // numbers on every pass.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Teams - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h1 class=\"h3\">Teams</h1>\r\n    ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(9, "id", "team-new");
        // Starting a new team replaces any open draft without saving it.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
        builder.AddContent(11, "+ New team");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n\r\n");

        builder.AddMarkupContent(13, "<div class=\"card mb-3\" style=\"max-width: 900px; background: #f8fafc;\" data-section=\"teams-vs-departments\"><div class=\"card-body py-2\" style=\"font-size: .85rem;\"><strong>Teams and departments are different things.</strong>\r\n        <ul class=\"mb-0 mt-1 ps-3\"><li><a href=\"departments\">Departments</a> are what visitors choose in the chat widget. They route the live queue: a visitor who picks\r\n                \"Sales\" waits for Sales' agents. That does not change.</li>\r\n            <li>Teams organise the work behind the scenes. An agent can be in several teams; a conversation can be handed to a team\r\n                (from any department or channel); the conversation list and saved views filter by team; auto-assignment can pick from a\r\n                team (Automation, Auto-assignment); and Reports count conversations per team.</li>\r\n            <li>Being in a team does not let an agent open more conversations: that still takes the conversations permission.</li></ul></div></div>");

        if (_error != null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "alert alert-danger");
            builder.AddAttribute(16, "role", "alert");
            builder.AddAttribute(17, "data-teams-error");
            builder.AddContent(18, _error);
            builder.CloseElement();
        }

        if (_status != null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "alert alert-success");
            builder.AddAttribute(21, "role", "status");
            builder.AddContent(22, _status);
            builder.CloseElement();
        }

        if (_edit != null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "card mb-3");
            builder.AddAttribute(25, "style", "max-width: 900px;");
            builder.AddAttribute(26, "data-section", "team-editor");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "card-header");
            builder.OpenElement(29, "strong");
            builder.AddContent(30, _edit.TeamId is null ? "New team" : "Edit " + _edit.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n        ");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card-body");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "row g-2 align-items-end");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "col-md-4");
            builder.AddMarkupContent(38, "<label class=\"form-label\" for=\"team-name\">Name</label>\r\n                    ");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "id", "team-name");
            builder.AddAttribute(41, "class", "form-control form-control-sm");
            builder.AddAttribute(42, "maxlength", "50");
            builder.AddAttribute(43, "placeholder", "Billing");
            // This attribute, the onchange binder and SetUpdatesAttributeName together form a
            // two-way binding. The draft field is written when the input fires change (commit or
            // blur), not on every keystroke, and the renderer knows the browser already updated
            // the value.
            builder.AddAttribute(44, "value", BindConverter.FormatValue(_edit.Name));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit!.Name = value, _edit.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                ");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "col-md-2");
            builder.AddMarkupContent(49, "<label class=\"form-label\" for=\"team-icon\">Icon (emoji)</label>\r\n                    ");
            builder.OpenElement(50, "input");
            builder.AddAttribute(51, "id", "team-icon");
            builder.AddAttribute(52, "class", "form-control form-control-sm");
            builder.AddAttribute(53, "maxlength", "16");
            builder.AddAttribute(54, "placeholder", "&#x1F4B3;");
            builder.AddAttribute(55, "value", BindConverter.FormatValue(_edit.Icon));
            builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit!.Icon = value, _edit.Icon));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                ");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "col-md-2");
            builder.AddMarkupContent(60, "<label class=\"form-label\" for=\"team-color\">Colour</label>\r\n                    ");
            builder.OpenElement(61, "input");
            builder.AddAttribute(62, "id", "team-color");
            // Browser colour inputs use a seven-character #rrggbb value, which is why TeamEdit
            // starts new drafts with a colour in that form.
            builder.AddAttribute(63, "type", "color");
            builder.AddAttribute(64, "class", "form-control form-control-sm form-control-color");
            builder.AddAttribute(65, "value", BindConverter.FormatValue(_edit.Color));
            builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit!.Color = value, _edit.Color));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n                ");

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "col-md-4");
            builder.AddMarkupContent(70, "<label class=\"form-label\" for=\"team-description\">Description (optional)</label>\r\n                    ");
            builder.OpenElement(71, "input");
            builder.AddAttribute(72, "id", "team-description");
            builder.AddAttribute(73, "class", "form-control form-control-sm");
            builder.AddAttribute(74, "maxlength", "255");
            builder.AddAttribute(75, "value", BindConverter.FormatValue(_edit.Description));
            builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit!.Description = value, _edit.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(77, "\r\n            ");

            builder.AddMarkupContent(78, "<label class=\"form-label mt-3 mb-1\">Members</label>\r\n            ");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "d-flex flex-wrap gap-3");
            builder.AddAttribute(81, "style", "font-size: .85rem;");
            builder.AddAttribute(82, "data-team-members");
            // One checkbox per loaded agent. Each row's handler passes that row's login, so
            // toggling one box touches only that member.
            foreach (var agent in _agents)
            {
                var login = agent.LoginName;
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "form-check");
                builder.OpenElement(85, "input");
                builder.AddAttribute(86, "class", "form-check-input");
                builder.AddAttribute(87, "type", "checkbox");
                builder.AddAttribute(88, "id", "tm-" + login);
                builder.AddAttribute(89, "data-member", login);
                // Matches ignoring case, the same way ToggleMember removes entries, so a stored
                // login in different casing still shows as checked.
                builder.AddAttribute(90, "checked", _edit.Members.Contains(login, StringComparer.OrdinalIgnoreCase));
                // A checkbox's change event carries a bool. A null value counts as unchecked.
                builder.AddAttribute(91, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleMember(login, (bool)(e.Value ?? false))));
                builder.CloseElement();
                builder.AddMarkupContent(92, "\r\n                        ");
                builder.OpenElement(93, "label");
                builder.AddAttribute(94, "class", "form-check-label");
                builder.AddAttribute(95, "for", "tm-" + login);
                // Example: nickname "Desk" with login "desk1" is labelled "Desk (desk1)". With no
                // nickname the label is just "desk1".
                builder.AddContent(96, string.IsNullOrEmpty(agent.NickName) ? login : agent.NickName + " (" + login + ")");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n            ");

            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "d-flex gap-2 mt-3");
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(102, "id", "team-save");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // Disabled while a save is in flight. Cancel stays enabled.
            builder.AddAttribute(104, "disabled", _busy);
            builder.AddContent(105, "Save team");
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                ");
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "class", "btn btn-outline-secondary btn-sm");
            // Cancel only drops the draft. No API call is made and unsaved edits are lost.
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit = null; }));
            builder.AddContent(110, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "card");
        builder.AddAttribute(113, "style", "max-width: 900px;");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "card-body p-0");
        // Three table states: null still loading, empty list (after no teams or a failed load), or
        // rows.
        if (_teams == null)
        {
            builder.AddMarkupContent(116, "<div class=\"p-3 text-muted\">Loading...</div>");
        }
        else if (_teams.Count == 0)
        {
            builder.AddMarkupContent(117, "<div class=\"p-3 text-muted\" data-teams-empty>No teams yet.</div>");
        }
        else
        {
            builder.OpenElement(118, "table");
            builder.AddAttribute(119, "class", "table mb-0");
            builder.AddAttribute(120, "style", "font-size: .85rem;");
            builder.AddAttribute(121, "data-teams-table");
            builder.AddMarkupContent(122, "<thead><tr><th>Team</th><th>Members</th><th>Conversations</th><th></th></tr></thead>\r\n                ");
            builder.OpenElement(123, "tbody");
            foreach (var t in _teams)
            {
                builder.OpenElement(124, "tr");
                builder.AddAttribute(125, "data-team-row", t.TeamId);

                builder.OpenElement(126, "td");
                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "badge");
                // The stored colour is placed straight into the inline style. A null colour yields
                // an empty background declaration, which the browser ignores, so the badge keeps
                // its stylesheet colour.
                builder.AddAttribute(129, "style", "background: " + t.Color + ";");
                // The trailing space separates the icon from the name and is left out when there
                // is no icon.
                builder.AddContent(130, string.IsNullOrEmpty(t.Icon) ? "" : t.Icon + " ");
                builder.AddContent(131, t.Name);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(t.Description))
                {
                    builder.OpenElement(132, "div");
                    builder.AddAttribute(133, "class", "text-muted");
                    builder.AddAttribute(134, "style", "font-size: .75rem;");
                    builder.AddContent(135, t.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(136, "\r\n                            ");

                builder.OpenElement(137, "td");
                // Members are shown as the stored login strings, comma-separated, in stored order.
                builder.AddContent(138, t.Members.Count == 0 ? "nobody yet" : string.Join(", ", t.Members));
                builder.CloseElement();
                builder.AddMarkupContent(139, "\r\n                            ");

                builder.OpenElement(140, "td");
                builder.OpenElement(141, "a");
                // Links to the conversation list filtered by this team. For example team 7 gives
                // "sessions?team=7", resolved relative to the app base.
                builder.AddAttribute(142, "href", $"sessions?team={t.TeamId}");
                builder.AddContent(143, "open");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(144, "\r\n                            ");

                builder.OpenElement(145, "td");
                builder.AddAttribute(146, "class", "text-end text-nowrap");
                builder.OpenElement(147, "button");
                builder.AddAttribute(148, "class", "btn btn-link btn-sm p-0 me-2");
                // Each row's closure holds its own team, so Edit opens a draft of that row.
                builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(t)));
                builder.AddContent(150, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(151, "\r\n                                ");
                builder.OpenElement(152, "button");
                builder.AddAttribute(153, "class", "btn btn-link btn-sm p-0 text-danger");
                builder.AddAttribute(154, "data-team-delete", t.TeamId);
                // Delete runs at once on click. There is no confirmation step.
                builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(t)));
                builder.AddContent(156, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Agents are loaded before teams. A failed agent load only records the error and still lets
    /// the teams load, and an error from the team load then replaces it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Agents without a login are dropped here because the login is the member key used by the
        // checkboxes and ToggleMember.
        try { _agents = (await Api.GetAgentsAsync()).Where(a => !string.IsNullOrEmpty(a.LoginName)).OrderBy(a => a.LoginName, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch (Exception ex) { _error = ex.Message; }
        await LoadAsync();
    }

    /// <summary>
    /// Used at start and after every successful save or delete, so the table always reflects the
    /// server's list rather than local edits.
    /// </summary>
    private async Task LoadAsync()
    {
        try { _teams = await Integrations.GetTeamsAsync(); }
        catch (Exception ex) { _error = ex.Message; _teams = new(); }
    }

    private void StartNew()
    {
        _edit = new TeamEdit();
        // Clearing both messages keeps a notice from an earlier action from sitting next to a
        // fresh draft.
        _status = _error = null;
    }

    private void StartEdit(TeamInfo t)
    {
        // Members is copied with ToList, so toggling checkboxes changes only the draft and not the
        // list shown in the table before saving.
        _edit = new TeamEdit { TeamId = t.TeamId, Name = t.Name, Icon = t.Icon, Color = t.Color, Description = t.Description, Members = t.Members.ToList() };
        _status = _error = null;
    }

    /// <summary>
    /// Removing every case-insensitive match before adding keeps each login in the draft at most
    /// once. Example: members ["Desk1"], toggling "desk1" on gives ["desk1"], and toggling it off
    /// gives [].
    /// </summary>
    private void ToggleMember(string login, bool on)
    {
        // A change event can arrive after the draft was cancelled, and then there is nothing to
        // update.
        if (_edit is null) return;
        _edit.Members.RemoveAll(m => string.Equals(m, login, StringComparison.OrdinalIgnoreCase));
        if (on) _edit.Members.Add(login);
    }

    private async Task SaveAsync()
    {
        if (_edit is null) return;
        // Both messages are cleared before the call, so exactly one of them describes this save
        // attempt.
        _busy = true; _error = _status = null;
        try
        {
            // The draft's TeamId is passed as is, null for a new team, together with every edited
            // field and the full member list.
            var saved = await Integrations.SaveTeamAsync(_edit.TeamId, _edit.Name, _edit.Icon, _edit.Color, _edit.Description, _edit.Members);
            _status = "Saved " + saved?.Name + ".";
            // The draft is closed and the table reloaded only on success. On failure the catch
            // keeps the draft open with the error, so the user can correct it and retry.
            _edit = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        // Reached after both success and a caught failure, so the Save button is always
        // re-enabled.
        _busy = false;
    }

    private async Task DeleteAsync(TeamInfo t)
    {
        _error = _status = null;
        try
        {
            // The team is identified only by its id. Name and members are not checked before the
            // call.
            await Integrations.DeleteTeamAsync(t.TeamId);
            _status = "Deleted " + t.Name + ". Its conversations now have no team; nothing else changed.";
            // The row disappears only after this reload. If the delete call fails, the table is
            // left unchanged and the error is shown.
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Mutable working copy of a team, kept apart from TeamInfo so the listed rows stay unchanged
    /// until a save succeeds and the list is reloaded.
    /// </summary>
    private sealed class TeamEdit
    {
        public int? TeamId { get; set; }
        public string Name { get; set; } = "";
        public string? Icon { get; set; }
        /// <summary>
        /// Default colour for new drafts. StartEdit overwrites it with the team's stored colour,
        /// even when that is null.
        /// </summary>
        public string? Color { get; set; } = "#2a78d6";
        public string? Description { get; set; }
        public List<string> Members { get; set; } = new();
    }
}
