/*
 * A Blazor admin page, built by hand with RenderTreeBuilder, that lists conversation labels and
 * lets a user create, edit and delete them through ApiClient. The list loads once on
 * initialisation. Create, save and delete all go through RunAsync, which sets the busy flag,
 * clears the old error, calls the API and then reloads the whole list, so the table shows server
 * state after each successful change. One row at a time can switch into inline edit mode, chosen
 * by _editingId, with its values held in separate edit fields until saved. Errors from any call
 * appear as an alert at the top, and success messages appear in a status line below the list.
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
/// Both attributes apply together, so a user must be signed in and must also satisfy the
/// "perm:labels.manage" policy to reach the page.
/// </summary>
[Authorize]
[Authorize(Policy = "perm:labels.manage")]
[Route("/labels")]
public class Labels : ComponentBase
{
    /// <summary>
    /// Used only to show the browser's confirm dialog before a delete.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Null means the list has not loaded yet, and the spinner shows. If the first load fails, this
    /// stays null, so the spinner stays on screen under the error alert.
    /// </summary>
    private List<LabelInfo>? _labels;
    private string? _errorMessage;
    /// <summary>
    /// Holds the last success message. Each success overwrites it, and nothing here clears it.
    /// </summary>
    private string? _status;
    /// <summary>
    /// True while a RunAsync call is in flight. It disables the Add, Save and Delete buttons so the
    /// user cannot start a second change during one that is still running.
    /// </summary>
    private bool _busy;

    private string _newName = "";
    /// <summary>
    /// Seeds the colour picker. CreateAsync does not reset it, so the next label starts with the
    /// colour last chosen.
    /// </summary>
    private string _newColor = "#3b82f6";
    private string _newDescription = "";

    /// <summary>
    /// Id of the row being edited, or null when no row is. Starting an edit on another row
    /// overwrites the three edit fields below, and any unsaved changes are lost.
    /// </summary>
    private int? _editingId;
    private string _editName = "";
    private string _editColor = "";
    private string _editDescription = "";

    /// <summary>
    /// Sequence numbers are fixed constants at each call site, because Blazor's diff matches
    /// elements across renders by these numbers. Rows in the loop reuse the same numbers on every
    /// pass, and gaps between numbers are allowed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Labels - SelriTo Admin")));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\">Conversation Labels</h1></div>");
        builder.AddMarkupContent(5,
            "<p class=\"text-muted\" style=\"font-size: .85rem; max-width: 720px;\">" +
            "Labels are the shared vocabulary agents use to sort conversations. Applying a label adds its name to the " +
            "conversation's tags, so tag search, the CSV export and AI auto-tags all keep working. Renaming a label " +
            "renames it on every conversation that carries it; deleting one leaves the text behind as a plain tag.</p>");

        if (_errorMessage != null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "alert alert-danger");
            builder.AddContent(8, _errorMessage);
            builder.CloseElement();
        }

        // New label form
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card mb-3");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card-body py-2 d-flex flex-wrap align-items-end gap-2");
        builder.AddAttribute(13, "style", "font-size: .85rem;");

        builder.OpenElement(14, "div");
        builder.AddMarkupContent(15, "<label for=\"labels-name\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Name</label>");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "id", "labels-name");
        builder.AddAttribute(18, "class", "form-control form-control-sm");
        builder.AddAttribute(19, "style", "width: 200px;");
        builder.AddAttribute(20, "maxlength", "40");
        builder.AddAttribute(21, "placeholder", "e.g. billing");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_newName));
        // The binder writes _newName only when the change event fires, which happens on blur or
        // Enter. So the Add button's disabled check sees a typed name only after the field loses
        // focus.
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
        // Tells the renderer that this event updates "value", so the DOM value and the field stay
        // in step across re-renders.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddMarkupContent(26, "<label for=\"labels-colour\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Colour</label>");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "id", "labels-colour");
        builder.AddAttribute(29, "type", "color");
        builder.AddAttribute(30, "class", "form-control form-control-sm form-control-color");
        builder.AddAttribute(31, "title", "Label colour");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(_newColor));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, value => _newColor = value, _newColor));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "flex-grow-1");
        builder.AddMarkupContent(37, "<label for=\"labels-description-optional\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Description (optional)</label>");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "id", "labels-description-optional");
        builder.AddAttribute(40, "class", "form-control form-control-sm");
        builder.AddAttribute(41, "maxlength", "200");
        builder.AddAttribute(42, "value", BindConverter.FormatValue(_newDescription));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => _newDescription = value, _newDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-success btn-sm");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        // CreateAsync does not recheck for a blank name, so this disabled rule is the only guard
        // against sending one.
        builder.AddAttribute(48, "disabled", _busy || string.IsNullOrWhiteSpace(_newName));
        builder.AddContent(49, "Add label");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Label list
        if (_labels == null)
        {
            builder.AddMarkupContent(50, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div></div>");
        }
        else
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "card");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "card-header py-2");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "text-muted fs-sm");
            builder.AddContent(57, _labels.Count);
            builder.AddContent(58, " ");
            // Picks the noun from the count. For example, 1 gives "1 label", and 0 or 3 give "0
            // labels" or "3 labels".
            builder.AddContent(59, _labels.Count == 1 ? "label" : "labels");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "card-body p-0");
            if (_labels.Count == 0)
            {
                builder.AddMarkupContent(63, "<div class=\"empty-state\"><h2 class=\"h5\">No labels yet</h2><p>Add the first one above.</p></div>");
            }
            else
            {
                builder.OpenElement(64, "table");
                builder.AddAttribute(65, "class", "table table-hover mb-0");
                builder.AddMarkupContent(66, "<thead><tr><th>Label</th><th>Description</th><th style=\"width: 200px;\"></th></tr></thead>");
                builder.OpenElement(67, "tbody");
                foreach (var l in _labels)
                {
                    // The matching row renders input boxes bound to the edit fields instead of the
                    // badge and text.
                    if (_editingId == l.LabelId)
                    {
                        builder.OpenElement(68, "tr");

                        builder.OpenElement(69, "td");
                        builder.AddAttribute(70, "class", "d-flex gap-2 align-items-center");
                        builder.OpenElement(71, "input");
                        builder.AddAttribute(72, "type", "color");
                        builder.AddAttribute(73, "class", "form-control form-control-sm form-control-color");
                        builder.AddAttribute(74, "value", BindConverter.FormatValue(_editColor));
                        builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => _editColor = value, _editColor));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.OpenElement(77, "input");
                        builder.AddAttribute(78, "class", "form-control form-control-sm");
                        builder.AddAttribute(79, "style", "width: 180px;");
                        builder.AddAttribute(80, "maxlength", "40");
                        builder.AddAttribute(81, "value", BindConverter.FormatValue(_editName));
                        builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, value => _editName = value, _editName));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(84, "td");
                        builder.OpenElement(85, "input");
                        builder.AddAttribute(86, "class", "form-control form-control-sm");
                        builder.AddAttribute(87, "maxlength", "200");
                        builder.AddAttribute(88, "value", BindConverter.FormatValue(_editDescription));
                        builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, value => _editDescription = value, _editDescription));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(91, "td");
                        builder.AddAttribute(92, "class", "text-end");
                        builder.OpenElement(93, "button");
                        builder.AddAttribute(94, "class", "btn btn-sm btn-primary");
                        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
                        builder.AddAttribute(96, "disabled", _busy);
                        builder.AddContent(97, "Save");
                        builder.CloseElement();
                        builder.OpenElement(99, "button");
                        builder.AddAttribute(100, "class", "btn btn-sm btn-outline-secondary");
                        // Cancel only clears _editingId and leaves the edit fields as they are.
                        // They are refilled the next time StartEdit runs.
                        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editingId = null; }));
                        builder.AddContent(102, "Cancel");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(103, "tr");

                        builder.OpenElement(104, "td");
                        builder.OpenElement(105, "span");
                        builder.AddAttribute(106, "class", "badge");
                        // The badge background is the stored colour, and the text colour is
                        // derived from that same value by LabelChip.TextColor.
                        builder.AddAttribute(107, "style", $"background: {l.Color}; color: {LabelChip.TextColor(l.Color)}; font-size: .8rem;");
                        builder.AddContent(108, l.Name);
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(110, "td");
                        builder.AddAttribute(111, "class", "text-muted");
                        // A label with no description shows "-".
                        builder.AddContent(112, l.Description ?? "-");
                        builder.CloseElement();

                        builder.OpenElement(114, "td");
                        builder.AddAttribute(115, "class", "text-end");
                        builder.OpenElement(116, "button");
                        builder.AddAttribute(117, "class", "btn btn-sm btn-outline-primary");
                        // Each pass of foreach gets its own l, so each lambda acts on the label of
                        // its own row.
                        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(l)));
                        builder.AddContent(119, "Edit");
                        builder.CloseElement();
                        builder.OpenElement(121, "button");
                        builder.AddAttribute(122, "class", "btn btn-sm btn-outline-danger");
                        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(l)));
                        builder.AddAttribute(124, "disabled", _busy);
                        builder.AddContent(125, "Delete");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        // Shown only when a message exists. It sits below the list and stays until the next
        // success replaces it.
        if (!string.IsNullOrEmpty(_status))
        {
            builder.OpenElement(126, "p");
            builder.AddAttribute(127, "class", "text-muted mt-2");
            builder.AddAttribute(128, "style", "font-size: .8rem;");
            builder.AddContent(129, _status);
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Any failure is caught inside ReloadAsync, so initialisation itself does not throw.
        await ReloadAsync();
    }

    /// <summary>
    /// Replaces the list with a fresh copy from the API. On failure it sets _errorMessage but
    /// leaves the previous _labels in place, so the table keeps showing the last data it loaded.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            _labels = await Api.GetLabelsAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Sends the trimmed name, so "  billing " is stored as "billing". A blank or whitespace-only
    /// description is sent as null.
    /// </summary>
    private async Task CreateAsync()
    {
        await RunAsync(async () =>
        {
            await Api.CreateLabelAsync(
                _newName.Trim(),
                _newColor,
                string.IsNullOrWhiteSpace(_newDescription) ? null : _newDescription);
            // This message must be built before the next line clears _newName. If the API call
            // throws, these lines are skipped, so the user's input stays in the form.
            _status = $"Added \"{_newName.Trim()}\".";
            _newName = "";
            _newDescription = "";
        });
    }

    /// <summary>
    /// Copies the label into the edit fields, so typing does not change the listed item until a
    /// save and reload. A null description becomes an empty string so the input shows blank.
    /// </summary>
    private void StartEdit(LabelInfo l)
    {
        _editingId = l.LabelId;
        _editName = l.Name;
        _editColor = l.Color;
        _editDescription = l.Description ?? "";
    }

    private async Task SaveEditAsync()
    {
        // Copies _editingId into id before any await, so the request goes to the row that was open
        // when Save was pressed. If no row is being edited, it does nothing.
        if (_editingId is not { } id) return;
        await RunAsync(async () =>
        {
            await Api.UpdateLabelAsync(
                id,
                _editName.Trim(),
                _editColor,
                string.IsNullOrWhiteSpace(_editDescription) ? null : _editDescription);
            // Edit mode closes only when the update succeeds. On failure the row stays open with
            // the user's values.
            _editingId = null;
            _status = "Saved.";
        });
    }

    private async Task DeleteAsync(LabelInfo l)
    {
        // If the user cancels the dialog, this returns before RunAsync, so no busy state, error
        // reset or reload happens.
        if (!await JS.InvokeAsync<bool>(
                "confirm", $"Delete the label \"{l.Name}\"? Conversations keep it as a plain tag."))
        {
            return;
        }

        await RunAsync(async () =>
        {
            await Api.DeleteLabelAsync(l.LabelId);
            _status = $"Deleted \"{l.Name}\".";
        });
    }

    /// <summary>
    /// The order matters. The busy flag and the cleared error are set before the first await, so
    /// the render that Blazor does when an async handler yields already shows disabled buttons. If
    /// the action throws, the reload is skipped and the old list stays. The finally block
    /// re-enables the buttons on every path.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        _errorMessage = null;
        try
        {
            await action();
            // Reloads after every successful action, so renames and deletes show as the server now
            // holds them. ReloadAsync catches its own errors, so a failed reload sets
            // _errorMessage without reaching the catch below.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
