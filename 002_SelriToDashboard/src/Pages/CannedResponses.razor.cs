/*
 * Renders a page that lists canned responses and lets the user create, edit and delete them in a
 * modal editor. On start-up it works out admin rights from the current user and then Reload
 * fetches the list through ApiClient. The render method shows an error banner, a spinner or the
 * table depending on _errorMessage and _items. OpenCreate and OpenEdit fill the shared _edit*
 * fields and set _showEditor. SaveAsync reads those fields, chooses create or update by whether
 * _editingId is set, closes the modal and reloads. DeleteAsync asks the browser for confirmation
 * and then removes the row locally without fetching the list again.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Authorize keeps signed-out users off the route. The finer admin check in OnInitializedAsync only
/// changes which controls appear and which list is requested.
/// </summary>
[Authorize]
[Route("/canned-responses")]
public class CannedResponses : ComponentBase
{
    /// <summary>
    /// Used in this page only for the browser confirm dialog in DeleteAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Read once, in OnInitializedAsync, to get the current user's admin flag and permissions.
    /// </summary>
    [Inject] private JwtAuthStateProvider Auth { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Null means loading or failed, and Reload sets it to null before each fetch so the spinner
    /// shows. An empty list shows the empty-state message instead of a table.
    /// </summary>
    private List<CannedResponseInfo>? _items;
    /// <summary>
    /// When non-null this takes priority over the list in rendering. Load, save and delete failures
    /// set it, and only Reload clears it.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// True for admins or holders of the canned.manage permission. It is computed once at start-up
    /// and controls the Delete buttons, the org-wide checkbox and the argument passed to
    /// GetCannedResponsesAsync.
    /// </summary>
    private bool _isAdmin;

    private bool _showEditor;
    /// <summary>
    /// Null means the editor creates a new entry; a value means it updates that id. It also picks
    /// the modal heading.
    /// </summary>
    private int? _editingId;
    private string _editTitle = "";
    private string _editBody = "";
    private string _editShortcut = "";
    /// <summary>
    /// Only admins see the checkbox, but SaveAsync always sends this value. For other users it
    /// keeps what OpenEdit loaded, or false from OpenCreate.
    /// </summary>
    private bool _editOrgWide;

    /// <summary>
    /// The integer first arguments are sequence numbers that Blazor uses to match elements between
    /// renders, so each must stay fixed at its position in the code. Every Open call must be
    /// matched by a Close on the same branch, or later elements nest in the wrong place.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddContent(2, "Canned Responses - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h1 class=\"h3\">Canned Responses</h1>\r\n    ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-success btn-sm");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
        builder.AddMarkupContent(10, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -1px; margin-right: 4px;\"><line x1=\"12\" y1=\"5\" x2=\"12\" y2=\"19\"></line><line x1=\"5\" y1=\"12\" x2=\"19\" y2=\"12\"></line></svg>\r\n        New Response\r\n    ");
        builder.CloseElement();
        builder.CloseElement();

        // An error replaces the table even when _items still holds data. For example, after a
        // failed delete the list is hidden until Retry runs Reload.
        if (_errorMessage is not null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-danger d-flex align-items-center gap-2 mb-3");
            builder.OpenElement(13, "div");
            builder.AddContent(14, _errorMessage);
            builder.AddContent(15, " ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn btn-sm btn-outline-danger ms-2");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            builder.AddContent(19, "Retry");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_items is null)
        {
            builder.AddMarkupContent(20, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div></div>");
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "card");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "card-header py-2 d-flex justify-content-between align-items-center");
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "text-muted fs-sm");
            // With 1 item this reads "1 saved response"; with 3 it reads "3 saved responses"; with
            // 0 it reads "0 saved responses" above the empty-state text.
            builder.AddContent(27, _items.Count);
            builder.AddContent(28, " saved ");
            builder.AddContent(29, _items.Count == 1 ? "response" : "responses");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n            ");
            builder.AddMarkupContent(31, "<span class=\"text-muted fs-sm\" style=\"font-size: .8rem;\">Org-wide entries are visible to all agents.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n        ");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "card-body p-0");
            if (_items.Count == 0)
            {
                builder.AddMarkupContent(35, "<div class=\"empty-state\"><h2 class=\"h5\">No canned responses yet</h2>\r\n                    <p>Create reusable replies to speed up agent typing.</p></div>");
            }
            else
            {
                builder.OpenElement(36, "table");
                builder.AddAttribute(37, "class", "table table-hover mb-0");
                builder.AddMarkupContent(38, "<thead><tr><th>Title</th><th>Shortcut</th><th>Scope</th><th>Updated</th><th style=\"width: 160px;\"></th></tr></thead>\r\n                    ");
                builder.OpenElement(39, "tbody");
                // Each iteration gets its own c, so the Edit and Delete lambdas below bind to
                // their own row rather than the last one.
                foreach (var c in _items)
                {
                    builder.OpenElement(40, "tr");

                    builder.OpenElement(41, "td");
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "style", "font-weight: 500;");
                    builder.AddContent(44, c.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(45, "\r\n                                    ");
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "text-muted text-truncate");
                    builder.AddAttribute(48, "style", "max-width: 480px; font-size: .8rem;");
                    // The full body goes into the title attribute, so text cut off by
                    // text-truncate can still be read on hover.
                    builder.AddAttribute(49, "title", c.Body);
                    builder.AddContent(50, c.Body);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(51, "\r\n                                ");

                    builder.OpenElement(52, "td");
                    // A null or empty shortcut is shown as a muted dash.
                    if (!string.IsNullOrEmpty(c.Shortcut))
                    {
                        builder.OpenElement(53, "code");
                        builder.AddContent(54, c.Shortcut);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(55, "<span class=\"text-muted\">-</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(56, "\r\n                                ");

                    builder.OpenElement(57, "td");
                    // Personal entries show the owning agent's id in a grey badge instead of the
                    // org-wide label.
                    if (c.IsOrgWide)
                    {
                        builder.AddMarkupContent(58, "<span class=\"badge bg-primary\">Org-wide</span>");
                    }
                    else
                    {
                        builder.OpenElement(59, "span");
                        builder.AddAttribute(60, "class", "badge bg-secondary");
                        builder.AddContent(61, c.AgentUserId);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(62, "\r\n                                ");

                    builder.OpenElement(63, "td");
                    builder.AddAttribute(64, "class", "text-muted");
                    // UpdatedAt is converted with ToLocalTime and formatted with the "g" pattern,
                    // which is the current culture's short date plus short time.
                    builder.AddContent(65, c.UpdatedAt.ToLocalTime().ToString("g"));
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\r\n                                ");

                    builder.OpenElement(67, "td");
                    builder.OpenElement(68, "button");
                    builder.AddAttribute(69, "class", "btn btn-sm btn-outline-secondary me-1");
                    builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(c)));
                    builder.AddContent(71, "Edit");
                    builder.CloseElement();
                    // Every row gets Edit, but Delete appears only for admins.
                    if (_isAdmin)
                    {
                        builder.OpenElement(72, "button");
                        builder.AddAttribute(73, "class", "btn btn-sm btn-outline-danger");
                        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(c.CannedResponseId)));
                        builder.AddContent(75, "Delete");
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
        }

        // The modal is drawn with Bootstrap's show and d-block classes, so whether it appears
        // depends only on _showEditor. The tinted background on the outer div acts as the
        // backdrop.
        if (_showEditor)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "modal show d-block");
            builder.AddAttribute(78, "tabindex", "-1");
            builder.AddAttribute(79, "style", "background: rgba(15,23,42,.5);");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "modal-dialog modal-lg modal-dialog-centered");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "modal-content");

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "modal-header");
            builder.OpenElement(86, "h2");
            builder.AddAttribute(87, "class", "h5 mb-0");
            builder.AddAttribute(88, "style", "font-size: 1rem;");
            builder.AddContent(89, _editingId.HasValue ? "Edit response" : "New response");
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n                    ");
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "btn-close");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\r\n                ");

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "modal-body");

            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "mb-3");
            builder.AddMarkupContent(99, "<label for=\"cannedresponses-title\" class=\"form-label fw-semibold\">Title</label>\r\n                        ");
            builder.OpenElement(100, "input");
            builder.AddAttribute(101, "id", "cannedresponses-title");
            builder.AddAttribute(102, "class", "form-control");
            builder.AddAttribute(103, "placeholder", "e.g. Greeting");
            // The value is formatted from the field, and the onchange binder writes it back.
            // Onchange fires when the field is committed, not on each keystroke, so Save's
            // disabled state refreshes only after the input loses focus.
            builder.AddAttribute(104, "value", BindConverter.FormatValue(_editTitle));
            builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, value => _editTitle = value, _editTitle));
            // Marks value as an attribute the browser changes itself, so the renderer keeps the
            // field and the DOM in step.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                    ");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "mb-3");
            builder.AddMarkupContent(109, "<label for=\"cannedresponses-body\" class=\"form-label fw-semibold\">Body</label>\r\n                        ");
            builder.OpenElement(110, "textarea");
            builder.AddAttribute(111, "id", "cannedresponses-body");
            builder.AddAttribute(112, "class", "form-control");
            builder.AddAttribute(113, "rows", "6");
            builder.AddAttribute(114, "placeholder", "Hi! Thanks for reaching out...");
            builder.AddAttribute(115, "value", BindConverter.FormatValue(_editBody));
            builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, value => _editBody = value, _editBody));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n                    ");

            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "mb-3");
            builder.AddMarkupContent(120, "<label for=\"cannedresponses-shortcut-optional\" class=\"form-label fw-semibold\">Shortcut <span class=\"text-muted fw-normal\">(optional)</span></label>\r\n                        ");
            builder.OpenElement(121, "input");
            builder.AddAttribute(122, "id", "cannedresponses-shortcut-optional");
            builder.AddAttribute(123, "class", "form-control");
            builder.AddAttribute(124, "placeholder", "/greet");
            builder.AddAttribute(125, "style", "font-family: monospace;");
            builder.AddAttribute(126, "value", BindConverter.FormatValue(_editShortcut));
            builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this, value => _editShortcut = value, _editShortcut));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Only admins can change the org-wide scope.
            if (_isAdmin)
            {
                builder.OpenElement(128, "div");
                builder.AddAttribute(129, "class", "form-check");
                builder.OpenElement(130, "input");
                builder.AddAttribute(131, "type", "checkbox");
                builder.AddAttribute(132, "class", "form-check-input");
                builder.AddAttribute(133, "id", "orgWide");
                builder.AddAttribute(134, "checked", BindConverter.FormatValue(_editOrgWide));
                // Binds the checkbox's checked state to the bool field, using the same onchange
                // pattern as the text inputs.
                builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, value => _editOrgWide = value, _editOrgWide));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(136, "\r\n                            ");
                builder.AddMarkupContent(137, "<label for=\"orgWide\" class=\"form-check-label\">Make this response visible to all agents (org-wide)</label>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(138, "\r\n                ");

            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "modal-footer");
            builder.OpenElement(141, "button");
            builder.AddAttribute(142, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            builder.AddContent(144, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(145, "\r\n                    ");
            builder.OpenElement(146, "button");
            builder.AddAttribute(147, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // Save stays disabled until both title and body have non-whitespace text; for example,
            // a title of "  " keeps it disabled. The shortcut field plays no part in this.
            builder.AddAttribute(149, "disabled", string.IsNullOrWhiteSpace(_editTitle) || string.IsNullOrWhiteSpace(_editBody));
            builder.AddMarkupContent(150, "\r\n                        Save\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// _isAdmin must be set before Reload, because Reload passes it to the API.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var u = Auth.CurrentUser;
        // A null user, or null permissions, makes both sides false, so the page falls back to
        // non-admin.
        _isAdmin = u?.IsAdmin == true
                 || (u?.Permissions?.Contains("canned.manage") == true);
        await Reload();
    }

    /// <summary>
    /// Clearing both fields first makes the next render show the spinner during the fetch. Any
    /// exception's message becomes the banner text, and _items stays null.
    /// </summary>
    private async Task Reload()
    {
        _errorMessage = null;
        _items = null;
        try
        {
            // The admin flag goes to the API; what it selects is decided inside ApiClient.
            _items = await Api.GetCannedResponsesAsync(_isAdmin);
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Resets every edit field so values from an earlier edit do not carry into a new entry.
    /// </summary>
    private void OpenCreate()
    {
        _editingId    = null;
        _editTitle    = "";
        _editBody     = "";
        _editShortcut = "";
        _editOrgWide  = false;
        _showEditor   = true;
    }

    /// <summary>
    /// The row's values are copied into the edit fields, so typing in the modal does not change the
    /// table until a save and reload. A null shortcut becomes "" for the text input.
    /// </summary>
    private void OpenEdit(CannedResponseInfo c)
    {
        _editingId    = c.CannedResponseId;
        _editTitle    = c.Title;
        _editBody     = c.Body;
        _editShortcut = c.Shortcut ?? "";
        _editOrgWide  = c.IsOrgWide;
        _showEditor   = true;
    }

    /// <summary>
    /// Cancelling just hides the modal. The edit fields are left as they are, and the next
    /// OpenCreate or OpenEdit overwrites them.
    /// </summary>
    private void CloseEditor() => _showEditor = false;

    private async Task SaveAsync()
    {
        try
        {
            // A blank shortcut is sent as null; otherwise it is trimmed, so "  /greet " becomes
            // "/greet". Title and body are sent as typed.
            var shortcut = string.IsNullOrWhiteSpace(_editShortcut) ? null : _editShortcut.Trim();
            // The pattern match both tests for an id and extracts it for the update call.
            if (_editingId is int id)
                await Api.UpdateCannedResponseAsync(id, _editTitle, _editBody, shortcut, _editOrgWide);
            else
                await Api.CreateCannedResponseAsync(_editTitle, _editBody, shortcut, _editOrgWide);
            // The modal closes and the list reloads only after the API call succeeds. On failure
            // the modal stays open with its inputs, and the error banner replaces the list behind
            // it.
            _showEditor = false;
            await Reload();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Deletes the entry only after the user confirms. Success is reflected by filtering the cached
    /// list rather than fetching it again.
    /// </summary>
    private async Task DeleteAsync(int id)
    {
        // Calls the browser's window.confirm through JS interop; false, meaning Cancel, ends the
        // method before any API call.
        var confirmed = await JS.InvokeAsync<bool>("confirm", "Delete this canned response?");
        if (!confirmed) return;

        try
        {
            await Api.DeleteCannedResponseAsync(id);
            // Removes the deleted id from the local list. If the list was never loaded it stays
            // null.
            _items = _items?.Where(x => x.CannedResponseId != id).ToList();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }
}
