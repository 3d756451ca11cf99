/*
 * Renders an admin page that lists, creates, edits and deletes two kinds of visitor outreach,
 * one-off campaigns and ongoing triggers, each on its own tab. All markup is built by hand in
 * BuildRenderTree, which draws the header and tabs, then an error banner, any open editor, and the
 * list for the active tab. On first load the component fetches campaigns and triggers through
 * IdentityApi, and the segment and department choices through ApiClient. New and the two edit
 * methods put a working copy into _editCampaign or _editTrigger. The form fields write into that
 * copy through change binders, and Save sends it, closes the editor and reloads both lists. Every
 * handler is an EventCallback on this component, so the page redraws after each click or field
 * change.
 */
namespace SelriTo.Dashboard.Pages;

using System.Globalization;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// The page is reachable only when the signed-in user satisfies this named authorization policy;
/// the route below is the address it answers.
/// </summary>
[Authorize(Policy = "perm:triggers.manage")]
[Route("/campaigns")]
public class Campaigns : ComponentBase
{
    /// <summary>
    /// Matches the value format of an HTML datetime-local input with seconds. DateField uses it
    /// both to write the current value into the input and to parse the input's value back with the
    /// invariant culture.
    /// </summary>
    private const string DateInputFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// Used here only to fetch the segment and department lists that fill the two select boxes.
    /// </summary>
    [Inject]
    private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Every read, save and delete of campaigns and triggers goes through this service.
    /// </summary>
    [Inject]
    private IdentityApi Identity { get; set; } = default!;

    // Two tabs, both campaigns of a kind. A one-off shows once to each visitor who matches and is
    // counted; an ongoing campaign is the trigger, and fires every time.
    private string _tab = "oneoff";
    /// <summary>
    /// Null until the first successful load. While it is null, CampaignList shows "Loading...";
    /// when it holds no items, it shows an empty-state line.
    /// </summary>
    private List<CampaignInfo>? _campaigns;
    /// <summary>
    /// Follows the same null-means-loading rule as _campaigns, for TriggerList.
    /// </summary>
    private List<TriggerInfo>? _triggers;
    /// <summary>
    /// Starts empty so the select boxes render with only their default option before a successful
    /// fetch, or when the fetch fails.
    /// </summary>
    private List<ContactSegmentInfo> _segments = new();
    private List<DepartmentInfo> _departments = new();
    /// <summary>
    /// Working copy for the campaign editor; the editor card is shown whenever this is non-null. It
    /// is a separate object from the list row, so cancelling leaves the list untouched.
    /// </summary>
    private CampaignInfo? _editCampaign;
    /// <summary>
    /// Plays the same role as _editCampaign for the trigger editor. New, Edit and EditTrigger each
    /// clear the other field, so those paths leave at most one editor open.
    /// </summary>
    private TriggerInfo? _editTrigger;
    /// <summary>
    /// Message from the last failed call, shown as a red alert above the editors. New and the two
    /// save methods clear it; deletes and loads only set it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while a save or delete call is in flight. It disables the Save and Delete buttons so
    /// repeated clicks do not start another call meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Text form of the chosen segment id, bound to the Audience select; an empty string stands for
    /// every visitor. SaveCampaignAsync turns it into SegmentId.
    /// </summary>
    private string _segmentValue = "";

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer can diff each pass against the
    /// last. Branches and helpers are wrapped in regions, so their inner numbering restarts at zero
    /// without clashing with the numbers here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Campaigns - SelriTo Admin")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-header");
        builder.AddMarkupContent(5, "<h1 class=\"h3\">Campaigns</h1>");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(8, "id", "campaign-new");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, New));
        // The label follows the tab because New creates a trigger on the ongoing tab and a
        // campaign on any other.
        builder.AddContent(10, _tab == "ongoing" ? "New trigger" : "New campaign");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(11, "<p class=\"text-muted\" style=\"max-width: 72ch;\">\r\n    Speak first to website visitors. A <strong>one-off campaign</strong> shows its message once to each visitor who matches\r\n    it, between the dates you choose, and counts how many saw, opened and answered it. An <strong>ongoing</strong> campaign\r\n    (a proactive trigger) invites every matching visitor, every time.\r\n</p>");

        builder.OpenElement(12, "ul");
        builder.AddAttribute(13, "class", "nav nav-tabs mb-3");
        Tab(builder, 14, "oneoff", "tab-oneoff", "One-off");
        Tab(builder, 15, "ongoing", "tab-ongoing", "Ongoing (triggers)");
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert alert-danger");
            builder.AddAttribute(18, "role", "alert");
            builder.AddContent(19, _error);
            builder.CloseElement();
        }

        // The editors are drawn whatever the tab is, so an editor opened on one tab stays visible
        // after switching to the other.
        if (_editCampaign != null)
        {
            builder.OpenRegion(20);
            CampaignEditor(builder, _editCampaign);
            builder.CloseRegion();
        }

        if (_editTrigger != null)
        {
            builder.OpenRegion(21);
            TriggerEditor(builder, _editTrigger);
            builder.CloseRegion();
        }

        // Any tab value other than "oneoff" shows the trigger list.
        if (_tab == "oneoff")
        {
            builder.OpenRegion(22);
            CampaignList(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(23);
            TriggerList(builder);
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Draws one tab button. A click only sets _tab; the redraw that follows the callback swaps
    /// both the list and the highlighted tab. The lambda captures the tab argument, so each button
    /// keeps its own value.
    /// </summary>
    private void Tab(RenderTreeBuilder builder, int sequence, string tab, string id, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "nav-link " + (_tab == tab ? "active" : ""));
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = tab; }));
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each field writes straight into the passed working copy through its change binder, except
    /// the audience, which goes through _segmentValue. A CampaignId of 0 marks a campaign not yet
    /// saved and picks the header text.
    /// </summary>
    private void CampaignEditor(RenderTreeBuilder builder, CampaignInfo campaign)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-4");
        builder.AddAttribute(2, "style", "max-width: 860px;");
        builder.AddAttribute(3, "id", "campaign-editor");
        EditorHeader(builder, 4, campaign.CampaignId == 0 ? "New campaign" : "Edit campaign");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-body");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "row g-3");

        TextField(builder, 9, "col-md-6", "c-name", "Name", "120", null, campaign.Name, v => campaign.Name = v);
        TextField(builder, 10, "col-md-6", "c-sender", "Sender shown (optional)", "50", "Sales team", campaign.SenderName, v => campaign.SenderName = v);
        TextField(builder, 11, "col-12", "c-message", "Message", "1000", null, campaign.Message, v => campaign.Message = v, rows: "3");
        TextField(builder, 12, "col-md-6", "c-url", "Page address contains (empty: every page)", "400", "/pricing", campaign.UrlMatch, v => campaign.UrlMatch = v);

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "col-md-6");
        Label(builder, 15, "c-segment", "Audience");
        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "id", "c-segment");
        builder.AddAttribute(18, "class", "form-select form-select-sm");
        // Bound to _segmentValue rather than campaign.SegmentId because the options carry text
        // values and the empty option must mean no segment; the conversion to an id happens on
        // save.
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_segmentValue));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, v => _segmentValue = v, _segmentValue));
        // Marks value as the attribute this element's change event updates, so the renderer keeps
        // its copy in step with what the browser already shows.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(21, "option");
        // An attribute added without a value gives this option an empty value, which is what an
        // empty _segmentValue selects.
        builder.AddAttribute(22, "value");
        builder.AddContent(23, "Every visitor");
        builder.CloseElement();
        // Options appear in the order the segments came back. After a failed fetch the list is
        // empty and only "Every visitor" remains.
        foreach (var segment in _segments)
        {
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", segment.SegmentId);
            builder.AddContent(26, $"Contacts in \"{segment.Name}\"");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(27, "<div class=\"text-muted\" style=\"font-size: .8rem;\">A segment reaches visitors SelriTo already knows: an earlier chat from the same browser, or a verified SelriTo.setUser identity.</div>");
        builder.CloseElement();

        // The max values are passed to the input as browser-side limits; this component does not
        // check the number again before saving.
        NumberField(builder, 28, "c-dwell", "Show after (seconds on the page)", "3600", campaign.DwellSeconds, v => campaign.DwellSeconds = v);
        // Dates are edited in local time. Edit converts stored values with ToLocalTime, and
        // SaveCampaignAsync marks them Local before sending.
        DateField(builder, 29, "c-start", "Starts (your time; empty: now)", campaign.StartsAt, v => campaign.StartsAt = v);
        DateField(builder, 30, "c-end", "Ends (empty: until switched off)", campaign.EndsAt, v => campaign.EndsAt = v);
        EnabledField(builder, 31, "c-enabled", campaign.Enabled, v => campaign.Enabled = v);

        builder.CloseElement();
        // Save runs SaveCampaignAsync against _editCampaign; Cancel only drops the working copy.
        EditorButtons(builder, 32, "campaign-save", SaveCampaignAsync, () => { _editCampaign = null; });
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the trigger form the same way as CampaignEditor. The department select writes
    /// straight into trigger.Department, since departments are referenced by name and the option
    /// text needs no conversion.
    /// </summary>
    private void TriggerEditor(RenderTreeBuilder builder, TriggerInfo trigger)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-4");
        builder.AddAttribute(2, "style", "max-width: 860px;");
        builder.AddAttribute(3, "id", "trigger-editor");
        EditorHeader(builder, 4, trigger.TriggerId == 0 ? "New trigger" : "Edit trigger");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-body");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "row g-3");

        TextField(builder, 9, "col-md-6", "t-name", "Name", "120", null, trigger.Name, v => trigger.Name = v);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-md-6");
        Label(builder, 12, "t-department", "Department (optional)");
        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "id", "t-department");
        builder.AddAttribute(15, "class", "form-select form-select-sm");
        builder.AddAttribute(16, "value", BindConverter.FormatValue(trigger.Department));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, v => trigger.Department = v, trigger.Department));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(18, "option");
        builder.AddAttribute(19, "value");
        builder.AddContent(20, "Any");
        builder.CloseElement();
        // After a failed department fetch, only the "Any" option is offered.
        foreach (var department in _departments)
        {
            builder.OpenElement(21, "option");
            builder.AddAttribute(22, "value", department.DepartmentName);
            builder.AddContent(23, department.DepartmentName);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        TextField(builder, 24, "col-12", "t-message", "Invitation message", "500", null, trigger.Message, v => trigger.Message = v, rows: "2");
        TextField(builder, 25, "col-md-6", "t-url", "Page address contains", "400", null, trigger.UrlMatch, v => trigger.UrlMatch = v);
        TextField(builder, 26, "col-md-6", "t-referrer", "Came from (referrer contains)", "400", "google.", trigger.ReferrerMatch, v => trigger.ReferrerMatch = v);
        TextField(builder, 27, "col-md-4", "t-lang", "Browser language", "10", "es", trigger.LanguageMatch, v => trigger.LanguageMatch = v);
        // Both numbers are plain ints bound with the invariant culture through NumberField.
        NumberField(builder, 28, "t-visits", "From visit number", "1000", trigger.MinVisitCount, v => trigger.MinVisitCount = v);
        NumberField(builder, 29, "t-dwell", "After (seconds on the page)", "86400", trigger.DwellSeconds, v => trigger.DwellSeconds = v);
        EnabledField(builder, 30, "t-enabled", trigger.Enabled, v => trigger.Enabled = v);

        builder.CloseElement();
        EditorButtons(builder, 31, "trigger-save", SaveTriggerAsync, () => { _editTrigger = null; });
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows one row per campaign with its status badge, audience, schedule and counts, or else a
    /// loading or empty message. Rows share sequence numbers and carry no keys, so the renderer
    /// matches them by position between passes.
    /// </summary>
    private void CampaignList(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "overflow-x: auto;");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        if (_campaigns == null)
        {
            builder.AddMarkupContent(5, "<p class=\"text-muted mb-0\">Loading...</p>");
        }
        else if (_campaigns.Count == 0)
        {
            builder.AddMarkupContent(6, "<p class=\"text-muted mb-0\">No one-off campaigns yet.</p>");
        }
        else
        {
            builder.OpenElement(7, "table");
            builder.AddAttribute(8, "class", "table table-sm align-middle mb-0");
            builder.AddAttribute(9, "id", "campaign-table");
            builder.AddMarkupContent(10, "<thead><tr><th>Name</th><th>Status</th><th>Audience</th><th>Schedule</th><th class=\"text-end\">Shown</th><th class=\"text-end\">Opened</th><th class=\"text-end\">Replied</th><th></th></tr></thead>");
            builder.OpenElement(11, "tbody");
            foreach (var campaign in _campaigns)
            {
                builder.OpenElement(12, "tr");
                // Puts the campaign id on the row as a data attribute.
                builder.AddAttribute(13, "data-campaign", campaign.CampaignId);

                builder.OpenElement(14, "td");
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "fw-semibold");
                builder.AddContent(17, campaign.Name);
                builder.CloseElement();
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "text-muted text-truncate");
                builder.AddAttribute(20, "style", "max-width: 28ch; font-size: .8rem;");
                builder.AddContent(21, campaign.Message);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(22, "td");
                builder.OpenElement(23, "span");
                // StatusClass picks the badge colour from the status text returned by the service.
                builder.AddAttribute(24, "class", "badge " + StatusClass(campaign.Status));
                builder.AddContent(25, campaign.Status);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(26, "td");
                builder.AddAttribute(27, "style", "font-size: .85rem;");
                // A null SegmentName reads as the default audience.
                builder.AddContent(28, campaign.SegmentName ?? "Every visitor");
                if (!string.IsNullOrEmpty(campaign.UrlMatch))
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "text-muted");
                    builder.AddContent(31, $"on pages with \"{campaign.UrlMatch}\"");
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "style", "font-size: .8rem;");
                // A missing start reads "now" and a missing end "open-ended". ToLocalTime treats a
                // value of unspecified kind as UTC before converting it.
                builder.AddContent(34, campaign.StartsAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "now");
                builder.AddContent(35, " - ");
                builder.AddContent(36, campaign.EndsAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "open-ended");
                builder.CloseElement();

                builder.OpenElement(37, "td");
                builder.AddAttribute(38, "class", "text-end");
                // The raw shown count gets no rate; it is the base the two following cells divide
                // by.
                builder.AddContent(39, campaign.Shown);
                builder.CloseElement();

                // Opened and replied are both set against the shown count; for example, 12 opened
                // out of 40 shown renders "12 (30%)".
                CountCell(builder, 40, campaign.Opened, campaign.Shown);
                CountCell(builder, 41, campaign.Replied, campaign.Shown);

                builder.OpenElement(42, "td");
                builder.AddAttribute(43, "class", "text-end text-nowrap");
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn btn-outline-secondary btn-sm");
                // foreach gives each iteration its own campaign variable, so each button's lambda
                // refers to its own row.
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(campaign)));
                builder.AddContent(47, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(48, " ");
                builder.OpenElement(49, "button");
                builder.AddAttribute(50, "class", "btn btn-outline-danger btn-sm");
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCampaignAsync(campaign)));
                builder.AddAttribute(52, "disabled", _busy);
                builder.AddContent(53, "Delete");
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
    /// Same layout rules as CampaignList. The When column joins only the conditions that are set
    /// into one line.
    /// </summary>
    private void TriggerList(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "overflow-x: auto;");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        if (_triggers == null)
        {
            builder.AddMarkupContent(5, "<p class=\"text-muted mb-0\">Loading...</p>");
        }
        else if (_triggers.Count == 0)
        {
            builder.AddMarkupContent(6, "<p class=\"text-muted mb-0\">No proactive triggers yet.</p>");
        }
        else
        {
            builder.OpenElement(7, "table");
            builder.AddAttribute(8, "class", "table table-sm align-middle mb-0");
            builder.AddAttribute(9, "id", "trigger-table");
            builder.AddMarkupContent(10, "<thead><tr><th>Name</th><th>Message</th><th>When</th><th>Enabled</th><th></th></tr></thead>");
            builder.OpenElement(11, "tbody");
            foreach (var trigger in _triggers)
            {
                builder.OpenElement(12, "tr");

                builder.OpenElement(13, "td");
                builder.AddAttribute(14, "class", "fw-semibold");
                builder.AddContent(15, trigger.Name);
                builder.CloseElement();

                builder.OpenElement(16, "td");
                builder.AddAttribute(17, "class", "text-muted text-truncate");
                builder.AddAttribute(18, "style", "max-width: 30ch;");
                builder.AddContent(19, trigger.Message);
                builder.CloseElement();

                builder.OpenElement(20, "td");
                builder.AddAttribute(21, "style", "font-size: .8rem;");
                // Dwell is always shown and the other conditions follow only when present. A
                // trigger with 30 seconds, "/pricing" and "google." reads: after 30 s on
                // "/pricing", from "google.".
                builder.AddContent(22, $"after {trigger.DwellSeconds} s");
                if (!string.IsNullOrEmpty(trigger.UrlMatch))
                {
                    builder.OpenElement(23, "span");
                    builder.AddContent(24, $" on \"{trigger.UrlMatch}\"");
                    builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(trigger.ReferrerMatch))
                {
                    builder.OpenElement(25, "span");
                    builder.AddContent(26, $", from \"{trigger.ReferrerMatch}\"");
                    builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(trigger.LanguageMatch))
                {
                    builder.OpenElement(27, "span");
                    builder.AddContent(28, $", language {trigger.LanguageMatch}");
                    builder.CloseElement();
                }

                // Values of 0 or 1 add no visit clause, so the table shows them as no visit
                // restriction.
                if (trigger.MinVisitCount > 1)
                {
                    builder.OpenElement(29, "span");
                    builder.AddContent(30, $", visit {trigger.MinVisitCount}+");
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.OpenElement(31, "td");
                builder.AddContent(32, trigger.Enabled ? "Yes" : "No");
                builder.CloseElement();

                builder.OpenElement(33, "td");
                builder.AddAttribute(34, "class", "text-end text-nowrap");
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTrigger(trigger)));
                builder.AddContent(38, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(39, " ");
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "class", "btn btn-outline-danger btn-sm");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTriggerAsync(trigger)));
                builder.AddAttribute(43, "disabled", _busy);
                builder.AddContent(44, "Delete");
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
    /// Wrapped in a region so callers can place it at any sequence number while its own numbering
    /// stays fixed.
    /// </summary>
    private static void EditorHeader(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card-header");
        builder.OpenElement(2, "h2");
        builder.AddAttribute(3, "class", "h5 mb-0");
        builder.AddAttribute(4, "style", "font-size: 1rem;");
        builder.AddContent(5, title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The for attribute ties the label to the input with the same id, so the ids passed to Label
    /// and to the field must match.
    /// </summary>
    private static void Label(RenderTreeBuilder builder, int sequence, string id, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-label");
        builder.AddAttribute(2, "for", id);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A non-null rows value switches the element from input to textarea. The binder fires on the
    /// change event, which comes when the field is committed rather than on each keystroke, so the
    /// working copy updates only then.
    /// </summary>
    private void TextField(RenderTreeBuilder builder, int sequence, string column, string id, string label, string maxLength, string? placeholder, string? value, Action<string?> setValue, string? rows = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", column);
        Label(builder, 2, id, label);
        builder.OpenElement(3, rows == null ? "input" : "textarea");
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        if (rows != null)
        {
            builder.AddAttribute(6, "rows", rows);
        }

        builder.AddAttribute(7, "maxlength", maxLength);
        if (placeholder != null)
        {
            builder.AddAttribute(8, "placeholder", placeholder);
        }

        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Formats and parses with the invariant culture, so the digits in the field do not depend on
    /// the current culture. The min of 0 and the given max are browser-side limits on the input.
    /// </summary>
    private void NumberField(RenderTreeBuilder builder, int sequence, string id, string label, string max, int value, Action<int> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-4");
        Label(builder, 2, id, label);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "type", "number");
        builder.AddAttribute(6, "min", "0");
        builder.AddAttribute(7, "max", max);
        builder.AddAttribute(8, "class", "form-control form-control-sm");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Takes a nullable value so the field can stay empty, which the labels describe as now or no
    /// end. Formatting and parsing both use DateInputFormat, keeping the input's value in the shape
    /// datetime-local expects.
    /// </summary>
    private void DateField(RenderTreeBuilder builder, int sequence, string id, string label, DateTime? value, Action<DateTime?> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-4");
        Label(builder, 2, id, label);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "type", "datetime-local");
        builder.AddAttribute(6, "class", "form-control form-control-sm");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value, DateInputFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value, DateInputFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds the checked attribute instead of value, and SetUpdatesAttributeName is told the same,
    /// so ticking the box writes the bool through setValue.
    /// </summary>
    private void EnabledField(RenderTreeBuilder builder, int sequence, string id, bool value, Action<bool> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-12");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-check");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "id", id);
        builder.AddAttribute(6, "class", "form-check-input");
        builder.AddAttribute(7, "type", "checkbox");
        builder.AddAttribute(8, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "form-check-label");
        builder.AddAttribute(12, "for", id);
        builder.AddContent(13, "Enabled");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Save is disabled while _busy is set, but Cancel is not, so the editor can be closed while a
    /// save is still running.
    /// </summary>
    private void EditorButtons(RenderTreeBuilder builder, int sequence, string saveId, Func<Task> save, Action cancel)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-2 mt-3");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(4, "id", saveId);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, save));
        builder.AddAttribute(6, "disabled", _busy);
        builder.AddContent(7, "Save");
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
        builder.AddContent(11, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a count followed by its share of shown, using Rate; a campaign shown to nobody gets
    /// the bare count with no percentage.
    /// </summary>
    private static void CountCell(RenderTreeBuilder builder, int sequence, int count, int shown)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", "text-end");
        builder.AddContent(2, count);
        builder.AddContent(3, " ");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "text-muted");
        builder.AddAttribute(6, "style", "font-size: .75rem;");
        builder.AddContent(7, Rate(count, shown));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Campaigns and triggers load first, with errors recorded by LoadAsync itself. A failed
    /// segment or department fetch is swallowed and replaced by an empty list, so the editors still
    /// work with only their default options.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        try { _segments = await Api.GetContactSegmentsAsync(); }
        catch { _segments = new List<ContactSegmentInfo>(); }

        // The departments a trigger can route a visitor to, referenced by name.
        try { _departments = await Api.GetDepartmentsAsync(); }
        catch { _departments = new List<DepartmentInfo>(); }
    }

    /// <summary>
    /// Fetches campaigns, then triggers. If either call throws, the message goes to _error and any
    /// field not yet assigned keeps its previous value, which is null on first load, so that list
    /// keeps showing "Loading...". Called after each successful save or delete as well.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _campaigns = await Identity.GetCampaignsAsync();
            _triggers = await Identity.GetTriggersAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Status text not in this list gets a neutral light badge.
    /// </summary>
    private static string StatusClass(string status) => status switch
    {
        "running" => "bg-success",
        "scheduled" => "bg-info text-dark",
        "ended" => "bg-secondary",
        _ => "bg-light text-dark border",
    };

    /// <summary>
    /// Integer division truncates the percentage; for example, 7 of 30 gives 700 / 30 = 23, so
    /// "(23%)". A whole of 0 returns an empty string instead of dividing.
    /// </summary>
    private static string Rate(int part, int whole) => whole == 0 ? "" : $"({part * 100 / whole}%)";

    /// <summary>
    /// Opens an empty editor for the active tab and closes the other kind. Resetting _segmentValue
    /// starts the audience at every visitor, since the select does not read the new campaign's
    /// SegmentId.
    /// </summary>
    private void New()
    {
        _error = null;
        if (_tab == "ongoing")
        {
            _editCampaign = null;
            _editTrigger = new TriggerInfo();
        }
        else
        {
            _editTrigger = null;
            _editCampaign = new CampaignInfo();
            _segmentValue = "";
        }
    }

    /// <summary>
    /// Copies the row field by field, so typing in the form does not change the list until a save
    /// and reload. Status, segment name and the counts are not carried into the copy.
    /// </summary>
    private void Edit(CampaignInfo c)
    {
        _editTrigger = null;
        _editCampaign = new CampaignInfo
        {
            CampaignId = c.CampaignId,
            Name = c.Name,
            Message = c.Message,
            SenderName = c.SenderName,
            Enabled = c.Enabled,
            UrlMatch = c.UrlMatch,
            SegmentId = c.SegmentId,
            DwellSeconds = c.DwellSeconds,
            StartsAt = c.StartsAt?.ToLocalTime(),
            EndsAt = c.EndsAt?.ToLocalTime(),
        };
        // Seeds the select from the stored segment; a null SegmentId selects "Every visitor".
        _segmentValue = c.SegmentId?.ToString() ?? "";
    }

    /// <summary>
    /// Builds a working copy in the same way as Edit, so the list row stays unchanged until a save
    /// and reload.
    /// </summary>
    private void EditTrigger(TriggerInfo t)
    {
        _editCampaign = null;

        _editTrigger = new TriggerInfo
        {
            TriggerId = t.TriggerId,
            Name = t.Name,
            Enabled = t.Enabled,
            DwellSeconds = t.DwellSeconds,
            UrlMatch = t.UrlMatch,
            ReferrerMatch = t.ReferrerMatch,
            LanguageMatch = t.LanguageMatch,
            MinVisitCount = t.MinVisitCount,
            Message = t.Message,
            Department = t.Department,
        };
    }

    /// <summary>
    /// Does nothing when no campaign editor is open. Otherwise it converts the audience, marks the
    /// dates, saves, closes the editor and reloads, in that order.
    /// </summary>
    private async Task SaveCampaignAsync()
    {
        if (_editCampaign == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            // Any text that is not an integer, including the empty "Every visitor" choice, becomes
            // a null SegmentId.
            _editCampaign.SegmentId = int.TryParse(_segmentValue, out var seg) ? seg : null;

            // The editor works in local time, so mark the instants as local before they are sent.
            if (_editCampaign.StartsAt != null)
            {
                _editCampaign.StartsAt = DateTime.SpecifyKind(_editCampaign.StartsAt.Value, DateTimeKind.Local);
            }

            if (_editCampaign.EndsAt != null)
            {
                _editCampaign.EndsAt = DateTime.SpecifyKind(_editCampaign.EndsAt.Value, DateTimeKind.Local);
            }

            // The editor is closed only after the save returns. On failure it stays open with its
            // entries, so the user can correct them and save again.
            await Identity.SaveCampaignAsync(_editCampaign);
            _editCampaign = null;
            // LoadAsync catches its own errors, so a failed reload shows its message without
            // reopening the editor.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }

        // Reached on success and failure alike, because the catch above swallows the exception.
        _busy = false;
    }

    /// <summary>
    /// Deletes as soon as the button is clicked, then reloads both lists; an earlier error message
    /// stays until something else clears it.
    /// </summary>
    private async Task DeleteCampaignAsync(CampaignInfo c)
    {
        _busy = true;
        try
        {
            await Identity.DeleteCampaignAsync(c.CampaignId);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }

        _busy = false;
    }

    /// <summary>
    /// Follows the same flow as SaveCampaignAsync but sends the working copy as it is, since no
    /// trigger field needs converting.
    /// </summary>
    private async Task SaveTriggerAsync()
    {
        if (_editTrigger == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            await Identity.SaveTriggerAsync(_editTrigger);
            _editTrigger = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }

        _busy = false;
    }

    /// <summary>
    /// Follows the same flow as DeleteCampaignAsync, keyed by TriggerId.
    /// </summary>
    private async Task DeleteTriggerAsync(TriggerInfo t)
    {
        _busy = true;
        try
        {
            await Identity.DeleteTriggerAsync(t.TriggerId);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }

        _busy = false;
    }
}
