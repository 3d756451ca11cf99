/*
 * Renders an editable list of rule actions by building the render tree by hand. Each
 * RuleActionModel in the caller's Actions list becomes one row: a type dropdown, a control that
 * depends on the type, and a remove button, with an add button after the last row. Every control
 * writes straight into its row's model object, and add and remove change the caller's list in
 * place, so the parent sees edits without any callback. A type change goes through ChangeType,
 * which seeds or clears Value and Extra. The ai_classify type is handed to a nested
 * AiClassifyEditor that edits the same model object.
 */
using System.Globalization;
using System.Linq;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Shared;

/// <summary>
/// Editor for the action half of automation rules (macros and bot rules): pick an action and
/// supply its value through a per-action control (agent/department/label picker, select,
/// message template, canned response, webhook URL, email), then remove.
/// </summary>
public class ActionListEditor : ComponentBase
{
    /// <summary>
    /// Owned by the parent and changed in place: Add appends to it, each row's remove button
    /// deletes from it, and every row's controls write into the model objects it holds.
    /// </summary>
    [Parameter] public List<RuleActionModel> Actions { get; set; } = new();
    /// <summary>
    /// Limits which entries of AutomationText.Actions appear in each row's type dropdown and
    /// chooses Add's default type. Add calls First() when add_label is not allowed, so an empty
    /// collection makes that click throw InvalidOperationException.
    /// </summary>
    [Parameter] public IReadOnlyCollection<string> AllowedTypes { get; set; } = AutomationText.MacroActionKeys;
    /// <summary>
    /// Label names feed both the add_label/remove_label picker and the nested AiClassifyEditor.
    /// </summary>
    [Parameter] public List<LabelInfo> Labels { get; set; } = new();
    /// <summary>
    /// Each agent's LoginName is stored in the action's Value; NickName is only used for display.
    /// </summary>
    [Parameter] public List<AgentInfo> Agents { get; set; } = new();
    /// <summary>
    /// Each department's DepartmentId is stored in the action's Value; the name is only shown.
    /// </summary>
    [Parameter] public List<DepartmentInfo> Departments { get; set; } = new();
    /// <summary>
    /// CannedResponseId is stored as the Value; a non-null AgentUserId marks a response as personal
    /// in the option text.
    /// </summary>
    [Parameter] public List<CannedResponseInfo> Canned { get; set; } = new();
    /// <summary>
    /// Configuration status of the account's AI provider, passed on to the AI Classify editor.
    /// </summary>
    [Parameter] public AiClassifyStatusInfo? AiClassifyStatus { get; set; }

    /// <summary>
    /// Sequence numbers are fixed constants tied to each call site and reused on every loop pass,
    /// which lets the renderer line up a row's elements across renders. A number added here must be
    /// unique among the call sites and must not change between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The foreach variable is new on each pass, so every lambda below captures its own row's
        // model rather than the last one.
        foreach (var a in Actions)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-wrap gap-2 align-items-start mb-2 action-row");

            builder.OpenElement(2, "select");
            builder.AddAttribute(3, "class", "form-select form-select-sm");
            builder.AddAttribute(4, "style", "width: auto; min-width: 210px; max-width: 100%;");
            // The select shows a.Type only when an option with that key is rendered. A type
            // outside AllowedTypes has no matching option, so the browser shows whichever option
            // it falls back to.
            builder.AddAttribute(5, "value", a.Type);
            // A null event value leaves the type unchanged inside ChangeType, but Value and Extra
            // are still reset.
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeType(a, e.Value?.ToString())));
            builder.AddAttribute(7, "aria-label", "Action");
            // Options keep the order of AutomationText.Actions and are filtered on the tuple's
            // Name element, the same element deconstructed as key.
            foreach (var (key, text) in AutomationText.Actions.Where(x => AllowedTypes.Contains(x.Name)))
            {
                builder.OpenElement(8, "option");
                builder.AddAttribute(9, "value", key);
                builder.AddContent(10, text);
                builder.CloseElement();
            }
            builder.CloseElement();

            // A type with no case below gets only the type dropdown and the remove button, so any
            // Value it already holds stays unedited.
            switch (a.Type)
            {
                case "assign_agent":
                    builder.OpenElement(11, "select");
                    builder.AddAttribute(12, "class", "form-select form-select-sm");
                    builder.AddAttribute(13, "style", "width: 200px;");
                    builder.AddAttribute(14, "aria-label", "Agent");
                    // Rendering the value with FormatValue, writing it back through CreateBinder
                    // and calling SetUpdatesAttributeName("value") together give two-way binding.
                    // The last call tells the renderer that the change event updates the DOM
                    // value, so it stays in step with a.Value.
                    builder.AddAttribute(15, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(17, "option");
                    // The placeholder option has an empty value and shows while a.Value is null or
                    // matches no agent.
                    builder.AddAttribute(18, "value");
                    builder.AddContent(19, "Choose an agent...");
                    builder.CloseElement();
                    foreach (var agent in Agents)
                    {
                        builder.OpenElement(20, "option");
                        builder.AddAttribute(21, "value", agent.LoginName);
                        // A nickname is shown with the login in parentheses, for example "Support
                        // Lead (lead1)"; a blank or whitespace nickname shows the login alone.
                        builder.AddContent(22, string.IsNullOrWhiteSpace(agent.NickName)
                            ? agent.LoginName
                            : agent.NickName + " (" + agent.LoginName + ")");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case "assign_department":
                    builder.OpenElement(23, "select");
                    builder.AddAttribute(24, "class", "form-select form-select-sm");
                    builder.AddAttribute(25, "style", "width: 200px;");
                    builder.AddAttribute(26, "aria-label", "Department");
                    builder.AddAttribute(27, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(29, "option");
                    builder.AddAttribute(30, "value");
                    builder.AddContent(31, "Choose a department...");
                    builder.CloseElement();
                    foreach (var department in Departments)
                    {
                        builder.OpenElement(32, "option");
                        builder.AddAttribute(33, "value", department.DepartmentId);
                        builder.AddContent(34, department.DepartmentName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case "add_label":
                case "remove_label":
                    builder.OpenElement(35, "select");
                    builder.AddAttribute(36, "class", "form-select form-select-sm");
                    builder.AddAttribute(37, "style", "width: 200px;");
                    builder.AddAttribute(38, "aria-label", "Label");
                    builder.AddAttribute(39, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(41, "option");
                    builder.AddAttribute(42, "value");
                    builder.AddContent(43, "Choose a label...");
                    builder.CloseElement();
                    foreach (var label in Labels)
                    {
                        builder.OpenElement(44, "option");
                        // Name is both the stored value and the visible text, so labels are
                        // identified by name.
                        builder.AddAttribute(45, "value", label.Name);
                        builder.AddContent(46, label.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                // There is no placeholder option here. ChangeType seeds "high" so a row switched
                // to this type starts with a value instead of null.
                case "set_priority":
                    builder.OpenElement(47, "select");
                    builder.AddAttribute(48, "class", "form-select form-select-sm");
                    builder.AddAttribute(49, "style", "width: 140px;");
                    builder.AddAttribute(50, "aria-label", "Priority");
                    builder.AddAttribute(51, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var priority in ConversationUi.Priorities)
                    {
                        builder.OpenElement(53, "option");
                        builder.AddAttribute(54, "value", priority);
                        builder.AddContent(55, ConversationUi.PriorityLabel(priority));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case "set_status":
                    builder.OpenElement(56, "select");
                    builder.AddAttribute(57, "class", "form-select form-select-sm");
                    builder.AddAttribute(58, "style", "width: 140px;");
                    builder.AddAttribute(59, "aria-label", "Status");
                    builder.AddAttribute(60, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var status in ConversationUi.Statuses)
                    {
                        builder.OpenElement(62, "option");
                        builder.AddAttribute(63, "value", status);
                        builder.AddContent(64, ConversationUi.StatusLabel(status));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    // The minutes field appears only while the chosen status is "snoozed". The
                    // change binder re-renders the component, so picking snoozed makes it appear
                    // at once, and picking another status hides it again. Extra is kept when it is
                    // hidden.
                    if (a.Value == "snoozed")
                    {
                        builder.OpenElement(65, "input");
                        builder.AddAttribute(66, "type", "number");
                        builder.AddAttribute(67, "class", "form-control form-control-sm");
                        builder.AddAttribute(68, "style", "width: 120px;");
                        builder.AddAttribute(69, "min", "1");
                        builder.AddAttribute(70, "placeholder", "minutes");
                        builder.AddAttribute(71, "aria-label", "Snooze minutes");
                        // Invariant culture keeps the minutes value independent of the user's
                        // locale in both directions. The min="1" attribute is only a browser hint;
                        // nothing in this component checks the range.
                        builder.AddAttribute(72, "value", BindConverter.FormatValue(a.Extra, CultureInfo.InvariantCulture));
                        builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Extra = v, a.Extra, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        // Static markup with no binding, so a plain markup frame is enough.
                        builder.AddMarkupContent(75, "<span class=\"text-muted align-self-center\" style=\"font-size: .75rem;\">minutes</span>");
                    }
                    break;

                case "send_message":
                case "add_note":
                    builder.OpenElement(76, "textarea");
                    builder.AddAttribute(77, "class", "form-control form-control-sm flex-grow-1");
                    builder.AddAttribute(78, "rows", "2");
                    builder.AddAttribute(79, "style", "min-width: 260px;");
                    // Notes allow 4000 characters and messages 2000. This is enforced only by the
                    // browser's maxlength.
                    builder.AddAttribute(80, "maxlength", a.Type == "add_note" ? 4000 : 2000);
                    // The message placeholder names the tokens {name}, {email} and
                    // {conversation_id}; notes get a plain prompt.
                    builder.AddAttribute(81, "placeholder", a.Type == "add_note"
                        ? "Private note text"
                        : "Message - {name}, {email} and {conversation_id} are filled in");
                    builder.AddAttribute(82, "aria-label", "Text");
                    builder.AddAttribute(83, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    break;

                case "send_canned_response":
                    builder.OpenElement(85, "select");
                    builder.AddAttribute(86, "class", "form-select form-select-sm");
                    builder.AddAttribute(87, "style", "width: 240px;");
                    builder.AddAttribute(88, "aria-label", "Canned response");
                    builder.AddAttribute(89, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(91, "option");
                    builder.AddAttribute(92, "value");
                    builder.AddContent(93, "Choose a canned response...");
                    builder.CloseElement();
                    foreach (var canned in Canned)
                    {
                        builder.OpenElement(94, "option");
                        builder.AddAttribute(95, "value", canned.CannedResponseId);
                        builder.AddContent(96, canned.Title);
                        builder.AddContent(97, " ");
                        // A personal response reads, for example, "Refund (personal)". A shared
                        // one ends with the separator space and an empty string.
                        builder.AddContent(98, canned.AgentUserId == null ? "" : "(personal)");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                case "send_webhook":
                    builder.OpenElement(99, "input");
                    builder.AddAttribute(100, "class", "form-control form-control-sm flex-grow-1");
                    builder.AddAttribute(101, "style", "min-width: 260px;");
                    // This is a plain text input, not type="url", so the browser does no URL
                    // format check; only the 2048-character length is limited here.
                    builder.AddAttribute(102, "maxlength", "2048");
                    builder.AddAttribute(103, "placeholder", "https://example.com/hook");
                    builder.AddAttribute(104, "aria-label", "Webhook URL");
                    builder.AddAttribute(105, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    break;

                case "send_email":
                    builder.OpenElement(107, "input");
                    // Value holds the email address and Extra holds the optional body text entered
                    // in the second input.
                    builder.AddAttribute(108, "type", "email");
                    builder.AddAttribute(109, "class", "form-control form-control-sm");
                    builder.AddAttribute(110, "style", "width: 220px;");
                    builder.AddAttribute(111, "placeholder", "team@example.com");
                    builder.AddAttribute(112, "aria-label", "Email address");
                    builder.AddAttribute(113, "value", BindConverter.FormatValue(a.Value));
                    builder.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Value = v, a.Value));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.OpenElement(116, "input");
                    builder.AddAttribute(117, "class", "form-control form-control-sm flex-grow-1");
                    builder.AddAttribute(118, "style", "min-width: 200px;");
                    builder.AddAttribute(119, "maxlength", "2000");
                    builder.AddAttribute(120, "placeholder", "Optional text for the email");
                    builder.AddAttribute(121, "aria-label", "Email text");
                    builder.AddAttribute(122, "value", BindConverter.FormatValue(a.Extra));
                    builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, v => a.Extra = v, a.Extra));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    break;

                case "ai_classify":
                    // The nested editor gets this same model object and the shared Labels list, so
                    // its edits land directly in the row. ChangeType seeds Value with "apply" when
                    // this type is chosen.
                    builder.OpenComponent<AiClassifyEditor>(124);
                    builder.AddComponentParameter(125, "Action", a);
                    builder.AddComponentParameter(126, "Labels", Labels);
                    builder.AddComponentParameter(127, "Status", AiClassifyStatus);
                    builder.CloseComponent();
                    break;
            }

            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "type", "button");
            builder.AddAttribute(130, "class", "btn btn-link btn-sm text-danger p-0 ms-auto");
            // Removal runs on a later click, not while this loop is enumerating. The callback is
            // created on this component, so the list is re-rendered without the removed row.
            builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Actions.Remove(a); }));
            builder.AddAttribute(132, "aria-label", "Remove this action");
            builder.AddContent(133, "remove");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "type", "button");
        builder.AddAttribute(136, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        // Twenty rows is the ceiling only through this disabled button; rows supplied by the
        // parent beyond that are still rendered.
        builder.AddAttribute(138, "disabled", Actions.Count >= 20);
        builder.AddContent(139, "+ Action");
        builder.CloseElement();
    }

    /// <summary>
    /// Adds a row with add_label as the default type when it is allowed, otherwise the first
    /// allowed key. ChangeType is not called, so Value and Extra stay null even if the fallback is
    /// set_priority or set_status, which ChangeType would seed.
    /// </summary>
    private void Add()
    {
        Actions.Add(new RuleActionModel
        {
            Type = AllowedTypes.Contains("add_label") ? "add_label" : AllowedTypes.First(),
        });
    }

    /// <summary>
    /// Applies a new type and resets the row's data so nothing from the old type's control carries
    /// over. For example, switching to set_status gives Value "pending" and Extra null, which also
    /// clears any snooze minutes. Switching to send_email gives Value null.
    /// </summary>
    private static void ChangeType(RuleActionModel a, string? type)
    {
        a.Type = type ?? a.Type;
        a.Value = a.Type switch
        {
            "set_priority" => "high",
            "set_status" => "pending",
            "ai_classify" => "apply",
            _ => null,
        };
        // Extra holds snooze minutes for set_status and optional text for send_email. Clearing it
        // keeps one type's extra data from leaking into another.
        a.Extra = null;
    }
}
