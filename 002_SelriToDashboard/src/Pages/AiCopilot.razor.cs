/*
 * Renders an admin page with up to four tabs and drives each tab's data through the copilot and
 * help-center API clients. OnInitializedAsync reads the user's role and permission claim, the plan
 * and the AI status, settles which tab is open, and loads it. SelectTab repeats that load when the
 * user picks another tab. Handlers wrap their service calls in Run or a try/catch of their own, so
 * a failed call becomes the red banner rather than an unhandled exception. Rendering and handlers
 * share plain fields: after each change the handler reloads the affected list, and the next render
 * reads the fields again.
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
using System.Globalization;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// AI home: help-center knowledge proposals, the log of questions the bot could not answer,
/// a pointer to the AI actions page (which replaced tools), and AI usage.
///
/// Proposals are always drafts queued for a person: accepting creates an unpublished help
/// center article and anything else is rejected. Names, email addresses and phone numbers are
/// removed before conversations are sent to the AI and again from what comes back.
/// </summary>
[Authorize]
[Route("/ai-copilot")]
public class AiCopilot : ComponentBase
{
    /// <summary>
    /// Read once in OnInitializedAsync to set _isAdmin and _canKb; the role and claim are not
    /// checked again while the page stays open.
    /// </summary>
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Used here only for help-center portals and categories, which feed the accept controls; every
    /// AI operation goes through Copilot.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private CopilotApi Copilot { get; set; } = default!;
    /// <summary>
    /// Queried once at start; the answer for the ai_assistant feature is stored in _included.
    /// </summary>
    [Inject] private PlanService Plan { get; set; } = default!;

    /// <summary>
    /// Holds faq, gaps, tools or usage; BuildRenderTree switches on it and LoadTabAsync chooses
    /// what to fetch from it. The initial value is replaced in OnInitializedAsync.
    /// </summary>
    private string _tab = "faq";
    /// <summary>
    /// _isAdmin shows the Tools and Usage tabs; _canKb, which is admin or the kb.manage claim,
    /// shows the FAQ and Content gaps tabs.
    /// </summary>
    private bool _isAdmin, _canKb;
    /// <summary>
    /// False when the plan lacks ai_assistant. It disables Generate, Draft article, Accept, Edit
    /// and Save, while Reject and Dismiss stay usable, as the locked panel's note says. It starts
    /// true, so controls are live in any render that happens before the plan answer arrives.
    /// </summary>
    private bool _included = true;
    /// <summary>
    /// Set while Generate or Draft article runs; it disables both kinds of button and shows the
    /// spinner on Generate, so neither can be started again meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Banner texts. SelectTab and GenerateAsync clear both; Run clears only _error.
    /// </summary>
    private string? _error, _ok;

    /// <summary>
    /// Null until StatusAsync answers, and it stays null if that call throws; in that case the
    /// not-configured alert is not shown.
    /// </summary>
    private CopilotStatus? _status;

    // FAQ review queue
    private List<FaqSuggestionInfo> _faq = new();
    /// <summary>
    /// Filter sent to ListFaqAsync: pending, accepted, rejected or all, as offered by the Show
    /// select.
    /// </summary>
    private string _faqStatus = "pending";
    /// <summary>
    /// Count behind the green badge on the FAQ tab; LoadFaqAsync keeps it equal to the number of
    /// pending proposals whichever filter is shown.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// Generation window as local calendar days, defaulting to the last 30 days up to today. Both
    /// ends are inclusive because GenerateAsync adds a day to _genTo before converting to UTC.
    /// </summary>
    private DateTime _genFrom = DateTime.Today.AddDays(-30);
    private DateTime _genTo = DateTime.Today;
    /// <summary>
    /// Comma-separated labels as typed; they are split into a list only when Generate is pressed.
    /// </summary>
    private string _genLabels = "";
    /// <summary>
    /// Cap on proposals per run. The number input offers 1 to 100, and the typed value is passed to
    /// GenerateFaqAsync unchanged.
    /// </summary>
    private int _genMax = 20;
    /// <summary>
    /// Filled on the first FAQ tab load and not fetched again while it holds entries.
    /// </summary>
    private List<HcPortal> _portals = new();
    /// <summary>
    /// Category lists cached per portal id. A portal whose fetch failed gets an empty list, so its
    /// category select shows only No category and the fetch is not repeated.
    /// </summary>
    private readonly Dictionary<int, List<HcCategory>> _categories = new();
    /// <summary>
    /// Per-proposal accept choices keyed by suggestion id, where 0 means nothing is chosen.
    /// OnPortalChosen writes both dictionaries together, so a proposal with a chosen portal always
    /// has a category entry; the renderer's direct indexer relies on this.
    /// </summary>
    private readonly Dictionary<int, int> _acceptPortal = new();
    private readonly Dictionary<int, int> _acceptCategory = new();
    /// <summary>
    /// Id of the single proposal in edit mode, or null; only one card can be edited at a time. The
    /// two strings hold the edited text until Save.
    /// </summary>
    private int? _faqEditId;
    private string _faqEditQuestion = "";
    private string _faqEditAnswer = "";

    // Content gaps
    private ContentGapReport? _gaps;
    /// <summary>
    /// Same inclusive day window as the generation dates, used for the gaps report.
    /// </summary>
    private DateTime _gapFrom = DateTime.Today.AddDays(-30);
    private DateTime _gapTo = DateTime.Today;
    /// <summary>
    /// When true, the report also returns groups that were already drafted or dismissed.
    /// </summary>
    private bool _gapIncludeHandled;

    // Usage
    private AiUsageReport? _usage;
    /// <summary>
    /// Period for UsageAsync. The select offers 7, 30 or 90 days, and an unparsable value falls
    /// back to 30.
    /// </summary>
    private int _usageDays = 30;

    /// <summary>
    /// Lets a link such as ai-copilot?tab=usage open a given tab. OnInitializedAsync accepts only
    /// the four known names and still applies the permission checks.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    /// <summary>
    /// Builds the page by hand on a RenderTreeBuilder. The integer in each call is a fixed sequence
    /// number that the diff uses to match positions between renders, so keep them constant literals
    /// that rise through the source. Inside loops the same numbers repeat for each item, which the
    /// diff expects. Every Open call must be matched by a Close call in the same branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Sets the document title through the PageTitle component's child content.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "AI Copilot - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\">AI Copilot</h1>\n    <span class=\"text-muted fs-sm\">Help-center proposals, questions the bot could not answer, and usage (AI actions have their own page)</span></div>\n\n");

        // The locked panel is always added with the feature key; what it displays is decided
        // inside that component.
        builder.OpenComponent<PlanLockedPanel>(5);
        builder.AddComponentParameter(6, "Feature", "ai_assistant");
        builder.AddComponentParameter(7, "Detail", "Everything stored below stays readable; proposals can still be rejected and gaps dismissed.");
        builder.CloseComponent();

        // Matches only a loaded status whose Configured is false; a null status shows nothing.
        if (_status is { Configured: false })
        {
            builder.AddMarkupContent(8, "<div class=\"alert alert-info py-2\" style=\"font-size: .85rem;\" data-ai-not-configured>\n        No AI provider is configured on this server, so nothing new can be generated. An administrator sets\n        <code>Chatbot:Enabled</code>, <code>Chatbot:Provider</code> and the API key in appsettings.json (see the AI Chatbot page).\n    </div>");
        }

        builder.OpenElement(9, "ul");
        builder.AddAttribute(10, "class", "nav nav-tabs mb-3");
        builder.AddAttribute(11, "role", "tablist");
        // Tab buttons come in pairs: FAQ and Content gaps need _canKb, and Tools and Usage need
        // _isAdmin. Each click goes through SelectTab, which also loads that tab's data.
        if (_canKb)
        {
            builder.OpenElement(12, "li");
            builder.AddAttribute(13, "class", "nav-item");
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "nav-link " + (_tab == "faq" ? "active" : ""));
            builder.AddAttribute(16, "role", "tab");
            builder.AddAttribute(17, "data-tab", "faq");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("faq")));
            builder.AddContent(19, "FAQ review queue ");
            // The badge is left out entirely when nothing is pending, rather than showing 0.
            if (_pendingCount > 0)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "badge bg-success ms-1");
                builder.AddContent(22, _pendingCount);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n        ");
            builder.OpenElement(24, "li");
            builder.AddAttribute(25, "class", "nav-item");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "nav-link " + (_tab == "gaps" ? "active" : ""));
            builder.AddAttribute(28, "role", "tab");
            builder.AddAttribute(29, "data-tab", "gaps");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("gaps")));
            builder.AddContent(31, "Content gaps");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_isAdmin)
        {
            builder.OpenElement(32, "li");
            builder.AddAttribute(33, "class", "nav-item");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "nav-link " + (_tab == "tools" ? "active" : ""));
            builder.AddAttribute(36, "role", "tab");
            builder.AddAttribute(37, "data-tab", "tools");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("tools")));
            builder.AddContent(39, "Tools");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n        ");
            builder.OpenElement(41, "li");
            builder.AddAttribute(42, "class", "nav-item");
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "nav-link " + (_tab == "usage" ? "active" : ""));
            builder.AddAttribute(45, "role", "tab");
            builder.AddAttribute(46, "data-tab", "usage");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab("usage")));
            builder.AddContent(48, "Usage");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Both banners sit above every tab, so a message stays visible until a later action or a
        // tab change clears it.
        if (_error != null)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "alert alert-danger py-2");
            builder.AddAttribute(51, "data-ai-page-error");
            builder.AddContent(52, _error);
            builder.CloseElement();
        }
        if (_ok != null)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "alert alert-success py-2");
            builder.AddAttribute(55, "data-ai-page-ok");
            builder.AddContent(56, _ok);
            builder.CloseElement();
        }

        // An unknown _tab renders no body; OnInitializedAsync and SelectTab only ever set the four
        // known values.
        switch (_tab)
        {
            case "faq":
                RenderFaqTab(builder);
                break;
            case "gaps":
                RenderGapsTab(builder);
                break;
            case "tools":
                RenderToolsTab(builder);
                break;
            case "usage":
                RenderUsageTab(builder);
                break;
        }
    }

    /// <summary>
    /// Draws the generation form, the status filter and one card per proposal in _faq. The date,
    /// label and number inputs use binders that only write fields, so nothing is sent until
    /// Generate is pressed.
    /// </summary>
    private void RenderFaqTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "card mb-3");
        builder.AddMarkupContent(59, "<div class=\"card-header py-2\"><strong>Propose articles from resolved conversations</strong></div>\n            ");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "card-body");
        builder.AddAttribute(62, "style", "font-size: .85rem;");
        builder.AddMarkupContent(63, "<p class=\"text-muted mb-2\">\n                    Reads resolved conversations and proposes question-and-answer drafts for the help center. Names, email addresses and\n                    phone numbers are removed before anything is sent to the AI and again from what comes back. Proposals that match an\n                    existing article or a queued proposal are skipped. Nothing is published: accepting creates a draft article.\n                </p>\n                ");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "row g-2 align-items-end");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "col-auto");
        builder.AddMarkupContent(68, "<label class=\"form-label mb-1\">From</label>");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "type", "date");
        builder.AddAttribute(71, "class", "form-control form-control-sm");
        builder.AddAttribute(72, "data-gen-from");
        // Dates are formatted as yyyy-MM-dd with the invariant culture because that is the format
        // an HTML date input reads and writes.
        builder.AddAttribute(73, "value", BindConverter.FormatValue(_genFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _genFrom = value, _genFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that the onchange binder updates the value attribute, so the DOM
        // value is kept in step with the field after a change.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n                    ");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "col-auto");
        builder.AddMarkupContent(78, "<label class=\"form-label mb-1\">To</label>");
        builder.OpenElement(79, "input");
        builder.AddAttribute(80, "type", "date");
        builder.AddAttribute(81, "class", "form-control form-control-sm");
        builder.AddAttribute(82, "data-gen-to");
        builder.AddAttribute(83, "value", BindConverter.FormatValue(_genTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _genTo = value, _genTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n                    ");

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "col-auto");
        builder.AddMarkupContent(88, "<label class=\"form-label mb-1\">Labels (comma-separated, optional)</label>");
        builder.OpenElement(89, "input");
        builder.AddAttribute(90, "class", "form-control form-control-sm");
        builder.AddAttribute(91, "style", "width: 220px;");
        builder.AddAttribute(92, "placeholder", "billing, refunds");
        builder.AddAttribute(93, "data-gen-labels");
        // A null culture makes the binder use the current culture; for plain strings no conversion
        // takes place.
        builder.AddAttribute(94, "value", BindConverter.FormatValue(_genLabels, (CultureInfo?)null));
        builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _genLabels = value, _genLabels, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(96, "\n                    ");

        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "col-auto");
        builder.AddMarkupContent(99, "<label class=\"form-label mb-1\">At most</label>");
        builder.OpenElement(100, "input");
        builder.AddAttribute(101, "type", "number");
        builder.AddAttribute(102, "min", "1");
        builder.AddAttribute(103, "max", "100");
        builder.AddAttribute(104, "class", "form-control form-control-sm");
        builder.AddAttribute(105, "style", "width: 90px;");
        builder.AddAttribute(106, "value", BindConverter.FormatValue(_genMax, CultureInfo.InvariantCulture));
        builder.AddAttribute(107, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _genMax = value, _genMax, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                    ");

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "col-auto");
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "btn btn-success btn-sm");
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAsync));
        // A false value makes Blazor leave out the disabled attribute, so the button is enabled
        // only when nothing is busy and the plan includes the feature.
        builder.AddAttribute(114, "disabled", _busy || !_included);
        builder.AddAttribute(115, "data-generate-faq");
        if (_busy)
            builder.AddMarkupContent(116, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        builder.AddMarkupContent(117, " Generate proposals\n                        ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "d-flex align-items-center gap-2 mb-2");
        builder.AddAttribute(120, "style", "font-size: .85rem;");
        builder.AddMarkupContent(121, "<span>Show</span>\n            ");
        builder.OpenElement(122, "select");
        builder.AddAttribute(123, "class", "form-select form-select-sm");
        builder.AddAttribute(124, "style", "width: auto;");
        // The select shows _faqStatus but calls OnFaqStatusChanged instead of a binder, because a
        // change must also reload the list.
        builder.AddAttribute(125, "value", _faqStatus);
        builder.AddAttribute(126, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFaqStatusChanged));
        builder.AddAttribute(127, "aria-label", "Status filter");
        builder.OpenElement(128, "option");
        builder.AddAttribute(129, "value", "pending");
        builder.AddContent(130, "Waiting for review");
        builder.CloseElement();
        builder.AddMarkupContent(131, "\n                ");
        builder.OpenElement(132, "option");
        builder.AddAttribute(133, "value", "accepted");
        builder.AddContent(134, "Accepted");
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n                ");
        builder.OpenElement(136, "option");
        builder.AddAttribute(137, "value", "rejected");
        builder.AddContent(138, "Rejected");
        builder.CloseElement();
        builder.AddMarkupContent(139, "\n                ");
        builder.OpenElement(140, "option");
        builder.AddAttribute(141, "value", "all");
        builder.AddContent(142, "All");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The empty note and the loop are independent; with zero items only the note appears.
        if (_faq.Count == 0)
            builder.AddMarkupContent(143, "<div class=\"text-muted py-3\" style=\"font-size: .85rem;\" data-faq-empty>Nothing here yet.</div>");

        foreach (var f in _faq)
            RenderFaqItem(builder, f);
    }

    /// <summary>
    /// Draws one proposal card with text or edit fields, status and source badges, links to its
    /// sessions and draft article, and an action column. The action column exists only for pending
    /// proposals, so accepted and rejected ones are read-only.
    /// </summary>
    private void RenderFaqItem(RenderTreeBuilder builder, FaqSuggestionInfo f)
    {
        // Edit mode is per card: only the card whose id matches _faqEditId shows inputs bound to
        // the shared edit buffers.
        var editing = _faqEditId == f.Id;

        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "card mb-2");
        builder.AddAttribute(146, "data-faq-item", f.Id);
        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "card-body py-2");
        builder.AddAttribute(149, "style", "font-size: .85rem;");
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "d-flex align-items-start gap-2");
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "flex-grow-1");
        if (editing)
        {
            builder.OpenElement(154, "input");
            builder.AddAttribute(155, "class", "form-control form-control-sm mb-1");
            // The 200-character limit is applied by the browser input alone.
            builder.AddAttribute(156, "maxlength", "200");
            builder.AddAttribute(157, "aria-label", "Question");
            builder.AddAttribute(158, "data-faq-edit-question");
            builder.AddAttribute(159, "value", BindConverter.FormatValue(_faqEditQuestion, (CultureInfo?)null));
            builder.AddAttribute(160, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _faqEditQuestion = value, _faqEditQuestion, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(161, "\n                                ");
            builder.OpenElement(162, "textarea");
            builder.AddAttribute(163, "class", "form-control form-control-sm");
            builder.AddAttribute(164, "rows", "5");
            builder.AddAttribute(165, "aria-label", "Answer");
            builder.AddAttribute(166, "data-faq-edit-answer");
            builder.AddAttribute(167, "value", BindConverter.FormatValue(_faqEditAnswer, (CultureInfo?)null));
            builder.AddAttribute(168, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _faqEditAnswer = value, _faqEditAnswer, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "style", "font-weight: 600;");
            builder.AddContent(171, f.Question);
            builder.CloseElement();
            builder.AddMarkupContent(172, "\n                                ");
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "text-muted mt-1");
            builder.AddAttribute(175, "style", "white-space: pre-wrap;");
            builder.AddContent(176, f.Answer);
            builder.CloseElement();
        }

        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "mt-1");
        builder.AddAttribute(179, "style", "font-size: .72rem;");
        builder.OpenElement(180, "span");
        // pending is grey and accepted is green; every other status, rejected included, gets the
        // light outline style.
        builder.AddAttribute(181, "class", "badge " + (f.Status == "pending" ? "bg-secondary" : f.Status == "accepted" ? "bg-success" : "bg-light text-dark border"));
        builder.AddContent(182, f.Status);
        builder.CloseElement();
        builder.AddMarkupContent(183, "\n                                ");
        builder.OpenElement(184, "span");
        builder.AddAttribute(185, "class", "badge bg-light text-dark border");
        // Gap-sourced proposals show how many questions fed them, with a plural: Occurrences 1
        // gives "from content gap (1 question)" and 4 gives "(4 questions)".
        builder.AddContent(186, f.Source == "content_gap"
            ? $"from content gap ({f.Occurrences} question{(f.Occurrences == 1 ? "" : "s")})"
            : "from conversations");
        builder.CloseElement();
        // Each source session becomes a link that opens it on the sessions page, labelled with #
        // and its id.
        foreach (var sessionId in f.SessionIds)
        {
            builder.OpenElement(187, "a");
            builder.AddAttribute(188, "class", "ms-1");
            builder.AddAttribute(189, "href", "sessions?open=" + sessionId);
            builder.AddContent(190, "#");
            builder.AddContent(191, sessionId);
            builder.CloseElement();
        }
        // Shown only when the proposal carries an ArticleId.
        if (f.ArticleId.HasValue)
        {
            builder.OpenElement(192, "a");
            builder.AddAttribute(193, "class", "ms-2");
            builder.AddAttribute(194, "href", "help-center/articles/" + f.ArticleId);
            builder.AddContent(195, "draft article #");
            builder.AddContent(196, f.ArticleId);
            builder.CloseElement();
        }
        builder.OpenElement(197, "span");
        builder.AddAttribute(198, "class", "text-muted ms-2");
        // CreatedAt is converted with ToLocalTime and then shown in the short general "g" format
        // of the current culture.
        builder.AddContent(199, f.CreatedAt.ToLocalTime().ToString("g"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (f.Status == "pending")
        {
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "d-flex flex-column gap-1");
            builder.AddAttribute(202, "style", "min-width: 220px;");
            if (editing)
            {
                builder.OpenElement(203, "button");
                builder.AddAttribute(204, "class", "btn btn-sm btn-primary");
                // Save sends the edit buffers rather than f.Question and f.Answer, and the plan
                // gates it like the other write actions.
                builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveEditAsync(f)));
                builder.AddAttribute(206, "disabled", !_included);
                builder.AddContent(207, "Save");
                builder.CloseElement();
                builder.AddMarkupContent(208, "\n                                    ");
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "class", "btn btn-sm btn-outline-secondary");
                // Cancel only leaves edit mode; the buffers keep their text until the next
                // StartEdit overwrites them.
                builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _faqEditId = null; }));
                builder.AddContent(212, "Cancel");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(213, "select");
                builder.AddAttribute(214, "class", "form-select form-select-sm");
                builder.AddAttribute(215, "aria-label", "Portal");
                // With no entry yet, GetValueOrDefault gives 0, which selects the Portal...
                // placeholder option.
                builder.AddAttribute(216, "value", _acceptPortal.GetValueOrDefault(f.Id));
                // Uses a handler rather than a binder because a portal change must also reset the
                // category and may fetch categories.
                builder.AddAttribute(217, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnPortalChosen(f.Id, e)));
                builder.AddAttribute(218, "data-accept-portal");
                builder.OpenElement(219, "option");
                builder.AddAttribute(220, "value", "0");
                builder.AddContent(221, "Portal...");
                builder.CloseElement();
                foreach (var portal in _portals)
                {
                    builder.OpenElement(222, "option");
                    builder.AddAttribute(223, "value", portal.PortalId);
                    builder.AddContent(224, portal.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();

                var chosenPortal = _acceptPortal.GetValueOrDefault(f.Id);
                // The category select appears only once a portal is chosen and its categories are
                // cached. While OnPortalChosen's fetch is still pending, only the portal select
                // shows.
                if (chosenPortal > 0 && _categories.TryGetValue(chosenPortal, out var categories))
                {
                    builder.OpenElement(225, "select");
                    builder.AddAttribute(226, "class", "form-select form-select-sm");
                    builder.AddAttribute(227, "aria-label", "Category");
                    builder.AddAttribute(228, "data-accept-category");
                    // Indexing directly works here because a positive portal for this id can only
                    // come from OnPortalChosen, which also wrote _acceptCategory for the same id.
                    builder.AddAttribute(229, "value", BindConverter.FormatValue(_acceptCategory[f.Id], (CultureInfo?)null));
                    builder.AddAttribute(230, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _acceptCategory[f.Id] = value, _acceptCategory[f.Id], (CultureInfo?)null));
                    builder.SetUpdatesAttributeName("value");
                    builder.OpenElement(231, "option");
                    builder.AddAttribute(232, "value", "0");
                    builder.AddContent(233, "No category");
                    builder.CloseElement();
                    foreach (var category in categories)
                    {
                        builder.OpenElement(234, "option");
                        builder.AddAttribute(235, "value", category.CategoryId);
                        builder.AddContent(236, category.Name);
                        builder.AddContent(237, " (");
                        // The locale is appended, as in "Billing (en)", so that same-named
                        // categories in different locales can be told apart.
                        builder.AddContent(238, category.Locale);
                        builder.AddContent(239, ")");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(240, "button");
                builder.AddAttribute(241, "class", "btn btn-sm btn-success");
                builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptAsync(f)));
                // Accept needs the plan and a chosen portal; the category is optional.
                builder.AddAttribute(243, "disabled", !_included || !(_acceptPortal.GetValueOrDefault(f.Id) > 0));
                builder.AddAttribute(244, "data-accept-faq");
                builder.AddContent(245, "Accept as draft");
                builder.CloseElement();
                builder.AddMarkupContent(246, "\n                                    ");
                builder.OpenElement(247, "div");
                builder.AddAttribute(248, "class", "d-flex gap-1");
                builder.OpenElement(249, "button");
                builder.AddAttribute(250, "class", "btn btn-sm btn-outline-secondary flex-fill");
                builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(f)));
                builder.AddAttribute(252, "disabled", !_included);
                builder.AddContent(253, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(254, "\n                                        ");
                builder.OpenElement(255, "button");
                builder.AddAttribute(256, "class", "btn btn-sm btn-outline-danger flex-fill");
                // Reject has no disabled attribute, so it works even when the plan lacks the
                // feature.
                builder.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RejectAsync(f)));
                builder.AddAttribute(258, "data-reject-faq");
                builder.AddContent(259, "Reject");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the date and handled filters with a Refresh button, then, once a report is loaded, its
    /// totals and one table row per cluster. Changing the filters has no effect until Refresh is
    /// pressed.
    /// </summary>
    private void RenderGapsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "d-flex flex-wrap align-items-end gap-2 mb-3");
        builder.AddAttribute(262, "style", "font-size: .85rem;");
        builder.OpenElement(263, "div");
        builder.AddMarkupContent(264, "<label class=\"form-label mb-1\">From</label>");
        builder.OpenElement(265, "input");
        builder.AddAttribute(266, "type", "date");
        builder.AddAttribute(267, "class", "form-control form-control-sm");
        builder.AddAttribute(268, "value", BindConverter.FormatValue(_gapFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(269, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _gapFrom = value, _gapFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(270, "\n            ");
        builder.OpenElement(271, "div");
        builder.AddMarkupContent(272, "<label class=\"form-label mb-1\">To</label>");
        builder.OpenElement(273, "input");
        builder.AddAttribute(274, "type", "date");
        builder.AddAttribute(275, "class", "form-control form-control-sm");
        builder.AddAttribute(276, "value", BindConverter.FormatValue(_gapTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(277, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _gapTo = value, _gapTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(278, "\n            ");
        builder.OpenElement(279, "div");
        builder.AddAttribute(280, "class", "form-check mb-1");
        builder.OpenElement(281, "input");
        builder.AddAttribute(282, "class", "form-check-input");
        builder.AddAttribute(283, "type", "checkbox");
        builder.AddAttribute(284, "id", "gapHandled");
        builder.AddAttribute(285, "checked", BindConverter.FormatValue(_gapIncludeHandled, (CultureInfo?)null));
        builder.AddAttribute(286, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _gapIncludeHandled = value, _gapIncludeHandled, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(287, "\n                ");
        builder.AddMarkupContent(288, "<label class=\"form-check-label\" for=\"gapHandled\">Include drafted and dismissed</label>");
        builder.CloseElement();
        builder.AddMarkupContent(289, "\n            ");
        builder.OpenElement(290, "button");
        builder.AddAttribute(291, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(LoadGapsAsync)));
        builder.AddContent(293, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(294, "\n        ");
        builder.AddMarkupContent(295, "<p class=\"text-muted\" style=\"font-size: .85rem; max-width: 820px;\">\n            Questions visitors asked the AI assistant that it could not answer, said it did not know, or that ended with the visitor\n            handed to a person - grouped by similarity. \"Draft article\" asks the AI to write one help-center proposal for the group,\n            which lands in the FAQ review queue for a person to finish and accept.\n        </p>");

        // Nothing below is drawn while no report is held, for example before the first load or
        // after a first load that failed.
        if (_gaps == null)
            return;

        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "d-flex gap-3 mb-2");
        builder.AddAttribute(298, "style", "font-size: .8rem;");
        builder.AddAttribute(299, "data-gap-totals");
        builder.OpenElement(300, "span");
        builder.OpenElement(301, "strong");
        builder.AddContent(302, _gaps.Questions);
        builder.CloseElement();
        builder.AddContent(303, " question(s)");
        builder.CloseElement();
        builder.AddMarkupContent(304, "\n                ");
        builder.OpenElement(305, "span");
        builder.OpenElement(306, "strong");
        builder.AddContent(307, _gaps.Clusters.Count);
        builder.CloseElement();
        builder.AddContent(308, " group(s)");
        builder.CloseElement();
        // One muted count for each reason key in the report, labelled through ReasonLabel.
        foreach (var (reason, count) in _gaps.Reasons)
        {
            builder.OpenElement(309, "span");
            builder.AddAttribute(310, "class", "text-muted");
            builder.AddContent(311, ReasonLabel(reason));
            builder.AddContent(312, ": ");
            builder.AddContent(313, count);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The empty note goes above the table; the header row is still drawn, with no body rows.
        if (_gaps.Clusters.Count == 0)
            builder.AddMarkupContent(314, "<div class=\"text-muted py-3\" style=\"font-size: .85rem;\" data-gaps-empty>No unanswered questions in this period.</div>");

        builder.OpenElement(315, "table");
        builder.AddAttribute(316, "class", "table table-sm align-middle");
        builder.AddAttribute(317, "style", "font-size: .85rem;");
        builder.AddAttribute(318, "data-gaps-table");
        builder.AddMarkupContent(319, "<thead><tr><th style=\"width: 70px;\">Asked</th><th>Question (typical wording)</th><th>Examples</th><th style=\"width: 200px;\"></th></tr></thead>\n                ");
        builder.OpenElement(320, "tbody");
        foreach (var c in _gaps.Clusters)
        {
            builder.OpenElement(321, "tr");
            builder.AddAttribute(322, "data-gap-cluster");
            builder.OpenElement(323, "td");
            builder.OpenElement(324, "span");
            builder.AddAttribute(325, "class", "badge bg-danger");
            builder.AddContent(326, c.Count);
            builder.AddContent(327, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(328, "\n                            ");
            builder.OpenElement(329, "td");
            builder.OpenElement(330, "div");
            builder.AddAttribute(331, "style", "font-weight: 600;");
            builder.AddContent(332, c.Label);
            builder.CloseElement();
            builder.AddMarkupContent(333, "\n                                ");
            builder.OpenElement(334, "div");
            builder.AddAttribute(335, "class", "text-muted");
            builder.AddAttribute(336, "style", "font-size: .72rem;");
            builder.AddContent(337, "last ");
            builder.AddContent(338, c.LastAskedAt.ToLocalTime().ToString("g"));
            builder.AddContent(339, " · ");
            // Reasons appear as label and count joined by commas: handoff 2 and unanswered 1 give
            // "handed to a person 2, bot did not know 1".
            builder.AddContent(340, string.Join(", ", c.Reasons.Select(r => $"{ReasonLabel(r.Key)} {r.Value}")));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(341, "\n                            ");
            builder.OpenElement(342, "td");
            builder.AddAttribute(343, "style", "font-size: .78rem;");
            // At most three example wordings are shown per cluster, in the order the report lists
            // them.
            foreach (var example in c.Examples.Take(3))
            {
                builder.OpenElement(344, "div");
                builder.AddAttribute(345, "class", "text-muted");
                builder.AddContent(346, "“");
                builder.AddContent(347, example);
                builder.AddContent(348, "”");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(349, "\n                            ");
            builder.OpenElement(350, "td");
            builder.AddAttribute(351, "class", "text-end");
            // A cluster with a Drafted value shows a badge instead of actions. Otherwise Draft
            // article is gated by _busy and the plan, while Dismiss is always enabled.
            if (c.Drafted.HasValue)
            {
                builder.AddMarkupContent(352, "<span class=\"badge bg-success\">drafted</span>");
            }
            else
            {
                builder.OpenElement(353, "button");
                builder.AddAttribute(354, "class", "btn btn-sm btn-success");
                builder.AddAttribute(355, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DraftGapAsync(c)));
                builder.AddAttribute(356, "disabled", _busy || !_included);
                builder.AddAttribute(357, "data-draft-gap");
                builder.AddContent(358, "Draft article");
                builder.CloseElement();
                builder.AddMarkupContent(359, "\n                                    ");
                builder.OpenElement(360, "button");
                builder.AddAttribute(361, "class", "btn btn-sm btn-outline-secondary");
                builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissGapAsync(c)));
                builder.AddAttribute(363, "data-dismiss-gap");
                builder.AddContent(364, "Dismiss");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Static markup that points to the AI actions page. It reads no instance state, so it is
    /// static, and the tools tab loads nothing.
    /// </summary>
    private static void RenderToolsTab(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(365, "<div class=\"card\" style=\"max-width: 860px;\" data-tools-moved><div class=\"card-body\" style=\"font-size: .85rem;\"><h2 class=\"h6\">Tools are now AI actions</h2>\n                <p class=\"text-muted mb-2\">\n                    The HTTP calls the AI assistant may make while it answers a visitor - look up an order, check stock, update a booking - are\n                    defined on the AI actions page, with typed inputs, a response allow-list, daily limits, agent approval or visitor confirmation,\n                    a test run with sample inputs, and the call log.\n                </p>\n                <a class=\"btn btn-sm btn-success\" href=\"ai-actions\" data-open-ai-actions>Open AI actions</a></div></div>");
    }

    /// <summary>
    /// Draws the period select and the provider name, then, when a report is loaded, four total
    /// cards, a per-feature table with a relative bar, and a per-day table.
    /// </summary>
    private void RenderUsageTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(366, "div");
        builder.AddAttribute(367, "class", "d-flex align-items-center gap-2 mb-3");
        builder.AddAttribute(368, "style", "font-size: .85rem;");
        builder.AddMarkupContent(369, "<span>Last</span>\n            ");
        builder.OpenElement(370, "select");
        builder.AddAttribute(371, "class", "form-select form-select-sm");
        builder.AddAttribute(372, "style", "width: auto;");
        builder.AddAttribute(373, "value", _usageDays);
        builder.AddAttribute(374, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUsageDaysChanged));
        builder.AddAttribute(375, "aria-label", "Period");
        builder.OpenElement(376, "option");
        builder.AddAttribute(377, "value", "7");
        builder.AddContent(378, "7 days");
        builder.CloseElement();
        builder.AddMarkupContent(379, "\n                ");
        builder.OpenElement(380, "option");
        builder.AddAttribute(381, "value", "30");
        builder.AddContent(382, "30 days");
        builder.CloseElement();
        builder.AddMarkupContent(383, "\n                ");
        builder.OpenElement(384, "option");
        builder.AddAttribute(385, "value", "90");
        builder.AddContent(386, "90 days");
        builder.CloseElement();
        builder.CloseElement();
        // The provider label appears only when a report is loaded and it names a provider.
        if (_usage?.Provider != null)
        {
            builder.OpenElement(387, "span");
            builder.AddAttribute(388, "class", "text-muted ms-2");
            builder.AddContent(389, "Provider: ");
            builder.AddContent(390, _usage.Provider);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Without a report only the period select is drawn; a failed load leaves _usage as it was.
        if (_usage == null)
            return;

        builder.OpenElement(391, "div");
        builder.AddAttribute(392, "class", "row g-3 mb-3");
        builder.AddAttribute(393, "data-usage-totals");

        builder.OpenElement(394, "div");
        builder.AddAttribute(395, "class", "col-sm-3");
        builder.OpenElement(396, "div");
        builder.AddAttribute(397, "class", "card");
        builder.OpenElement(398, "div");
        builder.AddAttribute(399, "class", "card-body py-2");
        builder.AddMarkupContent(400, "<div class=\"text-muted\" style=\"font-size: .75rem;\">AI calls</div>");
        builder.OpenElement(401, "div");
        builder.AddAttribute(402, "style", "font-size: 1.4rem; font-weight: 600;");
        // N0 formats with group separators and no decimals in the current culture, so 12345
        // becomes 12,345 under en-US.
        builder.AddContent(403, _usage.Totals.Calls.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(404, "\n                ");

        builder.OpenElement(405, "div");
        builder.AddAttribute(406, "class", "col-sm-3");
        builder.OpenElement(407, "div");
        builder.AddAttribute(408, "class", "card");
        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "card-body py-2");
        builder.AddMarkupContent(411, "<div class=\"text-muted\" style=\"font-size: .75rem;\">Failures</div>");
        builder.OpenElement(412, "div");
        builder.AddAttribute(413, "style", "font-size: 1.4rem; font-weight: 600;");
        // The failures figure turns red only when it is above zero.
        builder.AddAttribute(414, "class", _usage.Totals.Failures > 0 ? "text-danger" : "");
        builder.AddContent(415, _usage.Totals.Failures.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(416, "\n                ");

        builder.OpenElement(417, "div");
        builder.AddAttribute(418, "class", "col-sm-3");
        builder.OpenElement(419, "div");
        builder.AddAttribute(420, "class", "card");
        builder.OpenElement(421, "div");
        builder.AddAttribute(422, "class", "card-body py-2");
        builder.AddMarkupContent(423, "<div class=\"text-muted\" style=\"font-size: .75rem;\">Input tokens</div>");
        builder.OpenElement(424, "div");
        builder.AddAttribute(425, "style", "font-size: 1.4rem; font-weight: 600;");
        builder.AddContent(426, _usage.Totals.InputTokens.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(427, "\n                ");

        builder.OpenElement(428, "div");
        builder.AddAttribute(429, "class", "col-sm-3");
        builder.OpenElement(430, "div");
        builder.AddAttribute(431, "class", "card");
        builder.OpenElement(432, "div");
        builder.AddAttribute(433, "class", "card-body py-2");
        builder.AddMarkupContent(434, "<div class=\"text-muted\" style=\"font-size: .75rem;\">Output tokens</div>");
        builder.OpenElement(435, "div");
        builder.AddAttribute(436, "style", "font-size: 1.4rem; font-weight: 600;");
        builder.AddContent(437, _usage.Totals.OutputTokens.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(438, "\n            ");
        builder.AddMarkupContent(439, "<h3 class=\"h6\">By feature</h3>\n            ");

        builder.OpenElement(440, "table");
        builder.AddAttribute(441, "class", "table table-sm");
        builder.AddAttribute(442, "style", "font-size: .85rem;");
        builder.AddAttribute(443, "data-usage-features");
        builder.AddMarkupContent(444, "<thead><tr><th>Feature</th><th class=\"text-end\">Calls</th><th class=\"text-end\">Failures</th><th class=\"text-end\">Input tokens</th><th class=\"text-end\">Output tokens</th><th style=\"width: 30%;\"></th></tr></thead>\n                ");
        builder.OpenElement(445, "tbody");
        if (_usage.ByFeature.Count == 0)
            builder.AddMarkupContent(446, "<tr><td colspan=\"6\" class=\"text-muted\">No AI calls in this period.</td></tr>");

        // Largest per-feature call count, never below 1. DefaultIfEmpty covers an empty list and
        // Math.Max covers all-zero counts, so the width division below never divides by zero.
        var maxCalls = Math.Max(1L, _usage.ByFeature.Select(x => x.Calls).DefaultIfEmpty(1L).Max());
        foreach (var feature in _usage.ByFeature)
        {
            builder.OpenElement(447, "tr");
            builder.AddAttribute(448, "data-usage-feature", feature.Feature);
            builder.OpenElement(449, "td");
            builder.AddContent(450, FeatureLabel(feature.Feature));
            builder.CloseElement();
            builder.AddMarkupContent(451, "\n                            ");
            builder.OpenElement(452, "td");
            builder.AddAttribute(453, "class", "text-end");
            builder.AddContent(454, feature.Calls.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(455, "\n                            ");
            builder.OpenElement(456, "td");
            builder.AddAttribute(457, "class", "text-end " + (feature.Failures > 0 ? "text-danger" : ""));
            builder.AddContent(458, feature.Failures.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(459, "\n                            ");
            builder.OpenElement(460, "td");
            builder.AddAttribute(461, "class", "text-end");
            builder.AddContent(462, feature.InputTokens.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(463, "\n                            ");
            builder.OpenElement(464, "td");
            builder.AddAttribute(465, "class", "text-end");
            builder.AddContent(466, feature.OutputTokens.ToString("N0"));
            builder.CloseElement();
            builder.AddMarkupContent(467, "\n                            ");
            builder.OpenElement(468, "td");
            builder.OpenElement(469, "div");
            // Bar width as a whole percentage of the busiest feature, truncated. 25 calls against
            // a maximum of 100 gives 25, 1 against 3 gives 33, and the busiest feature gets 100.
            var width = (int)(100d * feature.Calls / maxCalls);
            builder.AddAttribute(470, "style", "height: 8px; border-radius: 4px; background: #0d0d0d; width: " + width + "%;");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(471, "\n            ");
        builder.AddMarkupContent(472, "<h3 class=\"h6 mt-3\">By day</h3>\n            ");
        builder.OpenElement(473, "table");
        builder.AddAttribute(474, "class", "table table-sm");
        builder.AddAttribute(475, "style", "font-size: .78rem;");
        builder.AddAttribute(476, "data-usage-days");
        builder.AddMarkupContent(477, "<thead><tr><th>Day</th><th>Feature</th><th>Provider</th><th class=\"text-end\">Calls</th><th class=\"text-end\">Failures</th><th class=\"text-end\">Tokens in / out</th></tr></thead>\n                ");
        builder.OpenElement(478, "tbody");
        // Newest day first; within a day, rows are ordered by the raw feature key, not the
        // displayed label.
        foreach (var day in _usage.Days.OrderByDescending(d => d.Day).ThenBy(d => d.Feature))
        {
            builder.OpenElement(479, "tr");
            builder.OpenElement(480, "td");
            builder.AddContent(481, day.Day);
            builder.CloseElement();
            builder.OpenElement(482, "td");
            builder.AddContent(483, FeatureLabel(day.Feature));
            builder.CloseElement();
            builder.OpenElement(484, "td");
            builder.AddContent(485, day.Provider);
            builder.CloseElement();
            builder.AddMarkupContent(486, "\n                            ");
            builder.OpenElement(487, "td");
            builder.AddAttribute(488, "class", "text-end");
            // Per-day calls and failures are printed without N0 formatting, unlike the token
            // columns.
            builder.AddContent(489, day.Calls);
            builder.CloseElement();
            builder.OpenElement(490, "td");
            builder.AddAttribute(491, "class", "text-end");
            builder.AddContent(492, day.Failures);
            builder.CloseElement();
            builder.AddMarkupContent(493, "\n                            ");
            builder.OpenElement(494, "td");
            builder.AddAttribute(495, "class", "text-end");
            builder.AddContent(496, day.InputTokens.ToString("N0"));
            builder.AddContent(497, " / ");
            builder.AddContent(498, day.OutputTokens.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(499, "\n            ");
        builder.AddMarkupContent(500, "<p class=\"text-muted\" style=\"font-size: .75rem;\">Token counts are what the provider reports (OpenAI and Anthropic always, Ollama for most models); streamed agent-assistant replies are counted as calls without tokens.</p>");
    }

    /// <summary>
    /// Runs once per page instance. The order matters: permissions must be known before the tab is
    /// settled, and the tab must be settled before LoadTabAsync picks what to fetch.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var auth = await AuthState.GetAuthenticationStateAsync();
        _isAdmin = auth.User.IsInRole("Admin");
        _canKb = _isAdmin || auth.User.HasClaim("perm", "kb.manage");

        // The plan must be fetched before IsIncluded is read.
        await Plan.GetAsync(false);
        _included = Plan.IsIncluded("ai_assistant");

        // A failed status call is swallowed so the page still opens; only the configuration alert
        // depends on it.
        try { _status = await Copilot.StatusAsync(); } catch { /* status stays unknown */ }

        // Tab resolution, traced: a known TabQuery is used as is; otherwise the tab is faq for
        // _canKb users and tools for the rest. A user without _canKb is then moved off faq or gaps
        // to tools, and a non-admin off tools or usage to faq. A user with neither right ends on
        // faq, and a kb-only user asking for usage also ends on faq.
        _tab = TabQuery is "faq" or "gaps" or "tools" or "usage" ? TabQuery! : (_canKb ? "faq" : "tools");
        if (!_canKb && _tab is "faq" or "gaps")
            _tab = "tools";
        if (!_isAdmin && _tab is "tools" or "usage")
            _tab = "faq";

        await LoadTabAsync();
    }

    /// <summary>
    /// Switches tab, clears both banners, rewrites the query string so a reload reopens the same
    /// tab, and loads the tab's data. replace: true keeps tab clicks out of the browser history.
    /// </summary>
    private async Task SelectTab(string tab)
    {
        _tab = tab;
        _error = null;
        _ok = null;
        Nav.NavigateTo($"ai-copilot?tab={tab}", replace: true);
        await LoadTabAsync();
    }

    /// <summary>
    /// Fetches what the current tab needs; tools has nothing to fetch. Any exception becomes _error
    /// instead of reaching the renderer.
    /// </summary>
    private async Task LoadTabAsync()
    {
        try
        {
            switch (_tab)
            {
                case "faq":
                    await LoadFaqAsync();
                    // Portals are fetched once, and later FAQ loads reuse the list while it has
                    // entries. An empty result means the fetch is tried again on the next load.
                    if (_portals.Count == 0)
                        _portals = await Api.GetHcPortalsAsync();
                    break;
                case "gaps":
                    await LoadGapsAsync();
                    break;
                case "usage":
                    _usage = await Copilot.UsageAsync(_usageDays);
                    break;
            }
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Loads the list for the current filter and refreshes the pending badge. When the filter is
    /// pending, the list size is the count. Otherwise a second request for pending is made only for
    /// the badge, so the accepted, rejected and all views still show the right number.
    /// </summary>
    private async Task LoadFaqAsync()
    {
        _faq = await Copilot.ListFaqAsync(_faqStatus);
        _pendingCount = _faqStatus == "pending"
            ? _faq.Count
            : (await Copilot.ListFaqAsync("pending")).Count;
    }

    private async Task OnFaqStatusChanged(ChangeEventArgs e)
    {
        // A null value falls back to pending.
        _faqStatus = e.Value?.ToString() ?? "pending";
        await Run(LoadFaqAsync);
    }

    /// <summary>
    /// Sends one generation request with the form's window, labels and cap, reports the server's
    /// counts in the success banner, and switches the list to pending so new proposals show. The
    /// finally block clears _busy whether or not the call failed.
    /// </summary>
    private async Task GenerateAsync()
    {
        _busy = true;
        _error = _ok = null;
        try
        {
            // Splits on commas, trims each label and drops empty pieces: " billing, ,refunds "
            // gives [billing, refunds], and an empty box gives an empty list.
            var labels = _genLabels.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
            // The window is half-open in UTC, running from local midnight on the From day to local
            // midnight after the To day, so the whole To day is included. Dates from the inputs
            // carry no time zone kind, and ToUniversalTime treats such values as local.
            var res = await Copilot.GenerateFaqAsync(_genFrom.ToUniversalTime(),
                _genTo.AddDays(1).ToUniversalTime(), labels, _genMax);
            // For example, 12 read, 3 proposed, 2 duplicates and 0 failed gives "Read 12
            // conversation(s): 3 new proposal(s), 2 skipped as duplicates."; the failed part is
            // added only when the count is above zero.
            _ok = $"Read {res.ConversationsRead} conversation(s): {res.Proposed} new proposal(s), {res.SkippedDuplicates} skipped as duplicates"
                + (res.Failed > 0 ? $", {res.Failed} failed" : "") + ".";
            // Setting the filter also updates the Show select, whose value is rendered from this
            // field.
            _faqStatus = "pending";
            await LoadFaqAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Records the chosen portal for one proposal, resets its category to none, and loads that
    /// portal's categories the first time it is picked. A non-numeric value counts as 0, the same
    /// as the placeholder.
    /// </summary>
    private async Task OnPortalChosen(int faqId, ChangeEventArgs e)
    {
        var pid = int.TryParse(e.Value?.ToString(), out var p) ? p : 0;
        _acceptPortal[faqId] = pid;
        // The reset drops a category id that belonged to the previous portal and makes sure the
        // key exists for the renderer's direct indexer.
        _acceptCategory[faqId] = 0;
        if (pid > 0 && !_categories.ContainsKey(pid))
        {
            // A failed fetch caches an empty list, so the category select still renders with only
            // No category.
            try { _categories[pid] = await Api.GetHcCategoriesAsync(pid, null); }
            catch { _categories[pid] = new(); }
        }
    }

    /// <summary>
    /// Reads the portal and category chosen for this proposal before the call, and sends a category
    /// of 0 as null. The question and answer sent are those of the loaded proposal, so unsaved
    /// edit-buffer text is not included. After success, the list and badge reload.
    /// </summary>
    private async Task AcceptAsync(FaqSuggestionInfo f)
    {
        var pid = _acceptPortal.GetValueOrDefault(f.Id);
        var cid = _acceptCategory.GetValueOrDefault(f.Id);
        await Run(async () =>
        {
            await Copilot.AcceptFaqAsync(f.Id, pid, cid > 0 ? cid : null, f.Question, f.Answer);
            _ok = $"Draft article created from \"{f.Question}\". Review and publish it in Help Center.";
            await LoadFaqAsync();
        });
    }

    /// <summary>
    /// Rejects and then reloads the list; on failure the list stays as it was and the error shows.
    /// </summary>
    private async Task RejectAsync(FaqSuggestionInfo f)
        => await Run(async () => { await Copilot.RejectFaqAsync(f.Id); await LoadFaqAsync(); });

    /// <summary>
    /// Enters edit mode for one proposal by copying its current text into the shared buffers.
    /// Starting another edit replaces the buffers and closes the previous card's editor.
    /// </summary>
    private void StartEdit(FaqSuggestionInfo f)
    {
        _faqEditId = f.Id;
        _faqEditQuestion = f.Question;
        _faqEditAnswer = f.Answer;
    }

    /// <summary>
    /// Saves the buffers and leaves edit mode only when the call succeeds; on failure the editor
    /// stays open with the typed text, and the error shows.
    /// </summary>
    private async Task SaveEditAsync(FaqSuggestionInfo f)
        => await Run(async () =>
        {
            await Copilot.EditFaqAsync(f.Id, _faqEditQuestion, _faqEditAnswer);
            _faqEditId = null;
            await LoadFaqAsync();
        });

    /// <summary>
    /// Fetches the gap report with the same inclusive day window as generation. The report is
    /// assigned only after the call returns, so a failed refresh keeps the previous report on
    /// screen.
    /// </summary>
    private async Task LoadGapsAsync()
    {
        var report = await Copilot.ContentGapsAsync(_gapFrom.ToUniversalTime(),
            _gapTo.AddDays(1).ToUniversalTime(), _gapIncludeHandled);
        _gaps = report;
    }

    /// <summary>
    /// Asks for one proposal drafted from all question ids in the cluster, then reloads the report.
    /// _busy is set around Run, and because Run catches every exception, the reset after it is
    /// always reached.
    /// </summary>
    private async Task DraftGapAsync(ContentGapCluster c)
    {
        _busy = true;
        await Run(async () =>
        {
            await Copilot.DraftFromGapsAsync(c.Ids);
            _ok = $"Draft proposed for \"{c.Label}\". It is waiting in the FAQ review queue.";
            await LoadGapsAsync();
        });
        _busy = false;
    }

    /// <summary>
    /// Dismisses every question id in the cluster and reloads the report; the Dismiss button is not
    /// gated by _busy or the plan.
    /// </summary>
    private async Task DismissGapAsync(ContentGapCluster c)
        => await Run(async () => { await Copilot.DismissGapsAsync(c.Ids); await LoadGapsAsync(); });

    /// <summary>
    /// Maps reason keys to readable text; an unknown key is shown as its raw value.
    /// </summary>
    private static string ReasonLabel(string reason) => reason switch
    {
        "handoff" => "handed to a person",
        "unanswered" => "bot did not know",
        "no_knowledge" => "no matching knowledge",
        _ => reason,
    };

    /// <summary>
    /// Stores the new period and reloads usage; a non-numeric value falls back to 30 days.
    /// </summary>
    private async Task OnUsageDaysChanged(ChangeEventArgs e)
    {
        _usageDays = int.TryParse(e.Value?.ToString(), out var d) ? d : 30;
        await Run(async () => _usage = await Copilot.UsageAsync(_usageDays));
    }

    /// <summary>
    /// Maps feature keys to display names. Unlike ReasonLabel, any unknown key shows as Other, so
    /// several unknown features would share that label in the tables.
    /// </summary>
    private static string FeatureLabel(string feature) => feature switch
    {
        "bot" => "Widget bot",
        "agent_chat" => "Agent assistant",
        "suggest_replies" => "Suggested replies",
        "session_summary" => "Auto summaries",
        "copilot_compose" => "Reply-box actions",
        "copilot_summarize" => "Conversation summaries",
        "translate" => "Live translation",
        "detect_language" => "Language detection",
        "faq_generation" => "FAQ proposals",
        "content_gap_draft" => "Content-gap drafts",
        "embeddings" => "Knowledge embeddings",
        "bot_test" => "Bot test bench",
        "ai_triage" => "Auto-triage (rules)",
        _ => "Other",
    };

    /// <summary>
    /// Shared wrapper for handlers: it clears the previous error, awaits the action and turns any
    /// exception into _error. It leaves _ok and _busy alone, so callers set those themselves.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        _error = null;
        try { await action(); }
        catch (Exception ex) { _error = ex.Message; }
    }
}
