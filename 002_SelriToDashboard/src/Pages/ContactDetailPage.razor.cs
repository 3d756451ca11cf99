/*
 * Renders the detail page for one contact and handles the actions taken on it, building the markup
 * by hand with RenderTreeBuilder calls instead of Razor templates. OnParametersSetAsync reads the
 * caller's permissions and then fetches the contact, attribute definitions, labels, notes,
 * conversations, files and company options into private fields. BuildRenderTree shows a spinner, a
 * not-found panel or the two-column layout, and each card is drawn by its own Render method inside
 * a region. The event handlers (profile save, label add and remove, note add and delete, company
 * link) call the API, replace the matching field with fresh server data and let Blazor re-render.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Only signed-in users reach the page. The int route constraint means a non-numeric segment such
/// as /contacts/abc does not match this route, so Id is always a parsed integer.
/// </summary>
[Authorize]
[Route("/contacts/{Id:int}")]
public class ContactDetailPage : ComponentBase
{
    /// <summary>
    /// All four services come from dependency injection. The default! initializers only silence
    /// nullable warnings, because the framework sets these properties before any lifecycle method
    /// runs.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private CompaniesApi Companies { get; set; } = default!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Bound from the {Id:int} route segment. A change to it, for example when navigating from one
    /// contact to another, runs OnParametersSetAsync again and reloads everything.
    /// </summary>
    [Parameter] public int Id { get; set; }

    /// <summary>
    /// Starts true so the first render, which happens before any data arrives, shows the spinner
    /// instead of the not-found panel.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the contacts.manage permission. It controls the company link controls, the company
    /// page link and the "Define some" attributes link.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// Admins may delete any note; other users may delete only notes flagged Mine.
    /// </summary>
    private bool _isAdmin;
    /// <summary>
    /// Page-level error shown above every card. Load failures and note add and delete failures all
    /// write here.
    /// </summary>
    private string? _errorMessage;
    private ContactDetail? _contact;
    /// <summary>
    /// Attribute definitions drive both the read-only attributes list and the editor fields, in
    /// this order.
    /// </summary>
    private List<ContactAttributeDefinition> _defs = new();
    private List<LabelInfo> _labels = new();
    private List<ContactNoteInfo> _notes = new();
    private List<ContactConversation> _conversations = new();

    /// <summary>
    /// Switches the profile card between the read-only list and the editor. StartEdit sets it;
    /// SaveAsync and Cancel clear it.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Set while SaveAsync runs. It disables Save and Cancel and makes SaveAsync ignore a second
    /// click.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Status line under the profile card, shared by profile saves and label changes. _ok picks
    /// green or red text for it.
    /// </summary>
    private string? _message;
    private bool _ok;
    /// <summary>
    /// Working copy for the editor, filled by StartEdit. Typing changes only this object, so
    /// _contact stays as the server sent it until a save succeeds.
    /// </summary>
    private ContactDetail _edit = new();
    /// <summary>
    /// Editable attribute values keyed by definition Key, with "" for unset. StartEdit adds every
    /// definition key, which the editor's indexer relies on.
    /// </summary>
    private Dictionary<string, string> _attrEdit = new();
    /// <summary>
    /// Value picked in the "+ Label" select. AddLabelAsync clears it so the select shows its
    /// placeholder again.
    /// </summary>
    private string _addLabel = "";
    private string _newNote = "";
    /// <summary>
    /// Guards AddNoteAsync against double submission and drives the "Adding..." button text.
    /// </summary>
    private bool _noteBusy;
    // The contact's files: every attachment on a conversation they were part of.
    private List<AttachmentInfo>? _files;
    /// <summary>
    /// Message from a failed attachments load. It is shown inside the files card only, so the rest
    /// of the page still renders.
    /// </summary>
    private string? _filesError;

    // Company link state.
    private CompanySuggestionInfo? _suggestion;
    private List<CompanyListItem> _companyChoices = new();
    /// <summary>
    /// Selected company id as a string, because the select binds strings. "" means nothing is
    /// chosen and keeps the Link button disabled.
    /// </summary>
    private string _companyChoice = "";
    private bool _companyBusy;
    private string? _companyMessage;

    /// <summary>
    /// Sequence numbers here stay fixed per call site so Blazor's diff can match old and new nodes.
    /// Each card helper runs inside OpenRegion, which gives it its own numbering space, so helpers
    /// can start again at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // Falls back to "Contact" while loading or when no contact was found, so the browser
            // title is never empty.
            title.AddContent(2, _contact?.Name ?? "Contact");
            title.AddContent(3, " - SelriTo Admin");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "h3");
        builder.AddMarkupContent(8, "<a href=\"contacts\" class=\"text-decoration-none text-muted\" style=\"font-weight: 400;\">Contacts</a>\n        <span class=\"text-muted mx-1\">/</span>\n        ");
        builder.AddContent(9, _contact?.Name ?? "Contact");
        builder.CloseElement();
        builder.CloseElement();

        // Shown before the loading check so an error survives the early returns. When
        // GetContactAsync throws, _contact stays null and the alert appears above the not-found
        // panel. When a later load call throws, the alert appears above the normal cards.
        if (_errorMessage is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-danger");
            builder.AddContent(12, _errorMessage);
            builder.CloseElement();
        }

        if (_loading)
        {
            builder.AddMarkupContent(13, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div></div>");
            // Returns early so no card code runs while _contact and the lists may still hold
            // values from a previous contact.
            return;
        }

        // A null result with no exception means the API returned no contact, which produces this
        // panel.
        if (_contact is null)
        {
            builder.AddMarkupContent(14, "<div class=\"empty-state\"><h2 class=\"h5\">Contact not found</h2>\n        <p>It may have been merged into another contact, or it belongs to conversations you cannot open.</p></div>");
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "row g-3");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "col-lg-5");
        builder.OpenRegion(19);
        RenderProfileCard(builder, _contact);
        builder.CloseRegion();
        builder.OpenRegion(20);
        RenderCompanyCard(builder, _contact);
        builder.CloseRegion();
        builder.OpenRegion(21);
        RenderChannelsCard(builder, _contact);
        builder.CloseRegion();
        builder.OpenRegion(22);
        RenderAttributesCard(builder, _contact);
        builder.CloseRegion();
        builder.OpenRegion(23);
        RenderLabelsCard(builder, _contact);
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "col-lg-7");
        builder.OpenRegion(26);
        RenderNotesCard(builder);
        builder.CloseRegion();
        builder.OpenComponent<ActivityTimelineView>(27);
        // The contact id is passed to the timeline component as a nullable int.
        builder.AddComponentParameter(28, "ContactId", (int?)_contact.ContactId);
        builder.CloseComponent();
        builder.OpenRegion(29);
        RenderConversationsCard(builder);
        builder.CloseRegion();
        builder.OpenRegion(30);
        RenderFilesCard(builder);
        builder.CloseRegion();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the profile card. The Edit button appears only when the server marked the contact
    /// editable and the editor is not already open.
    /// </summary>
    private void RenderProfileCard(RenderTreeBuilder builder, ContactDetail contact)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(4, "<strong style=\"font-size: .9rem;\">Profile</strong>");
        if (contact.CanEdit && !_editing)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEdit));
            builder.AddContent(8, "Edit");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body");
        builder.AddAttribute(11, "style", "font-size: .85rem;");
        // The erased notice is shown in both view and edit mode.
        if (contact.Erased)
        {
            builder.AddMarkupContent(12, "<div class=\"alert alert-secondary py-1\">This contact's personal data was erased on request.</div>");
        }

        if (_editing)
        {
            builder.OpenRegion(13);
            RenderProfileEditor(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(14);
            RenderProfileView(builder, contact);
            builder.CloseRegion();
        }

        // _message is shared with label changes, so a label error also appears here in red.
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", (_ok ? "text-success" : "text-danger") + " mt-2");
            builder.AddContent(17, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderProfileEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-2");
        // The max-length strings go straight into the maxlength attribute, so the browser limits
        // input length, for example 100 characters for Name.
        RenderTextField(builder, 2, "col-12", "Name", "100", _edit.Name, value => _edit.Name = value);
        RenderTextField(builder, 3, "col-md-6", "Email", "254", _edit.Email, value => _edit.Email = value);
        RenderTextField(builder, 4, "col-md-6", "Phone", "40", _edit.Phone, value => _edit.Phone = value);
        RenderTextField(builder, 5, "col-md-6", "Company", "120", _edit.Company, value => _edit.Company = value);
        RenderTextField(builder, 6, "col-md-6", "Location", "120", _edit.Location, value => _edit.Location = value);
        RenderTextField(builder, 7, "col-md-6", "Country", "60", _edit.Country, value => _edit.Country = value);

        foreach (var def in _defs)
        {
            // Each foreach iteration has its own def variable, so every setter writes to its own
            // key and not to the last definition's key.
            Action<string> setAttribute = value => _attrEdit[def.Key] = value;
            // The indexer throws if the key is missing. StartEdit fills _attrEdit from the same
            // _defs before _editing becomes true, which keeps this lookup valid.
            var current = _attrEdit[def.Key];

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-md-6");
            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "class", "form-label mb-0");
            builder.AddContent(12, def.Label);
            builder.CloseElement();

            if (def.Type == "list")
            {
                builder.OpenElement(13, "select");
                builder.AddAttribute(14, "class", "form-select form-select-sm");
                // Together with the onchange binder and SetUpdatesAttributeName, this reproduces
                // @bind. The value is formatted for the DOM, the change event writes back through
                // setAttribute, and the renderer learns that onchange updates "value" so the DOM
                // and the tree stay in step.
                builder.AddAttribute(15, "value", BindConverter.FormatValue(current));
                builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, setAttribute, current));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(17, "option");
                // An empty value option, so choosing "(not set)" stores "" for the attribute.
                builder.AddAttribute(18, "value");
                builder.AddContent(19, "(not set)");
                builder.CloseElement();
                // A list definition with null Options still renders the "(not set)" choice alone.
                foreach (var option in def.Options ?? new List<string>())
                {
                    builder.OpenElement(20, "option");
                    builder.AddAttribute(21, "value", option);
                    builder.AddContent(22, option);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (def.Type == "checkbox")
            {
                // Checkbox attributes use a three-state select that stores "true", "false" or "".
                // The read-only card turns these into Yes, No or "-".
                builder.OpenElement(23, "select");
                builder.AddAttribute(24, "class", "form-select form-select-sm");
                builder.AddAttribute(25, "value", BindConverter.FormatValue(current));
                builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, setAttribute, current));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(27, "option");
                builder.AddAttribute(28, "value");
                builder.AddContent(29, "(not set)");
                builder.CloseElement();
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value", "true");
                builder.AddContent(32, "Yes");
                builder.CloseElement();
                builder.OpenElement(33, "option");
                builder.AddAttribute(34, "value", "false");
                builder.AddContent(35, "No");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(36, "input");
                builder.AddAttribute(37, "class", "form-control form-control-sm");
                builder.AddAttribute(38, "maxlength", "500");
                // Maps "date" and "number" to matching input types; any other type, including
                // unknown ones, gets a plain text box.
                builder.AddAttribute(39, "type", def.Type == "date" ? "date" : def.Type == "number" ? "number" : "text");
                // step="any" lets number inputs accept decimals such as 2.5 instead of only whole
                // numbers; other input types ignore it.
                builder.AddAttribute(40, "step", "any");
                builder.AddAttribute(41, "value", BindConverter.FormatValue(current));
                builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, setAttribute, current));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "d-flex gap-2 mt-3");
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(48, "disabled", _busy);
        builder.AddContent(49, _busy ? "Saving..." : "Save");
        builder.CloseElement();
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", "btn btn-outline-secondary btn-sm");
        // Cancel only closes the editor. The abandoned _edit and _attrEdit values are discarded
        // because StartEdit rebuilds both on the next Edit.
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editing = false));
        builder.AddAttribute(53, "disabled", _busy);
        builder.AddContent(54, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each call opens a region with the caller's sequence number, so the fixed 0–9 numbers inside
    /// do not clash between the six fields.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string columnClass, string label,
        string maxLength, string? value, Action<string> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label mb-0");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "class", "form-control form-control-sm");
        builder.AddAttribute(7, "maxlength", maxLength);
        builder.AddAttribute(8, "value", BindConverter.FormatValue(value));
        // The binder's current value falls back to "" so a null field binds as an empty string.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, setter, value ?? ""));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Read-only profile rows. Missing email, phone, location, country or last-seen values show "-"
    /// so every row keeps its label.
    /// </summary>
    private void RenderProfileView(RenderTreeBuilder builder, ContactDetail contact)
    {
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "row mb-0");

        builder.AddMarkupContent(2, "<dt class=\"col-4 text-muted fw-normal\">Email</dt>");
        builder.OpenElement(3, "dd");
        builder.AddAttribute(4, "class", "col-8");
        builder.AddContent(5, contact.Email ?? "-");
        builder.CloseElement();

        builder.AddMarkupContent(6, "<dt class=\"col-4 text-muted fw-normal\">Phone</dt>");
        builder.OpenElement(7, "dd");
        builder.AddAttribute(8, "class", "col-8");
        builder.AddContent(9, contact.Phone ?? "-");
        // The Call link appears only for a non-blank phone number. Whitespace-only numbers show as
        // text but get no link.
        if (!string.IsNullOrWhiteSpace(contact.Phone))
        {
            builder.OpenElement(10, "a");
            builder.AddAttribute(11, "class", "ms-2");
            // The number is percent-encoded for the query string, so "+1 555" becomes
            // "calls?to=%2B1%20555" and the plus sign is not read as a space.
            builder.AddAttribute(12, "href", "calls?to=" + Uri.EscapeDataString(contact.Phone));
            builder.AddAttribute(13, "title", "Call this contact (Voice)");
            builder.AddAttribute(14, "data-call-contact");
            builder.AddContent(15, "Call");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Unlike the other rows, this one is left out entirely when empty. It shows the free-text
        // company the person typed, which is separate from the linked company record in the
        // Company card.
        if (!string.IsNullOrEmpty(contact.Company))
        {
            builder.AddMarkupContent(16, "<dt class=\"col-4 text-muted fw-normal\" title=\"As the person gave it (pre-chat form, import)\">Company given</dt>");
            builder.OpenElement(17, "dd");
            builder.AddAttribute(18, "class", "col-8");
            builder.AddContent(19, contact.Company);
            builder.CloseElement();
        }

        builder.AddMarkupContent(20, "<dt class=\"col-4 text-muted fw-normal\">Location</dt>");
        builder.OpenElement(21, "dd");
        builder.AddAttribute(22, "class", "col-8");
        builder.AddContent(23, contact.Location ?? "-");
        builder.CloseElement();

        builder.AddMarkupContent(24, "<dt class=\"col-4 text-muted fw-normal\">Country</dt>");
        builder.OpenElement(25, "dd");
        builder.AddAttribute(26, "class", "col-8");
        builder.AddContent(27, contact.Country ?? "-");
        builder.CloseElement();

        builder.AddMarkupContent(28, "<dt class=\"col-4 text-muted fw-normal\">First seen</dt>");
        builder.OpenElement(29, "dd");
        builder.AddAttribute(30, "class", "col-8");
        // The server timestamp is converted to local time and formatted with the "g" pattern,
        // which is the culture's short date plus short time.
        builder.AddContent(31, contact.CreatedAt.ToLocalTime().ToString("g"));
        builder.CloseElement();

        builder.AddMarkupContent(32, "<dt class=\"col-4 text-muted fw-normal\">Last seen</dt>");
        builder.OpenElement(33, "dd");
        builder.AddAttribute(34, "class", "col-8");
        builder.AddContent(35, contact.LastSeenAt?.ToLocalTime().ToString("g") ?? "-");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Company card. Everyone sees the current link. The unlink button, domain suggestion and
    /// picker appear only when the user has contacts.manage and the contact is editable, the same
    /// condition LoadCompanyOptionsAsync checks before loading data.
    /// </summary>
    private void RenderCompanyCard(RenderTreeBuilder builder, ContactDetail contact)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddAttribute(2, "data-section", "contact-company");
        builder.AddAttribute(3, "aria-labelledby", "contact-company-heading");
        builder.AddMarkupContent(4, "<div class=\"card-header py-2\"><h2 class=\"h6 mb-0\" id=\"contact-company-heading\" style=\"font-size: .9rem; font-weight: 700;\">Company</h2></div>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-body");
        builder.AddAttribute(7, "style", "font-size: .85rem;");

        // The pattern match runs only when CompanyId has a value and binds it to companyId for the
        // link URL.
        if (contact.CompanyId is int companyId)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex align-items-center gap-2");
            // Only managers get a link to the company page; other users see the name as plain
            // text.
            if (_canManage)
            {
                builder.OpenElement(10, "a");
                builder.AddAttribute(11, "href", "companies/" + companyId);
                builder.AddAttribute(12, "data-linked-company");
                builder.AddContent(13, contact.CompanyName);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "data-linked-company");
                builder.AddContent(16, contact.CompanyName);
                builder.CloseElement();
            }
            if (_canManage && contact.CanEdit)
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "type", "button");
                builder.AddAttribute(19, "class", "btn btn-link btn-sm text-danger p-0 ms-auto");
                // Passing null unlinks the contact. fromEmailDomain is false because this is a
                // manual removal.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCompanyAsync(null, false)));
                builder.AddAttribute(21, "disabled", _companyBusy);
                builder.AddContent(22, "Remove from company");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(23, "<div class=\"text-muted\">Not linked to a company.</div>");
        }

        if (_canManage && contact.CanEdit)
        {
            // The suggestion is hidden when the server reports the contact already linked to the
            // suggested company.
            if (_suggestion is not null && !_suggestion.AlreadyLinked)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "mt-2 p-2 border rounded");
                builder.AddAttribute(26, "data-company-suggestion");
                builder.OpenElement(27, "div");
                builder.AddContent(28, "Suggested from the email domain: ");
                builder.OpenElement(29, "strong");
                builder.AddContent(30, _suggestion.Name);
                builder.CloseElement();
                builder.AddContent(31, " ");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "text-muted");
                builder.AddContent(34, "(");
                builder.AddContent(35, _suggestion.Domain);
                builder.AddContent(36, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "class", "btn btn-outline-primary btn-sm mt-1");
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => SetCompanyAsync(_suggestion.CompanyId, !_suggestion.CompanyId.HasValue)));
                builder.AddAttribute(41, "disabled", _companyBusy);
                builder.AddContent(42, _suggestion.CompanyId.HasValue
                    ? "Link to " + _suggestion.Name
                    : "Create " + _suggestion.Name + " and link");
                builder.CloseElement();
                builder.CloseElement();
            }

            // An empty list, from no companies or a failed load, hides the whole picker.
            if (_companyChoices.Count > 0)
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "d-flex gap-2 align-items-end mt-2");
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "flex-grow-1");
                builder.AddMarkupContent(47, "<label for=\"contact-company-choice\" class=\"form-label mb-0 text-muted\" style=\"font-size: .75rem;\">Link to a company</label>");
                builder.OpenElement(48, "select");
                builder.AddAttribute(49, "id", "contact-company-choice");
                builder.AddAttribute(50, "class", "form-select form-select-sm");
                builder.AddAttribute(51, "value", BindConverter.FormatValue(_companyChoice));
                builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, value => _companyChoice = value, _companyChoice));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(53, "option");
                builder.AddAttribute(54, "value");
                builder.AddContent(55, "Choose...");
                builder.CloseElement();
                // The current company is left out of the choices so the user cannot relink to it.
                foreach (var company in _companyChoices.Where(c => c.CompanyId != contact.CompanyId))
                {
                    builder.OpenElement(56, "option");
                    builder.AddAttribute(57, "value", company.CompanyId);
                    builder.AddContent(58, company.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "type", "button");
                builder.AddAttribute(61, "class", "btn btn-outline-secondary btn-sm");
                // Disabled while a company call runs or while the choice is not a number. The
                // "Choose..." option has value "", which fails TryParse.
                builder.AddAttribute(62, "disabled", _companyBusy || !int.TryParse(_companyChoice, out _));
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => SetCompanyAsync(int.TryParse(_companyChoice, out var chosen) ? chosen : (int?)null, false)));
                builder.AddContent(64, "Link");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Errors from SetCompanyAsync appear here with role="alert" so assistive technology
        // announces them.
        if (_companyMessage is not null)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "text-danger mt-1");
            builder.AddAttribute(67, "role", "alert");
            builder.AddContent(68, _companyMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderChannelsCard(RenderTreeBuilder builder, ContactDetail contact)
    {
        // Contacts with no channel identities get no Channels card at all, not an empty card.
        if (contact.ChannelIdentities.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddAttribute(2, "data-section", "channel-identities");
        builder.AddMarkupContent(3, "<div class=\"card-header py-2\"><strong style=\"font-size: .9rem;\">Channels</strong></div>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-body");
        builder.AddAttribute(6, "style", "font-size: .85rem;");
        builder.OpenElement(7, "dl");
        builder.AddAttribute(8, "class", "row mb-0");
        foreach (var identity in contact.ChannelIdentities)
        {
            builder.OpenElement(9, "dt");
            builder.AddAttribute(10, "class", "col-4 text-muted fw-normal");
            builder.OpenComponent<ChannelIcon>(11);
            // ChannelUi turns the identity kind into the icon's channel value and the text label.
            builder.AddComponentParameter(12, "Channel", ChannelUi.IdentityChannel(identity.Kind));
            builder.CloseComponent();
            builder.AddContent(13, " ");
            builder.AddContent(14, ChannelUi.IdentityLabel(identity.Kind));
            builder.CloseElement();

            builder.OpenElement(15, "dd");
            builder.AddAttribute(16, "class", "col-8");
            builder.AddContent(17, identity.Identifier);
            // The display name is shown in brackets only when it adds information, meaning it is
            // non-empty and differs from the identifier.
            if (!string.IsNullOrEmpty(identity.DisplayName) && identity.DisplayName != identity.Identifier)
            {
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "text-muted");
                builder.AddContent(20, "(");
                builder.AddContent(21, identity.DisplayName);
                builder.AddContent(22, ")");
                builder.CloseElement();
            }
            if (identity.LastSeenAt.HasValue)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "text-muted");
                builder.AddAttribute(25, "style", "font-size: .72rem;");
                builder.AddContent(26, "last message ");
                builder.AddContent(27, identity.LastSeenAt.Value.ToLocalTime().ToString("g"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAttributesCard(RenderTreeBuilder builder, ContactDetail contact)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddMarkupContent(2, "<div class=\"card-header py-2\"><strong style=\"font-size: .9rem;\">Attributes</strong></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.AddAttribute(5, "style", "font-size: .85rem;");
        if (_defs.Count == 0)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "text-muted");
            builder.AddContent(8, "No contact attributes are defined");
            // Builds "No contact attributes are defined." for managers, followed by a link to
            // define some, and "... defined yet." for everyone else.
            builder.AddContent(9, _canManage ? "" : " yet");
            builder.AddContent(10, ".");
            builder.CloseElement();
            if (_canManage)
            {
                builder.AddMarkupContent(11, "<a class=\"ms-1\" href=\"contacts/attributes\">Define some</a>");
            }
        }
        else
        {
            builder.OpenElement(12, "dl");
            builder.AddAttribute(13, "class", "row mb-0");
            foreach (var def in _defs)
            {
                // Stored values missing for a definition leave value null, which shows as "-".
                // Attributes with no definition are never shown.
                contact.Attributes.TryGetValue(def.Key, out var value);
                builder.OpenElement(14, "dt");
                builder.AddAttribute(15, "class", "col-5 text-muted fw-normal");
                builder.AddContent(16, def.Label);
                builder.CloseElement();
                builder.OpenElement(17, "dd");
                builder.AddAttribute(18, "class", "col-7");
                // For checkbox attributes, "true" shows Yes and any other non-empty value, such as
                // "false", shows No. Other types show the raw value.
                builder.AddContent(19, string.IsNullOrEmpty(value) ? "-"
                    : def.Type == "checkbox" ? (value == "true" ? "Yes" : "No")
                    : value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLabelsCard(RenderTreeBuilder builder, ContactDetail contact)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddMarkupContent(2, "<div class=\"card-header py-2\"><strong style=\"font-size: .9rem;\">Labels</strong></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body d-flex flex-wrap gap-1 align-items-center");
        builder.AddAttribute(5, "style", "font-size: .85rem;");
        if (contact.Labels.Count == 0)
        {
            builder.AddMarkupContent(6, "<span class=\"text-muted\">None</span>");
        }
        foreach (var label in contact.Labels)
        {
            // Label colors come from _labels by case-insensitive name match. A label missing from
            // that list, or every label if the labels load failed, gets the fallback color.
            var info = _labels.FirstOrDefault(x => string.Equals(x.Name, label, StringComparison.OrdinalIgnoreCase));
            var color = info?.Color ?? "#e2e8f0";
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "badge");
            // LabelChip.TextColor chooses the chip's text color from the background color.
            builder.AddAttribute(9, "style", "background: " + color + "; color: " + LabelChip.TextColor(color) + "; font-weight: 500;");
            builder.AddContent(10, label);
            if (contact.CanEdit)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "class", "btn p-0 ms-1");
                builder.AddAttribute(14, "style", "font-size: .7rem; color: inherit; line-height: 1;");
                builder.AddAttribute(15, "title", "Remove label");
                // Each iteration captures its own label, so the x button removes that chip's
                // label.
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeLabelAsync(label, false)));
                builder.AddContent(17, "x");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (contact.CanEdit)
        {
            // Only labels not already on the contact are offered, compared case-insensitively like
            // the color lookup. When none remain, the picker is not rendered.
            var available = _labels
                .Where(l => !contact.Labels.Contains(l.Name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (available.Count > 0)
            {
                // The select has no separate Add button, so picking an option adds the label at
                // once. AddLabelAsync then clears _addLabel, and the select returns to "+ Label".
                Func<string, Task> onPick = async value =>
                {
                    _addLabel = value;
                    await AddLabelAsync();
                };
                builder.OpenElement(18, "select");
                builder.AddAttribute(19, "class", "form-select form-select-sm");
                builder.AddAttribute(20, "style", "width: auto;");
                builder.AddAttribute(21, "aria-label", "Add label");
                builder.AddAttribute(22, "value", BindConverter.FormatValue(_addLabel));
                builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, onPick, _addLabel));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(24, "option");
                builder.AddAttribute(25, "value");
                builder.AddContent(26, "+ Label");
                builder.CloseElement();
                foreach (var label in available)
                {
                    builder.OpenElement(27, "option");
                    builder.AddAttribute(28, "value", label.Name);
                    builder.AddContent(29, label.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderNotesCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddMarkupContent(2, "<div class=\"card-header py-2\"><strong style=\"font-size: .9rem;\">Notes</strong></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        builder.AddAttribute(5, "style", "font-size: .85rem;");
        builder.OpenElement(6, "textarea");
        builder.AddAttribute(7, "class", "form-control");
        builder.AddAttribute(8, "rows", "2");
        builder.AddAttribute(9, "maxlength", "4000");
        builder.AddAttribute(10, "placeholder", "Add a note about this contact (agents only)...");
        builder.AddAttribute(11, "aria-label", "New note");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(_newNote));
        // oninput updates _newNote on every keystroke, so the Add note button turns on as soon as
        // text is typed and not only after the textarea loses focus.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, value => _newNote = value, _newNote));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-flex justify-content-end mt-1");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-warning btn-sm");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNoteAsync));
        // Blank or whitespace-only notes cannot be submitted. AddNoteAsync checks the same
        // condition again.
        builder.AddAttribute(19, "disabled", _noteBusy || string.IsNullOrWhiteSpace(_newNote));
        builder.AddContent(20, _noteBusy ? "Adding..." : "Add note");
        builder.CloseElement();
        builder.CloseElement();

        foreach (var note in _notes)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "mt-2 p-2");
            builder.AddAttribute(23, "style", "background: #fffbeb; border: 1px dashed #f59e0b; border-radius: 8px;");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "d-flex gap-2 align-items-center mb-1");
            builder.OpenElement(26, "strong");
            // The author id is shown when the note has no author name.
            builder.AddContent(27, note.AuthorName ?? note.AuthorId);
            builder.CloseElement();
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "text-muted");
            builder.AddAttribute(30, "style", "font-size: .75rem;");
            builder.AddContent(31, note.CreatedAt.ToLocalTime().ToString("g"));
            builder.CloseElement();
            // The delete link appears on the user's own notes, or on every note for an Admin.
            if (note.Mine || _isAdmin)
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "class", "btn btn-link btn-sm p-0 text-muted ms-auto");
                builder.AddAttribute(34, "style", "font-size: .72rem;");
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteNoteAsync(note)));
                builder.AddContent(36, "delete");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "style", "white-space: pre-wrap;");
            builder.AddContent(39, note.Body);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderConversationsCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header py-2");
        builder.AddMarkupContent(4, "<strong style=\"font-size: .9rem;\">Conversations</strong> ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "text-muted fs-sm");
        builder.AddContent(7, "(");
        builder.AddContent(8, _conversations.Count);
        builder.AddContent(9, ")");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body p-0");
        if (_conversations.Count == 0)
        {
            builder.AddMarkupContent(12, "<div class=\"text-muted p-3\" style=\"font-size: .85rem;\">No conversations you can open.</div>");
        }
        else
        {
            builder.OpenElement(13, "table");
            builder.AddAttribute(14, "class", "table table-hover mb-0");
            builder.AddAttribute(15, "style", "font-size: .85rem;");
            builder.AddMarkupContent(16, "<thead><tr><th>#</th><th>Started</th><th>Agent</th><th>Status</th><th>Question</th></tr></thead>");
            builder.OpenElement(17, "tbody");
            foreach (var conversation in _conversations)
            {
                builder.OpenElement(18, "tr");
                builder.OpenElement(19, "td");
                builder.OpenElement(20, "a");
                // Opens the conversation on the sessions page through its open query parameter.
                builder.AddAttribute(21, "href", "sessions?open=" + conversation.SessionId);
                builder.AddContent(22, "#");
                builder.AddContent(23, conversation.SessionId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(24, "td");
                builder.AddContent(25, conversation.BeginTime.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.OpenElement(26, "td");
                builder.AddContent(27, conversation.AgentUserId);
                builder.CloseElement();
                builder.OpenElement(28, "td");
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "badge " + ConversationUi.StatusBadgeClass(conversation.Status));
                builder.AddContent(31, ConversationUi.StatusLabel(conversation.Status));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "class", "text-truncate");
                builder.AddAttribute(34, "style", "max-width: 260px;");
                builder.AddContent(35, conversation.Question);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFilesCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mt-3");
        builder.AddAttribute(2, "data-section", "contact-files");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-header py-2");
        builder.AddMarkupContent(5, "<strong style=\"font-size: .9rem;\">Files</strong> ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "text-muted fs-sm");
        // The count stays blank while _files is null. After a failed load, _files is an empty
        // list, so "(0)" appears next to the error.
        builder.AddContent(8, _files is null ? "" : $"({_files.Count})");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body py-2");
        builder.OpenComponent<AttachmentList>(11);
        builder.AddComponentParameter(12, "Files", _files);
        builder.AddComponentParameter(13, "Error", _filesError);
        // Passing true for ShowConversation presumably tells AttachmentList to show each file's
        // source conversation, since these files come from all of the contact's conversations.
        builder.AddComponentParameter(14, "ShowConversation", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    // Loads the company directory and the domain suggestion, but only when the
    // signed-in person can change the link (else the card shows the read-only view).
    private async Task LoadCompanyOptionsAsync()
    {
        // Both fields are reset before the guard, so a user without rights, or a contact that is
        // no longer editable, never sees options left from an earlier load.
        _suggestion = null;
        _companyChoices = new List<CompanyListItem>();
        if (!_canManage || _contact is null || !_contact.CanEdit) return;
        // On failure _suggestion stays null, which simply hides the suggestion box.
        try { _suggestion = await Companies.GetSuggestionAsync(Id); }
        catch { /* the suggestion is a convenience; a transient failure must not hide the card */ }
        // Only the Items of the returned listing are kept. On failure the list stays empty and the
        // picker is hidden.
        try { _companyChoices = (await Companies.ListAsync(null, "name", false, 1, 100)).Items; }
        catch { /* same */ }
    }

    // Links (or unlinks, when companyId is null) the contact. fromEmailDomain marks the write as one
    // that may remove a stale automatic link when the email domain no longer implies a company.
    private async Task SetCompanyAsync(int? companyId, bool fromEmailDomain)
    {
        // Ignores clicks while a company call is running, as well as before a contact is loaded.
        if (_contact is null || _companyBusy) return;
        _companyBusy = true;
        _companyMessage = null;
        try
        {
            // The link changes first; the contact is re-read only after the server accepts it. If
            // this call throws, the message is shown and the contact and options stay as they
            // were.
            await Companies.SetContactCompanyAsync(_contact.ContactId, companyId, fromEmailDomain);
            var fresh = await Api.GetContactAsync(Id); // re-read to pick up the server-enriched name
            // If the re-read returns null, the old contact object is kept so the page does not
            // switch to "Contact not found".
            _contact = fresh ?? _contact;
            _companyChoice = "";
            // Reloaded because the suggestion's AlreadyLinked flag and the choice filter both
            // depend on the new link.
            await LoadCompanyOptionsAsync();
        }
        catch (Exception ex) { _companyMessage = ex.Message; }
        finally { _companyBusy = false; }
    }

    /// <summary>
    /// Runs on first load and whenever Id changes. Permissions are read again each time so the
    /// controls match the current user.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var state = await Auth.GetAuthenticationStateAsync();
        _canManage = Services.DashboardPermissions.Can(state.User, "perm:contacts.manage");
        _isAdmin = state.User.IsInRole("Admin");

        // Editing and message state is cleared and _contact set to null so nothing from the
        // previous contact shows while the new one loads.
        _loading = true;
        _editing = false;
        _message = null;
        _errorMessage = null;
        _contact = null;
        try
        {
            _contact = await Api.GetContactAsync(Id);
            if (_contact is not null)
            {
                // Any exception from here to the conversations load reaches the outer catch. It
                // skips the remaining loads but leaves _contact set, so the page renders with the
                // error alert and whatever lists already loaded.
                _defs = await Api.GetContactAttributesAsync();
                // A labels failure is ignored and _labels keeps its previous value, which is empty
                // on the first load. Chips then use the fallback color and the add picker is
                // hidden.
                try { _labels = await Api.GetLabelsAsync(); } catch { }
                _notes = await Api.GetContactNotesAsync(Id);
                _conversations = await Api.GetContactConversationsAsync(Id);
                // Files last; a failure here only affects the files card.
                _filesError = null;
                try { _files = await Api.GetContactAttachmentsAsync(Id); }
                catch (Exception ex) { _files = new List<AttachmentInfo>(); _filesError = ex.Message; }
                await LoadCompanyOptionsAsync();                // needs _contact
            }
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Copies the contact into a fresh object so the editor never changes _contact directly. Null
    /// strings become "" so each field binds to text.
    /// </summary>
    private void StartEdit()
    {
        if (_contact is null) return;
        _edit = new ContactDetail
        {
            Name = _contact.Name,
            Email = _contact.Email ?? "",
            Phone = _contact.Phone ?? "",
            Company = _contact.Company ?? "",
            Location = _contact.Location ?? "",
            Country = _contact.Country ?? "",
        };
        // One entry per definition, with "" when the contact has no value. Definition keys must be
        // distinct, because ToDictionary throws on a duplicate key.
        _attrEdit = _defs.ToDictionary(d => d.Key, d => _contact.Attributes.TryGetValue(d.Key, out var v) ? v ?? "" : "");
        _message = null;
        _editing = true;
    }

    /// <summary>
    /// Sends every field and the whole attribute dictionary, turning nulls into "". _contact is
    /// replaced with the server's response. If the call throws, the assignment never happens, the
    /// editor stays open and the error shows in red.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_contact is null || _busy) return;
        _busy = true;
        try
        {
            _contact = await Api.UpdateContactAsync(_contact.ContactId, new
            {
                Name = _edit.Name,
                Email = _edit.Email ?? "",
                Phone = _edit.Phone ?? "",
                Company = _edit.Company ?? "",
                Location = _edit.Location ?? "",
                Country = _edit.Country ?? "",
                Attributes = _attrEdit,
            });
            _editing = false;
            _ok = true;
            _message = "Saved.";
        }
        catch (Exception ex) { _ok = false; _message = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Does nothing for the empty placeholder value. The label is copied and the field cleared
    /// before the call so the select resets even if the change fails.
    /// </summary>
    private async Task AddLabelAsync()
    {
        if (string.IsNullOrEmpty(_addLabel)) return;
        var label = _addLabel;
        _addLabel = "";
        await ChangeLabelAsync(label, true);
    }

    private async Task ChangeLabelAsync(string label, bool add)
    {
        if (_contact is null) return;
        // The server returns the contact's full label list, which replaces the local one. Errors
        // use the profile card's message line.
        try { _contact.Labels = await Api.ChangeContactLabelAsync(_contact.ContactId, label, add ? "add" : "remove"); }
        catch (Exception ex) { _ok = false; _message = ex.Message; }
    }

    /// <summary>
    /// The note is trimmed before sending. After a successful add, the textarea is cleared and the
    /// notes list is fetched again from the server instead of being updated locally.
    /// </summary>
    private async Task AddNoteAsync()
    {
        if (_noteBusy || string.IsNullOrWhiteSpace(_newNote)) return;
        _noteBusy = true;
        try
        {
            await Api.AddContactNoteAsync(Id, _newNote.Trim());
            _newNote = "";
            _notes = await Api.GetContactNotesAsync(Id);
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
        finally { _noteBusy = false; }
    }

    private async Task DeleteNoteAsync(ContactNoteInfo note)
    {
        // Uses the browser's confirm dialog; choosing Cancel returns false and nothing is deleted.
        if (!await JS.InvokeAsync<bool>("confirm", "Delete this note?")) return;
        try
        {
            await Api.DeleteContactNoteAsync(Id, note.NoteId);
            // Reloads the notes after the delete instead of removing the note locally, so the list
            // matches the server.
            _notes = await Api.GetContactNotesAsync(Id);
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }
}
