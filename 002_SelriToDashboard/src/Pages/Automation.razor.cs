/*
 * Renders the admin automation page as a hand-built Blazor render tree with five tabs, and loads
 * and saves each tab's data through ApiClient. OnInitializedAsync reads the user's Admin role and
 * the shared lookup lists (labels, agents, departments, shared canned replies), then opens the tab
 * named by the query string. Every tab switch goes through SelectTabAsync, which refetches that
 * tab's data into its own field. Rule editing works on a detached copy held in _editing, built by
 * NewRule, FromTemplate or Edit, so Cancel simply drops it. Every save, toggle, delete and reorder
 * runs through RunAsync, which blocks overlapping actions with _busy and reports the outcome in
 * the success or error banner.
 */
using System.Globalization;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>Automation area: the rule engine (events, conditions and actions), the auto-assignment settings,
/// the SLA policies, the conversation attributes and the run log.</summary>
[Authorize]
[Authorize(Policy = "perm:automation.manage")]
[Route("/automation")]
public class Automation : ComponentBase
{
    /// <summary>
    /// Shared loading placeholder. Each tab renders it while its data field is still null, which
    /// means before its first load finishes or after that load failed.
    /// </summary>
    private const string SpinnerMarkup = "<div class=\"text-center py-4\"><div class=\"spinner-border text-success\" role=\"status\"></div></div>";

    /// <summary>
    /// Key is the value kept in _tab and matched by the switches in BuildRenderTree and
    /// SelectTabAsync; it is also the only accepted value of the tab query parameter. Name is the
    /// button text, and array order is the order of the tab buttons.
    /// </summary>
    private static readonly (string Key, string Name)[] Tabs =
    [
        ("rules", "Rules"),
        ("assignment", "Auto-assignment"),
        ("sla", "SLA policies"),
        ("attributes", "Conversation attributes"),
        ("log", "Run log"),
    ];

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// Read only in OnInitializedAsync to pick the first tab. Clicking tabs later changes _tab
    /// without writing anything back to the query string.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabParam { get; set; }

    /// <summary>
    /// Always one of the Tabs keys: it is set only in SelectTabAsync, whose callers pass a tab
    /// button key, a validated query value or the fixed "assignment" and "log" refresh keys.
    /// </summary>
    private string _tab = "rules";
    /// <summary>
    /// Banner texts. SelectTabAsync and RunAsync clear both before they start, so the banners only
    /// ever reflect the latest tab load or action.
    /// </summary>
    private string? _errorMessage;
    private string? _okMessage;
    /// <summary>
    /// True while a RunAsync action is awaiting. It disables the save, delete, move and toggle
    /// controls, and RunAsync drops any call made while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once from the Admin role; its only use is widening RuleActionTypes to include the
    /// admin-only actions.
    /// </summary>
    private bool _isAdmin;

    /// <summary>
    /// Null means not loaded yet, which makes the rules table show the spinner.
    /// </summary>
    private List<AutomationRuleInfo>? _rules;
    /// <summary>
    /// These lookup lists start empty and stay empty if their load fails in OnInitializedAsync,
    /// leaving the matching pickers without entries.
    /// </summary>
    private List<LabelInfo> _labels = [];
    private List<AgentInfo> _agents = [];
    private List<DepartmentInfo> _departments = [];
    private List<CannedResponseInfo> _canned = [];
    /// <summary>
    /// Loaded with the rules tab; the template picker is only drawn while this list has entries.
    /// </summary>
    private List<RuleTemplateInfo> _templates = [];
    /// <summary>
    /// Handed to ActionListEditor; it stays null when the status call fails.
    /// </summary>
    private AiClassifyStatusInfo? _aiClassify;

    /// <summary>Rule being edited or created (RuleId 0 = new). Null = list view.</summary>
    private AutomationRuleInfo? _editing;

    /// <summary>
    /// Per-tab data, each null until that tab's first successful load. A null field makes the tab
    /// render only the spinner.
    /// </summary>
    private AssignmentConfig? _assignment;
    private SlaPoliciesInfo? _sla;
    private List<AttrRow>? _attrRows;
    private List<RuleRunInfo>? _runs;

    /// <summary>Rule actions this user may add; send_webhook / send_email are admin-only.</summary>
    private IReadOnlyCollection<string> RuleActionTypes =>
        AutomationText.Actions.Select(a => a.Name).Where(k => _isAdmin || (k is not ("send_webhook" or "send_email"))).ToList();

    /// <summary>
    /// Draws the page title, the heading, one button per tab, the two banners and then the current
    /// tab's fragment. Sequence numbers are fixed per source position because the renderer diffs
    /// frames by them; reusing the same numbers inside a loop, as the tab buttons do, is allowed.
    /// An unrecognised _tab draws no tab body.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Automation - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<div class=\"page-header\"><h1 class=\"h3\">Automation</h1></div>");

        builder.OpenElement(4, "ul");
        builder.AddAttribute(5, "class", "nav nav-tabs mb-3");
        foreach (var (key, name) in Tabs)
        {
            builder.OpenElement(6, "li");
            builder.AddAttribute(7, "class", "nav-item");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            // The trailing space in "nav-link " is harmless when the tab is inactive; only the
            // current key gets "active".
            builder.AddAttribute(10, "class", "nav-link " + (_tab == key ? "active" : ""));
            // Each iteration gets its own key variable, so each button's lambda opens its own tab
            // rather than the last one in the loop.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create(this, () => SelectTabAsync(key)));
            builder.AddContent(12, name);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Both banners can render at once only in principle; RunAsync and SelectTabAsync set at
        // most one of them per action.
        if (_errorMessage != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-danger");
            builder.AddContent(15, _errorMessage);
            builder.CloseElement();
        }
        if (_okMessage != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert alert-success");
            builder.AddContent(18, _okMessage);
            builder.CloseElement();
        }

        // Each tab is its own RenderFragment with its own sequence-number space, so the tabs can
        // number from zero without clashing with this method.
        switch (_tab)
        {
            case "rules":
                builder.AddContent(19, RulesTab());
                break;
            case "assignment":
                builder.AddContent(20, AssignmentTab());
                break;
            case "sla":
                builder.AddContent(21, SlaTab());
                break;
            case "attributes":
                builder.AddContent(22, AttributesTab());
                break;
            case "log":
                builder.AddContent(23, LogTab());
                break;
        }
    }

    /// <summary>
    /// Runs once when the component starts. The lookups are loaded before the first tab so the rule
    /// editor's pickers are filled by the time it can open.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var state = await Auth.GetAuthenticationStateAsync();
        // Only decides which rule actions may be added; the page itself is already limited by the
        // Authorize attributes on the class.
        _isAdmin = state.User.IsInRole("Admin");

        // Each lookup has its own empty catch, so a failing call leaves that list empty without
        // stopping the others or the first tab load.
        try { _labels = await Api.GetLabelsAsync(); } catch { }
        // Agents are sorted by login name ignoring case, so "bob" and "Bob" sort together ahead of
        // "Carl".
        try { _agents = (await Api.GetAgentsAsync()).OrderBy(a => a.LoginName, StringComparer.OrdinalIgnoreCase).ToList(); } catch { }
        try { _departments = await Api.GetDepartmentsAsync(); } catch { }
        // Keeps only entries whose AgentUserId is null.
        try { _canned = (await Api.GetCannedResponsesAsync(false)).Where(c => c.AgentUserId == null).ToList(); } catch { } // shared replies only, for the canned reply picker

        // The check uses ordinal, case-sensitive equality: ?tab=sla opens SLA policies, while
        // ?tab=SLA, ?tab=foo or no parameter open the rules tab.
        var initial = Tabs.Any(t => t.Key == TabParam) ? TabParam! : "rules";
        await SelectTabAsync(initial);
    }

    /// <summary>
    /// Sets the tab before loading, so the new tab button highlights even if loading fails. It
    /// refetches on every switch and on the refresh links, so any unsaved edits on that tab are
    /// replaced by server data.
    /// </summary>
    private async Task SelectTabAsync(string tab)
    {
        _tab = tab;
        _errorMessage = null;
        _okMessage = null;
        try
        {
            switch (tab)
            {
                case "rules":
                    // Rules and templates load in sequence; if the templates call throws, _rules
                    // is already replaced and the error banner shows above the new list.
                    _rules = await Api.GetAutomationRulesAsync();
                    _templates = await Api.GetAutomationTemplatesAsync();
                    // The AI status has its own catch, so a failure only clears it to null and
                    // never reaches the error banner or blocks the rules list.
                    try { _aiClassify = await Api.GetAiClassifyStatusAsync(); } catch { _aiClassify = null; } // gates the classify action
                    break;
                case "assignment":
                    _assignment = await Api.GetAssignmentConfigAsync();
                    break;
                case "sla":
                    _sla = await Api.GetSlaPoliciesAsync();
                    break;
                case "attributes":
                    // Definitions become editable rows: options ["Bug", "Billing"] turn into the
                    // text "Bug, Billing", and Required is true when the key is found in
                    // info.Required by exact match.
                    var info = await Api.GetConversationAttributeDefinitionsAsync();
                    _attrRows = info.Attributes.Select(d => new AttrRow
                    {
                        Key = d.Key,
                        Label = d.Label,
                        Type = d.Type,
                        OptionsText = string.Join(", ", d.Options ?? []),
                        Required = info.Required.Contains(d.Key),
                    }).ToList();
                    break;
                case "log":
                    // The log header later shows however many runs came back here.
                    _runs = await Api.GetAutomationRunsAsync(null, 200);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The field for the tab keeps its previous value, so a tab that never loaded keeps
            // showing the spinner under this message.
            _errorMessage = ex.Message;
        }
    }

    /// <summary>Runs one async action with user feedback and a busy guard (double clicks).</summary>
    private async Task RunAsync(Func<Task> action, string ok)
    {
        // A call made while another is still awaiting returns at once without touching the
        // banners, so a double click runs the action only once.
        if (_busy) return;
        _busy = true;
        // Cleared up front so a stale message from an earlier action never sits next to the busy
        // state of a new one.
        _errorMessage = null;
        _okMessage = null;
        try
        {
            await action();
            // Set whenever the action completes without throwing, including when it returns early
            // without calling the API.
            _okMessage = ok;
        }
        catch (Exception ex)
        {
            // Whatever the action changed before throwing stays changed; for example SaveRuleAsync
            // keeps the editor open only when the save call itself fails.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Reset in finally so a thrown action never leaves every button disabled.
            // StateHasChanged then requests a render so the cleared busy flag and the new banner
            // show.
            _busy = false;
            StateHasChanged();
        }
    }

    // ---------- render helpers ----------

    private void BindText(RenderTreeBuilder builder, int sequence, string? value, Action<string?> set)
    {
        // Mirrors what @bind compiles to: value gets the formatted current value, and onchange
        // gets a binder that converts the posted string and passes it to set. It uses sequence and
        // sequence+1, so callers leave a gap of two before their next number.
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        // Marks value as the attribute this change binding updates, as compiled @bind output does;
        // it must follow the two attributes it describes.
        builder.SetUpdatesAttributeName("value");
    }

    private void BindCheck(RenderTreeBuilder builder, int sequence, bool value, Action<bool> set)
    {
        // Same pattern as BindText but on the checked attribute, which the binder fills from the
        // checkbox's boolean change value.
        builder.AddAttribute(sequence, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("checked");
    }

    private void BindInt(RenderTreeBuilder builder, int sequence, int value, Action<int> set)
    {
        // Formats and parses with the invariant culture, so the number text round-trips the same
        // whatever the current culture is.
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
    }

    private void BindNullableInt(RenderTreeBuilder builder, int sequence, int? value, Action<int?> set)
    {
        // The nullable binder turns an empty box into null, which is how an SLA minutes field can
        // be cleared.
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, set, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
    }

    private static void Option(RenderTreeBuilder builder, int sequence, object? value, string? text)
    {
        // Takes three sequence numbers: element, value and text. A non-string value such as an int
        // DepartmentId is rendered as its string form, which is what the bound selects compare
        // against.
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>A checkbox with its label in a form-check block; takes nine sequence numbers.</summary>
    private void CheckBox(RenderTreeBuilder builder, int sequence, string divClass, string id, string label, bool value, Action<bool> set)
    {
        // Uses sequence through sequence+8; BindCheck takes +6 and +7. The id and label are
        // inserted into raw markup as written, so they must be plain text without HTML characters;
        // every caller passes fixed strings.
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", divClass);
        builder.OpenElement(sequence + 2, "input");
        builder.AddAttribute(sequence + 3, "class", "form-check-input");
        builder.AddAttribute(sequence + 4, "type", "checkbox");
        builder.AddAttribute(sequence + 5, "id", id);
        BindCheck(builder, sequence + 6, value, set);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 8, $"<label class=\"form-check-label\" for=\"{id}\">{label}</label>");
        builder.CloseElement();
    }

    /// <summary>One auto-assignment method radio with its label; takes ten sequence numbers.</summary>
    private void MethodRadio(RenderTreeBuilder builder, int sequence, string divClass, string id, bool isChecked, Action select, string label)
    {
        // All radios share the name "aaMethod", so the browser keeps only one checked. The checked
        // state is one-way from isChecked, and onchange just runs select, which sets the method;
        // the radio's own value is never read.
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", divClass);
        builder.OpenElement(sequence + 2, "input");
        builder.AddAttribute(sequence + 3, "class", "form-check-input");
        builder.AddAttribute(sequence + 4, "type", "radio");
        builder.AddAttribute(sequence + 5, "name", "aaMethod");
        builder.AddAttribute(sequence + 6, "id", id);
        builder.AddAttribute(sequence + 7, "checked", isChecked);
        builder.AddAttribute(sequence + 8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, select));
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 9, $"<label class=\"form-check-label\" for=\"{id}\">{label}</label>");
        builder.CloseElement();
    }

    /// <summary>A table cell with a minutes box of an SLA policy; takes nine sequence numbers.</summary>
    private void MinutesCell(RenderTreeBuilder builder, int sequence, string ariaLabel, int? value, Action<int?> set)
    {
        // The min of 1 is only a browser hint: the binder stores whatever parses, and an empty box
        // stores null.
        builder.OpenElement(sequence, "td");
        builder.OpenElement(sequence + 1, "input");
        builder.AddAttribute(sequence + 2, "type", "number");
        builder.AddAttribute(sequence + 3, "class", "form-control form-control-sm");
        builder.AddAttribute(sequence + 4, "style", "width: 100px;");
        builder.AddAttribute(sequence + 5, "min", "1");
        builder.AddAttribute(sequence + 6, "aria-label", ariaLabel);
        BindNullableInt(builder, sequence + 7, value, set);
        builder.CloseElement();
        builder.CloseElement();
    }

    // ---------- rules ----------

    private RenderFragment RulesTab() => builder =>
    {
        // Shown first on the tab so the plan notice appears above the rules whatever the editor
        // state.
        builder.OpenComponent<PlanLockedPanel>(0);
        builder.AddComponentParameter(1, "Feature", "automation_rules");
        builder.AddComponentParameter(2, "Detail", "The rules below are kept but do not run. You can still read them, switch them off or delete them.");
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<p class=\"text-muted\" style=\"font-size: .85rem; max-width: 820px;\">"
            + "When something happens to a conversation and its conditions hold - all of them, or any of a group you mark \"any of\" - the rule's actions run in order. Rules for the "
            + "same event run top to bottom, and each sees what the ones above it changed. A rule never re-triggers itself, and a "
            + "chain of rules triggering each other stops after three steps - both are shown in the run log.</p>");

        // While a rule is being edited, the editor replaces the "New rule" button and the template
        // picker, but the rules table still renders beneath it.
        if (_editing != null)
        {
            builder.AddContent(4, RuleEditor(_editing));
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex gap-2 mb-3");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn btn-success btn-sm");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, NewRule));
            builder.AddContent(10, "+ New rule");
            builder.CloseElement();
            // With no templates loaded (or a failed template load) the picker is omitted and only
            // the new-rule button remains.
            if (_templates.Count > 0)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "dropdown");
                builder.OpenElement(13, "select");
                builder.AddAttribute(14, "class", "form-select form-select-sm");
                builder.AddAttribute(15, "style", "width: 260px;");
                // The value stays the empty placeholder. Picking a template calls FromTemplate,
                // which sets _editing and so removes this select on the next render.
                builder.AddAttribute(16, "value", "");
                builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => FromTemplate(e.Value?.ToString())));
                builder.AddAttribute(18, "aria-label", "Start from a template");
                Option(builder, 19, "", "Start from a template...");
                foreach (var t in _templates)
                {
                    // All template options share sequence 22 through 24, the same three numbers
                    // Option uses for each item.
                    Option(builder, 22, t.Key, t.Name);
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Either case returns early, so nothing below is drawn until rules have loaded and at
        // least one exists.
        if (_rules == null)
        {
            builder.AddMarkupContent(25, SpinnerMarkup);
            return;
        }
        if (_rules.Count == 0)
        {
            builder.AddMarkupContent(26, "<div class=\"card\"><div class=\"empty-state\"><h2 class=\"h5\">No rules yet</h2><p>Start with a template - the out-of-hours auto-reply is a good first rule.</p></div></div>");
            return;
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "card");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "card-body p-0 table-responsive position-relative");
        builder.OpenElement(31, "table");
        builder.AddAttribute(32, "class", "table table-hover mb-0");
        builder.AddAttribute(33, "style", "font-size: .85rem;");
        builder.AddMarkupContent(34, "<thead><tr><th style=\"width: 70px;\">Order</th><th>Rule</th><th>When</th><th>If</th><th>Then</th><th style=\"width: 90px;\">Enabled</th><th style=\"width: 130px;\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>");
        builder.OpenElement(35, "tbody");
        // Rows keep the server's order, which is the run order shown by the Order column.
        foreach (var r in _rules)
        {
            builder.OpenElement(36, "tr");
            // A disabled rule's row is greyed but still editable.
            builder.AddAttribute(37, "class", r.Enabled ? "" : "text-muted");

            builder.OpenElement(38, "td");
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "btn btn-link btn-sm p-0");
            builder.AddAttribute(41, "title", "Move up");
            // Compared by reference with the list ends, so the first row cannot move up and the
            // last cannot move down. A false disabled value is left out of the markup, enabling
            // the button.
            builder.AddAttribute(42, "disabled", _busy || r == _rules.First());
            // Each lambda captures its own row, so the click moves that rule.
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create(this, () => MoveAsync(r, -1)));
            builder.AddContent(44, "↑");
            builder.CloseElement();
            builder.AddMarkupContent(45, " ");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "btn btn-link btn-sm p-0 ms-1");
            builder.AddAttribute(48, "title", "Move down");
            builder.AddAttribute(49, "disabled", _busy || r == _rules.Last());
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create(this, () => MoveAsync(r, +1)));
            builder.AddContent(51, "↓");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(52, "td");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "style", "font-weight: 600;");
            builder.AddContent(55, r.Name);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(r.Description))
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "text-muted");
                builder.AddAttribute(58, "style", "font-size: .75rem;");
                builder.AddContent(59, r.Description);
                builder.CloseElement();
            }
            if (r.OncePerConversation)
            {
                builder.AddMarkupContent(60, "<span class=\"badge bg-light text-dark border\" style=\"font-size: .65rem;\">once per conversation</span>");
            }
            if (r.AdminOnly)
            {
                builder.AddMarkupContent(61, "<span class=\"badge bg-warning text-dark\" style=\"font-size: .65rem;\">admin only</span>");
            }
            builder.CloseElement();

            builder.OpenElement(62, "td");
            builder.AddContent(63, AutomationText.EventLabel(r.EventName));
            builder.CloseElement();

            builder.OpenElement(64, "td");
            // A valueless marker attribute; it carries no data.
            builder.AddAttribute(65, "data-rule-conditions");
            // Shows the saved grouping in words, for example "(A or B) AND C"; see
            // DescribeConditions.
            builder.AddContent(66, DescribeConditions(r));
            builder.CloseElement();

            builder.OpenElement(67, "td");
            // One short description per action, in the rule's action order.
            builder.AddContent(68, string.Join(", ", r.Actions.Select(DescribeAction)));
            builder.CloseElement();

            builder.OpenElement(69, "td");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "form-check form-switch mb-0");
            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "class", "form-check-input");
            builder.AddAttribute(74, "type", "checkbox");
            // The switch is one-way: a click does not flip a local value but saves at once through
            // ToggleAsync and reloads the list, which then sets checked.
            builder.AddAttribute(75, "checked", r.Enabled);
            builder.AddAttribute(76, "disabled", _busy || !r.CanEdit);
            // Checkbox change events carry a boolean value; null falls back to false.
            builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleAsync(r, (bool)(e.Value ?? false))));
            builder.AddAttribute(78, "aria-label", "Enabled");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(79, "td");
            builder.AddAttribute(80, "class", "text-end");
            // Rules the user may not edit get no Edit or Delete buttons, and their switch is
            // disabled above.
            if (r.CanEdit)
            {
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create(this, () => Edit(r)));
                builder.AddContent(84, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(85, " ");
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "class", "btn btn-sm btn-outline-danger ms-1");
                builder.AddAttribute(88, "onclick", EventCallback.Factory.Create(this, () => DeleteAsync(r)));
                builder.AddAttribute(89, "disabled", _busy);
                builder.AddContent(90, "Delete");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Edits the detached copy in _editing directly; nothing reaches the server until Save. The
    /// header says "Edit rule" only when RuleId is above zero, which NewRule and FromTemplate leave
    /// at its default.
    /// </summary>
    private RenderFragment RuleEditor(AutomationRuleInfo rule) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddAttribute(2, "style", "border-color: #0d0d0d;");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-header py-2");
        builder.OpenElement(5, "h2");
        builder.AddAttribute(6, "class", "h6 mb-0 fw-bold");
        builder.AddAttribute(7, "style", "font-size: .9rem;");
        builder.AddContent(8, rule.RuleId > 0 ? "Edit rule" : "New rule");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body");
        builder.AddAttribute(11, "style", "font-size: .85rem;");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "row g-2 mb-2");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "col-md-4");
        builder.AddMarkupContent(16, "<label for=\"automation-name\" class=\"form-label mb-1\">Name</label>");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "id", "automation-name");
        builder.AddAttribute(19, "class", "form-control form-control-sm");
        builder.AddAttribute(20, "maxlength", "100");
        builder.AddAttribute(21, "aria-label", "Rule name");
        // Binds straight onto the copy; the maxlength of 100 is only a browser limit.
        BindText(builder, 22, rule.Name, v => rule.Name = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "col-md-5");
        builder.AddMarkupContent(26, "<label for=\"automation-description-optional\" class=\"form-label mb-1\">Description (optional)</label>");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "id", "automation-description-optional");
        builder.AddAttribute(29, "class", "form-control form-control-sm");
        builder.AddAttribute(30, "maxlength", "300");
        builder.AddAttribute(31, "aria-label", "Rule description");
        BindText(builder, 32, rule.Description, v => rule.Description = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col-md-3");
        builder.AddMarkupContent(36, "<label for=\"automation-when\" class=\"form-label mb-1\">When</label>");
        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "id", "automation-when");
        builder.AddAttribute(39, "class", "form-select form-select-sm");
        builder.AddAttribute(40, "aria-label", "Event");
        // Bindings are added before the option children because a render-tree element's attributes
        // must come before its content.
        BindText(builder, 41, rule.EventName, v => rule.EventName = v);
        foreach (var e in AutomationText.Events)
        {
            Option(builder, 43, e.Name, e.Label);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "d-flex gap-3 mb-3");
        // The two checkboxes take sequence blocks 48–56 and 57–65, matching the nine numbers
        // CheckBox uses.
        CheckBox(builder, 48, "form-check", "ruleEnabled", "Enabled", rule.Enabled, v => rule.Enabled = v);
        CheckBox(builder, 57, "form-check", "ruleOnce", "At most once per conversation", rule.OncePerConversation, v => rule.OncePerConversation = v);
        builder.CloseElement();

        builder.AddMarkupContent(66, "<h3 class=\"h6\" style=\"font-size: .85rem;\">If</h3>");
        // The rule-level "all/any" picker only appears with two or more groups. With one group the
        // value is kept but has no effect on the description, since a single group has no joiner.
        if (rule.Groups.Count > 1)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "d-flex align-items-center gap-2 mb-2");
            builder.AddAttribute(69, "data-group-match");
            builder.AddMarkupContent(70, "<span>Match</span>");
            builder.OpenElement(71, "select");
            builder.AddAttribute(72, "class", "form-select form-select-sm");
            builder.AddAttribute(73, "style", "width: auto;");
            builder.AddAttribute(74, "aria-label", "How the groups combine");
            BindText(builder, 75, rule.Match, v => rule.Match = v);
            Option(builder, 77, "all", "all");
            Option(builder, 80, "any", "any");
            builder.CloseElement();
            builder.AddMarkupContent(83, "<span>of these groups</span>");
            builder.CloseElement();
        }
        for (var g = 0; g < rule.Groups.Count; g++)
        {
            var group = rule.Groups[g];
            if (g > 0)
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "text-center text-muted fw-semibold my-1");
                builder.AddAttribute(86, "style", "font-size: .75rem;");
                builder.AddAttribute(87, "data-group-joiner");
                // Uses the same rule: "any" gives OR, anything else gives AND, as
                // DescribeConditions does.
                builder.AddContent(88, rule.Match == "any" ? "OR" : "AND");
                builder.CloseElement();
            }
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "border rounded p-2 mb-2 condition-group");
            builder.AddAttribute(91, "style", "background: #fafafa;");
            builder.AddAttribute(92, "data-condition-group", g);
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "d-flex flex-wrap align-items-center gap-2 mb-2");
            builder.OpenElement(95, "select");
            builder.AddAttribute(96, "class", "form-select form-select-sm");
            builder.AddAttribute(97, "style", "width: auto;");
            builder.AddAttribute(98, "aria-label", "How this group's conditions combine");
            builder.AddAttribute(99, "data-group-mode");
            // Each group's own match, chosen independently of the rule's match between groups.
            BindText(builder, 100, group.Match, v => group.Match = v);
            Option(builder, 102, "all", "All of");
            Option(builder, 105, "any", "Any of");
            builder.CloseElement();
            builder.AddMarkupContent(108, "<span class=\"text-muted\">these conditions</span>");
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "type", "button");
            builder.AddAttribute(111, "class", "btn btn-link btn-sm text-danger p-0 ms-auto");
            // The removal runs on click, after rendering, so it does not disturb the loop.
            // Removing the last group leaves the rule with no conditions, which the hint below
            // explains.
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create(this, () => rule.Groups.Remove(group)));
            builder.AddContent(113, "remove group");
            builder.CloseElement();
            builder.CloseElement();
            foreach (var c in group.Conditions)
            {
                // Each row is its own fragment, so its sequence numbers do not clash with the
                // group's.
                builder.AddContent(114, ConditionRow(group, c));
            }
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "type", "button");
            builder.AddAttribute(117, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create(this, () => AddCondition(group)));
            // The limit counts conditions across all groups, so once the rule holds 20 the add
            // button is off in every group.
            builder.AddAttribute(119, "disabled", ConditionCount(rule) >= 20);
            builder.AddAttribute(120, "data-add-condition");
            builder.AddContent(121, "+ Condition");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "mb-3");
        builder.OpenElement(124, "button");
        builder.AddAttribute(125, "type", "button");
        builder.AddAttribute(126, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create(this, () => AddGroup(rule)));
        // Also stops at 10 groups, whatever the condition count.
        builder.AddAttribute(128, "disabled", ConditionCount(rule) >= 20 || rule.Groups.Count >= 10);
        builder.AddAttribute(129, "data-add-group");
        // With no groups the button reads "+ Condition", because AddGroup creates a group that
        // already holds one condition.
        builder.AddContent(130, "+ " + (rule.Groups.Count == 0 ? "Condition" : "Group"));
        builder.CloseElement();
        if (rule.Groups.Count == 0)
        {
            builder.AddMarkupContent(131, "<span class=\"text-muted ms-2\" style=\"font-size: .78rem;\">No conditions: the rule runs on every such event.</span>");
        }
        else
        {
            builder.AddMarkupContent(132, "<span class=\"text-muted ms-2\" style=\"font-size: .78rem;\">A group is a block of conditions matched all or any; add another group to combine blocks (for example \"refund OR invoice\" AND \"priority is high\").</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(133, "<h3 class=\"h6\" style=\"font-size: .85rem;\">Then</h3>");
        // The editor gets the rule's own Actions list, so whatever it changes in that list is what
        // SaveRuleAsync sends. AllowedTypes comes from RuleActionTypes, which hides the admin-only
        // actions from other users.
        builder.OpenComponent<ActionListEditor>(134);
        builder.AddComponentParameter(135, "Actions", rule.Actions);
        builder.AddComponentParameter(136, "AllowedTypes", RuleActionTypes);
        builder.AddComponentParameter(137, "Labels", _labels);
        builder.AddComponentParameter(138, "Agents", _agents);
        builder.AddComponentParameter(139, "Departments", _departments);
        builder.AddComponentParameter(140, "Canned", _canned);
        builder.AddComponentParameter(141, "AiClassifyStatus", _aiClassify);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "card-footer d-flex gap-2");
        builder.OpenElement(144, "button");
        builder.AddAttribute(145, "class", "btn btn-success btn-sm");
        // Disabled while busy, and RunAsync drops repeat clicks anyway.
        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create(this, SaveRuleAsync));
        builder.AddAttribute(147, "disabled", _busy);
        builder.AddContent(148, _busy ? "Saving..." : "Save rule");
        builder.CloseElement();
        builder.OpenElement(149, "button");
        builder.AddAttribute(150, "class", "btn btn-outline-secondary btn-sm");
        // Dropping the copy discards every edit; the rule in _rules is untouched because Edit
        // worked on a copy.
        builder.AddAttribute(151, "onclick", EventCallback.Factory.Create(this, () => _editing = null));
        builder.AddContent(152, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>One condition: which thing, how it is compared, which value. The value control follows the field - a status
    /// dropdown for "status", a picker for department, a yes/no for inside or outside opening hours, a free box (comma separated
    /// for keywords) for the rest.</summary>
    private RenderFragment ConditionRow(RuleConditionGroupModel group, RuleConditionModel c) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-wrap gap-2 align-items-center mb-2 condition-row");
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "class", "form-select form-select-sm");
        builder.AddAttribute(4, "style", "width: 180px;");
        // The field select is not bound: a one-way value plus ChangeField, so switching field also
        // resets the operator, key and value together.
        builder.AddAttribute(5, "value", c.Field);
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeField(c, e.Value?.ToString())));
        builder.AddAttribute(7, "aria-label", "Condition");
        foreach (var f in AutomationText.Conditions)
        {
            Option(builder, 8, f.Name, f.Label);
        }
        builder.CloseElement();
        builder.OpenElement(11, "select");
        builder.AddAttribute(12, "class", "form-select form-select-sm");
        builder.AddAttribute(13, "style", "width: 150px;");
        builder.AddAttribute(14, "aria-label", "Operator");
        BindText(builder, 15, c.Operator, v => c.Operator = v);
        // Operators come from the current field's entry. First throws if the field is not listed
        // in AutomationText.Conditions, so every field a condition carries has to appear there.
        foreach (var op in AutomationText.Conditions.First(f => f.Name == c.Field).Operators)
        {
            Option(builder, 17, op, AutomationText.Operator(op));
        }
        builder.CloseElement();
        // Attribute conditions also need the attribute's key, entered before the value box.
        if (c.Field is "contact_attribute" or "company_attribute")
        {
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "class", "form-control form-control-sm");
            builder.AddAttribute(22, "style", "width: 140px;");
            builder.AddAttribute(23, "maxlength", "40");
            builder.AddAttribute(24, "placeholder", "attribute key");
            builder.AddAttribute(25, "aria-label", "Attribute key");
            BindText(builder, 26, c.Key, v => c.Key = v);
            builder.CloseElement();
        }
        // Fields with a fixed set of values get a select; every other field falls through to a
        // free text box.
        switch (c.Field)
        {
            case "status":
                builder.OpenElement(28, "select");
                builder.AddAttribute(29, "class", "form-select form-select-sm");
                builder.AddAttribute(30, "style", "width: 160px;");
                builder.AddAttribute(31, "aria-label", "Status value");
                BindText(builder, 32, c.Value, v => c.Value = v);
                foreach (var s in ConversationUi.Statuses)
                {
                    Option(builder, 34, s, ConversationUi.StatusLabel(s));
                }
                builder.CloseElement();
                break;
            case "priority":
                builder.OpenElement(37, "select");
                builder.AddAttribute(38, "class", "form-select form-select-sm");
                builder.AddAttribute(39, "style", "width: 160px;");
                builder.AddAttribute(40, "aria-label", "Priority value");
                BindText(builder, 41, c.Value, v => c.Value = v);
                foreach (var p in ConversationUi.Priorities)
                {
                    Option(builder, 43, p, ConversationUi.PriorityLabel(p));
                }
                builder.CloseElement();
                break;
            case "department":
                builder.OpenElement(46, "select");
                builder.AddAttribute(47, "class", "form-select form-select-sm");
                builder.AddAttribute(48, "style", "width: 200px;");
                builder.AddAttribute(49, "aria-label", "Department value");
                BindText(builder, 50, c.Value, v => c.Value = v);
                // "0" stands for no department, matching ChangeField's default and the "none" text
                // in DescribeCondition.
                Option(builder, 52, "0", "No department");
                foreach (var d in _departments)
                {
                    Option(builder, 55, d.DepartmentId, d.DepartmentName);
                }
                builder.CloseElement();
                break;
            case "label":
                builder.OpenElement(58, "select");
                builder.AddAttribute(59, "class", "form-select form-select-sm");
                builder.AddAttribute(60, "style", "width: 200px;");
                builder.AddAttribute(61, "aria-label", "Label value");
                BindText(builder, 62, c.Value, v => c.Value = v);
                Option(builder, 64, "", "Choose a label...");
                foreach (var l in _labels)
                {
                    // Labels are matched by name, so the name is both the value and the text.
                    Option(builder, 67, l.Name, l.Name);
                }
                builder.CloseElement();
                break;
            case "business_hours":
                builder.OpenElement(70, "select");
                builder.AddAttribute(71, "class", "form-select form-select-sm");
                builder.AddAttribute(72, "style", "width: 200px;");
                builder.AddAttribute(73, "aria-label", "Business hours value");
                BindText(builder, 74, c.Value, v => c.Value = v);
                Option(builder, 76, "in", "inside opening hours");
                Option(builder, 79, "out", "outside opening hours");
                builder.CloseElement();
                break;
            default:
                builder.OpenElement(82, "input");
                builder.AddAttribute(83, "class", "form-control form-control-sm flex-grow-1");
                builder.AddAttribute(84, "style", "min-width: 200px;");
                builder.AddAttribute(85, "maxlength", "400");
                // The placeholder follows the field, with "value" for any field not named here.
                builder.AddAttribute(86, "placeholder", c.Field == "message" ? "words, separated by commas" : c.Field == "email_domain" ? "example.com" : c.Field == "browser_language" ? "en" : "value");
                builder.AddAttribute(87, "aria-label", "Condition value");
                BindText(builder, 88, c.Value, v => c.Value = v);
                builder.CloseElement();
                break;
        }
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "type", "button");
        builder.AddAttribute(92, "class", "btn btn-link btn-sm text-danger p-0 ms-auto");
        // Removes this condition by reference from its own group; an emptied group stays until
        // removed and is skipped by DescribeConditions.
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create(this, () => group.Conditions.Remove(c)));
        builder.AddContent(94, "remove");
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Status "open" is also ChangeField's default for that field, so a new condition and a field
    /// switched back to status look the same.
    /// </summary>
    private static RuleConditionModel NewCondition() => new() { Field = "status", Operator = "is", Value = "open" };

    private static void AddCondition(RuleConditionGroupModel group) => group.Conditions.Add(NewCondition());

    /// <summary>
    /// New groups are never empty: they start with one default condition.
    /// </summary>
    private static void AddGroup(AutomationRuleInfo rule) => rule.Groups.Add(new RuleConditionGroupModel { Conditions = { NewCondition() } });

    /// <summary>Conditions across every group.</summary>
    private static int ConditionCount(AutomationRuleInfo rule) => rule.Groups.Sum(g => g.Conditions.Count);

    /// <summary>The rule's conditions as editable copies of its groups, or of its flat list (as one "all" group)
    /// when it has no groups.</summary>
    private static List<RuleConditionGroupModel> GroupsOf(AutomationRuleInfo r)
    {
        // Groups win when present; otherwise a flat list becomes one "all" group, and no
        // conditions at all give an empty list. For example, a rule with no groups and conditions
        // [A, B] yields one group "all" holding copies of A and B.
        var source = r.Groups.Count > 0
            ? r.Groups
            : r.Conditions.Count > 0 ? [new RuleConditionGroupModel { Match = "all", Conditions = r.Conditions }] : [];
        // The match is narrowed to "any" or "all", so a missing or unknown value reads as "all".
        // Conditions are copied one by one, so editing the result never changes the source rule.
        return source.Select(g => new RuleConditionGroupModel
        {
            Match = g.Match == "any" ? "any" : "all",
            Conditions = g.Conditions.Select(c => new RuleConditionModel { Field = c.Field, Operator = c.Operator, Key = c.Key, Value = c.Value }).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Groups are joined by " OR " or " AND " from the rule's match, and the conditions inside a
    /// group by " or " or " and " from the group's match. Empty groups are skipped, and none left
    /// gives "always".
    /// </summary>
    private string DescribeConditions(AutomationRuleInfo r)
    {
        var groups = GroupsOf(r).Where(g => g.Conditions.Count > 0).ToList();
        if (groups.Count == 0) return "always";
        return string.Join(r.Match == "any" ? " OR " : " AND ", groups.Select(g =>
        {
            var parts = string.Join(g.Match == "any" ? " or " : " and ", g.Conditions.Select(DescribeCondition));
            // Parentheses only when there is more than one group and this group has more than one
            // condition. For example, group one "any" {A, B} and group two {C} with rule match
            // "all" give "(A or B) AND C", while a single group {A, B} gives "A and B".
            return groups.Count > 1 && g.Conditions.Count > 1 ? $"({parts})" : parts;
        }));
    }

    /// <summary>Switches a condition to another field and resets its operator, key and value to that field's defaults.</summary>
    private static void ChangeField(RuleConditionModel c, string? field)
    {
        // A null field keeps the current one, which still resets the operator, key and value
        // below.
        c.Field = field ?? c.Field;
        // The first operator listed for the field becomes the default; First throws if the field
        // is not listed.
        c.Operator = AutomationText.Conditions.First(f => f.Name == c.Field).Operators[0];
        c.Key = null;
        // These defaults match entries of the pickers in ConditionRow, such as "0" for no
        // department and "out" for outside opening hours; free text fields start empty.
        c.Value = c.Field switch
        {
            "status" => "open",
            "priority" => "none",
            "department" => "0",
            "business_hours" => "out",
            _ => null,
        };
    }

    /// <summary>
    /// Builds "subject operator value". For example, a department condition with value "3" and no
    /// loaded department 3 ends in "#3", and value "0" ends in "none".
    /// </summary>
    private string DescribeCondition(RuleConditionModel c)
    {
        // Departments are matched by comparing their id as text with the stored value.
        var value = c.Field switch
        {
            "department" => c.Value == "0"
                ? "none"
                : _departments.FirstOrDefault(d => d.DepartmentId.ToString() == c.Value)?.DepartmentName ?? "#" + c.Value,
            "business_hours" => c.Value == "in" ? "inside opening hours" : "outside opening hours",
            _ => "'" + c.Value + "'",
        };
        // Attribute conditions name their key instead of the field label, as in "contact plan".
        var subject = c.Field switch
        {
            "contact_attribute" => "contact " + c.Key,
            "company_attribute" => "company " + c.Key,
            _ => AutomationText.ConditionLabel(c.Field).ToLowerInvariant(),
        };
        // Business-hours conditions skip the subject and operator and read just "inside opening
        // hours" or "outside opening hours".
        return c.Field == "business_hours" ? value : $"{subject} {AutomationText.Operator(c.Operator)} {value}";
    }

    private static string DescribeAction(RuleActionModel a)
    {
        // The label drops " (admin)" and is lowercased to sit inside the sentence.
        var label = AutomationText.ActionLabel(a.Type).Replace(" (admin)", "").ToLowerInvariant();
        // These two types show only their label, without the value.
        if (a.Type is "send_message" or "add_note") return label;
        if (a.Type == "ai_classify")
        {
            var options = AiClassifyOptions.Parse(a.Extra);
            // Confidence is a fraction shown as a rounded percentage, so MinConfidence 0.754 shows
            // as "at least 75% sure". Value "suggest" reads "suggests"; any other value reads
            // "sets".
            return $"AI {(a.Value == "suggest" ? "suggests" : "sets")} {string.Join(", ", options.Outputs)} (at least {Math.Round(options.MinConfidence * 100d)}% sure)";
        }
        // Other actions append their value after a colon when one is set.
        return string.IsNullOrEmpty(a.Value) ? label : label + ": " + a.Value;
    }

    private void NewRule()
    {
        // New rules start enabled on conversation_created with one add_label action, so the editor
        // never opens with an empty action list.
        _editing = new AutomationRuleInfo
        {
            Name = "",
            EventName = "conversation_created",
            Enabled = true,
            Actions = [new RuleActionModel { Type = "add_label" }],
        };
    }

    private void FromTemplate(string? key)
    {
        // The placeholder option has an empty key that matches no template, so picking it does
        // nothing.
        var template = _templates.FirstOrDefault(x => x.Key == key);
        if (template == null) return;
        // Template conditions are a flat list, so GroupsOf turns them into one "all" group, or no
        // group when the template has none. Actions are copied so editing never changes the loaded
        // template.
        _editing = new AutomationRuleInfo
        {
            Name = template.Name,
            Description = template.Description,
            EventName = template.EventName,
            OncePerConversation = template.OncePerConversation,
            Enabled = true,
            Match = "all",
            Groups = GroupsOf(new AutomationRuleInfo
            {
                Conditions = template.Conditions.Select(c => new RuleConditionModel { Field = c.Field, Operator = c.Operator, Key = c.Key, Value = c.Value }).ToList(),
            }),
            Actions = template.Actions.Select(a => new RuleActionModel { Type = a.Type, Value = a.Value, Extra = a.Extra }).ToList(),
        };
    }

    /// <summary>
    /// Copies the rule so Cancel can drop changes. RuleId is kept, so the save updates this rule
    /// rather than creating one. A rule stored with only a flat condition list is converted to
    /// groups here, and the group form is what gets saved.
    /// </summary>
    private void Edit(AutomationRuleInfo r)
    {
        _editing = new AutomationRuleInfo
        {
            RuleId = r.RuleId,
            Name = r.Name,
            Description = r.Description,
            EventName = r.EventName,
            Enabled = r.Enabled,
            OncePerConversation = r.OncePerConversation,
            Match = r.Match == "any" ? "any" : "all",
            Groups = GroupsOf(r),
            Actions = r.Actions.Select(a => new RuleActionModel { Type = a.Type, Value = a.Value, Extra = a.Extra }).ToList(),
        };
    }

    /// <summary>
    /// _editing is not null here because Save only renders inside the editor. If the save call
    /// throws, the editor stays open with the error; on success it closes and the list is reloaded.
    /// </summary>
    private Task SaveRuleAsync() => RunAsync(async () =>
    {
        await Api.SaveAutomationRuleAsync(_editing!);
        _editing = null;
        _rules = await Api.GetAutomationRulesAsync();
    }, "Rule saved.");

    /// <summary>
    /// The banner text is chosen when the toggle is made, so it names the state that was requested.
    /// </summary>
    private Task ToggleAsync(AutomationRuleInfo r, bool enabled) => RunAsync(async () =>
    {
        await Api.SetAutomationRuleEnabledAsync(r.RuleId, enabled);
        _rules = await Api.GetAutomationRulesAsync();
    }, enabled ? $"'{r.Name}' enabled." : $"'{r.Name}' disabled.");

    /// <summary>
    /// Asks through the browser's confirm dialog first; Cancel returns before RunAsync, so the
    /// banners stay as they were.
    /// </summary>
    private async Task DeleteAsync(AutomationRuleInfo r)
    {
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete the rule '{r.Name}'?")) return;
        await RunAsync(async () =>
        {
            await Api.DeleteAutomationRuleAsync(r.RuleId);
            _rules = await Api.GetAutomationRulesAsync();
        }, "Rule deleted.");
    }

    /// <summary>Swaps a rule with its neighbour and saves the whole order.</summary>
    private Task MoveAsync(AutomationRuleInfo r, int delta) => RunAsync(async () =>
    {
        // Works on ids in the current order and sends the whole list. For example, ids [4, 7, 9]
        // with rule 7 moved up give from 1 and to 0, and [7, 4, 9] is sent.
        var ids = _rules!.Select(x => x.RuleId).ToList();
        var from = ids.IndexOf(r.RuleId);
        var to = from + delta;
        if (to < 0 || to >= ids.Count) return;
        (ids[from], ids[to]) = (ids[to], ids[from]);
        // The server's reply replaces _rules, so the table shows the order it actually stored.
        _rules = await Api.ReorderAutomationRulesAsync(ids);
    }, "Order saved.");

    // ---------- auto-assignment ----------

    /// <summary>The three-state "use the default / always / never" department switch (null/true/false).</summary>
    private static void SetDepartmentAuto(AssignmentDepartment d, string? value) => d.AutoAssign = value switch
    {
        "on" => true,
        "off" => false,
        _ => null,
    };

    /// <summary>
    /// These run from the radio change handler and do nothing while the config is not loaded.
    /// </summary>
    private void UseRoundRobin() { if (_assignment != null) _assignment.Method = "round_robin"; }
    private void UseBalanced() { if (_assignment != null) _assignment.Method = "balanced"; }

    /// <summary>
    /// Refresh reloads the whole tab, replacing unsaved edits on it with server data.
    /// </summary>
    private Task RefreshAssignmentAsync() => SelectTabAsync("assignment");
    private Task RefreshLogAsync() => SelectTabAsync("log");

    /// <summary>
    /// Every control binds straight onto _assignment; nothing is stored until Save, which sends the
    /// whole object.
    /// </summary>
    private RenderFragment AssignmentTab() => builder =>
    {
        if (_assignment == null)
        {
            builder.AddMarkupContent(0, SpinnerMarkup);
            return;
        }
        // The lambdas capture cfg, so they keep editing this object even if _assignment is
        // replaced before they fire.
        var cfg = _assignment;

        builder.OpenComponent<PlanLockedPanel>(1);
        builder.AddComponentParameter(2, "Feature", "auto_assignment");
        builder.AddComponentParameter(3, "Detail", "Waiting visitors are accepted by hand; the switches below are kept but hand nothing out.");
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row g-3");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-lg-6");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card");
        builder.AddMarkupContent(10, "<div class=\"card-header py-2\"><strong>Hand out waiting visitors automatically</strong></div>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card-body");
        builder.AddAttribute(13, "style", "font-size: .85rem;");
        // Uses sequence 14 through 22, so the next element starts at 23; the radios below take
        // 24–33 and 34–43.
        CheckBox(builder, 14, "form-check form-switch mb-3", "aaEnabled", "Auto-assign incoming chats (all departments unless set below)", cfg.Enabled, v => cfg.Enabled = v);
        builder.AddMarkupContent(23, "<label class=\"form-label mb-1\">Who gets the next chat</label>");
        MethodRadio(builder, 24, "form-check", "aaRr", cfg.Method == "round_robin", UseRoundRobin, "Round robin - whoever was offered a chat longest ago");
        MethodRadio(builder, 34, "form-check mb-3", "aaBal", cfg.Method == "balanced", UseBalanced, "Balanced - whoever has the fewest chats open");
        builder.AddMarkupContent(44, "<label class=\"form-label mb-1\" for=\"aaTeam\">Offer chats to</label>");
        builder.OpenElement(45, "select");
        builder.AddAttribute(46, "id", "aaTeam");
        builder.AddAttribute(47, "class", "form-select form-select-sm mb-1");
        builder.AddAttribute(48, "style", "max-width: 320px;");
        builder.AddAttribute(49, "data-aa-default-team");
        // No team is the empty option; a team is shown by its id as text.
        builder.AddAttribute(50, "value", cfg.DefaultTeamId?.ToString() ?? "");
        // Any text that does not parse as a number, including the empty option, sets the team to
        // null.
        builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => cfg.DefaultTeamId = int.TryParse(e.Value?.ToString(), out var v) ? v : null));
        Option(builder, 52, "", "The department's agents (everyone when it has none)");
        foreach (var t in cfg.Teams)
        {
            // For example, a team named Sales with 3 members and no icon reads "Team: Sales (3)".
            Option(builder, 55, t.TeamId, $"Team: {(string.IsNullOrEmpty(t.Icon) ? "" : t.Icon + " ")}{t.Name} ({t.Members})");
        }
        builder.CloseElement();
        builder.AddMarkupContent(58, "<div class=\"form-text mb-3\">A team picks from its members only, and the conversation is handed to that team. Departments below can choose their own.</div>");
        builder.AddMarkupContent(59, "<label class=\"form-label mb-1\" for=\"aaTimeout\">If the agent has not joined within (seconds)</label>");
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "id", "aaTimeout");
        builder.AddAttribute(62, "type", "number");
        builder.AddAttribute(63, "class", "form-control form-control-sm mb-1");
        builder.AddAttribute(64, "style", "width: 120px;");
        builder.AddAttribute(65, "min", "10");
        builder.AddAttribute(66, "max", "300");
        // The 10 to 300 range is only enforced by the browser; the binder stores any whole number
        // typed in.
        BindInt(builder, 67, cfg.OfferTimeoutSeconds, v => cfg.OfferTimeoutSeconds = v);
        builder.CloseElement();
        builder.AddMarkupContent(69, "<div class=\"form-text mb-3\">...the visitor goes back to the front of the queue and the next agent is tried.</div>");
        builder.OpenElement(70, "p");
        builder.AddAttribute(71, "class", "text-muted mb-0");
        builder.AddAttribute(72, "style", "font-size: .78rem;");
        // A global capacity of 0 is shown as "no limit".
        builder.AddContent(73, "Only agents who are Online (not away, busy or appearing offline), have Live Chat or the desktop app open, and are below "
            + "their chat limit are chosen. The limit is the global \"max concurrent sessions\" ("
            + (cfg.GlobalCapacity != 0 ? cfg.GlobalCapacity.ToString() : "no limit")
            + ") unless an agent has their own on the Agents page. Agents can still accept from the queue by hand.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "col-lg-6");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "card mb-3");
        builder.AddMarkupContent(78, "<div class=\"card-header py-2\"><strong>Per department</strong></div>");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "card-body p-0");
        // With no departments the table is replaced by a note, and the main switch covers every
        // chat.
        if (cfg.Departments.Count == 0)
        {
            builder.AddMarkupContent(81, "<p class=\"text-muted p-3 mb-0\" style=\"font-size: .85rem;\">No departments. The switch on the left applies to every chat.</p>");
        }
        else
        {
            builder.OpenElement(82, "table");
            builder.AddAttribute(83, "class", "table mb-0");
            builder.AddAttribute(84, "style", "font-size: .85rem;");
            builder.OpenElement(85, "tbody");
            foreach (var d in cfg.Departments)
            {
                builder.OpenElement(86, "tr");
                builder.OpenElement(87, "td");
                builder.AddContent(88, d.Name);
                builder.CloseElement();
                builder.OpenElement(89, "td");
                builder.AddAttribute(90, "style", "width: 220px;");
                builder.OpenElement(91, "select");
                builder.AddAttribute(92, "class", "form-select form-select-sm");
                // The three-state value maps null to "", true to "on" and false to "off", the
                // inverse of SetDepartmentAuto.
                builder.AddAttribute(93, "value", d.AutoAssign == null ? "" : d.AutoAssign.Value ? "on" : "off");
                builder.AddAttribute(94, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDepartmentAuto(d, e.Value?.ToString())));
                builder.AddAttribute(95, "aria-label", "Auto-assign for " + d.Name);
                Option(builder, 96, "", "Follow the main switch");
                Option(builder, 99, "on", "Always auto-assign");
                Option(builder, 102, "off", "Never auto-assign");
                builder.CloseElement();
                // The per-department team picker only appears when at least one team exists.
                if (cfg.Teams.Count > 0)
                {
                    builder.OpenElement(105, "select");
                    builder.AddAttribute(106, "class", "form-select form-select-sm mt-1");
                    builder.AddAttribute(107, "value", d.TeamId?.ToString() ?? "");
                    builder.AddAttribute(108, "data-aa-dept-team", d.DepartmentId);
                    // Same parsing as the default team: the empty option gives null.
                    builder.AddAttribute(109, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => d.TeamId = int.TryParse(e.Value?.ToString(), out var v) ? v : null));
                    builder.AddAttribute(110, "aria-label", "Team for " + d.Name);
                    Option(builder, 111, "", "Offer as the main setting says");
                    foreach (var t in cfg.Teams)
                    {
                        Option(builder, 114, t.TeamId, "Team: " + t.Name);
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "card");
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "card-header py-2 d-flex justify-content-between");
        builder.AddMarkupContent(121, "<strong>Agents right now</strong>");
        builder.OpenElement(122, "button");
        builder.AddAttribute(123, "class", "btn btn-link btn-sm p-0");
        // This also reloads the whole config, so unsaved switches are lost along with refreshing
        // the agent list.
        builder.AddAttribute(124, "onclick", EventCallback.Factory.Create(this, RefreshAssignmentAsync));
        builder.AddContent(125, "refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "card-body p-0");
        if (cfg.Agents.Count == 0)
        {
            builder.AddMarkupContent(128, "<p class=\"text-muted p-3 mb-0\" style=\"font-size: .85rem;\">No agent is signed in.</p>");
        }
        else
        {
            builder.OpenElement(129, "table");
            builder.AddAttribute(130, "class", "table mb-0");
            builder.AddAttribute(131, "style", "font-size: .85rem;");
            builder.AddMarkupContent(132, "<thead><tr><th>Agent</th><th>Chats</th><th>Gets chats?</th></tr></thead>");
            builder.OpenElement(133, "tbody");
            foreach (var ag in cfg.Agents)
            {
                builder.OpenElement(134, "tr");
                builder.OpenElement(135, "td");
                // Falls back to the agent id when no display name is set.
                builder.AddContent(136, ag.DisplayName ?? ag.AgentId);
                builder.CloseElement();
                builder.OpenElement(137, "td");
                // A capacity of 0 is shown as "no limit", as with the global value.
                builder.AddContent(138, $"{ag.ActiveChats} / {(ag.Capacity != 0 ? ag.Capacity.ToString() : "no limit")}");
                builder.CloseElement();
                builder.OpenElement(139, "td");
                if (ag.Available)
                {
                    builder.AddMarkupContent(140, "<span class=\"badge bg-success\">yes</span>");
                }
                else
                {
                    builder.OpenElement(141, "span");
                    builder.AddAttribute(142, "class", "text-muted");
                    // Unavailable agents show the reason text as given.
                    builder.AddContent(143, "no - " + ag.Reason);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "mt-3");
        builder.OpenElement(146, "button");
        builder.AddAttribute(147, "class", "btn btn-success btn-sm");
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create(this, SaveAssignmentAsync));
        builder.AddAttribute(149, "disabled", _busy);
        builder.AddContent(150, _busy ? "Saving..." : "Save auto-assignment");
        builder.CloseElement();
        builder.CloseElement();
    };

    private Task SaveAssignmentAsync() => RunAsync(async () =>
    {
        // The saved config comes back from the server and replaces the edited one, so the form
        // shows what was stored.
        _assignment = await Api.SaveAssignmentConfigAsync(_assignment!);
    }, "Auto-assignment saved.");

    // ---------- SLA policies ----------

    private void AddPolicy()
    {
        // Guards the button click before the policies have loaded.
        if (_sla == null) return;
        // The first policy is named "Standard", later ones by position: with two policies the new
        // one is "Policy 3". Resolution defaults to 1440 minutes, that is 24 hours.
        _sla.Policies.Add(new SlaPolicyModel
        {
            Name = _sla.Policies.Count == 0 ? "Standard" : $"Policy {_sla.Policies.Count + 1}",
            FirstResponseMinutes = 15,
            NextResponseMinutes = 30,
            ResolutionMinutes = 1440,
        });
    }

    /// <summary>
    /// Policies are edited in place inside _sla and sent as one list on Save; the row order is the
    /// list order.
    /// </summary>
    private RenderFragment SlaTab() => builder =>
    {
        if (_sla == null)
        {
            builder.AddMarkupContent(0, SpinnerMarkup);
            return;
        }

        builder.OpenComponent<PlanLockedPanel>(1);
        builder.AddComponentParameter(2, "Feature", "advanced_sla");
        builder.AddComponentParameter(3, "Detail", "The first-response target on the Settings page and the SLA panel on the Dashboard stay free; the policies below are kept but not applied, and no breach alerts are sent.");
        builder.CloseComponent();

        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "text-muted");
        builder.AddAttribute(6, "style", "font-size: .85rem; max-width: 820px;");
        builder.AddMarkupContent(7, "Each conversation follows the first policy whose department and priority match. <strong>First response</strong> counts from the "
            + "start of the conversation to the first agent reply; <strong>next response</strong> from each visitor message left unanswered "
            + "after that; <strong>resolution</strong> from the start until it is resolved. A missed target marks the conversation \"SLA missed\" "
            + "in the list, notifies its assignee and sends an <code>SLA_BREACHED</code> webhook.\n");
        // The note sits inside the same paragraph, after the explanation.
        if (!_sla.OperatingHoursConfigured)
        {
            builder.AddMarkupContent(8, "<span>No operating hours are set (Settings), so \"business hours only\" counts every hour.</span>");
        }
        builder.CloseElement();

        // Shown only when no policies exist and a legacy value is set; the pattern binds the
        // non-null minutes into legacy.
        if (_sla.Policies.Count == 0 && _sla.LegacyFirstResponseMinutes is { } legacy)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert alert-info py-2");
            builder.AddAttribute(11, "style", "font-size: .85rem;");
            builder.AddContent(12, $"No policies yet: the Settings page's first-response target ({legacy} min, business hours) applies to every conversation.");
            builder.CloseElement();
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card-body p-0");
        builder.OpenElement(17, "table");
        builder.AddAttribute(18, "class", "table mb-0");
        builder.AddAttribute(19, "style", "font-size: .85rem;");
        builder.AddMarkupContent(20, "<thead><tr><th>Name</th><th>Department</th><th>Priority</th><th>First response (min)</th><th>Next response (min)</th><th>Resolution (min)</th><th>Business hours only</th><th></th></tr></thead>");
        builder.OpenElement(21, "tbody");
        foreach (var p in _sla.Policies)
        {
            builder.OpenElement(22, "tr");
            builder.AddAttribute(23, "class", "sla-row");

            builder.OpenElement(24, "td");
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "class", "form-control form-control-sm");
            builder.AddAttribute(27, "maxlength", "100");
            builder.AddAttribute(28, "aria-label", "Policy name");
            BindText(builder, 29, p.Name, v => p.Name = v);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "td");
            builder.OpenElement(32, "select");
            builder.AddAttribute(33, "class", "form-select form-select-sm");
            builder.AddAttribute(34, "style", "min-width: 140px;");
            // An empty value stands for "Any"; a number selects the department with that id.
            builder.AddAttribute(35, "value", p.DepartmentId?.ToString() ?? "");
            // Text that does not parse, including the "Any" option, stores null.
            builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => p.DepartmentId = int.TryParse(e.Value?.ToString(), out var v) ? v : null));
            builder.AddAttribute(37, "aria-label", "Policy department");
            Option(builder, 38, "", "Any");
            foreach (var d in _departments)
            {
                Option(builder, 41, d.DepartmentId, d.DepartmentName);
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(44, "td");
            builder.OpenElement(45, "select");
            builder.AddAttribute(46, "class", "form-select form-select-sm");
            builder.AddAttribute(47, "style", "min-width: 110px;");
            builder.AddAttribute(48, "value", p.Priority ?? "");
            // The "Any" option stores null instead of an empty string.
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => p.Priority = string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value!.ToString()));
            builder.AddAttribute(50, "aria-label", "Policy priority");
            Option(builder, 51, "", "Any");
            foreach (var pr in ConversationUi.Priorities)
            {
                Option(builder, 54, pr, ConversationUi.PriorityLabel(pr));
            }
            builder.CloseElement();
            builder.CloseElement();

            // The three cells take sequence blocks 57, 66 and 75, nine numbers each, so the
            // checkbox cell starts at 84.
            MinutesCell(builder, 57, "First response minutes", p.FirstResponseMinutes, v => p.FirstResponseMinutes = v);
            MinutesCell(builder, 66, "Next response minutes", p.NextResponseMinutes, v => p.NextResponseMinutes = v);
            MinutesCell(builder, 75, "Resolution minutes", p.ResolutionMinutes, v => p.ResolutionMinutes = v);

            builder.OpenElement(84, "td");
            builder.AddAttribute(85, "class", "text-center");
            builder.OpenElement(86, "input");
            builder.AddAttribute(87, "type", "checkbox");
            builder.AddAttribute(88, "class", "form-check-input");
            builder.AddAttribute(89, "aria-label", "Business hours only");
            BindCheck(builder, 90, p.BusinessHoursOnly, v => p.BusinessHoursOnly = v);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(92, "td");
            builder.AddAttribute(93, "class", "text-end");
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "class", "btn btn-link btn-sm text-danger p-0");
            // Removal only changes the local list; it takes effect on the server after Save.
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create(this, () => _sla!.Policies.Remove(p)));
            builder.AddContent(97, "remove");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        // The placeholder row spans all eight columns of the header.
        if (_sla.Policies.Count == 0)
        {
            builder.AddMarkupContent(98, "<tr><td colspan=\"8\" class=\"text-muted text-center py-3\">No policies.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "card-footer d-flex gap-2");
        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create(this, AddPolicy));
        // Adding stops at 20 policies.
        builder.AddAttribute(104, "disabled", _sla.Policies.Count >= 20);
        builder.AddContent(105, "+ Policy");
        builder.CloseElement();
        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "class", "btn btn-success btn-sm ms-auto");
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create(this, SaveSlaAsync));
        builder.AddAttribute(109, "disabled", _busy);
        builder.AddContent(110, _busy ? "Saving..." : "Save policies");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    private Task SaveSlaAsync() => RunAsync(async () =>
    {
        // The server's reply replaces _sla, so ids and values shown afterwards are the stored
        // ones.
        _sla = await Api.SaveSlaPoliciesAsync(_sla!.Policies);
    }, "SLA policies saved.");

    // ---------- conversation attributes ----------

    private sealed class AttrRow
    {
        /// <summary>
        /// Key and label stay non-null, which SaveAttributesAsync relies on when it trims them.
        /// </summary>
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// New rows start as text fields.
        /// </summary>
        public string Type { get; set; } = "text";
        /// <summary>
        /// Options as one comma-separated string; only used for the "list" type.
        /// </summary>
        public string OptionsText { get; set; } = "";
        public bool Required { get; set; }
    }

    /// <summary>
    /// Rows are edited in place in _attrRows; nothing reaches the server until Save sends every
    /// row.
    /// </summary>
    private RenderFragment AttributesTab() => builder =>
    {
        if (_attrRows == null)
        {
            builder.AddMarkupContent(0, SpinnerMarkup);
            return;
        }
        builder.AddMarkupContent(1, "<p class=\"text-muted\" style=\"font-size: .85rem; max-width: 820px;\">"
            + "Fields an agent fills in on each conversation - a reason for contact, a ticket number. Tick \"required\" and an agent cannot "
            + "resolve a conversation until it is filled: the dashboard asks for it, and the API refuses with the list of what is missing. "
            + "Automation rules and chats that simply end are not held up.</p>");
        builder.OpenComponent<PlanLockedPanel>(2);
        builder.AddComponentParameter(3, "Feature", "required_attributes");
        builder.AddComponentParameter(4, "Detail", "Attributes themselves are free; the 'required' ticks are kept but nobody is stopped from resolving.");
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-body p-0");
        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "table mb-0");
        builder.AddAttribute(11, "style", "font-size: .85rem;");
        builder.AddMarkupContent(12, "<thead><tr><th style=\"width: 170px;\">Key</th><th>Label</th><th style=\"width: 130px;\">Type</th><th>List options (comma-separated)</th><th style=\"width: 110px;\">Required to resolve</th><th style=\"width: 70px;\"></th></tr></thead>");
        builder.OpenElement(13, "tbody");
        foreach (var r in _attrRows)
        {
            builder.OpenElement(14, "tr");
            builder.AddAttribute(15, "class", "attr-row");

            builder.OpenElement(16, "td");
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "class", "form-control form-control-sm");
            builder.AddAttribute(19, "maxlength", "40");
            builder.AddAttribute(20, "placeholder", "e.g. reason");
            builder.AddAttribute(21, "aria-label", "Attribute key");
            // The binders for these string fields assert non-null because text inputs post a
            // string.
            BindText(builder, 22, r.Key, v => r.Key = v!);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "td");
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "class", "form-control form-control-sm");
            builder.AddAttribute(27, "maxlength", "60");
            builder.AddAttribute(28, "placeholder", "e.g. Reason for contact");
            builder.AddAttribute(29, "aria-label", "Attribute label");
            BindText(builder, 30, r.Label, v => r.Label = v!);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.OpenElement(33, "select");
            builder.AddAttribute(34, "class", "form-select form-select-sm");
            builder.AddAttribute(35, "aria-label", "Attribute type");
            BindText(builder, 36, r.Type, v => r.Type = v!);
            Option(builder, 38, "text", "Text");
            Option(builder, 41, "number", "Number");
            Option(builder, 44, "date", "Date");
            Option(builder, 47, "list", "List");
            Option(builder, 50, "checkbox", "Checkbox");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(53, "td");
            // The options box only shows for the list type. Switching the type away keeps the
            // text, but SaveAttributesAsync sends no options unless the type is "list".
            if (r.Type == "list")
            {
                builder.OpenElement(54, "input");
                builder.AddAttribute(55, "class", "form-control form-control-sm");
                builder.AddAttribute(56, "placeholder", "Bug, Billing, Question");
                builder.AddAttribute(57, "aria-label", "List options");
                BindText(builder, 58, r.OptionsText, v => r.OptionsText = v!);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(60, "td");
            builder.AddAttribute(61, "class", "text-center");
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "type", "checkbox");
            builder.AddAttribute(64, "class", "form-check-input");
            builder.AddAttribute(65, "aria-label", "Required to resolve");
            BindCheck(builder, 66, r.Required, v => r.Required = v);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(68, "td");
            builder.AddAttribute(69, "class", "text-end");
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", "btn btn-link btn-sm text-danger p-0");
            // Removes the row by reference; it is dropped on the server only after Save.
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create(this, () => _attrRows.Remove(r)));
            builder.AddContent(73, "remove");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        if (_attrRows.Count == 0)
        {
            builder.AddMarkupContent(74, "<tr><td colspan=\"6\" class=\"text-muted text-center py-3\">No conversation attributes yet.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "card-footer d-flex gap-2");
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "class", "btn btn-outline-secondary btn-sm");
        // New rows start empty with type text; adding stops at 30 rows.
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create(this, () => _attrRows.Add(new AttrRow())));
        builder.AddAttribute(80, "disabled", _attrRows.Count >= 30);
        builder.AddContent(81, "+ Attribute");
        builder.CloseElement();
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "btn btn-success btn-sm ms-auto");
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create(this, SaveAttributesAsync));
        builder.AddAttribute(85, "disabled", _busy);
        builder.AddContent(86, _busy ? "Saving..." : "Save attributes");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Sends all definitions and the required keys together, then rebuilds the rows from the
    /// server's reply.
    /// </summary>
    private Task SaveAttributesAsync() => RunAsync(async () =>
    {
        // Key and label are trimmed, so " reason " is sent as "reason".
        var defs = _attrRows!.Select(r => new ContactAttributeDefinition
        {
            Key = r.Key.Trim(),
            Label = r.Label.Trim(),
            Type = r.Type,
            Options = r.Type == "list"
                ? r.OptionsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : null,
        }).ToList();
        // Required keys are trimmed and lowercased, so a required row keyed "Reason" sends
        // "reason", while its definition keeps "Reason".
        var required = _attrRows.Where(r => r.Required).Select(r => r.Key.Trim().ToLowerInvariant()).ToList();
        var saved = await Api.SaveConversationAttributeDefinitionsAsync(defs, required);
        // Rows are rebuilt the same way as on tab load; Required is an exact match of the saved
        // key in saved.Required.
        _attrRows = saved.Attributes.Select(d => new AttrRow
        {
            Key = d.Key,
            Label = d.Label,
            Type = d.Type,
            OptionsText = string.Join(", ", d.Options ?? []),
            Required = saved.Required.Contains(d.Key),
        }).ToList();
    }, "Conversation attributes saved.");

    /// <summary>
    /// Badge colour for a run outcome; any outcome other than the three named ones gets the neutral
    /// grey.
    /// </summary>
    private static string OutcomeClass(string outcome) => outcome switch
    {
        "applied" => "bg-success",
        "partial" => "bg-warning text-dark",
        "failed" => "bg-danger",
        _ => "bg-secondary",
    };

    // ---------- run log ----------

    private RenderFragment LogTab() => builder =>
    {
        // Until the first log load succeeds only the spinner is drawn.
        if (_runs == null)
        {
            builder.AddMarkupContent(0, SpinnerMarkup);
            return;
        }
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "card");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-header py-2 d-flex justify-content-between");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "text-muted fs-sm");
        // The count is whatever the last load returned, not a fixed size.
        builder.AddContent(7, $"The last {_runs.Count} rule runs");
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn btn-link btn-sm p-0");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, RefreshLogAsync));
        builder.AddContent(11, "refresh");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "card-body p-0");
        // An empty log shows the empty state instead of a table.
        if (_runs.Count == 0)
        {
            builder.AddMarkupContent(14, "<div class=\"empty-state\"><h2 class=\"h5\">Nothing has run yet</h2><p>Runs appear here when a rule matches a conversation.</p></div>");
        }
        else
        {
            builder.OpenElement(15, "table");
            builder.AddAttribute(16, "class", "table table-hover mb-0");
            builder.AddAttribute(17, "style", "font-size: .82rem;");
            builder.AddMarkupContent(18, "<thead><tr><th style=\"width: 150px;\">When</th><th>Rule</th><th>Conversation</th><th>Event</th><th>Outcome</th><th>What happened</th></tr></thead>");
            builder.OpenElement(19, "tbody");
            foreach (var r in _runs)
            {
                builder.OpenElement(20, "tr");
                builder.OpenElement(21, "td");
                builder.AddAttribute(22, "class", "text-muted");
                // The time is converted with ToLocalTime and then printed in the current culture's
                // short date and time pattern ("g").
                builder.AddContent(23, r.At.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.OpenElement(24, "td");
                builder.AddContent(25, r.RuleName);
                builder.CloseElement();
                builder.OpenElement(26, "td");
                builder.OpenElement(27, "a");
                // The link is relative and passes the session id in the open query parameter.
                builder.AddAttribute(28, "href", "sessions?open=" + r.SessionId);
                builder.AddContent(29, "#" + r.SessionId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(30, "td");
                builder.AddContent(31, AutomationText.EventLabel(r.EventName));
                builder.CloseElement();
                builder.OpenElement(32, "td");
                builder.OpenElement(33, "span");
                // The badge class comes from OutcomeClass, and the outcome text is shown as
                // stored.
                builder.AddAttribute(34, "class", "badge " + OutcomeClass(r.Outcome));
                builder.AddContent(35, r.Outcome);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(36, "td");
                builder.AddAttribute(37, "class", "text-muted");
                builder.AddContent(38, r.Details);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    };
}
