/*
 * Builds the company detail page by hand as a Blazor render tree, with no Razor markup.
 * OnParametersSetAsync loads the company and the attribute definitions, then LoadRelatedAsync
 * fills the contact, conversation and note lists and the link-by-domain preview count.
 * BuildRenderTree only reads these fields. The event handlers call CompaniesApi, replace the
 * affected fields and leave the re-render to Blazor. Busy flags stop a second click while a call
 * is in flight, and any failure is shown through _errorMessage instead of being thrown.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>Admin/Agent: one company -- profile (name, domains,
/// attributes), its contacts, note thread, matching conversations,
/// and the activity timeline across all of them.</summary>
[Authorize]
[Authorize(Policy = "perm:contacts.manage")]
[Route("/companies/{Id:int}")]
public class CompanyDetailPage : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Used only once per parameter load, to read whether the current user is in the Admin role.
    /// </summary>
    [Inject] private JwtAuthStateProvider Auth { get; set; } = default!;
    /// <summary>
    /// Every read and write on this page goes through this client; the page keeps no other copy of
    /// server state.
    /// </summary>
    [Inject] private CompaniesApi Companies { get; set; } = default!;

    /// <summary>
    /// Route value from "/companies/{Id:int}". When it changes, OnParametersSetAsync runs again and
    /// reloads everything for the new company.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Starts true so the first render shows the spinner rather than the "Company not found" block
    /// before any data has arrived.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Null after loading means the company could not be shown. A 404 sets it to null, and on the
    /// very first load any other failure also leaves it null, so the not-found block renders under
    /// the error alert.
    /// </summary>
    private CompanyDetail? _company;
    /// <summary>
    /// Lets an admin delete any note; other users only get the delete button on notes flagged as
    /// their own.
    /// </summary>
    private bool _isAdmin;
    /// <summary>
    /// Attribute definitions drive both the edit form and the read-only profile list, in the same
    /// order, keyed by definition Key.
    /// </summary>
    private List<ContactAttributeDefinition> _defs = new();
    private List<CompanyContact> _contacts = new();
    private List<CompanyConversation> _conversations = new();
    private List<CompanyNoteInfo> _notes = new();
    /// <summary>
    /// Set by any failing handler. Only SaveAsync and LinkByDomainAsync clear it before they start,
    /// so an earlier message can stay visible after a later success elsewhere.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// Success banner text; StartEdit clears it so "Saved." does not linger while a new edit is
    /// open.
    /// </summary>
    private string? _notice;

    // Profile editing.
    private bool _editing;
    /// <summary>
    /// Edit buffers; StartEdit copies the company's current values into them, and SaveAsync reads
    /// them.
    /// </summary>
    private string _editName = "";
    private string _editDomains = "";
    /// <summary>
    /// Must hold an entry for every key in _defs while _editing is true, because the form reads it
    /// with the indexer, and a missing key would throw during render.
    /// </summary>
    private Dictionary<string, string> _attrEdit = new();
    private bool _busy;

    // Link-by-domain.
    private int? _matching;
    private bool _linking;

    // Notes.
    private string _newNote = "";
    private bool _noteBusy;

    /// <summary>
    /// Sequence numbers are constants per call site, so loop iterations reuse the same numbers.
    /// When editing, keep each call site's number unique and increasing in source order, or diffing
    /// can mismatch elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title shows the company name once loaded and "Company" until then.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _company?.Name ?? "Company");
            title.AddContent(3, " - SelriTo Admin");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        // --- Header ------------------------------------------------------
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "h3");
        builder.AddMarkupContent(9, "<a href=\"companies\" class=\"text-decoration-none text-muted\" style=\"font-weight: 400;\">Companies</a>\n        ");
        builder.AddMarkupContent(10, "<span class=\"text-muted mx-1\" aria-hidden=\"true\">/</span>\n        ");
        builder.AddContent(11, _company?.Name ?? "Company");
        builder.CloseElement();
        // The header buttons need a CompanyId, so they only appear once a company has been loaded.
        if (_company is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "d-flex gap-2");
            builder.OpenElement(14, "a");
            builder.AddAttribute(15, "class", "btn btn-outline-secondary btn-sm");
            // Opens the sessions list filtered to this company with every status, the same target
            // as the overflow link under the conversations table.
            builder.AddAttribute(16, "href", "sessions?company=" + _company.CompanyId + "&status=all");
            builder.AddContent(17, "All conversations");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n            ");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "btn btn-outline-danger btn-sm");
            // Deleting asks for confirmation inside DeleteAsync, not here.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            builder.AddContent(23, "Delete company");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_errorMessage is not null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert alert-danger");
            builder.AddAttribute(26, "role", "alert");
            builder.AddContent(27, _errorMessage);
            builder.CloseElement();
        }
        if (_notice is not null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "alert alert-success");
            builder.AddAttribute(30, "role", "status");
            builder.AddContent(31, _notice);
            builder.CloseElement();
        }

        // Returning early still leaves the header and any alerts rendered above the spinner.
        if (_loading)
        {
            builder.AddMarkupContent(32, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"><span class=\"visually-hidden\">Loading</span></div></div>");
            return;
        }
        // Reached after loading finished with no company, either from a 404 or from a failed first
        // load.
        if (_company is null)
        {
            builder.AddMarkupContent(33, "<div class=\"empty-state\"><h2 class=\"h5\">Company not found</h2>\n        <p>It may have been merged into another company or deleted.</p></div>");
            return;
        }

        // --- Figures -----------------------------------------------------
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "d-flex flex-wrap gap-3 mb-3");
        builder.AddAttribute(36, "data-company-figures");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "stat-chip");
        builder.AddMarkupContent(39, "<span class=\"text-muted\">Contacts</span> ");
        builder.OpenElement(40, "strong");
        builder.AddContent(41, _company.ContactCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n        ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "stat-chip");
        builder.AddMarkupContent(45, "<span class=\"text-muted\">Open conversations</span> ");
        builder.OpenElement(46, "strong");
        builder.AddContent(47, _company.OpenConversations);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n        ");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "stat-chip");
        builder.AddMarkupContent(51, "<span class=\"text-muted\">Last activity</span> ");
        builder.OpenElement(52, "strong");
        // LastActivityAt may be null, and then a dash is shown. Otherwise it is converted with
        // ToLocalTime, which uses the time zone of the process running the component, and
        // formatted with the general short pattern "g".
        builder.AddContent(53, _company.LastActivityAt?.ToLocalTime().ToString("g") ?? "-");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "row g-3");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "col-lg-5");

        // --- Profile card ------------------------------------------------
        builder.OpenElement(58, "section");
        builder.AddAttribute(59, "class", "card mb-3");
        builder.AddAttribute(60, "aria-labelledby", "company-profile-heading");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(63, "<h2 class=\"h6 mb-0\" id=\"company-profile-heading\" style=\"font-size: .9rem; font-weight: 700;\">Profile</h2>");
        // The Edit button is hidden while the form is open, so StartEdit cannot reset the buffers
        // mid-edit.
        if (!_editing)
        {
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEdit));
            builder.AddContent(68, "Edit");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n                ");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "card-body");
        builder.AddAttribute(72, "style", "font-size: .85rem;");
        if (_editing)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "row g-2");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "col-12");
            builder.AddMarkupContent(77, "<label for=\"company-name\" class=\"form-label mb-0\">Name</label>");
            builder.OpenElement(78, "input");
            builder.AddAttribute(79, "id", "company-name");
            builder.AddAttribute(80, "class", "form-control form-control-sm");
            builder.AddAttribute(81, "maxlength", "120");
            // Hand-written two-way binding: the value is formatted from the buffer, the change
            // binder writes the new string back, and SetUpdatesAttributeName tells Blazor that
            // this handler keeps "value" current.
            builder.AddAttribute(82, "value", BindConverter.FormatValue(_editName));
            builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editName = value, _editName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n                            ");

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "col-12");
            builder.AddMarkupContent(87, "<label for=\"company-domains\" class=\"form-label mb-0\">Domains (separated by commas)</label>");
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "id", "company-domains");
            builder.AddAttribute(90, "class", "form-control form-control-sm");
            builder.AddAttribute(91, "maxlength", "2000");
            builder.AddAttribute(92, "value", BindConverter.FormatValue(_editDomains));
            builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editDomains = value, _editDomains));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // One form field per definition. Its kind comes from def.Type: "list", "checkbox", or
            // any other value, which becomes a plain input.
            foreach (var def in _defs)
            {
                // The element id is built from the definition key so the label's "for" points at
                // the matching control.
                var inputId = "company-attr-" + def.Key;
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "col-md-6");
                builder.OpenElement(96, "label");
                builder.AddAttribute(97, "for", inputId);
                builder.AddAttribute(98, "class", "form-label mb-0");
                builder.AddContent(99, def.Label);
                builder.CloseElement();
                // A list renders as a select whose first option has an empty value for "(not
                // set)", followed by def.Options, or by nothing when Options is null.
                if (def.Type == "list")
                {
                    builder.OpenElement(100, "select");
                    builder.AddAttribute(101, "id", inputId);
                    builder.AddAttribute(102, "class", "form-select form-select-sm");
                    builder.AddAttribute(103, "value", BindConverter.FormatValue(_attrEdit[def.Key]));
                    // The lambda captures the foreach variable def. C# gives each iteration its
                    // own variable, so each select writes back to its own key in _attrEdit.
                    builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _attrEdit[def.Key] = value, _attrEdit[def.Key]));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(105, "option");
                    builder.AddAttribute(106, "value");
                    builder.AddContent(107, "(not set)");
                    builder.CloseElement();
                    foreach (var option in def.Options ?? new List<string>())
                    {
                        builder.OpenElement(108, "option");
                        builder.AddAttribute(109, "value", option);
                        builder.AddContent(110, option);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else if (def.Type == "checkbox")
                {
                    builder.OpenElement(111, "select");
                    builder.AddAttribute(112, "id", inputId);
                    builder.AddAttribute(113, "class", "form-select form-select-sm");
                    builder.AddAttribute(114, "value", BindConverter.FormatValue(_attrEdit[def.Key]));
                    builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _attrEdit[def.Key] = value, _attrEdit[def.Key]));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(116, "option");
                    builder.AddAttribute(117, "value");
                    builder.AddContent(118, "(not set)");
                    builder.CloseElement();
                    builder.AddMarkupContent(119, "\n                                            ");
                    builder.OpenElement(120, "option");
                    builder.AddAttribute(121, "value", "true");
                    builder.AddContent(122, "Yes");
                    builder.CloseElement();
                    builder.AddMarkupContent(123, "\n                                            ");
                    builder.OpenElement(124, "option");
                    builder.AddAttribute(125, "value", "false");
                    builder.AddContent(126, "No");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(127, "input");
                    builder.AddAttribute(128, "id", inputId);
                    builder.AddAttribute(129, "class", "form-control form-control-sm");
                    builder.AddAttribute(130, "maxlength", "500");
                    // Maps the definition type to an HTML input type. For example "date" gives
                    // date, "number" gives number, and anything else such as "email" gives text.
                    // step="any" lets number inputs accept decimals, and other input types ignore
                    // it.
                    builder.AddAttribute(131, "type", def.Type == "date" ? "date" : def.Type == "number" ? "number" : "text");
                    builder.AddAttribute(132, "step", "any");
                    builder.AddAttribute(133, "value", BindConverter.FormatValue(_attrEdit[def.Key]));
                    builder.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _attrEdit[def.Key] = value, _attrEdit[def.Key]));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n                        ");

            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "d-flex gap-2 mt-3");
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "class", "btn btn-primary btn-sm");
            // Save is disabled while _busy, and SaveAsync also checks the flag, so a second click
            // cannot start a second update.
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddAttribute(142, "disabled", _busy);
            builder.AddContent(143, _busy ? "Saving..." : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(144, "\n                            ");
            builder.OpenElement(145, "button");
            builder.AddAttribute(146, "type", "button");
            builder.AddAttribute(147, "class", "btn btn-outline-secondary btn-sm");
            // Cancel only closes the form without clearing the buffers; StartEdit overwrites them
            // the next time the form opens.
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing = false; }));
            builder.AddAttribute(149, "disabled", _busy);
            builder.AddContent(150, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(151, "dl");
            builder.AddAttribute(152, "class", "row mb-0");
            builder.AddMarkupContent(153, "<dt class=\"col-4 text-muted fw-normal\">Domains</dt>\n                            ");
            builder.OpenElement(154, "dd");
            builder.AddAttribute(155, "class", "col-8");
            builder.AddAttribute(156, "data-company-domains");
            // Domains are shown comma-joined, with a dash when the list is empty.
            builder.AddContent(157, _company.Domains.Count == 0 ? "-" : string.Join(", ", _company.Domains));
            builder.CloseElement();
            foreach (var def in _defs)
            {
                // A key missing from Attributes leaves value null, which shows as "-". Attributes
                // with no definition are never shown here.
                _company.Attributes.TryGetValue(def.Key, out var value);
                builder.OpenElement(158, "dt");
                builder.AddAttribute(159, "class", "col-4 text-muted fw-normal");
                builder.AddContent(160, def.Label);
                builder.CloseElement();
                builder.AddMarkupContent(161, "\n                                ");
                builder.OpenElement(162, "dd");
                builder.AddAttribute(163, "class", "col-8");
                // Empty values show "-". For checkbox attributes "true" shows Yes and any other
                // non-empty string shows No, so a stored "yes" would read as No.
                builder.AddContent(164, string.IsNullOrEmpty(value)
                    ? "-"
                    : def.Type == "checkbox" ? (value == "true" ? "Yes" : "No") : value);
                builder.CloseElement();
            }
            builder.AddMarkupContent(165, "<dt class=\"col-4 text-muted fw-normal\">Created</dt>");
            builder.OpenElement(166, "dd");
            builder.AddAttribute(167, "class", "col-8");
            builder.AddContent(168, _company.CreatedAt.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.CloseElement();
            // With no definitions only Domains and Created are listed, so this points the user to
            // the attribute setup page.
            if (_defs.Count == 0)
            {
                builder.AddMarkupContent(169, "<div class=\"text-muted mt-1\">No company attributes are defined. <a href=\"companies/attributes\">Define some</a></div>");
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n\n            ");

        // --- Contacts card -----------------------------------------------
        builder.OpenElement(171, "section");
        builder.AddAttribute(172, "class", "card mb-3");
        builder.AddAttribute(173, "aria-labelledby", "company-contacts-heading");
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.OpenElement(176, "h2");
        builder.AddAttribute(177, "class", "h6 mb-0");
        builder.AddAttribute(178, "id", "company-contacts-heading");
        builder.AddAttribute(179, "style", "font-size: .9rem; font-weight: 700;");
        builder.AddContent(180, "Contacts ");
        builder.OpenElement(181, "span");
        builder.AddAttribute(182, "class", "text-muted fw-normal");
        builder.AddContent(183, "(");
        builder.AddContent(184, _contacts.Count);
        builder.AddContent(185, ")");
        builder.CloseElement();
        builder.CloseElement();
        // Shown when the company has domains, unless the preview returned exactly 0. A null
        // preview, such as a failed call, still shows the button with the generic label.
        if (_company.Domains.Count > 0 && _matching != 0)
        {
            builder.OpenElement(186, "button");
            builder.AddAttribute(187, "type", "button");
            builder.AddAttribute(188, "class", "btn btn-outline-primary btn-sm");
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkByDomainAsync));
            builder.AddAttribute(190, "disabled", _linking);
            builder.AddAttribute(191, "data-link-by-domain");
            // Example: _matching 3 gives "Link 3 by domain", and null gives "Link by domain";
            // while a link is in flight the label is "Linking...".
            builder.AddContent(192, _linking
                ? "Linking..."
                : _matching is int matching ? $"Link {matching} by domain" : "Link by domain");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n                ");
        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "card-body p-0");
        builder.AddAttribute(196, "style", "font-size: .85rem;");
        if (_contacts.Count == 0)
        {
            builder.AddMarkupContent(197, "<div class=\"text-muted p-3\">No contacts yet. Link one from its contact page, or link by domain.</div>");
        }
        else
        {
            builder.OpenElement(198, "ul");
            builder.AddAttribute(199, "class", "list-group list-group-flush");
            builder.AddAttribute(200, "data-company-contacts");
            // Each row links to the contact page. The remove button's lambda captures c, so it
            // unlinks that row's contact.
            foreach (var c in _contacts)
            {
                builder.OpenElement(201, "li");
                builder.AddAttribute(202, "class", "list-group-item d-flex align-items-center gap-2");
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "class", "flex-grow-1");
                builder.AddAttribute(205, "style", "min-width: 0;");
                builder.OpenElement(206, "a");
                builder.AddAttribute(207, "href", "contacts/" + c.ContactId);
                builder.AddContent(208, c.Name);
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n                                        ");
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "text-muted text-truncate");
                builder.AddAttribute(212, "style", "font-size: .75rem;");
                builder.AddContent(213, c.Email);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(214, "\n                                    ");
                builder.OpenElement(215, "span");
                builder.AddAttribute(216, "class", "text-muted");
                builder.AddAttribute(217, "style", "font-size: .75rem;");
                // Last-seen date in local short date format ("d"), left blank when the contact has
                // never been seen.
                builder.AddContent(218, c.LastSeenAt?.ToLocalTime().ToString("d") ?? "");
                builder.CloseElement();
                builder.AddMarkupContent(219, "\n                                    ");
                builder.OpenElement(220, "button");
                builder.AddAttribute(221, "type", "button");
                builder.AddAttribute(222, "class", "btn btn-link btn-sm text-danger p-0");
                builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnlinkAsync(c)));
                builder.AddAttribute(224, "aria-label", "Remove " + c.Name + " from this company");
                builder.AddContent(225, "remove");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(226, "\n\n            ");

        // --- Notes card --------------------------------------------------
        builder.OpenElement(227, "section");
        builder.AddAttribute(228, "class", "card mb-3");
        builder.AddAttribute(229, "aria-labelledby", "company-notes-heading");
        builder.AddMarkupContent(230, "<div class=\"card-header py-2\"><h2 class=\"h6 mb-0\" id=\"company-notes-heading\" style=\"font-size: .9rem; font-weight: 700;\">Notes</h2></div>\n                ");
        builder.OpenElement(231, "div");
        builder.AddAttribute(232, "class", "card-body");
        builder.AddAttribute(233, "style", "font-size: .85rem;");
        builder.AddMarkupContent(234, "<label for=\"company-new-note\" class=\"visually-hidden\">New note</label>\n                    ");
        builder.OpenElement(235, "textarea");
        builder.AddAttribute(236, "id", "company-new-note");
        builder.AddAttribute(237, "class", "form-control");
        builder.AddAttribute(238, "rows", "2");
        builder.AddAttribute(239, "maxlength", "4000");
        builder.AddAttribute(240, "placeholder", "Add a note about this company (agents only)...");
        builder.AddAttribute(241, "value", BindConverter.FormatValue(_newNote));
        // Two-way binding updates on every input event; AddNoteAsync reads _newNote and clears it
        // only after a successful add.
        builder.AddAttribute(242, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _newNote = value, _newNote));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(243, "\n                    ");
        builder.OpenElement(244, "div");
        builder.AddAttribute(245, "class", "d-flex justify-content-end mt-1");
        builder.OpenElement(246, "button");
        builder.AddAttribute(247, "type", "button");
        builder.AddAttribute(248, "class", "btn btn-warning btn-sm");
        builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNoteAsync));
        // Disabled while a note is being added or when the text is empty or whitespace;
        // AddNoteAsync repeats the whitespace check.
        builder.AddAttribute(250, "disabled", _noteBusy || string.IsNullOrWhiteSpace(_newNote));
        builder.AddContent(251, _noteBusy ? "Adding..." : "Add note");
        builder.CloseElement();
        builder.CloseElement();
        foreach (var n in _notes)
        {
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "mt-2 p-2 note-card");
            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "class", "d-flex gap-2 align-items-center mb-1");
            builder.OpenElement(256, "strong");
            // Falls back to the raw AuthorId when the API gives no author name.
            builder.AddContent(257, n.AuthorName ?? n.AuthorId);
            builder.CloseElement();
            builder.AddMarkupContent(258, "\n                                ");
            builder.OpenElement(259, "span");
            builder.AddAttribute(260, "class", "text-muted");
            builder.AddAttribute(261, "style", "font-size: .75rem;");
            builder.AddContent(262, n.CreatedAt.ToLocalTime().ToString("g"));
            builder.CloseElement();
            // The delete button appears for the user's own notes and, for admins, on every note.
            if (n.Mine || _isAdmin)
            {
                builder.OpenElement(263, "button");
                builder.AddAttribute(264, "type", "button");
                builder.AddAttribute(265, "class", "btn btn-link btn-sm p-0 text-muted ms-auto");
                builder.AddAttribute(266, "style", "font-size: .72rem;");
                builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteNoteAsync(n)));
                builder.AddContent(268, "delete");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(269, "\n                            ");
            builder.OpenElement(270, "div");
            builder.AddAttribute(271, "style", "white-space: pre-wrap;");
            builder.AddContent(272, n.Body);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n\n        ");

        // --- Conversations card and timeline -----------------------------
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "col-lg-7");
        builder.OpenElement(276, "section");
        builder.AddAttribute(277, "class", "card mb-3");
        builder.AddAttribute(278, "aria-labelledby", "company-conversations-heading");
        builder.OpenElement(279, "div");
        builder.AddAttribute(280, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.OpenElement(281, "h2");
        builder.AddAttribute(282, "class", "h6 mb-0");
        builder.AddAttribute(283, "id", "company-conversations-heading");
        builder.AddAttribute(284, "style", "font-size: .9rem; font-weight: 700;");
        builder.AddContent(285, "Conversations ");
        builder.OpenElement(286, "span");
        builder.AddAttribute(287, "class", "text-muted fw-normal");
        builder.AddContent(288, "(");
        builder.AddContent(289, _conversations.Count);
        builder.AddContent(290, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(291, "\n                ");
        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "card-body p-0");
        if (_conversations.Count == 0)
        {
            builder.AddMarkupContent(294, "<div class=\"text-muted p-3\" style=\"font-size: .85rem;\">No conversations yet.</div>");
        }
        else
        {
            builder.OpenElement(295, "table");
            builder.AddAttribute(296, "class", "table table-hover mb-0");
            builder.AddAttribute(297, "style", "font-size: .85rem;");
            builder.AddAttribute(298, "data-company-conversations");
            builder.AddMarkupContent(299, "<caption class=\"visually-hidden\">Conversations of this company's contacts</caption>\n                            ");
            builder.AddMarkupContent(300, "<thead><tr><th scope=\"col\">#</th><th scope=\"col\">Started</th><th scope=\"col\">Contact</th><th scope=\"col\">Status</th><th scope=\"col\">Question</th></tr></thead>\n                            ");
            builder.OpenElement(301, "tbody");
            // Only the first 25 conversations, in the order the API returned them, are listed.
            // When there are more, the link below opens the full filtered sessions list.
            foreach (var s in _conversations.Take(25))
            {
                builder.OpenElement(302, "tr");
                builder.OpenElement(303, "td");
                builder.OpenElement(304, "a");
                builder.AddAttribute(305, "href", "sessions?open=" + s.SessionId);
                builder.AddContent(306, "#");
                builder.AddContent(307, s.SessionId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(308, "\n                                        ");
                builder.OpenElement(309, "td");
                builder.AddContent(310, s.BeginTime.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.AddMarkupContent(311, "\n                                        ");
                builder.OpenElement(312, "td");
                // Conversations tied to a contact link to that contact's page; others show their
                // display name as plain text.
                if (s.ContactId is int contactId)
                {
                    builder.OpenElement(313, "a");
                    builder.AddAttribute(314, "href", "contacts/" + contactId);
                    // Prefers the name from the loaded contacts list, found by a linear search per
                    // row, and falls back to the conversation's DisplayName when the contact is
                    // not in that list.
                    builder.AddContent(315, _contacts.FirstOrDefault(x => x.ContactId == contactId)?.Name ?? s.DisplayName);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(316, s.DisplayName);
                }
                builder.CloseElement();
                builder.AddMarkupContent(317, "\n                                        ");
                builder.OpenElement(318, "td");
                builder.OpenElement(319, "span");
                // Badge class and label both come from the shared ConversationUi helpers, keyed by
                // the conversation status.
                builder.AddAttribute(320, "class", "badge " + ConversationUi.StatusBadgeClass(s.Status));
                builder.AddContent(321, ConversationUi.StatusLabel(s.Status));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(322, "\n                                        ");
                builder.OpenElement(323, "td");
                builder.AddAttribute(324, "class", "text-truncate");
                builder.AddAttribute(325, "style", "max-width: 220px;");
                builder.AddContent(326, s.Question);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            if (_conversations.Count > 25)
            {
                builder.OpenElement(327, "div");
                builder.AddAttribute(328, "class", "p-2 text-end");
                builder.AddAttribute(329, "style", "font-size: .8rem;");
                builder.OpenElement(330, "a");
                builder.AddAttribute(331, "href", "sessions?company=" + _company.CompanyId + "&status=all");
                builder.AddContent(332, "All ");
                builder.AddContent(333, _conversations.Count);
                builder.AddContent(334, " conversations");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(335, "\n\n            ");
        // The activity timeline is a separate component that receives only the company id; this
        // page passes it no other data.
        builder.OpenComponent<ActivityTimelineView>(336);
        builder.AddComponentParameter(337, "CompanyId", (int?)_company.CompanyId);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on the first load and again whenever parameters are set, for example when navigating to
    /// another company id. The role is read first, then editing is reset so a half-finished form
    /// never carries over to another company.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var auth = await Auth.GetAuthenticationStateAsync();
        _isAdmin = auth.User.IsInRole("Admin");

        _loading = true;
        _editing = false;
        try
        {
            // The company must load before LoadRelatedAsync, which reads _company.Domains to
            // decide whether to ask for the link preview.
            _company = await Companies.GetAsync(Id);
            _defs = await Companies.GetAttributesAsync();
            await LoadRelatedAsync();
        }
        catch (ApiException ex) when (ex.Status == 404)
        {
            _company = null;
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Reloads the three lists one call at a time. If one call throws, the lists set before it keep
    /// their new values and the exception goes to the caller's catch.
    /// </summary>
    private async Task LoadRelatedAsync()
    {
        _contacts     = await Companies.GetContactsAsync(Id);
        _conversations = await Companies.GetConversationsAsync(Id);
        _notes        = await Companies.GetNotesAsync(Id);
        // Reset first so a count from earlier data is never shown when the company now has no
        // domains or the preview fails.
        _matching = null;
        if (_company?.Domains.Count > 0)
        {
            // A failed preview is ignored on purpose; _matching stays null and the button falls
            // back to its generic label.
            try { _matching = await Companies.PreviewLinkByDomainAsync(Id); }
            catch { /* preview is only a nicety for the button label */ }
        }
    }

    // --- Profile -----------------------------------------------------

    private void StartEdit()
    {
        // Nothing to edit before a company is loaded.
        if (_company is null) return;
        _editName    = _company.Name;
        // Joined with ", " so that the split in SaveAsync turns the text back into the same list
        // when it is left unchanged.
        _editDomains = string.Join(", ", _company.Domains);
        // Builds an entry for every definition, which the edit form's indexer needs. A missing or
        // null stored value becomes an empty string, the "(not set)" choice.
        _attrEdit    = _defs.ToDictionary(
            d => d.Key,
            d => _company.Attributes.TryGetValue(d.Key, out var v) ? v ?? "" : "");
        _editing   = true;
        _notice    = null;
    }

    private async Task SaveAsync()
    {
        // Ignores clicks while a save is already running.
        if (_company is null || _busy) return;
        _busy = true;
        _errorMessage = null;
        try
        {
            // Splits on commas, semicolons and spaces, trims each part and drops empty ones. For
            // example "a.com; b.com c.com,," gives a.com, b.com and c.com. Duplicates are kept.
            var domains = _editDomains
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // Replaces _company with the object the update returns. The related data is then
            // reloaded because changed domains can change the link-by-domain preview.
            _company = await Companies.UpdateAsync(_company.CompanyId, _editName, domains, _attrEdit);
            // The form closes and the notice shows only after a successful update; on failure the
            // form stays open with the user's input.
            _editing = false;
            _notice  = "Saved.";
            await LoadRelatedAsync();
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Ignores clicks while a link request is running.
    /// </summary>
    private async Task LinkByDomainAsync()
    {
        if (_company is null || _linking) return;
        _linking      = true;
        _errorMessage = null;
        try
        {
            var linked = await Companies.LinkByDomainAsync(_company.CompanyId);
            // Example: 1 gives "Linked 1 contact.", while 0 or 4 gives "Linked 0 contacts." or
            // "Linked 4 contacts.".
            _notice   = linked == 1 ? "Linked 1 contact." : $"Linked {linked} contacts.";
            // Fetches the company again so the figures, such as the contact count, match the newly
            // linked contacts.
            _company  = await Companies.GetAsync(Id);
            await LoadRelatedAsync();
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
        finally { _linking = false; }
    }

    /// <summary>
    /// Asks through the browser's confirm dialog and does nothing if the user cancels. No busy flag
    /// is used, so repeated clicks can send repeated requests.
    /// </summary>
    private async Task UnlinkAsync(CompanyContact c)
    {
        if (!await JS.InvokeAsync<bool>(
                "confirm", $"Remove {c.Name} from this company? The contact is kept."))
            return;
        try
        {
            await Companies.UnlinkAsync(Id, c.ContactId);
            // After unlinking, both the company and the related lists are fetched again so the
            // counts and contact list stay consistent.
            _company = await Companies.GetAsync(Id);
            await LoadRelatedAsync();
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }

    // --- Notes -------------------------------------------------------

    private async Task AddNoteAsync()
    {
        // Guards against a double submit and against whitespace-only text, in case the handler
        // runs while the button is disabled.
        if (_noteBusy || string.IsNullOrWhiteSpace(_newNote)) return;
        _noteBusy = true;
        try
        {
            // Sends the trimmed text. The textarea is cleared only after the add succeeds, so a
            // failed add keeps the user's text.
            await Companies.AddNoteAsync(Id, _newNote.Trim());
            _newNote = "";
            // Only the notes list is reloaded; adding a note does not touch the other page data.
            _notes   = await Companies.GetNotesAsync(Id);
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
        finally { _noteBusy = false; }
    }

    /// <summary>
    /// Confirms in the browser first. Whether the server allows the delete is decided by the API,
    /// and a refusal shows up as the error message.
    /// </summary>
    private async Task DeleteNoteAsync(CompanyNoteInfo note)
    {
        if (!await JS.InvokeAsync<bool>("confirm", "Delete this note?")) return;
        try
        {
            await Companies.DeleteNoteAsync(Id, note.NoteId);
            _notes = await Companies.GetNotesAsync(Id);
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }

    /// <summary>
    /// Deletes after a confirm whose text names the company. On success it navigates to the
    /// companies list, a path relative to the app's base URI.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_company is null) return;
        if (!await JS.InvokeAsync<bool>(
                "confirm",
                $"Delete {_company.Name}? Its contacts are kept (unlinked); its notes and domains are removed."))
            return;
        try
        {
            await Companies.DeleteAsync(_company.CompanyId);
            Nav.NavigateTo("companies");
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }
}
