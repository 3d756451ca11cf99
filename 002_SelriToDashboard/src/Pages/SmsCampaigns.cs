/*
 * Lists SMS and WhatsApp campaigns and takes each one from draft to send. The admin first saves a
 * draft in the editor, then asks for a recipient preview, then confirms it, and can later open a
 * per-recipient report, cancel or delete. Each server round trip goes through the injected
 * IntegrationsApi. Which panel is visible depends only on which of _edit, _confirm and _report is
 * non-null, and the handlers set and clear these fields. Failures land as text in _error, and
 * successes land in _status. The render tree is built by hand, with one fixed sequence-number
 * block per render method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// SMS & WhatsApp campaigns. One message to one contact segment, through an
/// inbox whose channel is SMS or WhatsApp. Only contacts with a phone
/// identity are included, the opt-out keywords (STOP/UNSUBSCRIBE/...) are
/// honoured, and nothing reaches a customer until an admin has reviewed the
/// recipient count and confirmed it.
/// </summary>
[Authorize]
[Authorize(Policy = "perm:triggers.manage")]
[Route("/sms-campaigns")]
public class SmsCampaigns : ComponentBase
{
    /// <summary>
    /// Any exception thrown by these calls is caught by the handler that made the call, and its
    /// Message is shown in the error alert.
    /// </summary>
    [Inject] private IntegrationsApi Integrations { get; set; } = default!;

    /// <summary>
    /// Null means the first load has not finished, and RenderList shows "Loading..." in that state.
    /// LoadAsync puts an empty list here when the request fails, so the page then falls back to the
    /// empty state.
    /// </summary>
    private SmsCampaignList? _list;
    /// <summary>
    /// Filled at most once by EnsureOptionsAsync and kept for the component's lifetime. The editor
    /// renders only while this is non-null, so a failed options load leaves the editor hidden even
    /// after _edit is set.
    /// </summary>
    private SmsCampaignOptions? _options;

    /// <summary>The campaign being drafted: new (null id) or an edit.</summary>
    private CampaignEdit? _edit;
    /// <summary>The campaign awaiting confirmation, with its preview.</summary>
    private SmsCampaignReport? _confirm;
    /// <summary>
    /// Null while PreviewSmsCampaignAsync is in flight. RenderConfirm shows a "working out" line
    /// then, and ConfirmAsync returns without doing anything.
    /// </summary>
    private SmsCampaignPreview? _preview;
    /// <summary>The per-recipient report currently open.</summary>
    private SmsCampaignReport? _report;
    private bool _understood;

    /// <summary>
    /// Most handlers clear _error and _status at their start, so only the outcome of the latest
    /// action stays on screen.
    /// </summary>
    private string? _error;
    private string? _status;
    /// <summary>
    /// True only while SaveAsync or ConfirmAsync is awaiting the server. It disables the Save draft
    /// and Send buttons for that time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Mutable form model behind the editor. Input bindings write straight into the fields of
    /// _edit, and SaveAsync turns it into the request body.
    /// </summary>
    private sealed class CampaignEdit
    {
        /// <summary>
        /// Null for a new draft. The value is passed as-is to SaveSmsCampaignAsync, together with
        /// the request.
        /// </summary>
        public int? CampaignId { get; set; }
        public string Name { get; set; } = "";
        public int? InboxId { get; set; }
        public int? SegmentId { get; set; }
        /// <summary>
        /// Plain message body, used when no template is chosen. SaveAsync drops it whenever
        /// TemplateId is set.
        /// </summary>
        public string? Message { get; set; }
        public int? TemplateId { get; set; }
        /// <summary>
        /// Template body values in placeholder order: entry 0 is shown as "Value {{1}}".
        /// ChooseTemplate resizes the list to the chosen template's VariableCount.
        /// </summary>
        public List<string> Variables { get; set; } = new();
        /// <summary>A <c>datetime-local</c> value, in the browser's own zone.</summary>
        public DateTime? ScheduledLocal { get; set; }
    }

    /// <summary>
    /// Renders the title, the header with the New button, the plan panel and the help text. Below
    /// these come the error and status alerts, then the editor, confirm and report panels in that
    /// order, all above the campaign list. Each render method keeps its sequence numbers inside its
    /// own range: 0-28 here, 100s, 300s, 400s and 500s. Blazor diffs by these constants, so one
    /// must never be reused for a different element in the same method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "SMS & WhatsApp Campaigns - SelriTo Admin")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-header");
        builder.OpenElement(5, "h1");
        builder.AddAttribute(6, "class", "h3");
        builder.AddContent(7, "SMS & WhatsApp Campaigns ");
        builder.OpenComponent<PlanBadge>(8);
        builder.AddAttribute(9, "Feature", "sms_campaigns");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(12, "id", "smsc-new");
        // StartNew is async. The event callback re-renders again after its awaited options load
        // completes, so the editor appears once the options are in.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
        builder.AddContent(14, "+ New campaign");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<PlanLockedPanel>(15);
        builder.AddAttribute(16, "Feature", "sms_campaigns");
        builder.AddAttribute(17, "Detail", "Campaigns and their reports stay listed and can be cancelled or deleted; nothing is sent until it is switched back on.");
        builder.CloseComponent();

        // A constant string added as raw markup rather than escaped text, so the strong tag inside
        // it is rendered as bold.
        builder.AddMarkupContent(18,
            "<p class=\"text-muted\" style=\"max-width: 80ch; font-size: .85rem;\">" +
            "Send one message to a contact segment through an SMS or WhatsApp inbox. Only contacts with a <strong>phone identity</strong> - a " +
            "number that has itself written to one of your SMS or WhatsApp inboxes - are included; a number merely typed into a contact is " +
            "never messaged. Anyone who replied STOP (or UNSUBSCRIBE, CANCEL, END, QUIT) is skipped, and START lets them back in. WhatsApp only " +
            "delivers an approved template to someone who has not written in the last 24 hours, so a WhatsApp campaign sends a template. " +
            "Nothing is sent until you review the recipient count and confirm it. Messages go out a few per second, each in the customer's " +
            "own conversation, so replies land beside them." +
            "</p>");

        if (_error is not null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "alert alert-danger");
            builder.AddAttribute(21, "role", "alert");
            builder.AddAttribute(22, "data-smsc-error");
            builder.AddContent(23, _error);
            builder.CloseElement();
        }

        if (_status is not null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert alert-success");
            builder.AddAttribute(26, "role", "status");
            builder.AddAttribute(27, "data-smsc-status");
            builder.AddContent(28, _status);
            builder.CloseElement();
        }

        // The editor needs both the draft and the loaded options. StartEdit does not clear
        // _confirm or _report, so an edit can appear above an open review or report.
        if (_edit is not null && _options is not null) RenderEditor(builder, _edit, _options);
        if (_confirm is not null) RenderConfirm(builder, _confirm);
        if (_report is not null) RenderReport(builder, _report);
        RenderList(builder);
    }

    private void RenderEditor(RenderTreeBuilder builder, CampaignEdit edit, SmsCampaignOptions options)
    {
        // Reads _edit rather than the edit parameter. When called from BuildRenderTree both refer
        // to the same object.
        var inbox = options.Inboxes.FirstOrDefault(i => i.InboxId == _edit!.InboxId);
        // "is ... or ..." binds tighter than &&, so this is true only for a chosen inbox whose
        // ChannelType is one of the two WhatsApp values. No inbox, or any other channel type,
        // falls back to the SMS message box.
        bool whatsApp = inbox is not null && inbox.ChannelType is "whatsapp" or "twilio_whatsapp";
        // Null when the inbox is not WhatsApp, when no template is chosen, or when the stored
        // TemplateId is not among this inbox's templates.
        var template = whatsApp ? inbox!.Templates.FirstOrDefault(t => t.TemplateId == _edit!.TemplateId) : null;

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "card mb-3");
        builder.AddAttribute(102, "style", "max-width: 900px;");
        builder.AddAttribute(103, "data-section", "smsc-editor");

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "card-header");
        builder.OpenElement(106, "strong");
        builder.AddContent(107, edit.CampaignId is null ? "New campaign (draft)" : "Edit " + edit.Name);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "card-body");
        builder.AddAttribute(110, "style", "font-size: .85rem;");
        // The hint only tells the admin to add an inbox. The form below is still rendered, with an
        // inbox list that holds just the placeholder.
        if (options.Inboxes.Count == 0)
        {
            builder.AddMarkupContent(111, "<div class=\"alert alert-info py-2\">Add an SMS or WhatsApp inbox first (Inboxes).</div>");
        }

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "row g-2");

        // Name
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "col-md-4");
        builder.AddMarkupContent(116, "<label class=\"form-label\" for=\"smsc-name\">Name</label>");
        builder.OpenElement(117, "input");
        builder.AddAttribute(118, "id", "smsc-name");
        builder.AddAttribute(119, "class", "form-control form-control-sm");
        builder.AddAttribute(120, "maxlength", "100");
        builder.AddAttribute(121, "placeholder", "Spring sale");
        // Hand-written two-way binding: the formatted value, a change binder, and
        // SetUpdatesAttributeName so Blazor keeps the DOM value in step. The name is written on
        // change, not on every keystroke.
        builder.AddAttribute(122, "value", BindConverter.FormatValue(edit.Name, culture: null));
        builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit!.Name = value, edit.Name, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Inbox
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "col-md-4");
        builder.AddMarkupContent(126, "<label class=\"form-label\" for=\"smsc-inbox\">Send through</label>");
        builder.OpenElement(127, "select");
        builder.AddAttribute(128, "id", "smsc-inbox");
        builder.AddAttribute(129, "class", "form-select form-select-sm");
        // An empty string selects the "Choose an inbox" placeholder option.
        builder.AddAttribute(130, "value", edit.InboxId?.ToString() ?? "");
        // Templates belong to one inbox, so switching inbox drops the chosen template and its
        // values. For example, moving from a WhatsApp inbox with template 7 to an SMS inbox leaves
        // TemplateId null. SaveAsync then sends Message instead of a template.
        builder.AddAttribute(131, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // The placeholder option posts an empty value. TryParse rejects it, and the inbox
            // returns to null.
            _edit!.InboxId = int.TryParse(e.Value?.ToString(), out var id) ? id : null;
            _edit.TemplateId = null;
            _edit.Variables.Clear();
        }));
        builder.OpenElement(132, "option");
        // Adding an attribute by name alone gives the placeholder option an empty value.
        builder.AddAttribute(133, "value");
        builder.AddContent(134, "Choose an inbox");
        builder.CloseElement();
        foreach (var option in options.Inboxes)
        {
            builder.OpenElement(135, "option");
            builder.AddAttribute(136, "value", option.InboxId);
            builder.AddContent(137, option.Name);
            builder.AddContent(138, " (");
            // Only "twilio_sms" is labelled SMS; every other channel type is labelled WhatsApp.
            builder.AddContent(139, option.ChannelType == "twilio_sms" ? "SMS" : "WhatsApp");
            builder.AddContent(140, ")");
            // Switched-off inboxes stay selectable and are only marked " - off".
            builder.AddContent(141, option.Enabled ? "" : " - off");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Segment
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "col-md-4");
        builder.AddMarkupContent(144, "<label class=\"form-label\" for=\"smsc-segment\">To contact segment</label>");
        builder.OpenElement(145, "select");
        builder.AddAttribute(146, "id", "smsc-segment");
        builder.AddAttribute(147, "class", "form-select form-select-sm");
        builder.AddAttribute(148, "value", edit.SegmentId?.ToString() ?? "");
        builder.AddAttribute(149, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Same parse rule as the inbox list: the placeholder or any non-number clears the
            // segment to null.
            _edit!.SegmentId = int.TryParse(e.Value?.ToString(), out var id) ? id : null;
        }));
        builder.OpenElement(150, "option");
        builder.AddAttribute(151, "value");
        builder.AddContent(152, "Choose a segment");
        builder.CloseElement();
        foreach (var segment in options.Segments)
        {
            builder.OpenElement(153, "option");
            builder.AddAttribute(154, "value", segment.SegmentId);
            builder.AddContent(155, segment.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (whatsApp)
        {
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "col-md-6");
            builder.AddMarkupContent(158, "<label class=\"form-label\" for=\"smsc-template\">Approved template</label>");
            builder.OpenElement(159, "select");
            builder.AddAttribute(160, "id", "smsc-template");
            builder.AddAttribute(161, "class", "form-select form-select-sm");
            builder.AddAttribute(162, "value", edit.TemplateId?.ToString() ?? "");
            // Hands the inbox captured at this render to ChooseTemplate, which looks up the picked
            // template's placeholder count in it.
            builder.AddAttribute(163, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChooseTemplate(inbox!, e.Value?.ToString())));
            builder.OpenElement(164, "option");
            builder.AddAttribute(165, "value");
            builder.AddContent(166, "Choose a template");
            builder.CloseElement();
            foreach (var t in inbox!.Templates)
            {
                builder.OpenElement(167, "option");
                builder.AddAttribute(168, "value", t.TemplateId);
                builder.AddContent(169, t.Name);
                builder.AddContent(170, " (");
                builder.AddContent(171, t.Language);
                builder.AddContent(172, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            // The empty-list hint is rendered inside the template column, under the select that
            // then holds only its placeholder.
            if (inbox.Templates.Count == 0)
            {
                builder.AddMarkupContent(173, "<div class=\"text-muted\" style=\"font-size: .75rem;\">No approved templates: sync them on the Inboxes page.</div>");
            }
            builder.CloseElement();

            // Value inputs appear only once a template resolves. Their number comes from
            // Variables, not from the template, so a draft loaded by StartEdit shows as many
            // inputs as it was saved with.
            if (template is not null)
            {
                builder.OpenElement(174, "div");
                builder.AddAttribute(175, "class", "col-md-6");
                builder.AddMarkupContent(176, "<div class=\"form-label\">Template</div>");
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "border rounded p-2 bg-light");
                builder.AddAttribute(179, "style", "white-space: pre-wrap;");
                builder.AddContent(180, template.Body);
                builder.CloseElement();
                builder.CloseElement();

                for (int q = 0; q < edit.Variables.Count; q++)
                {
                    // A C# for-loop variable is shared across iterations. Without this copy, every
                    // onchange lambda would see q's final value, equal to Count, and SetVariable
                    // would ignore the edit.
                    int index = q;
                    builder.OpenElement(181, "div");
                    builder.AddAttribute(182, "class", "col-md-4");
                    builder.OpenElement(183, "label");
                    builder.AddAttribute(184, "class", "form-label");
                    builder.AddAttribute(185, "for", $"smsc-var-{index}");
                    // Plain concatenation, not interpolation, so the doubled braces stay literal.
                    // Index 0 shows as "Value {{1}}".
                    builder.AddContent(186, "Value {{" + (index + 1) + "}}");
                    builder.CloseElement();
                    builder.OpenElement(187, "input");
                    builder.AddAttribute(188, "id", $"smsc-var-{index}");
                    builder.AddAttribute(189, "class", "form-control form-control-sm");
                    // Bound by onchange only, without SetUpdatesAttributeName. Each change goes
                    // through SetVariable, which checks the index.
                    builder.AddAttribute(190, "value", edit.Variables[index]);
                    builder.AddAttribute(191, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetVariable(index, e.Value?.ToString())));
                    builder.AddAttribute(192, "placeholder", "{{contact.first_name}}");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        else
        {
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "col-12");
            builder.AddMarkupContent(195, "<label class=\"form-label\" for=\"smsc-message\">Message</label>");
            builder.OpenElement(196, "textarea");
            builder.AddAttribute(197, "id", "smsc-message");
            builder.AddAttribute(198, "class", "form-control form-control-sm");
            builder.AddAttribute(199, "rows", "3");
            // The 1600 limit is enforced only by the browser's maxlength attribute.
            builder.AddAttribute(200, "maxlength", "1600");
            builder.AddAttribute(201, "placeholder", "Hi {{contact.first_name}}, our spring sale starts today. Reply STOP to opt out.");
            builder.AddAttribute(202, "value", BindConverter.FormatValue(edit.Message, culture: null));
            // Bound on input rather than change, so the character count below refreshes on every
            // keystroke.
            builder.AddAttribute(203, "oninput", EventCallback.Factory.CreateBinder(this, value => _edit!.Message = value, edit.Message, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "text-muted");
            builder.AddAttribute(206, "style", "font-size: .75rem;");
            // string.Length counts UTF-16 code units, and an empty or null message shows 0.
            builder.AddContent(207, edit.Message?.Length ?? 0);
            builder.AddContent(208, " characters. You can use {{contact.name}}, {{contact.first_name}}, {{contact.email}} and {{contact.company}}; " +
                "a contact without that value is not sent a half-filled message.");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Schedule
        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "col-md-4");
        builder.AddMarkupContent(211, "<label class=\"form-label\" for=\"smsc-when\">Send at (optional)</label>");
        builder.OpenElement(212, "input");
        builder.AddAttribute(213, "id", "smsc-when");
        builder.AddAttribute(214, "type", "datetime-local");
        builder.AddAttribute(215, "class", "form-control form-control-sm");
        // The input's format with the invariant culture, so the value round-trips regardless of
        // the current culture. The parsed DateTime has Kind Unspecified, and SaveAsync converts it
        // as local time.
        builder.AddAttribute(216, "value", BindConverter.FormatValue(edit.ScheduledLocal, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(217, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit!.ScheduledLocal = value, edit.ScheduledLocal, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(218, "<div class=\"text-muted\" style=\"font-size: .75rem;\">Empty: as soon as it is confirmed.</div>");
        builder.CloseElement();

        builder.CloseElement(); // row

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "d-flex gap-2 mt-3");
        builder.OpenElement(221, "button");
        builder.AddAttribute(222, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(223, "id", "smsc-save");
        // Saving only stores a draft; sending still needs Review and confirm.
        builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(225, "disabled", _busy);
        builder.AddContent(226, "Save draft");
        builder.CloseElement();
        builder.OpenElement(227, "button");
        builder.AddAttribute(228, "class", "btn btn-outline-secondary btn-sm");
        // Discards the edits in this component only; nothing is sent to the server.
        builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit = null; }));
        builder.AddContent(230, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement(); // card-body
        builder.CloseElement(); // card
    }

    /// <summary>
    /// The campaign comes from the list row that ReviewAsync wrapped; the numbers come from
    /// _preview.
    /// </summary>
    private void RenderConfirm(RenderTreeBuilder builder, SmsCampaignReport confirm)
    {
        var campaign = confirm.Campaign;

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "card mb-3 border-warning");
        builder.AddAttribute(302, "style", "max-width: 900px;");
        builder.AddAttribute(303, "data-section", "smsc-confirm");
        builder.OpenElement(304, "div");
        builder.AddAttribute(305, "class", "card-header bg-warning-subtle");
        builder.OpenElement(306, "strong");
        builder.AddContent(307, "Review and confirm \"");
        builder.AddContent(308, campaign.Name);
        builder.AddContent(309, "\"");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "card-body");
        builder.AddAttribute(312, "style", "font-size: .85rem;");
        // While the preview loads, only the "Not now" button is offered below.
        if (_preview is null)
        {
            builder.AddMarkupContent(313, "<span class=\"text-muted\">Working out who would receive it...</span>");
        }
        else
        {
            var preview = _preview;
            // Used in three places. For example, 1 gives "message", while 0 or 3 gives "messages".
            string plural = preview.Recipients == 1 ? "" : "s";

            builder.OpenElement(314, "div");
            builder.AddAttribute(315, "class", "fs-5 mb-2");
            // The recipient count is also exposed as an attribute on the summary line.
            builder.AddAttribute(316, "data-smsc-recipients", preview.Recipients);
            builder.AddContent(317, "This will send ");
            builder.OpenElement(318, "strong");
            builder.AddContent(319, preview.Recipients);
            builder.CloseElement();
            builder.AddContent(320, " message");
            builder.AddContent(321, plural);
            builder.AddContent(322, " through ");
            builder.AddContent(323, campaign.InboxName);
            builder.AddContent(324, " ");
            // ScheduledAt is converted with ToLocalTime and printed with the current culture's
            // short "g" pattern; no schedule reads "now".
            builder.AddContent(325, campaign.ScheduledAt is DateTime at ? $"at {at.ToLocalTime():g}" : "now");
            builder.AddContent(326, ".");
            builder.CloseElement();

            builder.OpenElement(327, "ul");
            builder.AddAttribute(328, "class", "mb-2");
            builder.OpenElement(329, "li");
            // The no-phone and opted-out counts are always listed, even when zero, unlike
            // duplicates below.
            builder.AddContent(330, preview.NoPhone);
            builder.AddContent(331, " contact(s) in \"");
            builder.AddContent(332, campaign.SegmentName);
            builder.AddContent(333, "\" left out: no phone identity.");
            builder.CloseElement();
            builder.OpenElement(334, "li");
            builder.AddContent(335, preview.OptedOut);
            builder.AddContent(336, " left out: they replied STOP.");
            builder.CloseElement();
            if (preview.Duplicates > 0)
            {
                builder.OpenElement(337, "li");
                builder.AddContent(338, preview.Duplicates);
                builder.AddContent(339, " left out: the same number as another contact.");
                builder.CloseElement();
            }
            builder.CloseElement();

            // A null sample hides the box entirely.
            if (preview.Sample is not null)
            {
                builder.OpenElement(340, "div");
                builder.AddAttribute(341, "class", "mb-2");
                builder.AddMarkupContent(342, "<span class=\"text-muted\">The first recipient reads:</span>");
                builder.OpenElement(343, "div");
                builder.AddAttribute(344, "class", "border rounded p-2 bg-light");
                builder.AddAttribute(345, "style", "white-space: pre-wrap;");
                builder.AddAttribute(346, "data-smsc-sample");
                builder.AddContent(347, preview.Sample);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The branch order matters. Over the limit, the send controls are withheld even though
            // Recipients is above zero. Zero recipients shows the "nobody" line, and only a count
            // in between gets the checkbox and button.
            if (preview.TooMany)
            {
                builder.OpenElement(348, "div");
                builder.AddAttribute(349, "class", "alert alert-danger py-2");
                builder.AddContent(350, "More than ");
                builder.AddContent(351, preview.Max);
                builder.AddContent(352, " recipients: narrow the segment.");
                builder.CloseElement();
            }
            else if (preview.Recipients > 0)
            {
                builder.OpenElement(353, "div");
                builder.AddAttribute(354, "class", "form-check mb-2");
                builder.OpenElement(355, "input");
                builder.AddAttribute(356, "class", "form-check-input");
                builder.AddAttribute(357, "type", "checkbox");
                builder.AddAttribute(358, "id", "smsc-understand");
                // Hand-written checkbox binding. The "checked" property is kept in step, and each
                // change writes _understood.
                builder.AddAttribute(359, "checked", BindConverter.FormatValue(_understood, culture: null));
                builder.AddAttribute(360, "onchange", EventCallback.Factory.CreateBinder(this, value => _understood = value, _understood, culture: null));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.OpenElement(361, "label");
                builder.AddAttribute(362, "class", "form-check-label");
                builder.AddAttribute(363, "for", "smsc-understand");
                builder.AddContent(364, "I understand this sends ");
                builder.AddContent(365, preview.Recipients);
                builder.AddContent(366, " message");
                builder.AddContent(367, plural);
                builder.AddContent(368, " to real customers and cannot be undone once sent.");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(369, "button");
                builder.AddAttribute(370, "class", "btn btn-danger btn-sm");
                builder.AddAttribute(371, "id", "smsc-confirm");
                // Enabled only while the box is ticked and no save or confirm is running.
                builder.AddAttribute(372, "disabled", !_understood || _busy);
                builder.AddAttribute(373, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
                builder.AddContent(374, "Send to ");
                builder.AddContent(375, preview.Recipients);
                builder.AddContent(376, " recipient");
                builder.AddContent(377, plural);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(378, "<div class=\"text-muted\">Nobody in this segment can receive it.</div>");
            }
        }

        // Rendered in every state, including while loading, so the review can always be dismissed.
        // _preview stays set until the next ReviewAsync resets it.
        builder.OpenElement(379, "button");
        builder.AddAttribute(380, "class", "btn btn-outline-secondary btn-sm ms-2");
        builder.AddAttribute(381, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirm = null; }));
        builder.AddContent(382, "Not now");
        builder.CloseElement();
        builder.CloseElement(); // card-body
        builder.CloseElement(); // card
    }

    /// <summary>
    /// The counts header and the table both come from the SmsCampaignReport loaded by
    /// OpenReportAsync.
    /// </summary>
    private void RenderReport(RenderTreeBuilder builder, SmsCampaignReport report)
    {
        var campaign = report.Campaign;

        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "card mb-3");
        builder.AddAttribute(402, "style", "max-width: 900px;");
        builder.AddAttribute(403, "data-section", "smsc-report");
        builder.OpenElement(404, "div");
        builder.AddAttribute(405, "class", "card-header d-flex justify-content-between");
        builder.OpenElement(406, "strong");
        builder.AddContent(407, "Report: ");
        builder.AddContent(408, campaign.Name);
        builder.CloseElement();
        builder.OpenElement(409, "button");
        builder.AddAttribute(410, "class", "btn btn-link btn-sm p-0");
        builder.AddAttribute(411, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _report = null; }));
        builder.AddContent(412, "close");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(413, "div");
        builder.AddAttribute(414, "class", "card-body p-0");
        builder.OpenElement(415, "div");
        builder.AddAttribute(416, "class", "p-2 d-flex flex-wrap gap-2");
        builder.AddAttribute(417, "style", "font-size: .8rem;");
        // Each key/value pair of Counts deconstructs into status and count; badges follow the
        // dictionary's enumeration order.
        foreach (var (status, count) in campaign.Counts)
        {
            builder.OpenElement(418, "span");
            builder.AddAttribute(419, "class", "badge " + StatusClass(status));
            builder.AddContent(420, Label(status));
            builder.AddContent(421, ": ");
            builder.AddContent(422, count);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(423, "table");
        builder.AddAttribute(424, "class", "table table-sm mb-0");
        builder.AddAttribute(425, "style", "font-size: .8rem;");
        builder.AddAttribute(426, "data-smsc-report");
        builder.AddMarkupContent(427, "<thead><tr><th>Contact</th><th>Number</th><th>Status</th><th>Detail</th><th></th></tr></thead>");
        builder.OpenElement(428, "tbody");
        foreach (var recipient in report.Recipients)
        {
            builder.OpenElement(429, "tr");
            builder.AddAttribute(430, "data-smsc-recipient", recipient.Phone);
            builder.OpenElement(431, "td");
            // A recipient without a name is shown by contact id, for example "#42".
            builder.AddContent(432, recipient.Name ?? $"#{recipient.ContactId}");
            builder.CloseElement();
            builder.OpenElement(433, "td");
            builder.AddAttribute(434, "class", "font-monospace");
            builder.AddContent(435, recipient.Phone);
            builder.CloseElement();
            builder.OpenElement(436, "td");
            builder.OpenElement(437, "span");
            builder.AddAttribute(438, "class", "badge " + StatusClass(recipient.Status));
            builder.AddAttribute(439, "data-status");
            builder.AddContent(440, Label(recipient.Status));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(441, "td");
            builder.AddAttribute(442, "class", "text-muted");
            builder.AddContent(443, recipient.Error);
            builder.CloseElement();
            builder.OpenElement(444, "td");
            // The conversation link appears only for recipients that carry a SessionId.
            if (recipient.SessionId is int sessionId)
            {
                builder.OpenElement(445, "a");
                // A relative href, carrying the session id as the open query value.
                builder.AddAttribute(446, "href", $"sessions?open={sessionId}");
                builder.AddContent(447, "conversation");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement(); // tbody
        builder.CloseElement(); // table
        builder.CloseElement(); // card-body
        builder.CloseElement(); // card
    }

    /// <summary>
    /// Always rendered last, below any open panel.
    /// </summary>
    private void RenderList(RenderTreeBuilder builder)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "card");
        builder.AddAttribute(502, "style", "max-width: 1100px;");
        builder.OpenElement(503, "div");
        builder.AddAttribute(504, "class", "card-body p-0");

        // Null only before the first load completes; a failed load has already replaced it with an
        // empty list.
        if (_list is null)
        {
            builder.AddMarkupContent(505, "<div class=\"p-3 text-muted\">Loading...</div>");
        }
        else if (_list.Campaigns.Count == 0)
        {
            builder.AddMarkupContent(506, "<div class=\"p-3 text-muted\" data-smsc-empty>No SMS or WhatsApp campaigns yet.</div>");
        }
        else
        {
            builder.OpenElement(507, "table");
            builder.AddAttribute(508, "class", "table mb-0");
            builder.AddAttribute(509, "style", "font-size: .85rem;");
            builder.AddAttribute(510, "data-smsc-table");
            builder.AddMarkupContent(511, "<thead><tr><th>Campaign</th><th>Through</th><th>To</th><th>Status</th><th>Outcome</th><th></th></tr></thead>");
            builder.OpenElement(512, "tbody");
            // The row lambdas below capture c. foreach gives each iteration its own variable, so
            // each button acts on its own row.
            foreach (var c in _list.Campaigns)
            {
                builder.OpenElement(513, "tr");
                builder.AddAttribute(514, "data-smsc-row", c.CampaignId);

                builder.OpenElement(515, "td");
                builder.AddContent(516, c.Name);
                builder.OpenElement(517, "div");
                builder.AddAttribute(518, "class", "text-muted");
                builder.AddAttribute(519, "style", "font-size: .72rem;");
                // A draft with no schedule reads "on confirmation", matching the editor's "empty
                // means as soon as confirmed" rule.
                builder.AddContent(520, c.ScheduledAt is DateTime at ? $"at {at.ToLocalTime():g}" : "on confirmation");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(521, "td");
                builder.AddContent(522, c.InboxName);
                builder.CloseElement();

                builder.OpenElement(523, "td");
                builder.AddContent(524, c.SegmentName);
                builder.CloseElement();

                builder.OpenElement(525, "td");
                builder.OpenElement(526, "span");
                builder.AddAttribute(527, "class", "badge " + CampaignClass(c.Status));
                builder.AddAttribute(528, "data-smsc-status");
                builder.AddContent(529, c.Status);
                builder.CloseElement();
                if (c.HeldReason is not null)
                {
                    builder.OpenElement(530, "div");
                    builder.AddAttribute(531, "class", "text-warning");
                    builder.AddAttribute(532, "style", "font-size: .72rem;");
                    builder.AddContent(533, "Waiting: ");
                    builder.AddContent(534, c.HeldReason);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(535, "td");
                builder.AddAttribute(536, "style", "font-size: .75rem;");
                // Drafts have no outcome yet, so the cell stays empty for them.
                if (c.Status != "draft")
                {
                    builder.OpenElement(537, "span");
                    // GetValueOrDefault gives 0 for a missing key, so "0 sent" is shown rather
                    // than an exception being thrown.
                    builder.AddContent(538, c.Counts.GetValueOrDefault("sent"));
                    builder.AddContent(539, " sent");
                    builder.CloseElement();
                    if (c.Counts.GetValueOrDefault("failed") > 0)
                    {
                        builder.OpenElement(540, "span");
                        builder.AddAttribute(541, "class", "text-danger");
                        builder.AddContent(542, ", ");
                        // Reading through the indexer here is only reached when the guard above
                        // found a positive value, so the key exists.
                        builder.AddContent(543, c.Counts["failed"]);
                        builder.AddContent(544, " failed");
                        builder.CloseElement();
                    }
                    if (c.Counts.GetValueOrDefault("opted_out") > 0)
                    {
                        builder.OpenElement(545, "span");
                        builder.AddContent(546, ", ");
                        builder.AddContent(547, c.Counts["opted_out"]);
                        builder.AddContent(548, " opted out");
                        builder.CloseElement();
                    }
                    if (c.Counts.GetValueOrDefault("queued") > 0)
                    {
                        builder.OpenElement(549, "span");
                        builder.AddContent(550, ", ");
                        builder.AddContent(551, c.Counts["queued"]);
                        builder.AddContent(552, " to go");
                        builder.CloseElement();
                    }
                    if (c.Counts.GetValueOrDefault("skipped") > 0)
                    {
                        builder.OpenElement(553, "span");
                        builder.AddContent(554, ", ");
                        builder.AddContent(555, c.Counts["skipped"]);
                        builder.AddContent(556, " skipped");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.OpenElement(557, "td");
                builder.AddAttribute(558, "class", "text-end text-nowrap");
                // Actions by status. A draft gets Edit, Review and Delete. Every other status gets
                // Report, scheduled and sending also get Cancel, and completed and cancelled also
                // get Delete. Any other status value gets Report alone.
                if (c.Status == "draft")
                {
                    builder.OpenElement(559, "button");
                    builder.AddAttribute(560, "class", "btn btn-link btn-sm p-0 me-2");
                    builder.AddAttribute(561, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(c)));
                    builder.AddContent(562, "Edit");
                    builder.CloseElement();
                    builder.OpenElement(563, "button");
                    builder.AddAttribute(564, "class", "btn btn-sm btn-outline-danger me-2");
                    builder.AddAttribute(565, "data-smsc-review", c.CampaignId);
                    builder.AddAttribute(566, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReviewAsync(c)));
                    builder.AddContent(567, "Review & send...");
                    builder.CloseElement();
                }
                if (c.Status != "draft")
                {
                    builder.OpenElement(568, "button");
                    builder.AddAttribute(569, "class", "btn btn-link btn-sm p-0 me-2");
                    builder.AddAttribute(570, "data-smsc-open", c.CampaignId);
                    builder.AddAttribute(571, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenReportAsync(c.CampaignId)));
                    builder.AddContent(572, "Report");
                    builder.CloseElement();
                }
                if (c.Status is "scheduled" or "sending")
                {
                    builder.OpenElement(573, "button");
                    builder.AddAttribute(574, "class", "btn btn-link btn-sm p-0 me-2 text-danger");
                    builder.AddAttribute(575, "data-smsc-cancel", c.CampaignId);
                    builder.AddAttribute(576, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelAsync(c)));
                    builder.AddContent(577, "Cancel");
                    builder.CloseElement();
                }
                if (c.Status is "draft" or "completed" or "cancelled")
                {
                    builder.OpenElement(578, "button");
                    builder.AddAttribute(579, "class", "btn btn-link btn-sm p-0 text-danger");
                    builder.AddAttribute(580, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(c)));
                    builder.AddContent(581, "Delete");
                    builder.CloseElement();
                }
                builder.CloseElement(); // td

                builder.CloseElement(); // tr
            }
            builder.CloseElement(); // tbody
            builder.CloseElement(); // table
        }

        builder.CloseElement(); // card-body
        builder.CloseElement(); // card
    }

    /// <summary>
    /// Only the list loads up front; inbox and segment options wait for the first New or Edit.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // On failure the list becomes empty instead of staying null, so the page leaves
        // "Loading..." and shows the error alongside. A successful load does not clear an earlier
        // _error.
        try { _list = await Integrations.GetSmsCampaignsAsync(); }
        catch (Exception ex) { _error = ex.Message; _list = new(); }
    }

    private async Task EnsureOptionsAsync()
    {
        // ??= skips the request once options exist. After a failure the field stays null, so the
        // next New or Edit tries again.
        try { _options ??= await Integrations.GetSmsCampaignOptionsAsync(); }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Closes the report and review panels before opening the blank draft. _edit is set even if the
    /// options failed, but BuildRenderTree keeps the editor hidden until options exist.
    /// </summary>
    private async Task StartNew()
    {
        _error = _status = null;
        _report = null;
        _confirm = null;
        await EnsureOptionsAsync();
        _edit = new CampaignEdit();
    }

    /// <summary>
    /// Copies the list row into a fresh CampaignEdit. The variables list is copied, so typing in
    /// the editor leaves the row's own list untouched until a reload. ScheduledAt is converted back
    /// to local time for the datetime-local input.
    /// </summary>
    private async Task StartEdit(SmsCampaignInfo c)
    {
        _error = _status = null;
        await EnsureOptionsAsync();
        _edit = new CampaignEdit
        {
            CampaignId = c.CampaignId,
            Name = c.Name,
            InboxId = c.InboxId,
            SegmentId = c.SegmentId,
            Message = c.Message,
            TemplateId = c.TemplateId,
            Variables = new List<string>(c.TemplateVariables),
            ScheduledLocal = c.ScheduledAt?.ToLocalTime(),
        };
    }

    /// <summary>
    /// Checks the index against the current list. ChooseTemplate may have replaced Variables with a
    /// shorter one since the input was rendered. A null value is stored as an empty string.
    /// </summary>
    private void SetVariable(int index, string? value)
    {
        if (_edit is not null && index < _edit.Variables.Count) _edit.Variables[index] = value ?? "";
    }

    /// <summary>Picking a different template resets the body parameters to
    /// one empty slot per placeholder the new body needs.</summary>
    private void ChooseTemplate(SmsCampaignInbox inbox, string? value)
    {
        // Unlike the inbox change, this keeps the message text and only rebuilds the template
        // part.
        if (_edit is null) return;
        _edit.TemplateId = int.TryParse(value, out var t) ? t : null;
        var template = inbox.Templates.FirstOrDefault(x => x.TemplateId == _edit.TemplateId);
        // The list is replaced rather than resized, so even re-picking the same template clears
        // typed values. For example, a template with VariableCount 2 gives ["", ""], and the
        // placeholder option gives an empty list.
        _edit.Variables = Enumerable.Range(0, template?.VariableCount ?? 0)
            .Select(_ => "").ToList();
    }

    /// <summary>
    /// Saves the draft and, on success, closes the editor and refreshes the list. On failure the
    /// editor stays open with the input intact.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_edit is null) return;

        _busy = true;
        _error = _status = null;
        try
        {
            // Message and template are mutually exclusive in the request. With TemplateId null,
            // Message is sent and TemplateVariables is null; with template 5 chosen, Message is
            // null and Variables go along. ToUniversalTime treats the Unspecified value from the
            // input as local time.
            var request = new
            {
                Name = _edit.Name,
                InboxId = _edit.InboxId,
                SegmentId = _edit.SegmentId,
                Message = _edit.TemplateId is null ? _edit.Message : null,
                TemplateId = _edit.TemplateId,
                TemplateVariables = _edit.TemplateId is null ? null : _edit.Variables,
                ScheduledAt = _edit.ScheduledLocal?.ToUniversalTime(),
            };

            var saved = await Integrations.SaveSmsCampaignAsync(_edit.CampaignId, request);
            // The null-conditional access keeps this line from throwing if the API returns null;
            // the quoted name is then empty.
            _status = $"Draft \"{saved?.Name}\" saved. Nothing is sent until you review and confirm it.";
            // Cleared before the reload, so the editor is already gone when the refreshed list
            // renders.
            _edit = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// _confirm is set before the request, so the panel opens at once in its loading state. Stale
    /// preview and checkbox state are cleared first. If the preview fails, the panel is closed
    /// again and only the error remains.
    /// </summary>
    private async Task ReviewAsync(SmsCampaignInfo c)
    {
        _error = _status = null;
        _edit = null;
        _report = null;
        _understood = false;
        _preview = null;
        _confirm = new SmsCampaignReport { Campaign = c };
        try { _preview = await Integrations.PreviewSmsCampaignAsync(c.CampaignId); }
        catch (Exception ex) { _error = ex.Message; _confirm = null; }
    }

    private async Task ConfirmAsync()
    {
        // Both the campaign and a loaded preview are needed, because the count sent to the server
        // comes from the preview.
        if (_confirm is null || _preview is null) return;

        _busy = true;
        _error = _status = null;
        try
        {
            // Sends the campaign id together with the recipient count the admin was shown in the
            // preview.
            await Integrations.ConfirmSmsCampaignAsync(_confirm.Campaign.CampaignId, _preview.Recipients);
            // The count in the message is the previewed one, read before _confirm is cleared
            // below.
            _status = $"Confirmed: \"{_confirm.Campaign.Name}\" goes to {_preview.Recipients} recipient(s).";
            _confirm = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Closes any open review but leaves the editor and the status message alone.
    /// </summary>
    private async Task OpenReportAsync(int id)
    {
        _error = null;
        _confirm = null;
        try { _report = await Integrations.GetSmsCampaignAsync(id); }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Runs as soon as Cancel is clicked, with no extra prompt. The list is reloaded afterwards so
    /// the row shows its new status.
    /// </summary>
    private async Task CancelAsync(SmsCampaignInfo c)
    {
        _error = _status = null;
        try
        {
            await Integrations.CancelSmsCampaignAsync(c.CampaignId);
            _status = $"Cancelled \"{c.Name}\". Messages already sent stay sent; the rest are skipped.";
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Offered only for draft, completed and cancelled rows. A successful delete is followed by a
    /// list reload that drops the row.
    /// </summary>
    private async Task DeleteAsync(SmsCampaignInfo c)
    {
        _error = _status = null;
        try
        {
            await Integrations.DeleteSmsCampaignAsync(c.CampaignId);
            _status = $"Deleted \"{c.Name}\".";
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Only for display: "opted_out" becomes "opted out", while the raw status still drives
    /// StatusClass.
    /// </summary>
    private static string Label(string status) => status.Replace('_', ' ');

    /// <summary>
    /// Any recipient status not listed, such as "queued", gets the neutral outlined badge.
    /// </summary>
    private static string StatusClass(string status) => status switch
    {
        "sent" => "bg-success",
        "failed" => "bg-danger",
        "opted_out" => "bg-warning text-dark",
        "skipped" => "bg-secondary",
        _ => "bg-light text-dark border",
    };

    /// <summary>
    /// "draft" and any other unlisted campaign status fall through to the neutral outlined badge.
    /// </summary>
    private static string CampaignClass(string status) => status switch
    {
        "completed" => "bg-success",
        "sending" => "bg-primary",
        "scheduled" => "bg-info text-dark",
        "cancelled" => "bg-secondary",
        _ => "bg-light text-dark border",
    };
}
