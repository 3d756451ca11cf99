/*
 * Shows a paged, searchable list of contacts and lets users filter it, save filters as segments,
 * import and export CSV files, and merge two contacts. Filter edits stay local to the page until
 * Search is pressed or a segment is picked. At that point the page either activates a saved
 * segment by id or keeps a copy of the editor state in _appliedFilter, and LoadAsync sends one or
 * the other, never both. OnInitializedAsync reads the user's permissions and the lookup lists
 * before the first load. Import, export, segment editing, company links and merging appear only
 * for users with the contacts.manage permission. Failed loads and actions put their message in
 * _errorMessage or _segmentMessage and never leave _page null after loading.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// The page requires a signed-in user. Finer control comes from _canManage, which hides the
/// management features from users without the manage permission.
/// </summary>
[Authorize]
[Authorize]
[Route("/contacts")]
public class Contacts : ComponentBase
{
    /// <summary>
    /// Used only when _canManage is true, to fill the company filter dropdown.
    /// </summary>
    [Inject] private CompaniesApi Companies { get; set; } = default!;

    /// <summary>
    /// Rows per request, also used for the "x-y of n" range and the Next button. For example, page
    /// 3 covers rows 51 to 75.
    /// </summary>
    private const int PageSize = 25;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. The chosen file's size is checked against this, and the
    /// same value is the read limit handed to OpenReadStream.
    /// </summary>
    private const long ContactImportCap = 2 * 1024 * 1024;

    /// <summary>
    /// Handles every contact, label, attribute, segment, merge, import and export request made by
    /// this page.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;
    /// <summary>
    /// Used for the browser confirm and alert dialogs and for handing exported CSV bytes to the
    /// page script.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Read once at start-up to decide _canManage.
    /// </summary>
    [Inject] private JwtAuthStateProvider Auth { get; set; } = default!;

    /// <summary>
    /// One-based page number. GoToAsync never lets it drop below 1, and every filter, sort or
    /// segment change resets it to 1.
    /// </summary>
    private int _pageNo = 1;
    /// <summary>
    /// Bound on every keystroke but sent only with the next load. That load can come from Enter,
    /// the Search button, a sort change or any other reload, so a half-typed query goes along with
    /// a sort change.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Holds one of the sort option values "last_seen", "name" or "created", and is passed
    /// unchanged to the API.
    /// </summary>
    private string _sort = "last_seen";
    /// <summary>
    /// Null only until the first load completes, and while null the render shows a spinner. After a
    /// failed first load it becomes an empty result so the spinner goes away.
    /// </summary>
    private ContactPageResult? _page;
    /// <summary>
    /// Feeds both label dropdowns and the chip colours. It stays empty if fetching the labels
    /// failed.
    /// </summary>
    private List<LabelInfo> _labels = new();
    /// <summary>
    /// Decides whether the management controls, the selection checkboxes and the merge panel are
    /// rendered.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// Cleared at the start of each load and each import.
    /// </summary>
    private string? _errorMessage;

    // Field/operator/value reference for the conditions, plus custom attributes (ATTRIBUTES-DESIGN.md)
    // and segments (SEGMENTS-DESIGN.md). `_activeSegmentId` takes precedence over `_appliedFilter`.
    private List<ContactAttributeDefinition> _defs = new();
    /// <summary>
    /// Saved segments for the dropdown, refetched after each save or delete.
    /// </summary>
    private List<ContactSegmentInfo> _segments = new();
    /// <summary>
    /// Set by choosing a segment, by saving one, or by Search when the editor still matches the
    /// selected segment. While it has a value, loads and exports send it and leave _appliedFilter
    /// out.
    /// </summary>
    private int? _activeSegmentId;
    /// <summary>
    /// Raw value of the segment select. An empty string means "All contacts", and SelectedSegment
    /// parses it into an id.
    /// </summary>
    private string _segmentValue = "";
    /// <summary>
    /// Text of the segment name box. Its trimmed value decides between creating and updating a
    /// segment.
    /// </summary>
    private string? _segmentName;
    /// <summary>
    /// Result text of a segment save or delete, shown under the filter panel.
    /// </summary>
    private string? _segmentMessage;
    /// <summary>
    /// Picks green text for _segmentMessage when true and red when false.
    /// </summary>
    private bool _segmentOk;
    /// <summary>
    /// Holds only the two label choices being edited, with an empty string meaning Any. Conditions,
    /// last-seen and company live in their own fields.
    /// </summary>
    private ContactFilterModel _filter = new();
    /// <summary>
    /// Condition rows being edited. The "+ Condition" button is disabled once there are 10.
    /// </summary>
    private List<ContactCondition> _conditions = new();
    /// <summary>
    /// Selected number of days as text, or an empty string for any time. CurrentFilter parses it.
    /// </summary>
    private string _lastSeen = "";
    /// <summary>
    /// An empty string means any company and "0" is the "No company" option. Any other value is a
    /// company id, sent as CompanyId by CurrentFilter.
    /// </summary>
    private string _companyFilter = "";
    /// <summary>
    /// Loaded once for managers. The company dropdown is hidden while this list is empty.
    /// </summary>
    private List<CompanyListItem> _companies = new();
    /// <summary>
    /// Toggles only the visibility of the filter panel. It never triggers a load.
    /// </summary>
    private bool _showFilters;
    /// <summary>
    /// Copy of the editor made by the last Search that did not match a segment. Editing after that
    /// changes nothing on the server until Search is pressed again.
    /// </summary>
    private ContactFilterModel? _appliedFilter;

    /// <summary>
    /// Returns null when the value is empty or not a number, and also when no loaded segment has
    /// that id.
    /// </summary>
    private ContactSegmentInfo? SelectedSegment => int.TryParse(_segmentValue, out var id)
        ? _segments.FirstOrDefault(s => s.SegmentId == id) : null;

    /// <summary>
    /// Counts the editor's current state, not what was last applied. For example, two conditions
    /// plus a contact label give 3, and the button then shows "Filters (3)". A condition counts
    /// even if its value is still empty.
    /// </summary>
    private int ActiveFilterCount => _conditions.Count
        + (string.IsNullOrEmpty(_filter.ConversationLabel) ? 0 : 1)
        + (string.IsNullOrEmpty(_filter.ContactLabel) ? 0 : 1)
        + (string.IsNullOrEmpty(_lastSeen) ? 0 : 1)
        + (string.IsNullOrEmpty(_companyFilter) ? 0 : 1);

    /// <summary>
    /// Six built-in fields followed by one entry per attribute definition, whose value is "attr:"
    /// plus its key. For example, key "plan" becomes "attr:plan".
    /// </summary>
    private IEnumerable<(string Value, string Label)> FieldOptions => new[]
    {
        ("name", "Name"), ("email", "Email"), ("phone", "Phone"),
        ("company", "Company"), ("location", "Location"), ("country", "Country")
    }.Concat(_defs.Select(d => ("attr:" + d.Key, d.Label)));

    /// <summary>
    /// Only "attr:" fields can match a definition. Built-in fields return null and are then treated
    /// as text.
    /// </summary>
    private ContactAttributeDefinition? DefFor(string field)
        => field.StartsWith("attr:")
            ? _defs.FirstOrDefault(d => "attr:" + d.Key == field) : null;

    /// <summary>
    /// Offers operators that depend on the field's type. A date field gets is, is not, after (gt),
    /// before (lt), is set and is not set. Text and list fields get contains instead of gt and lt,
    /// and a checkbox field gets only the four shared operators.
    /// </summary>
    private IEnumerable<(string Value, string Label)> OpOptions(string field)
    {
        // Falls back to "text" only when there is no definition, which is the case for every
        // built-in field.
        var type = DefFor(field)?.Type ?? "text";
        yield return ("equals", "is");
        yield return ("not_equals", "is not");
        if (type is "text" or "list")
            yield return ("contains", "contains");
        if (type is "number" or "date")
        {
            yield return ("gt", type == "date" ? "after" : "greater than");
            yield return ("lt", type == "date" ? "before" : "less than");
        }
        yield return ("is_set", "is set");
        yield return ("is_not_set", "is not set");
    }

    /// <summary>
    /// Builds the markup by hand. Each sequence number is a fixed literal tied to its call site, so
    /// the differ can match elements between renders. Numbers inside loops repeat on every
    /// iteration on purpose. A new element needs its own unused literal, and every Open call must
    /// be matched by its Close.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title for this page.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Contacts - SelriTo Admin")));
        builder.CloseComponent();

        // Header with import/export actions
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h1 class=\"h3\">Contacts</h1>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex gap-2 align-items-center");
        if (_canManage)
        {
            // Link to the page that manages attribute definitions, whose keys become the "attr:"
            // condition fields.
            builder.AddMarkupContent(9, "<a class=\"btn btn-outline-secondary btn-sm\" href=\"contacts/attributes\">Attributes</a>");
            // The file input is hidden with d-none and wrapped in this label, so clicking the
            // styled label opens the file picker.
            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "class", "btn btn-outline-secondary btn-sm mb-0");
            builder.AddAttribute(12, "title", "CSV with a header row: name, email, phone, company, location, country, labels, and any attribute key");
            builder.AddContent(13, _importing ? "Importing..." : "Import CSV");
            builder.OpenComponent<InputFile>(15);
            // Picking a file starts ImportAsync at once, with no confirmation.
            builder.AddComponentParameter(16, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportAsync));
            builder.AddComponentParameter(17, "class", "d-none");
            builder.AddComponentParameter(18, "accept", ".csv,text/csv");
            // Disabled during an import so a second upload cannot start before the first finishes.
            builder.AddComponentParameter(19, "disabled", _importing);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn btn-outline-secondary btn-sm");
            // Exports with the same search, segment and applied filter as the visible list.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
            builder.AddAttribute(24, "disabled", _exporting);
            builder.AddContent(25, _exporting ? "Exporting..." : "Export CSV");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (!_canManage)
        {
            // Shown only to users without the manage permission, explaining which contacts they
            // can see.
            builder.AddMarkupContent(26, "<p class=\"text-muted\" style=\"font-size: .85rem;\">The people from the conversations you have handled, been assigned or been mentioned in.</p>");
        }

        // Shared error banner for loads, merges, exports and imports.
        if (_errorMessage != null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "alert alert-danger");
            builder.AddContent(29, _errorMessage);
            builder.CloseElement();
        }

        // Import summary
        if (_import != null)
        {
            // Stays visible until dismissed or until a merge clears it. It is green only when no
            // rows were skipped and amber otherwise.
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "alert " + (_import.SkippedCount == 0 ? "alert-success" : "alert-warning"));
            builder.AddAttribute(32, "style", "font-size: .85rem;");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "d-flex justify-content-between");
            builder.OpenElement(35, "strong");
            builder.AddContent(36, "Import finished: ");
            builder.AddContent(37, _import.Created);
            builder.AddContent(38, " created, ");
            builder.AddContent(39, _import.Updated);
            builder.AddContent(40, " updated, ");
            builder.AddContent(41, _import.SkippedCount);
            builder.AddContent(42, " skipped.");
            builder.CloseElement();
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "btn-close");
            builder.AddAttribute(46, "style", "font-size: .7rem;");
            // Dismissing only clears the stored result, and the event callback triggers the
            // re-render that removes the banner.
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _import = null));
            builder.AddAttribute(48, "aria-label", "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
            // Lists CSV header columns that were not used, as reported by the import result.
            if (_import.IgnoredColumns.Count > 0)
            {
                builder.OpenElement(49, "div");
                builder.AddContent(50, "Ignored columns (not a contact field or attribute): ");
                builder.AddContent(51, string.Join(", ", _import.IgnoredColumns));
                builder.CloseElement();
            }
            // One line per skipped row, with the line number and reason returned by the server.
            if (_import.Skipped.Count > 0)
            {
                builder.OpenElement(52, "ul");
                builder.AddAttribute(53, "class", "mb-0 mt-1 import-skips");
                foreach (var skip in _import.Skipped)
                {
                    builder.OpenElement(54, "li");
                    builder.AddContent(55, "Line ");
                    builder.AddContent(56, skip.Line);
                    builder.AddContent(57, ": ");
                    builder.AddContent(58, skip.Reason);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Search, segment, sort and filter toolbar
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "card mb-3");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "card-body py-2");
        builder.AddAttribute(63, "style", "font-size: .85rem;");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "d-flex flex-wrap align-items-end gap-2");

        // The search box grows to fill the toolbar, with a 200px minimum width.
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "flex-grow-1");
        builder.AddAttribute(68, "style", "min-width: 200px;");
        builder.AddMarkupContent(69, "<label for=\"contacts-search\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Search</label>");
        builder.OpenElement(70, "input");
        builder.AddAttribute(71, "id", "contacts-search");
        builder.AddAttribute(72, "class", "form-control form-control-sm");
        builder.AddAttribute(73, "placeholder", "Name, email, phone or company");
        builder.AddAttribute(74, "maxlength", "200");
        // Only the Enter key triggers a reload. Other keys just update _q through the binder.
        builder.AddAttribute(75, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKey));
        builder.AddAttribute(76, "aria-label", "Search contacts");
        builder.AddAttribute(77, "value", BindConverter.FormatValue(_q));
        // An oninput binder with SetUpdatesAttributeName keeps _q in step with each keystroke
        // without re-sending requests.
        builder.AddAttribute(78, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _q = v, _q));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddMarkupContent(81, "<label for=\"contacts-segment\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Segment</label>");
        builder.OpenElement(82, "select");
        builder.AddAttribute(83, "id", "contacts-segment");
        builder.AddAttribute(84, "class", "form-select form-select-sm");
        builder.AddAttribute(85, "aria-label", "Segment");
        builder.AddAttribute(86, "value", BindConverter.FormatValue(_segmentValue));
        // Picking a segment loads its filter into the editor and activates it straight away, with
        // no Search press needed.
        builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, async (string v) =>
        {
            _segmentValue = v;
            await OnSegmentChangedAsync();
        }, _segmentValue));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(88, "option");
        // A valueless option posts an empty string, so SelectedSegment becomes null and
        // OnSegmentChangedAsync empties the editor.
        builder.AddAttribute(89, "value");
        builder.AddContent(90, "All contacts");
        builder.CloseElement();
        foreach (var segment in _segments)
        {
            builder.OpenElement(91, "option");
            // The integer id is rendered as text and parsed back in SelectedSegment.
            builder.AddAttribute(92, "value", segment.SegmentId);
            builder.AddContent(93, segment.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(95, "div");
        builder.AddMarkupContent(96, "<label for=\"contacts-sort\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Sort</label>");
        builder.OpenElement(97, "select");
        builder.AddAttribute(98, "id", "contacts-sort");
        builder.AddAttribute(99, "class", "form-select form-select-sm");
        builder.AddAttribute(100, "aria-label", "Sort");
        builder.AddAttribute(101, "value", BindConverter.FormatValue(_sort));
        // Unlike filter edits, a sort change reloads the first page immediately.
        builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, async (string v) =>
        {
            _sort = v;
            await ReloadFirstPageAsync();
        }, _sort));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(103, "option");
        builder.AddAttribute(104, "value", "last_seen");
        builder.AddContent(105, "Last seen");
        builder.CloseElement();
        builder.OpenElement(107, "option");
        builder.AddAttribute(108, "value", "name");
        builder.AddContent(109, "Name");
        builder.CloseElement();
        builder.OpenElement(111, "option");
        builder.AddAttribute(112, "value", "created");
        builder.AddContent(113, "Newest");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "class", "btn btn-outline-secondary btn-sm");
        // Only shows or hides the panel. Hidden edits are still kept and still counted.
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFilters = !_showFilters));
        builder.AddMarkupContent(118, "Filters ");
        // Shows the count only when it is positive, for example "Filters (2)".
        builder.AddContent(119, ActiveFilterCount > 0 ? $"({ActiveFilterCount})" : "");
        builder.CloseElement();

        builder.OpenElement(121, "button");
        builder.AddAttribute(122, "class", "btn btn-success btn-sm");
        // Turns the current editor state into either the matching segment or an ad-hoc filter,
        // then reloads.
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFiltersAsync));
        builder.AddContent(124, "Search");
        builder.CloseElement();
        builder.CloseElement();

        // Every control below only edits local state. Nothing is sent until Search, except the
        // Clear, segment save and delete buttons.
        if (_showFilters)
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "border-top mt-2 pt-2");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "d-flex flex-wrap gap-2 align-items-end mb-2");

            builder.OpenElement(129, "div");
            builder.AddMarkupContent(130, "<label for=\"contacts-conversation-label\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Conversation label</label>");
            builder.OpenElement(131, "select");
            builder.AddAttribute(132, "id", "contacts-conversation-label");
            builder.AddAttribute(133, "class", "form-select form-select-sm");
            builder.AddAttribute(134, "aria-label", "Conversation label");
            builder.AddAttribute(135, "value", BindConverter.FormatValue(_filter.ConversationLabel));
            // An empty selection ("Any") is kept as an empty string here and becomes null in
            // CurrentFilter.
            builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _filter.ConversationLabel = v, _filter.ConversationLabel));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(137, "option");
            builder.AddAttribute(138, "value");
            builder.AddContent(139, "Any");
            builder.CloseElement();
            foreach (var label in _labels)
            {
                builder.OpenElement(140, "option");
                builder.AddAttribute(141, "value", label.Name);
                builder.AddContent(142, label.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(144, "div");
            builder.AddMarkupContent(145, "<label for=\"contacts-contact-label\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Contact label</label>");
            builder.OpenElement(146, "select");
            builder.AddAttribute(147, "id", "contacts-contact-label");
            builder.AddAttribute(148, "class", "form-select form-select-sm");
            builder.AddAttribute(149, "aria-label", "Contact label");
            builder.AddAttribute(150, "value", BindConverter.FormatValue(_filter.ContactLabel));
            // Same pattern as the conversation label, but for labels on the contact itself.
            builder.AddAttribute(151, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _filter.ContactLabel = v, _filter.ContactLabel));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(152, "option");
            builder.AddAttribute(153, "value");
            builder.AddContent(154, "Any");
            builder.CloseElement();
            foreach (var label in _labels)
            {
                builder.OpenElement(155, "option");
                builder.AddAttribute(156, "value", label.Name);
                builder.AddContent(157, label.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Shown only when companies were loaded, which means a manager with at least one
            // company.
            if (_companies.Count > 0)
            {
                builder.OpenElement(158, "div");
                builder.AddMarkupContent(159, "<label for=\"contacts-company\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Company</label>");
                builder.OpenElement(160, "select");
                builder.AddAttribute(161, "id", "contacts-company");
                builder.AddAttribute(162, "class", "form-select form-select-sm");
                builder.AddAttribute(163, "data-company-filter");
                builder.AddAttribute(164, "value", BindConverter.FormatValue(_companyFilter));
                builder.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _companyFilter = v, _companyFilter));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(166, "option");
                builder.AddAttribute(167, "value");
                builder.AddContent(168, "Any");
                builder.CloseElement();
                builder.OpenElement(170, "option");
                // "0" parses to CompanyId 0 in CurrentFilter.
                builder.AddAttribute(171, "value", "0");
                builder.AddContent(172, "No company");
                builder.CloseElement();
                foreach (var company in _companies)
                {
                    builder.OpenElement(173, "option");
                    builder.AddAttribute(174, "value", company.CompanyId);
                    builder.AddContent(175, company.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(176, "div");
            builder.AddMarkupContent(177, "<label for=\"contacts-last-seen\" class=\"form-label mb-1\" style=\"font-size: .75rem;\">Last seen</label>");
            builder.OpenElement(178, "select");
            builder.AddAttribute(179, "id", "contacts-last-seen");
            builder.AddAttribute(180, "class", "form-select form-select-sm");
            builder.AddAttribute(181, "aria-label", "Last seen within");
            builder.AddAttribute(182, "value", BindConverter.FormatValue(_lastSeen));
            // Option values are days, so "7" becomes LastSeenWithinDays 7.
            builder.AddAttribute(183, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _lastSeen = v, _lastSeen));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(184, "option");
            builder.AddAttribute(185, "value");
            builder.AddContent(186, "Any time");
            builder.CloseElement();
            builder.OpenElement(188, "option");
            builder.AddAttribute(189, "value", "1");
            builder.AddContent(190, "Last 24 hours");
            builder.CloseElement();
            builder.OpenElement(192, "option");
            builder.AddAttribute(193, "value", "7");
            builder.AddContent(194, "Last 7 days");
            builder.CloseElement();
            builder.OpenElement(196, "option");
            builder.AddAttribute(197, "value", "30");
            builder.AddContent(198, "Last 30 days");
            builder.CloseElement();
            builder.OpenElement(200, "option");
            builder.AddAttribute(201, "value", "90");
            builder.AddContent(202, "Last 90 days");
            builder.CloseElement();
            builder.OpenElement(204, "option");
            builder.AddAttribute(205, "value", "365");
            builder.AddContent(206, "Last year");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Each row's binders write straight into its ContactCondition object, so edits are
            // kept without any copying.
            foreach (var condition in _conditions)
            {
                builder.OpenElement(207, "div");
                builder.AddAttribute(208, "class", "d-flex flex-wrap gap-2 align-items-center mb-1");

                builder.OpenElement(209, "select");
                builder.AddAttribute(210, "class", "form-select form-select-sm");
                builder.AddAttribute(211, "style", "width: auto;");
                builder.AddAttribute(212, "aria-label", "Condition field");
                builder.AddAttribute(213, "value", BindConverter.FormatValue(condition.Field));
                // The option list is rebuilt on every render, so newly loaded attribute
                // definitions appear as fields.
                builder.AddAttribute(214, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => condition.Field = v, condition.Field));
                builder.SetUpdatesAttributeName("value");
                foreach (var (value, label) in FieldOptions)
                {
                    builder.OpenElement(215, "option");
                    builder.AddAttribute(216, "value", value);
                    builder.AddContent(217, label);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(219, "select");
                builder.AddAttribute(220, "class", "form-select form-select-sm");
                builder.AddAttribute(221, "style", "width: auto;");
                builder.AddAttribute(222, "aria-label", "Condition operator");
                builder.AddAttribute(223, "value", BindConverter.FormatValue(condition.Op));
                builder.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => condition.Op = v, condition.Op));
                builder.SetUpdatesAttributeName("value");
                // Operators are worked out again on every render from the row's current field
                // type.
                foreach (var (value, label) in OpOptions(condition.Field))
                {
                    builder.OpenElement(225, "option");
                    builder.AddAttribute(226, "value", value);
                    builder.AddContent(227, label);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The two presence operators take no value, so no value control is drawn. Any
                // value already typed stays on the condition.
                if (condition.Op is not ("is_set" or "is_not_set"))
                {
                    var def = DefFor(condition.Field);
                    // A list attribute offers only its defined options. With null Options, just
                    // the "Choose..." entry is shown.
                    if (def?.Type == "list")
                    {
                        builder.OpenElement(228, "select");
                        builder.AddAttribute(229, "class", "form-select form-select-sm");
                        builder.AddAttribute(230, "style", "width: auto;");
                        builder.AddAttribute(231, "aria-label", "Condition value");
                        builder.AddAttribute(232, "value", BindConverter.FormatValue(condition.Value));
                        builder.AddAttribute(233, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => condition.Value = v, condition.Value));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(234, "option");
                        builder.AddAttribute(235, "value");
                        builder.AddContent(236, "Choose...");
                        builder.CloseElement();
                        foreach (var option in def.Options ?? new List<string>())
                        {
                            builder.OpenElement(237, "option");
                            builder.AddAttribute(238, "value", option);
                            builder.AddContent(239, option);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else if (def?.Type == "checkbox")
                    {
                        builder.OpenElement(240, "select");
                        builder.AddAttribute(241, "class", "form-select form-select-sm");
                        builder.AddAttribute(242, "style", "width: auto;");
                        builder.AddAttribute(243, "aria-label", "Condition value");
                        builder.AddAttribute(244, "value", BindConverter.FormatValue(condition.Value));
                        builder.AddAttribute(245, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => condition.Value = v, condition.Value));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(246, "option");
                        builder.AddAttribute(247, "value");
                        builder.AddContent(248, "Choose...");
                        builder.CloseElement();
                        builder.OpenElement(250, "option");
                        builder.AddAttribute(251, "value", "true");
                        builder.AddContent(252, "Yes");
                        builder.CloseElement();
                        builder.OpenElement(254, "option");
                        builder.AddAttribute(255, "value", "false");
                        builder.AddContent(256, "No");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        // Built-in fields get a text box. The input type follows the attribute
                        // type, and onchange updates Value only when the user commits the edit,
                        // not on each keystroke.
                        builder.OpenElement(257, "input");
                        builder.AddAttribute(258, "class", "form-control form-control-sm");
                        builder.AddAttribute(259, "style", "width: 200px;");
                        builder.AddAttribute(260, "maxlength", "200");
                        builder.AddAttribute(261, "type", def?.Type == "date" ? "date" : def?.Type == "number" ? "number" : "text");
                        builder.AddAttribute(262, "aria-label", "Condition value");
                        builder.AddAttribute(263, "value", BindConverter.FormatValue(condition.Value));
                        builder.AddAttribute(264, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => condition.Value = v, condition.Value));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                    }
                }

                builder.OpenElement(265, "button");
                builder.AddAttribute(266, "class", "btn btn-link btn-sm text-danger p-0");
                // Removes this row from the editor only. The results change at the next Search.
                builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _conditions.Remove(condition)));
                builder.AddContent(268, "remove");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "d-flex flex-wrap gap-2 align-items-center mt-2");
            builder.OpenElement(271, "button");
            builder.AddAttribute(272, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCondition));
            // Caps the editor at 10 conditions.
            builder.AddAttribute(274, "disabled", _conditions.Count >= 10);
            builder.AddContent(275, "+ Condition");
            builder.CloseElement();
            builder.OpenElement(277, "button");
            builder.AddAttribute(278, "class", "btn btn-outline-secondary btn-sm");
            // Resets the editor and the segment, then reloads. The search text is left as it is.
            builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFiltersAsync));
            builder.AddContent(280, "Clear");
            builder.CloseElement();
            // Segment saving and deleting are offered only to managers.
            if (_canManage)
            {
                builder.OpenElement(281, "span");
                builder.AddAttribute(282, "class", "ms-auto d-flex gap-2 align-items-center");
                builder.OpenElement(283, "input");
                builder.AddAttribute(284, "class", "form-control form-control-sm");
                builder.AddAttribute(285, "style", "width: 200px;");
                builder.AddAttribute(286, "maxlength", "80");
                builder.AddAttribute(287, "placeholder", "Segment name");
                builder.AddAttribute(288, "aria-label", "Segment name");
                builder.AddAttribute(289, "value", BindConverter.FormatValue(_segmentName));
                builder.AddAttribute(290, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _segmentName = v, _segmentName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(292, "button");
                builder.AddAttribute(293, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSegmentAsync));
                // Blank or whitespace-only names cannot be saved, which SaveSegmentAsync relies on
                // when it trims the name.
                builder.AddAttribute(295, "disabled", string.IsNullOrWhiteSpace(_segmentName));
                // The label reads "Update segment" only when the typed name matches the selected
                // segment's name, trimmed and ignoring case.
                builder.AddContent(296, SelectedSegment == null || !string.Equals(SelectedSegment.Name, _segmentName?.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? "Save as segment" : "Update segment");
                builder.CloseElement();
                // Delete appears only while the dropdown points at an existing segment.
                if (SelectedSegment != null)
                {
                    builder.OpenElement(297, "button");
                    builder.AddAttribute(298, "class", "btn btn-outline-danger btn-sm");
                    builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSegmentAsync));
                    builder.AddContent(300, "Delete segment");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Shows the outcome of the last segment save or delete, coloured by _segmentOk.
            if (!string.IsNullOrEmpty(_segmentMessage))
            {
                builder.OpenElement(301, "div");
                builder.AddAttribute(302, "class", (_segmentOk ? "text-success" : "text-danger") + " mt-1");
                builder.AddContent(303, _segmentMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Merge panel, shown once exactly two contacts on this page are selected
        if (_canManage && _selected.Count == 2)
        {
            // Resolves the two selected ids against the current page. The panel renders only if
            // both are on it, and LoadAsync trims the selection to the page on every load.
            var pair = _page?.Items.Where(i => _selected.Contains(i.ContactId)).ToList() ?? new List<ContactListItem>();
            if (pair.Count == 2)
            {
                builder.OpenElement(304, "div");
                builder.AddAttribute(305, "class", "card mb-3 border-warning");
                builder.OpenElement(306, "div");
                builder.AddAttribute(307, "class", "card-body py-2 d-flex flex-wrap align-items-center gap-3");
                builder.AddAttribute(308, "style", "font-size: .85rem;");
                builder.AddMarkupContent(309, "<strong>Merge two contacts</strong>");
                builder.AddMarkupContent(310, "<span>Keep:</span>");
                foreach (var contact in pair)
                {
                    builder.OpenElement(311, "label");
                    builder.AddAttribute(312, "class", "d-flex align-items-center gap-1 mb-0");
                    builder.OpenElement(313, "input");
                    builder.AddAttribute(314, "type", "radio");
                    builder.AddAttribute(315, "name", "survivor");
                    // The radio shows the contact that will be kept, which is the one in
                    // _survivor.
                    builder.AddAttribute(316, "checked", _survivor == contact.ContactId);
                    // Choosing a radio makes that contact the survivor. The other selected contact
                    // is then merged into it.
                    builder.AddAttribute(317, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _survivor = contact.ContactId));
                    builder.CloseElement();
                    builder.AddContent(319, contact.Name);
                    builder.AddContent(320, " ");
                    builder.OpenElement(321, "span");
                    builder.AddAttribute(322, "class", "text-muted");
                    builder.AddContent(323, contact.Email);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(324, "<span class=\"text-muted\">The other one's conversations, notes and any attributes the kept contact lacks move over; then it is deleted.</span>");
                builder.OpenElement(325, "button");
                builder.AddAttribute(326, "class", "btn btn-warning btn-sm ms-auto");
                builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MergeAsync));
                // Blocked while a merge is running or before a survivor is chosen.
                builder.AddAttribute(328, "disabled", _merging || _survivor == 0);
                builder.AddContent(329, _merging ? "Merging..." : "Merge");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Before the first load finishes, only the spinner is drawn and the rest of the page is
        // skipped.
        if (_page == null)
        {
            builder.AddMarkupContent(330, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div></div>");
            return;
        }

        // Results card with paging
        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "card");
        builder.OpenElement(333, "div");
        builder.AddAttribute(334, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.OpenElement(335, "span");
        builder.AddAttribute(336, "class", "text-muted fs-sm");
        // A total of zero replaces the range text with "No contacts".
        if (_page.Total == 0)
        {
            builder.AddMarkupContent(337, "<span>No contacts</span>");
        }
        else
        {
            builder.OpenElement(338, "span");
            // The first and last row numbers on this page. For example, page 2 with 15 items out
            // of 40 shows 26-40 of 40.
            builder.AddContent(339, (_pageNo - 1) * PageSize + 1);
            builder.AddContent(340, "-");
            builder.AddContent(341, (_pageNo - 1) * PageSize + _page.Items.Count);
            builder.AddContent(342, " of ");
            builder.AddContent(343, _page.Total);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(345, "span");
        builder.AddAttribute(346, "class", "d-flex gap-1");
        builder.OpenElement(347, "button");
        builder.AddAttribute(348, "class", "btn btn-outline-secondary btn-sm");
        // GoToAsync raises any value below 1 to 1, though this button is disabled on page 1
        // anyway.
        builder.AddAttribute(349, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(_pageNo - 1)));
        builder.AddAttribute(350, "disabled", _pageNo <= 1);
        builder.AddContent(351, "Previous");
        builder.CloseElement();
        builder.OpenElement(353, "button");
        builder.AddAttribute(354, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(355, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(_pageNo + 1)));
        // Disabled once this page reaches the total. For example, page 2 gives 2 * 25 = 50, which
        // is at least 40, so Next is off.
        builder.AddAttribute(356, "disabled", _pageNo * PageSize >= _page.Total);
        builder.AddContent(357, "Next");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(359, "div");
        builder.AddAttribute(360, "class", "card-body p-0");
        // Also shown when a page beyond the results returns no items.
        if (_page.Items.Count == 0)
        {
            builder.OpenElement(361, "div");
            builder.AddAttribute(362, "class", "empty-state");
            builder.AddMarkupContent(363, "<h2 class=\"h5\">No contacts found</h2>");
            builder.OpenElement(364, "p");
            builder.AddContent(365, "Contacts appear as visitors start conversations");
            builder.AddContent(366, _canManage ? ", or import a CSV" : "");
            builder.AddContent(367, ".");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(368, "table");
            builder.AddAttribute(369, "class", "table table-hover mb-0 contacts-table mobile-cards");
            builder.OpenElement(370, "thead");
            builder.OpenElement(371, "tr");
            // An empty header cell lines up with the managers' checkbox column.
            if (_canManage)
            {
                builder.AddMarkupContent(372, "<th style=\"width: 32px;\"></th>");
            }
            builder.AddMarkupContent(373, "<th>Name</th>");
            builder.AddMarkupContent(374, "<th>Email</th>");
            builder.AddMarkupContent(375, "<th>Phone</th>");
            builder.AddMarkupContent(376, "<th>Company</th>");
            builder.AddMarkupContent(377, "<th>Labels</th>");
            builder.AddMarkupContent(378, "<th class=\"text-end\">Conversations</th>");
            builder.AddMarkupContent(379, "<th>Last seen</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(381, "tbody");
            foreach (var contact in _page.Items)
            {
                builder.OpenElement(382, "tr");
                if (_canManage)
                {
                    builder.OpenElement(383, "td");
                    builder.AddAttribute(384, "class", "mobile-check");
                    builder.OpenElement(385, "input");
                    builder.AddAttribute(386, "type", "checkbox");
                    builder.AddAttribute(387, "class", "form-check-input");
                    builder.AddAttribute(388, "checked", _selected.Contains(contact.ContactId));
                    // Reads the checkbox's boolean value, treating a null value as unchecked.
                    builder.AddAttribute(389, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (ChangeEventArgs e) => ToggleSelected(contact.ContactId, (bool)(e.Value ?? false))));
                    builder.AddAttribute(390, "aria-label", "Select " + contact.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(391, "td");
                builder.AddAttribute(392, "class", "mobile-title");
                builder.OpenElement(393, "a");
                // Each name links to that contact's detail page.
                builder.AddAttribute(394, "href", "contacts/" + contact.ContactId.ToString());
                builder.AddContent(395, contact.Name);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(397, "td");
                builder.AddAttribute(398, "data-label", "Email");
                builder.AddContent(399, contact.Email);
                builder.CloseElement();

                builder.OpenElement(401, "td");
                builder.AddAttribute(402, "data-label", "Phone");
                builder.AddContent(403, contact.Phone);
                builder.CloseElement();

                builder.OpenElement(405, "td");
                builder.AddAttribute(406, "data-label", "Company");
                // A contact linked to a company shows that company's name, as a link for managers
                // and plain text for others. Otherwise the free-text Company value is shown.
                if (contact.CompanyId is int companyId && contact.CompanyName != null)
                {
                    if (_canManage)
                    {
                        builder.OpenElement(407, "a");
                        builder.AddAttribute(408, "href", "companies/" + companyId.ToString());
                        builder.AddContent(409, contact.CompanyName);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(410, contact.CompanyName);
                    }
                }
                else
                {
                    builder.AddContent(411, contact.Company);
                }
                builder.CloseElement();

                builder.OpenElement(413, "td");
                foreach (var name in contact.Labels)
                {
                    // Chips find their label by name, ignoring case. Unknown labels get a grey
                    // background, and the text colour is derived from the background by
                    // LabelChip.TextColor.
                    var info = _labels.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    var color = info?.Color ?? "#e2e8f0";
                    builder.OpenElement(414, "span");
                    builder.AddAttribute(415, "class", "badge me-1");
                    builder.AddAttribute(416, "style", "background: " + color + "; color: " + LabelChip.TextColor(color) + "; font-weight: 500;");
                    builder.AddContent(417, name);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(419, "td");
                builder.AddAttribute(420, "class", "text-end");
                builder.AddAttribute(421, "data-label", "Conversations");
                builder.AddContent(422, contact.ConversationCount);
                builder.CloseElement();

                builder.OpenElement(424, "td");
                builder.AddAttribute(425, "class", "text-muted");
                builder.AddAttribute(426, "data-label", "Last seen");
                // Shown in the browser's local time using the short "g" date and time format, or
                // "-" when the contact has never been seen.
                builder.AddContent(427, contact.LastSeenAt?.ToLocalTime().ToString("g") ?? "-");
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
    /// Permissions are read first because they decide whether companies are fetched. Each lookup
    /// has its own try, so one failure does not stop the others. The contact load runs last, and
    /// its failure is the only one reported to the user.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var state = await Auth.GetAuthenticationStateAsync();
        _canManage = DashboardPermissions.Can(state.User, "perm:contacts.manage");
        // If labels fail to load, the label filters offer only "Any" and chips fall back to the
        // grey colour.
        try { _labels = await Api.GetLabelsAsync(); } catch { }
        try { _defs = await Api.GetContactAttributesAsync(); } catch { /* filter just lacks attribute fields */ }
        try { _segments = await Api.GetContactSegmentsAsync(); } catch { /* segments are optional */ }
        if (_canManage)
        {
            // A single request. Only the companies it returns appear in the dropdown.
            try { _companies = (await Companies.ListAsync(null, "name", false, 1, 100)).Items; }
            catch { }
        }
        // Loads page 1 with an empty query, default sort and no filter or segment.
        await LoadAsync();
    }

    /// <summary>
    /// Sends the search text together with either the active segment id or the applied filter,
    /// nulling the filter when a segment is active. On success it keeps only selected ids that are
    /// on the new page. For example, a selection of {4, 9} with only 9 still shown becomes {9}, and
    /// the merge panel closes.
    /// </summary>
    private async Task LoadAsync()
    {
        _errorMessage = null;
        try
        {
            _page = await Api.GetContactsAsync(_q, _activeSegmentId,
                _activeSegmentId.HasValue ? null : _appliedFilter, _sort, _pageNo, PageSize);
            _selected.IntersectWith(_page.Items.Select(i => i.ContactId));
        }
        catch (Exception ex)
        {
            // On failure, earlier results stay visible, or an empty result is used so the spinner
            // stops.
            _page ??= new ContactPageResult();
            _errorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Every change to query, sort, filter or segment goes through here, since the old page number
    /// may be past the end of the new results.
    /// </summary>
    private async Task ReloadFirstPageAsync()
    {
        _pageNo = 1;
        await LoadAsync();
    }

    /// <summary>
    /// Clamps only the lower bound. The disabled Next button stops paging past the end.
    /// </summary>
    private async Task GoToAsync(int page)
    {
        _pageNo = Math.Max(1, page);
        await LoadAsync();
    }

    /// <summary>
    /// Lets Enter in the search box act like Search for the query text alone. Unapplied filter
    /// edits are not applied.
    /// </summary>
    private async Task OnSearchKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            await ReloadFirstPageAsync();
    }

    /// <summary>
    /// Builds a fresh request filter from the editor. Conditions are copied, so later row edits
    /// cannot change an applied filter or a saved segment. Empty or unparsable values become null.
    /// For example, _lastSeen "30" gives 30, "" gives null, and _companyFilter "0" gives 0.
    /// </summary>
    private ContactFilterModel CurrentFilter() => new()
    {
        Conditions = _conditions.Count == 0
            ? null : _conditions.Select(c => new ContactCondition { Field = c.Field, Op = c.Op, Value = c.Value }).ToList(),
        ConversationLabel = string.IsNullOrEmpty(_filter.ConversationLabel) ? null : _filter.ConversationLabel,
        ContactLabel = string.IsNullOrEmpty(_filter.ContactLabel) ? null : _filter.ContactLabel,
        LastSeenWithinDays = int.TryParse(_lastSeen, out var d) ? d : null,
        CompanyId = int.TryParse(_companyFilter, out var companyId) ? companyId : null
    };

    /// <summary>
    /// If the editor serializes to exactly the selected segment's normalized filter, the page keeps
    /// using the segment by id. Otherwise it switches to an ad-hoc filter and deactivates the
    /// segment, though the dropdown still shows it. So selecting a segment and pressing Search
    /// without edits stays on the segment.
    /// </summary>
    private async Task ApplyFiltersAsync()
    {
        var filter = CurrentFilter();
        var selected = SelectedSegment;
        // Both sides go through the same serializer and normalized shape, so equal filters compare
        // as equal strings even when one stores empty values.
        if (selected != null && ApiClient.SerializeFilter(filter) == ApiClient.SerializeFilter(Normalize(selected.Filter)))
        {
            _activeSegmentId = selected.SegmentId;
            _appliedFilter = null;
        }
        else
        {
            _activeSegmentId = null;
            _appliedFilter = filter;
        }
        await ReloadFirstPageAsync();
    }

    // Comparison form so re-applying an unchanged segment still runs (bare search.Filter = null).
    private static ContactFilterModel Normalize(ContactFilterModel? f) => new()
    {
        Conditions = f?.Conditions is { Count: > 0 } cs ? cs : null,
        ConversationLabel = string.IsNullOrEmpty(f?.ConversationLabel) ? null : f!.ConversationLabel,
        ContactLabel = string.IsNullOrEmpty(f?.ContactLabel) ? null : f!.ContactLabel,
        LastSeenWithinDays = f?.LastSeenWithinDays,
        CompanyId = f?.CompanyId
    };

    /// <summary>
    /// Passing null empties the editor. Conditions are copied, so editing rows never changes the
    /// segment object held in _segments.
    /// </summary>
    private void LoadFilterIntoEditor(ContactFilterModel? f)
    {
        _filter = new ContactFilterModel
        {
            ConversationLabel = f?.ConversationLabel ?? "",
            ContactLabel = f?.ContactLabel ?? ""
        };
        _conditions = (f?.Conditions ?? new()).Select(c => new ContactCondition { Field = c.Field, Op = c.Op, Value = c.Value }).ToList();
        _lastSeen = f?.LastSeenWithinDays?.ToString() ?? "";
        _companyFilter = f?.CompanyId?.ToString() ?? "";
    }

    /// <summary>
    /// Copies the chosen segment's filter and name into the editor and activates it by id. Choosing
    /// "All contacts" clears all three and goes back to the unfiltered list.
    /// </summary>
    private async Task OnSegmentChangedAsync()
    {
        _segmentMessage = null;
        var selected = SelectedSegment;
        LoadFilterIntoEditor(selected?.Filter);
        _segmentName = selected?.Name;
        _activeSegmentId = selected?.SegmentId;
        _appliedFilter = null;
        await ReloadFirstPageAsync();
    }

    /// <summary>
    /// New rows start as name contains with an empty value and open the panel. Nothing reloads.
    /// </summary>
    private void AddCondition()
    {
        _conditions.Add(new ContactCondition { Field = "name", Op = "contains" });
        _showFilters = true;
    }

    /// <summary>
    /// Resets the editor, the segment selection and both applied states, then reloads page 1. _q is
    /// not touched.
    /// </summary>
    private async Task ClearFiltersAsync()
    {
        LoadFilterIntoEditor(null);
        _segmentValue = "";
        _segmentName = null;
        _activeSegmentId = null;
        _appliedFilter = null;
        await ReloadFirstPageAsync();
    }

    /// <summary>
    /// Saves what is in the editor, which may differ from what was last applied. The saved segment
    /// is then selected and activated, and the list is reloaded through it. On failure the message
    /// turns red and the page state stays as it was.
    /// </summary>
    private async Task SaveSegmentAsync()
    {
        _segmentMessage = null;
        try
        {
            // Same name updates the segment already selected; a new name saves as a new one.
            var existing = _segments.FirstOrDefault(s => string.Equals(s.Name, _segmentName?.Trim(), StringComparison.OrdinalIgnoreCase));
            // The name is matched case-insensitively against every saved segment. A match is
            // updated by its id, and no match creates a new segment because the id passed is null.
            var saved = await Api.SaveContactSegmentAsync(existing?.SegmentId, _segmentName!.Trim(), CurrentFilter());
            _segments = await Api.GetContactSegmentsAsync();
            _segmentValue = saved.SegmentId.ToString();
            _activeSegmentId = saved.SegmentId;
            _appliedFilter = null;
            _segmentOk = true;
            _segmentMessage = existing == null ? $"Saved segment '{saved.Name}'." : $"Updated segment '{saved.Name}'.";
            await ReloadFirstPageAsync();
        }
        catch (Exception ex)
        {
            _segmentOk = false;
            _segmentMessage = ex.Message;
        }
    }

    /// <summary>
    /// Asks for browser confirmation, and cancelling does nothing. After deletion the segment list
    /// is refreshed before ClearFiltersAsync resets the page, so the dropdown no longer lists it.
    /// </summary>
    private async Task DeleteSegmentAsync()
    {
        var seg = SelectedSegment;
        if (seg == null) return;
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete the segment '{seg.Name}'? The contacts are not affected."))
            return;
        try
        {
            await Api.DeleteContactSegmentAsync(seg.SegmentId);
            _segments = await Api.GetContactSegmentsAsync();
            // The message is set after clearing, so the success text survives the reset.
            await ClearFiltersAsync();
            _segmentOk = true;
            _segmentMessage = $"Deleted segment '{seg.Name}'.";
        }
        catch (Exception ex)
        {
            _segmentOk = false;
            _segmentMessage = ex.Message;
        }
    }

    // Two-contact merge selection (CONTACT-MERGE-DESIGN.md)
    private HashSet<int> _selected = new();
    /// <summary>
    /// Id of the contact kept by a merge. The value 0 counts as no choice and blocks merging.
    /// </summary>
    private int _survivor;
    /// <summary>
    /// Disables the export button while a download is being prepared.
    /// </summary>
    private bool _exporting;
    private bool _importing;
    private bool _merging;
    /// <summary>
    /// Last import result, shown as the summary banner until dismissed.
    /// </summary>
    private ContactImportResult? _import;

    /// <summary>
    /// Adds or removes the id. When exactly two ids are selected and the survivor is neither of
    /// them, the first id the set yields becomes the survivor. With three or more selected, the
    /// survivor is left unchanged and the merge panel stays hidden.
    /// </summary>
    private void ToggleSelected(int id, bool on)
    {
        if (on) _selected.Add(id); else _selected.Remove(id);
        _survivor = _selected.Count == 2 && !_selected.Contains(_survivor)
            ? _selected.First() : _survivor;
    }

    /// <summary>
    /// The contact that is not the survivor is merged into it. Names from the current page fill the
    /// confirmation text, and cancelling stops the merge. On success it clears the selection,
    /// reloads, clears the banners and reports how much moved. On failure the selection is kept and
    /// the error is shown.
    /// </summary>
    private async Task MergeAsync()
    {
        if (_selected.Count != 2 || _survivor == 0) return;
        var merged = _selected.First(id => id != _survivor);
        var kept = _page?.Items.FirstOrDefault(i => i.ContactId == _survivor)?.Name;
        var other = _page?.Items.FirstOrDefault(i => i.ContactId == merged)?.Name;
        if (!await JS.InvokeAsync<bool>("confirm", $"Merge '{other}' into '{kept}'? This cannot be undone."))
            return;
        // Disables the Merge button until the finally block resets it.
        _merging = true;
        try
        {
            var result = await Api.MergeContactsAsync(_survivor, merged);
            _selected.Clear();
            _survivor = 0;
            await LoadAsync();
            _import = null;
            _segmentOk = true;
            _segmentMessage = null;
            _errorMessage = null;
            await JS.InvokeVoidAsync("alert",
                $"Merged. Moved {result.MovedConversations} conversation(s), {result.MovedNotes} note(s) and {result.MovedAttributes} attribute value(s).");
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _merging = false;
        }
    }

    /// <summary>
    /// The guard stops overlapping exports. It uses the same search, segment-or-filter choice as
    /// LoadAsync, without sort or paging. The bytes are Base64-encoded so they can cross JS interop
    /// to SelriToDom.saveBlob along with the server's file name and the CSV MIME type.
    /// </summary>
    private async Task ExportAsync()
    {
        if (_exporting) return;
        _exporting = true;
        try
        {
            var filter = _activeSegmentId.HasValue ? null : _appliedFilter;
            var (bytes, fileName) = await Api.DownloadContactsCsvAsync(_q, _activeSegmentId, filter);
            await JS.InvokeVoidAsync("SelriToDom.saveBlob", fileName, "text/csv", Convert.ToBase64String(bytes));
        }
        catch (Exception ex)
        {
            // Export errors share the page error banner, prefixed so they are told apart from load
            // errors.
            _errorMessage = $"Export failed: {ex.Message}";
        }
        finally
        {
            _exporting = false;
        }
    }

    /// <summary>
    /// The size check happens before any bytes are read. The same cap is then the stream limit,
    /// because OpenReadStream otherwise enforces a much smaller default. The server's summary is
    /// stored for the banner, and page 1 is reloaded so new contacts show up.
    /// </summary>
    private async Task ImportAsync(InputFileChangeEventArgs e)
    {
        if (e.File.Size > ContactImportCap)
        {
            _errorMessage = "The file must be 2 MB or smaller (about 5,000 rows); split larger lists.";
            return;
        }
        _importing = true;
        _errorMessage = null;
        try
        {
            // The stream is disposed when the try block ends, after the upload has finished.
            await using var stream = e.File.OpenReadStream(ContactImportCap);
            _import = await Api.ImportContactsAsync(stream, e.File.Name);
            await ReloadFirstPageAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs even if the upload fails, so the Import button is re-enabled and its label goes
            // back to "Import CSV".
            _importing = false;
        }
    }
}
