/*
 * Loads the organisation's contact-attribute definitions once on start-up, turns each one into an
 * editable Row, and renders those rows as a table of inputs bound back to them. Adding, editing
 * and removing rows only changes the in-memory list; nothing reaches the API until Save. Save
 * turns every row back into a definition, sends the whole list, and replaces the rows with the
 * list the server returns. The flags _busy, _saved, _loadFailed and _errorMessage are shared
 * between the handlers and the render method, and they decide which alerts show and whether Save
 * is enabled.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Admin page for the organisation's custom contact-attribute definitions
/// (<see cref="ContactAttributeDefinition"/>): the fields every contact can carry - a plan, an account number, a
/// renewal date. A pre-chat form field with the same key fills the attribute when the conversation starts.
/// </summary>
[Authorize]
[Authorize(Policy = "perm:contacts.manage")]
[Route("/contacts/attributes")]
public class ContactAttributes : ComponentBase
{
    /// <summary>
    /// Used for the one initial load and for every save; both calls work on the full definition
    /// list.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>One form row, mutable so the table can bind to it directly.</summary>
    private sealed class Row
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// The default matches the first option in the type select, so a newly added row shows and
        /// saves as "text".
        /// </summary>
        public string Type { get; set; } = "text";
        /// <summary>
        /// Holds list options as one comma-separated string: ToRow joins them with ", " and
        /// SaveAsync splits them back, so "Free, Pro,, Enterprise " is saved as Free, Pro and
        /// Enterprise.
        /// </summary>
        public string OptionsText { get; set; } = "";
    }

    /// <summary>
    /// An empty list is different from null: it means loading finished with no definitions, or
    /// loading failed.
    /// </summary>
    private List<Row>? _rows;          // null until loaded
    private string? _errorMessage;
    /// <summary>
    /// True while a save is waiting on the API; it disables the Save button and makes SaveAsync
    /// return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cleared at the start of each save, so the success alert only ever describes the latest
    /// attempt.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Set only when the initial load throws and never cleared, so Save stays off for the life of
    /// the page.
    /// </summary>
    private bool _loadFailed;

    /// <summary>
    /// Sequence numbers are constants tied to each call site, not counters, so Blazor's diff can
    /// match the same element across renders; reusing them for every loop pass is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Contact Attributes - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\"><a href=\"contacts\" class=\"text-decoration-none text-muted\" style=\"font-weight: 400;\">Contacts</a>\r\n        <span class=\"text-muted mx-1\">/</span>\r\n        Attributes\r\n    </h1></div>\r\n\r\n");
        builder.AddMarkupContent(5, "<p class=\"text-muted\" style=\"font-size: .85rem; max-width: 760px;\">\r\n    Custom fields every contact can carry - a plan, an account number, a renewal date. A pre-chat form field whose\r\n    name matches an attribute key fills that attribute when the conversation starts (a pre-chat field called\r\n    <code>phone</code> or <code>company</code> fills the built-in field instead). Removing an attribute hides its\r\n    values; adding the same key back shows them again.\r\n</p>");

        // The alerts are built before the loading check, so they appear whether the table or the
        // spinner follows.
        if (_errorMessage != null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "alert alert-danger");
            builder.AddContent(8, _errorMessage);
            builder.CloseElement();
        }

        if (_saved)
        {
            builder.AddMarkupContent(9, "<div class=\"alert alert-success\">Attributes saved.</div>");
        }

        // While loading, the table and the footer are not built at all, so the Add and Save
        // buttons cannot be clicked before the rows exist.
        if (_rows == null)
        {
            builder.AddMarkupContent(10, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div></div>");
            return;
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-body p-0");
        builder.OpenElement(15, "table");
        builder.AddAttribute(16, "class", "table mb-0");
        builder.AddAttribute(17, "style", "font-size: .85rem;");
        builder.AddMarkupContent(18, "<thead><tr><th style=\"width: 180px;\">Key</th><th>Label</th><th style=\"width: 140px;\">Type</th><th>List options (comma-separated)</th><th style=\"width: 80px;\"></th></tr></thead>\r\n                ");
        builder.OpenElement(19, "tbody");

        // Each row's binders and remove handler capture r, so an edit writes to that exact Row
        // object; onchange fires when a changed input is committed, not on every keystroke.
        foreach (Row r in _rows)
        {
            builder.OpenElement(20, "tr");

            builder.OpenElement(21, "td");
            builder.OpenElement(22, "input");
            builder.AddAttribute(23, "class", "form-control form-control-sm");
            // maxlength only limits typing in the browser; SaveAsync still trims the value but
            // does not shorten it.
            builder.AddAttribute(24, "maxlength", "40");
            builder.AddAttribute(25, "placeholder", "e.g. plan");
            builder.AddAttribute(26, "aria-label", "Attribute key");
            builder.AddAttribute(27, "value", BindConverter.FormatValue(r.Key));
            // The binder pairs with SetUpdatesAttributeName so that the rendered value attribute
            // keeps following r.Key after the user edits it.
            builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => r.Key = value, r.Key));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n                            ");

            builder.OpenElement(30, "td");
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "class", "form-control form-control-sm");
            builder.AddAttribute(33, "maxlength", "60");
            builder.AddAttribute(34, "placeholder", "e.g. Plan");
            builder.AddAttribute(35, "aria-label", "Attribute label");
            builder.AddAttribute(36, "value", BindConverter.FormatValue(r.Label));
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => r.Label = value, r.Label));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                            ");

            builder.OpenElement(39, "td");
            builder.OpenElement(40, "select");
            builder.AddAttribute(41, "class", "form-select form-select-sm");
            builder.AddAttribute(42, "aria-label", "Attribute type");
            // Changing the type writes r.Type and triggers a re-render, which shows or hides the
            // options input below.
            builder.AddAttribute(43, "value", BindConverter.FormatValue(r.Type));
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => r.Type = value, r.Type));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", "text");
            builder.AddContent(47, "Text");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                                    ");
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", "number");
            builder.AddContent(51, "Number");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                                    ");
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", "date");
            builder.AddContent(55, "Date");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                                    ");
            builder.OpenElement(57, "option");
            builder.AddAttribute(58, "value", "list");
            builder.AddContent(59, "List");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n                                    ");
            builder.OpenElement(61, "option");
            builder.AddAttribute(62, "value", "checkbox");
            builder.AddContent(63, "Checkbox");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\r\n                            ");

            builder.OpenElement(65, "td");
            // Switching a row away from "list" keeps its OptionsText in memory, but SaveAsync
            // sends null options for non-list types, so the text is lost only if the row is saved
            // that way.
            if (r.Type == "list")
            {
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "class", "form-control form-control-sm");
                builder.AddAttribute(68, "placeholder", "Free, Pro, Enterprise");
                builder.AddAttribute(69, "aria-label", "List options");
                builder.AddAttribute(70, "value", BindConverter.FormatValue(r.OptionsText));
                builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => r.OptionsText = value, r.OptionsText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                            ");

            builder.OpenElement(73, "td");
            builder.AddAttribute(74, "class", "text-end");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "btn btn-link btn-sm text-danger p-0");
            // Removal takes effect on the next render and is not persisted until Save; it runs
            // after rendering, not while this loop is enumerating.
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rows!.Remove(r); }));
            builder.AddContent(78, "remove");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // The empty-state row goes inside the tbody after the loop, spanning all five columns.
        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(79, "<tr><td colspan=\"5\" class=\"text-muted text-center py-3\">No attributes yet.</td></tr>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n        ");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "card-footer d-flex gap-2");
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rows!.Add(new Row()); }));
        // The limit of 30 rows is applied only by disabling this button; _rows itself has no cap.
        builder.AddAttribute(86, "disabled", _rows.Count >= 30);
        builder.AddContent(87, "+ Attribute");
        builder.CloseElement();
        builder.AddMarkupContent(88, "\r\n            ");
        builder.OpenElement(89, "button");
        builder.AddAttribute(90, "class", "btn btn-success btn-sm ms-auto");
        // The EventCallback awaits SaveAsync and re-renders both when it first yields and when it
        // finishes, which is how "Saving..." appears and then goes away.
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabled while a save is in flight, and permanently after a failed load.
        builder.AddAttribute(92, "disabled", _busy || _loadFailed);
        builder.AddContent(93, _busy ? "Saving..." : "Save attributes");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once; until the await finishes, the first render sees _rows as null and shows the
    /// spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            List<ContactAttributeDefinition> existing = await Api.GetContactAttributesAsync();
            // Rows keep the order the API returned them in, and that order is sent back on save.
            _rows = existing.Select(ToRow).ToList();
        }
        catch (Exception ex)
        {
            // Start empty so the page still renders; saving stays off because a full-list save
            // would replace the definitions that could not be loaded.
            _rows = [];
            _loadFailed = true;
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// A null Options list becomes an empty string, and ["Free", "Pro"] becomes "Free, Pro".
    /// </summary>
    private static Row ToRow(ContactAttributeDefinition d) => new()
    {
        Key = d.Key,
        Label = d.Label,
        Type = d.Type,
        OptionsText = string.Join(", ", d.Options ?? [])
    };

    /// <summary>
    /// Sends the full set of rows as a replacement list, so rows removed here disappear from the
    /// saved definitions.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_rows == null || _busy || _loadFailed) return;     // guard against a double-invoking event, not just a disabled button
        _busy = true;
        // Both alerts are reset before the call, so an old success or error message is not left
        // beside a new attempt.
        _saved = false;
        _errorMessage = null;
        try
        {
            // Keep the order as listed; the saved response replaces the rows below.
            var definitions = _rows.Select(r => new ContactAttributeDefinition
            {
                Key = r.Key.Trim(),
                Label = r.Label.Trim(),
                Type = r.Type,
                Options = r.Type == "list"
                    ? r.OptionsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                    : null
            }).ToList();

            // Whatever the server sends back, not what was typed, becomes the rows that are
            // displayed.
            List<ContactAttributeDefinition> saved = await Api.SaveContactAttributesAsync(definitions);
            // New Row objects replace the old ones, so the next render binds to the server's
            // values.
            _rows = saved.Select(ToRow).ToList();
            _saved = true;
        }
        catch (Exception ex)
        {
            // On failure the rows keep the user's edits so they can be corrected and saved again,
            // and _saved stays false.
            _errorMessage = ex.Message;
        }
        finally
        {
            // In finally so that Save is enabled again after a failed request as well as a
            // successful one.
            _busy = false;
        }
    }
}
