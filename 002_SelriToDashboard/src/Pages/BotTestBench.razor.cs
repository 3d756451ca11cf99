/*
 * Lets an admin put questions to the AI assistant as a visitor would, keep those questions as test
 * cases, run every case on the server and patch failed cases with a missing answer, all from one
 * page whose markup is built by hand in BuildRenderTree. The playground path runs from the
 * question box through AskAsync into _turns; SaveAsCase copies a turn into the _edit form, and
 * SaveCaseAsync stores it and reloads _cases. RunAllAsync starts a run, shows it, and hands the
 * run id to PollRun, which rereads it every two seconds until its status leaves "running" and then
 * refreshes the run list and cases. The flags _asking, _busy and _running disable the matching
 * buttons, while _error and _ok feed the two banners. OnInitializedAsync loads cases, then runs,
 * then the first run's detail, and Dispose stops any poll loop.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Both attributes apply, so a caller must be signed in and must also satisfy the "perm:kb.manage"
/// policy to reach this route.
/// </summary>
[Authorize]
[Authorize(Policy = "perm:kb.manage")]
[Route("/bot-test-bench")]
public class BotTestBench : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only to fetch help center portals for the add-answer form; every other server call goes
    /// through Knowledge.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;

    [Inject] private KnowledgeApi Knowledge { get; set; } = default!;

    /// <summary>
    /// Playground transcript in the order asked; the last entry also decides what the
    /// retrieved-knowledge panel shows.
    /// </summary>
    private readonly List<Turn> _turns = new();
    /// <summary>
    /// Null means the next question opens a new bot conversation; AskAsync sets it from each answer
    /// unless that answer handed off.
    /// </summary>
    private string? _conversationId;
    /// <summary>
    /// Bound with oninput, so it holds the box's text after every keystroke.
    /// </summary>
    private string _question = "";
    /// <summary>
    /// Optional playground context; AskAsync and SaveAsCase turn blank values into null before use.
    /// </summary>
    private string _page = "";
    private string _department = "";
    /// <summary>
    /// True while a playground question is in flight; it disables Ask and makes the Enter key do
    /// nothing.
    /// </summary>
    private bool _asking;

    /// <summary>
    /// Null until the first successful load. RenderCases tells null apart from an empty list and
    /// shows the "no test cases" hint only for the empty one.
    /// </summary>
    private List<BenchCaseInfo>? _cases;
    /// <summary>
    /// Buffer behind the case form. An Id above zero means an existing case is being edited, while
    /// zero means a new one; it is always a separate object, so typing never changes rows in _cases
    /// before a save.
    /// </summary>
    private BenchCaseInfo _edit = new();
    /// <summary>
    /// Shown as the facts textarea placeholder to demonstrate the one-fact-per-line and
    /// pipe-for-alternatives format.
    /// </summary>
    private const string FactsPlaceholder = "30 days\nrefund|money back";
    /// <summary>
    /// Set during save, delete and add-answer calls; it disables those buttons and also the Run all
    /// button.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set only after the server accepts a new run and cleared by the poll loop once the run's
    /// status is no longer "running".
    /// </summary>
    private bool _running;
    /// <summary>
    /// The first entry is treated as the latest run: it is opened on load and left out of the
    /// "Earlier runs" links.
    /// </summary>
    private List<BenchRunInfo>? _runs;
    /// <summary>
    /// Detail of the run currently shown; it is replaced by each poll and by each click on an
    /// earlier run.
    /// </summary>
    private BenchRunDetail? _run;
    /// <summary>
    /// Source for the one live poll loop, kept so a new run or Dispose can cancel it.
    /// </summary>
    private CancellationTokenSource? _poll;

    /// <summary>
    /// Case id whose add-answer form is open, so only one such form shows at a time; null closes
    /// it.
    /// </summary>
    private int? _answerFor;
    private string _answerText = "";
    /// <summary>
    /// Either "snippet" or "article", the two option values of the target select.
    /// </summary>
    private string _answerTarget = "snippet";
    /// <summary>
    /// Portal id sent only when the target is "article"; it defaults to the first portal loaded.
    /// </summary>
    private int _answerPortal;
    /// <summary>
    /// Loaded once, on the first opening of an add-answer form, and then kept for the rest of the
    /// page's life.
    /// </summary>
    private List<HcPortal>? _portals;

    private string? _error;
    private string? _ok;

    /// <summary>
    /// Sequence numbers passed to the builder identify code positions for Blazor's diffing, so each
    /// literal belongs to exactly one position across this method and its helpers; when adding
    /// markup, choose unused numbers rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Bot Test Bench - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\">Bot Test Bench</h1>\n    <span class=\"text-muted fs-sm\">Ask the AI assistant as a visitor would, keep the questions it must get right, and re-run them after every change.</span></div>\n\n");
        // The feature key and detail text are passed to the shared panel exactly as written here;
        // the panel renders above the banners whatever the page state.
        builder.OpenComponent<PlanLockedPanel>(5);
        builder.AddComponentParameter(6, "Feature", "ai_assistant");
        builder.AddComponentParameter(7, "Detail", "Saved test cases and past results stay readable; asking and running need the AI assistant.");
        builder.CloseComponent();

        // The banners show whenever their field is non-null; most actions clear them when they
        // start, so a message lasts until the next action.
        if (_error != null)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "alert alert-danger py-2");
            builder.AddAttribute(10, "role", "alert");
            builder.AddAttribute(11, "data-bench-error");
            builder.AddContent(12, _error);
            builder.CloseElement();
        }
        if (_ok != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-success py-2");
            builder.AddAttribute(15, "role", "status");
            builder.AddAttribute(16, "data-bench-ok");
            builder.AddContent(17, _ok);
            builder.CloseElement();
        }

        // Two-column row: the playground on the left, and on the right the cases card, then the
        // current run and the links to earlier runs.
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row g-3");
        RenderPlayground(builder);
        // Numbering resumes at 144 because RenderPlayground uses 20 through 143.
        builder.AddMarkupContent(144, "\n\n    ");
        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "col-lg-6");
        RenderCases(builder);
        // The run card appears only once some run detail has loaded, either on startup or after a
        // run is started or clicked.
        if (_run != null) RenderRun(builder, _run);
        // The links appear only when there is more than one run. Skip(1).Take(8) drops the first
        // entry and shows at most eight more; with 12 runs, entries 2 through 9 are linked.
        if (_runs != null && _runs.Count > 1)
        {
            builder.OpenElement(393, "div");
            builder.AddAttribute(394, "class", "mt-2 fs-sm");
            builder.AddMarkupContent(395, "<span class=\"text-muted\">Earlier runs:</span>");
            foreach (var r in _runs.Skip(1).Take(8))
            {
                builder.OpenElement(396, "button");
                builder.AddAttribute(397, "class", "btn btn-link btn-sm p-0 ms-2");
                // The foreach variable is new on each pass, so every button's lambda loads its own
                // run id.
                builder.AddAttribute(398, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowRunAsync(r.Id)));
                builder.AddContent(399, "#");
                builder.AddContent(400, r.Id);
                builder.AddContent(401, " (");
                builder.AddContent(402, r.Passed);
                builder.AddContent(403, "/");
                builder.AddContent(404, r.Total);
                builder.AddContent(405, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the left card: the page and department inputs, the transcript, the question box and,
    /// for the last answer, what the bot retrieved. It reads _turns, _page, _department, _question
    /// and _asking, and writes nothing itself.
    /// </summary>
    private void RenderPlayground(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-lg-6");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "card");
        builder.AddAttribute(24, "data-playground");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(27, "<h2 class=\"h6 mb-0\">Playground</h2>\n");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewConversation));
        // Nothing to reset while the transcript is empty, so the button stays disabled.
        builder.AddAttribute(31, "disabled", _turns.Count == 0);
        builder.AddContent(32, "New conversation");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "card-body fs-sm");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "row g-2 mb-2");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "col-7");
        builder.AddMarkupContent(40, "<label class=\"form-label mb-0\" for=\"bench-page\">Visitor's page</label>");
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "id", "bench-page");
        builder.AddAttribute(43, "class", "form-control form-control-sm");
        builder.AddAttribute(44, "placeholder", "/pricing");
        // The value is formatted for the input, the binder writes changes back on the change
        // event, and SetUpdatesAttributeName tells the renderer that this binding keeps "value" in
        // step with the element.
        builder.AddAttribute(45, "value", BindConverter.FormatValue(_page));
        builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, value => _page = value, _page));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "col-5");
        builder.AddMarkupContent(50, "<label class=\"form-label mb-0\" for=\"bench-dept\">Department</label>");
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "id", "bench-dept");
        builder.AddAttribute(53, "class", "form-control form-control-sm");
        builder.AddAttribute(54, "value", BindConverter.FormatValue(_department));
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => _department = value, _department));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "bench-transcript mb-2");
        builder.AddAttribute(59, "role", "log");
        builder.AddAttribute(60, "aria-label", "Test conversation");
        builder.AddAttribute(61, "aria-live", "polite");
        builder.AddAttribute(62, "style", "max-height: 340px; overflow-y: auto;");
        // Each turn renders the visitor's question and then an answer block whose border and badge
        // colours switch on whether the bot handed off.
        foreach (var t in _turns)
        {
            var handedOff = t.Answer.HandedOff;
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "mb-2");
            builder.AddMarkupContent(65, "<span class=\"badge bg-secondary me-1\">Visitor</span>");
            builder.AddContent(66, t.Question);
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "mb-3 ps-2 border-start border-3 " + (handedOff ? "border-warning" : "border-success"));
            builder.AddAttribute(70, "data-bench-answer");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "badge " + (handedOff ? "bg-warning text-dark" : "bg-success") + " me-1");
            builder.AddContent(73, handedOff ? "Hands off" : "Bot");
            builder.CloseElement();
            // A handed-off answer may carry no text, in which case only the badge and the handoff
            // reason appear.
            if (!string.IsNullOrEmpty(t.Answer.Answer))
            {
                builder.OpenElement(74, "span");
                builder.AddAttribute(75, "style", "white-space: pre-wrap;");
                builder.AddContent(76, t.Answer.Answer);
                builder.CloseElement();
            }
            // The reason is shown only for a handoff, even if one is present otherwise.
            if (handedOff && t.Answer.HandoffReason != null)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "text-muted");
                builder.AddContent(79, t.Answer.HandoffReason);
                builder.CloseElement();
            }
            if (t.Answer.Citations.Count > 0)
            {
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "mt-1");
                builder.AddAttribute(82, "data-bench-citations");
                builder.AddMarkupContent(83, "<span class=\"text-muted\">Sources:</span>");
                foreach (var citation in t.Answer.Citations)
                {
                    // Only http and https addresses become links; any other citation shows its
                    // title as plain text.
                    if (IsWebLink(citation.Url))
                    {
                        builder.OpenElement(84, "a");
                        builder.AddAttribute(85, "class", "ms-1");
                        builder.AddAttribute(86, "href", citation.Url);
                        builder.AddAttribute(87, "target", "_blank");
                        // Paired with target="_blank" so the opened tab gets no handle back to
                        // this page.
                        builder.AddAttribute(88, "rel", "noopener noreferrer");
                        builder.AddContent(89, citation.Title);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(90, "span");
                        builder.AddAttribute(91, "class", "ms-1");
                        builder.AddContent(92, citation.Title);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "class", "btn btn-link btn-sm p-0 mt-1");
            // Captures this turn so the button pre-fills the case form from its own question and
            // answer.
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsCase(t)));
            builder.AddContent(96, "Save as a test case");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_turns.Count == 0)
        {
            // Shown instead of turns while the transcript is empty.
            builder.AddMarkupContent(97, "<p class=\"text-muted mb-0\">Nothing asked yet. The bot answers from its knowledge and tools; no customer data is used, and nothing here counts in reports.</p>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "input-group input-group-sm");
        builder.AddMarkupContent(101, "<label class=\"visually-hidden\" for=\"bench-question\">Question</label>\n");
        builder.OpenElement(102, "input");
        builder.AddAttribute(103, "id", "bench-question");
        builder.AddAttribute(104, "class", "form-control");
        // Enter is handled in QuestionKey rather than by a form submit.
        builder.AddAttribute(105, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, QuestionKey));
        builder.AddAttribute(106, "placeholder", "Ask what a visitor would ask...");
        // Matches the 2000-character limit on the case question field, so a playground question
        // can always be saved as a case.
        builder.AddAttribute(107, "maxlength", "2000");
        builder.AddAttribute(108, "value", BindConverter.FormatValue(_question));
        // Bound with oninput rather than onchange, so the Enter handler and the Ask button's
        // disabled test both see the text typed so far and do not need the field to lose focus
        // first.
        builder.AddAttribute(109, "oninput", EventCallback.Factory.CreateBinder(this, value => _question = value, _question));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n");
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "btn btn-primary");
        builder.AddAttribute(113, "data-bench-ask");
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskAsync));
        // Disabled while a question is in flight or the box holds only whitespace, the same rule
        // QuestionKey applies to Enter.
        builder.AddAttribute(115, "disabled", _asking || string.IsNullOrWhiteSpace(_question));
        builder.AddContent(116, _asking ? "Asking..." : "Ask");
        builder.CloseElement();
        builder.CloseElement();

        // Index from the end picks the newest turn; with no turns the panel is skipped entirely.
        var last = _turns.Count > 0 ? _turns[^1].Answer : null;
        // Three outcomes follow: a list when the last answer retrieved anything, a "nothing
        // matched" note when it retrieved nothing, and no output at all before the first question.
        if (last != null && last.Retrieved.Count > 0)
        {
            builder.OpenElement(117, "details");
            builder.AddAttribute(118, "class", "mt-3");
            // The bare open attribute makes the details element start expanded.
            builder.AddAttribute(119, "open");
            builder.AddAttribute(120, "data-bench-retrieved");
            builder.OpenElement(121, "summary");
            builder.AddContent(122, "Retrieved for the last question (");
            builder.AddContent(123, last.Retrieved.Count);
            builder.AddContent(124, ")");
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n");
            builder.OpenElement(126, "ol");
            builder.AddAttribute(127, "class", "mt-2 ps-3");
            foreach (var item in last.Retrieved)
            {
                builder.OpenElement(128, "li");
                builder.AddAttribute(129, "class", "mb-2");
                builder.OpenElement(130, "strong");
                builder.AddContent(131, item.Title);
                builder.CloseElement();
                builder.AddMarkupContent(132, "\n");
                builder.OpenElement(133, "span");
                builder.AddAttribute(134, "class", "text-muted");
                builder.AddContent(135, "score ");
                // Both numbers are shown to two decimals; a Score of 0.8123 with a Similarity of
                // 0.654 reads "score 0.81, similarity 0.65", and a null Similarity reads ",
                // keyword only".
                builder.AddContent(136, item.Score.ToString("0.00"));
                builder.AddContent(137, item.Similarity is double similarity ? $", similarity {similarity:0.00}" : ", keyword only");
                builder.CloseElement();
                builder.AddMarkupContent(138, "\n");
                builder.OpenElement(139, "div");
                builder.AddAttribute(140, "class", "text-muted");
                builder.AddAttribute(141, "style", "white-space: pre-wrap; font-size: .78rem;");
                builder.AddContent(142, item.Text);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (last != null)
        {
            builder.AddMarkupContent(143, "<p class=\"text-muted mt-3 mb-0\" data-bench-nothing-retrieved>Nothing in the knowledge matched the last question.</p>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the right-hand cases card: the header with Run all, the add or edit form bound to
    /// _edit, and the table of saved cases with their last results.
    /// </summary>
    private void RenderCases(RenderTreeBuilder builder)
    {
        // Computed once so the Run all button and the table-versus-hint choice agree.
        var hasCases = _cases != null && _cases.Count > 0;

        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "card mb-3");
        builder.AddAttribute(149, "data-cases");

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.OpenElement(152, "h2");
        builder.AddAttribute(153, "class", "h6 mb-0");
        builder.AddContent(154, "Test cases (");
        // Shows 0 while cases are not loaded yet.
        builder.AddContent(155, _cases?.Count ?? 0);
        builder.AddContent(156, ")");
        builder.CloseElement();
        builder.AddMarkupContent(157, "\n");
        builder.OpenElement(158, "button");
        builder.AddAttribute(159, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(160, "data-bench-run");
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAllAsync));
        // Running needs at least one saved case, no other action in progress and no run already
        // being polled.
        builder.AddAttribute(162, "disabled", _busy || !hasCases || _running);
        builder.AddContent(163, _running ? "Running..." : "Run all tests");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(164, "\n");

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "card-body fs-sm");

        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "border rounded p-2 mb-3 bg-light");
        builder.AddAttribute(169, "data-case-form");

        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "mb-2");
        builder.AddMarkupContent(172, "<label class=\"form-label mb-0\" for=\"case-q\">Question</label>");
        builder.OpenElement(173, "input");
        builder.AddAttribute(174, "id", "case-q");
        builder.AddAttribute(175, "class", "form-control form-control-sm");
        builder.AddAttribute(176, "maxlength", "2000");
        // Form fields write into the _edit copy only; nothing reaches the server until
        // SaveCaseAsync.
        builder.AddAttribute(177, "value", BindConverter.FormatValue(_edit.Question));
        builder.AddAttribute(178, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit.Question = value, _edit.Question));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(179, "\n");

        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "mb-2");
        builder.AddMarkupContent(182, "<label class=\"form-label mb-0\" for=\"case-facts\">Expected facts (one per line; a|b means either)</label>\n");
        builder.OpenElement(183, "textarea");
        builder.AddAttribute(184, "id", "case-facts");
        builder.AddAttribute(185, "class", "form-control form-control-sm");
        builder.AddAttribute(186, "rows", "2");
        builder.AddAttribute(187, "placeholder", FactsPlaceholder);
        builder.AddAttribute(188, "value", BindConverter.FormatValue(_edit.ExpectedFacts));
        builder.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit.ExpectedFacts = value, _edit.ExpectedFacts));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(190, "\n");

        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "d-flex flex-wrap gap-3 mb-2");
        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "form-check");
        builder.OpenElement(195, "input");
        builder.AddAttribute(196, "id", "case-cite");
        builder.AddAttribute(197, "class", "form-check-input");
        builder.AddAttribute(198, "type", "checkbox");
        // Checkboxes bind through "checked", so the binder receives a bool instead of text.
        builder.AddAttribute(199, "checked", BindConverter.FormatValue(_edit.RequireCitation));
        builder.AddAttribute(200, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit.RequireCitation = value, _edit.RequireCitation));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(201, "<label class=\"form-check-label\" for=\"case-cite\">Must cite a source</label>");
        builder.CloseElement();
        builder.AddMarkupContent(202, "\n");
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "form-check");
        builder.OpenElement(205, "input");
        builder.AddAttribute(206, "id", "case-handoff");
        builder.AddAttribute(207, "class", "form-check-input");
        builder.AddAttribute(208, "type", "checkbox");
        builder.AddAttribute(209, "checked", BindConverter.FormatValue(_edit.ExpectHandoff));
        builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit.ExpectHandoff = value, _edit.ExpectHandoff));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(211, "<label class=\"form-check-label\" for=\"case-handoff\">Should hand off to a person</label>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n");

        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "row g-2 mb-2");
        builder.OpenElement(215, "div");
        builder.AddAttribute(216, "class", "col-7");
        builder.AddMarkupContent(217, "<label class=\"form-label mb-0\" for=\"case-page\">Page (optional)</label>");
        builder.OpenElement(218, "input");
        builder.AddAttribute(219, "id", "case-page");
        builder.AddAttribute(220, "class", "form-control form-control-sm");
        builder.AddAttribute(221, "value", BindConverter.FormatValue(_edit.Page));
        builder.AddAttribute(222, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit.Page = value, _edit.Page));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(223, "\n");
        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "col-5");
        builder.AddMarkupContent(226, "<label class=\"form-label mb-0\" for=\"case-dept\">Department (optional)</label>");
        builder.OpenElement(227, "input");
        builder.AddAttribute(228, "id", "case-dept");
        builder.AddAttribute(229, "class", "form-control form-control-sm");
        builder.AddAttribute(230, "value", BindConverter.FormatValue(_edit.Department));
        builder.AddAttribute(231, "onchange", EventCallback.Factory.CreateBinder(this, value => _edit.Department = value, _edit.Department));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(232, "\n");

        builder.OpenElement(233, "button");
        builder.AddAttribute(234, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(235, "data-case-save");
        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCaseAsync));
        builder.AddAttribute(237, "disabled", _busy);
        // The same button adds a case or saves an edited one, depending on whether _edit carries
        // an id.
        builder.AddContent(238, _edit.Id > 0 ? "Save changes" : "Add test case");
        builder.CloseElement();
        if (_edit.Id > 0)
        {
            builder.OpenElement(239, "button");
            builder.AddAttribute(240, "class", "btn btn-sm btn-outline-secondary ms-1");
            // Cancel swaps in a blank case and drops the unsaved edits.
            builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _edit = new BenchCaseInfo()));
            builder.AddContent(242, "Cancel");
            builder.CloseElement();
        }
        builder.CloseElement();

        // With no cases loaded yet (_cases null) neither the table nor the hint is rendered.
        if (hasCases)
        {
            builder.OpenElement(243, "table");
            builder.AddAttribute(244, "class", "table table-sm align-middle mb-0");
            builder.AddAttribute(245, "data-case-table");
            builder.AddMarkupContent(246, "<thead><tr><th scope=\"col\">Question</th><th scope=\"col\">Expects</th><th scope=\"col\">Last run</th><th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>\n");
            builder.OpenElement(247, "tbody");
            // hasCases already established that _cases is non-null.
            foreach (var c in _cases!)
            {
                builder.OpenElement(248, "tr");
                builder.AddAttribute(249, "data-case-row", c.Id);
                builder.OpenElement(250, "td");
                builder.AddContent(251, c.Question);
                builder.CloseElement();
                builder.AddMarkupContent(252, "\n");
                builder.OpenElement(253, "td");
                builder.AddAttribute(254, "class", "text-muted");
                // Expects condenses the case's expectations into one short line; see its examples
                // below.
                builder.AddContent(255, Expects(c));
                builder.CloseElement();
                builder.AddMarkupContent(256, "\n");
                builder.OpenElement(257, "td");
                // LastPassed stays null until the case has a result, and a dash is shown then.
                if (c.LastPassed is bool passed)
                {
                    builder.OpenElement(258, "span");
                    builder.AddAttribute(259, "class", "badge " + (passed ? "bg-success" : "bg-danger"));
                    builder.AddContent(260, passed ? "Pass" : "Fail");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(261, "<span class=\"text-muted\">-</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(262, "\n");
                builder.OpenElement(263, "td");
                builder.AddAttribute(264, "class", "text-nowrap text-end");
                builder.OpenElement(265, "button");
                builder.AddAttribute(266, "class", "btn btn-sm btn-outline-secondary");
                // EditCase copies the row into _edit, so the form can be changed or cancelled
                // without touching this row.
                builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCase(c)));
                builder.AddAttribute(268, "aria-label", "Edit test case: " + c.Question);
                builder.AddContent(269, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(270, "\n");
                builder.OpenElement(271, "button");
                builder.AddAttribute(272, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCaseAsync(c)));
                builder.AddAttribute(274, "aria-label", "Delete test case: " + c.Question);
                builder.AddContent(275, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_cases != null)
        {
            builder.AddMarkupContent(276, "<p class=\"text-muted mb-0\">No test cases yet. Ask a question in the playground and save it, or add one here.</p>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one run: the header with counts and status, an optional run-level error, and one list
    /// item per case result, where failed results get an add-answer button or the open form.
    /// </summary>
    private void RenderRun(RenderTreeBuilder builder, BenchRunDetail run)
    {
        var info = run.Run;
        // The badge is green only for "done" with zero failures, red for "done" with failures or
        // for "failed", and blue for any other status such as "running".
        var badge = info.Status == "done"
            ? (info.Failed == 0 ? "bg-success" : "bg-danger")
            : info.Status == "failed" ? "bg-danger" : "bg-primary";

        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "class", "card");
        builder.AddAttribute(279, "data-run");

        builder.OpenElement(280, "div");
        builder.AddAttribute(281, "class", "card-header py-2 d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.OpenElement(282, "h2");
        builder.AddAttribute(283, "class", "h6 mb-0");
        builder.AddContent(284, "Run #");
        builder.AddContent(285, info.Id);
        builder.AddContent(286, ": ");
        builder.AddContent(287, info.Passed);
        builder.AddContent(288, " passed, ");
        builder.AddContent(289, info.Failed);
        builder.AddContent(290, " failed of ");
        builder.AddContent(291, info.Total);
        builder.CloseElement();
        builder.AddMarkupContent(292, "\n");
        builder.OpenElement(293, "span");
        builder.AddAttribute(294, "class", "badge " + badge);
        builder.AddAttribute(295, "data-run-status", info.Status);
        builder.AddContent(296, info.Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(297, "\n");

        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "card-body fs-sm p-0");
        // The run-level error is shown above the results, which are still listed.
        if (info.Error != null)
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "alert alert-danger m-2 py-1");
            builder.AddContent(302, info.Error);
            builder.CloseElement();
        }
        builder.OpenElement(303, "ul");
        builder.AddAttribute(304, "class", "list-group list-group-flush");
        builder.AddAttribute(305, "data-run-results");
        foreach (var r in run.Results)
        {
            builder.OpenElement(306, "li");
            builder.AddAttribute(307, "class", "list-group-item");
            builder.AddAttribute(308, "data-result-row", r.CaseId);
            builder.AddAttribute(309, "data-passed", r.Passed ? "true" : "false");
            builder.OpenElement(310, "span");
            builder.AddAttribute(311, "class", "badge " + (r.Passed ? "bg-success" : "bg-danger") + " me-1");
            builder.AddContent(312, r.Passed ? "Pass" : "Fail");
            builder.CloseElement();
            builder.AddMarkupContent(313, "\n");
            builder.OpenElement(314, "strong");
            builder.AddContent(315, r.Question);
            builder.CloseElement();
            // A result shows its answer text, or, when there is none and the bot handed off, a
            // short note saying so.
            if (!string.IsNullOrEmpty(r.Answer))
            {
                builder.OpenElement(316, "div");
                builder.AddAttribute(317, "class", "text-muted mt-1");
                builder.AddAttribute(318, "style", "white-space: pre-wrap;");
                builder.AddContent(319, r.Answer);
                builder.CloseElement();
            }
            else if (r.HandedOff)
            {
                builder.AddMarkupContent(320, "<div class=\"text-muted mt-1\">Handed off to a person.</div>");
            }
            if (r.Citations.Count > 0)
            {
                builder.OpenElement(321, "div");
                builder.AddAttribute(322, "class", "mt-1");
                builder.AddMarkupContent(323, "<span class=\"text-muted\">Cited:</span> ");
                // Cited sources are shown as titles only, joined by commas.
                builder.AddContent(324, string.Join(", ", r.Citations.Select(c => c.Title)));
                builder.CloseElement();
            }
            // Each failure string from the server gets its own red line.
            foreach (var failure in r.Failures)
            {
                builder.OpenElement(325, "div");
                builder.AddAttribute(326, "class", "text-danger");
                builder.AddContent(327, failure);
                builder.CloseElement();
            }
            // Only failed results offer to add an answer. The open form replaces the button for
            // the one case in _answerFor, and the button uses 388 through 392 because the form
            // takes 328 through 387.
            if (!r.Passed)
            {
                if (_answerFor == r.CaseId)
                    RenderAddAnswerForm(builder, r.CaseId);
                else
                {
                    builder.OpenElement(388, "button");
                    builder.AddAttribute(389, "class", "btn btn-link btn-sm p-0 mt-1");
                    builder.AddAttribute(390, "data-add-answer", r.CaseId);
                    builder.AddAttribute(391, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAddAnswerAsync(r.CaseId)));
                    builder.AddContent(392, "Add missing answer");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The ids include the case id so that each label's for attribute points at the form's own
    /// controls.
    /// </summary>
    private void RenderAddAnswerForm(RenderTreeBuilder builder, int caseId)
    {
        var answerId = $"ans-{caseId}";
        var targetId = $"ans-target-{caseId}";
        var portalId = $"ans-portal-{caseId}";

        builder.OpenElement(328, "div");
        builder.AddAttribute(329, "class", "border rounded p-2 mt-2 bg-light");
        builder.AddAttribute(330, "data-add-answer-form");
        builder.OpenElement(331, "label");
        builder.AddAttribute(332, "class", "form-label mb-0");
        builder.AddAttribute(333, "for", answerId);
        builder.AddContent(334, "The right answer");
        builder.CloseElement();
        builder.AddMarkupContent(335, "\n");
        builder.OpenElement(336, "textarea");
        builder.AddAttribute(337, "id", answerId);
        builder.AddAttribute(338, "class", "form-control form-control-sm mb-2");
        builder.AddAttribute(339, "rows", "3");
        builder.AddAttribute(340, "value", BindConverter.FormatValue(_answerText));
        builder.AddAttribute(341, "onchange", EventCallback.Factory.CreateBinder(this, value => _answerText = value, _answerText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(342, "\n");

        builder.OpenElement(343, "div");
        builder.AddAttribute(344, "class", "d-flex flex-wrap gap-2 align-items-end");
        builder.OpenElement(345, "div");
        builder.OpenElement(346, "label");
        builder.AddAttribute(347, "class", "form-label mb-0");
        builder.AddAttribute(348, "for", targetId);
        builder.AddContent(349, "Add it as");
        builder.CloseElement();
        builder.AddMarkupContent(350, "\n");
        builder.OpenElement(351, "select");
        builder.AddAttribute(352, "id", targetId);
        builder.AddAttribute(353, "class", "form-select form-select-sm");
        // Changing the target re-renders the form, which shows or hides the portal select below.
        builder.AddAttribute(354, "value", BindConverter.FormatValue(_answerTarget));
        builder.AddAttribute(355, "onchange", EventCallback.Factory.CreateBinder(this, value => _answerTarget = value, _answerTarget));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(356, "option");
        builder.AddAttribute(357, "value", "snippet");
        builder.AddContent(358, "A knowledge snippet (the bot learns it now)");
        builder.CloseElement();
        builder.AddMarkupContent(359, "\n");
        builder.OpenElement(360, "option");
        builder.AddAttribute(361, "value", "article");
        builder.AddContent(362, "A help center draft (published by you)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The portal choice matters only for an article draft, so the select is shown only for
        // that target.
        if (_answerTarget == "article")
        {
            builder.OpenElement(363, "div");
            builder.OpenElement(364, "label");
            builder.AddAttribute(365, "class", "form-label mb-0");
            builder.AddAttribute(366, "for", portalId);
            builder.AddContent(367, "Portal");
            builder.CloseElement();
            builder.AddMarkupContent(368, "\n");
            builder.OpenElement(369, "select");
            builder.AddAttribute(370, "id", portalId);
            builder.AddAttribute(371, "class", "form-select form-select-sm");
            builder.AddAttribute(372, "value", BindConverter.FormatValue(_answerPortal));
            // The binder converts the selected option's text to the int field.
            builder.AddAttribute(373, "onchange", EventCallback.Factory.CreateBinder(this, value => _answerPortal = value, _answerPortal));
            builder.SetUpdatesAttributeName("value");
            // A null portal list renders an empty select instead of throwing.
            foreach (var portal in _portals ?? new List<HcPortal>())
            {
                builder.OpenElement(374, "option");
                builder.AddAttribute(375, "value", portal.PortalId);
                builder.AddContent(376, portal.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(377, "button");
        builder.AddAttribute(378, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(379, "data-add-answer-save");
        // Captures this form's case id for the save.
        builder.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddAnswerAsync(caseId)));
        builder.AddAttribute(381, "disabled", _busy);
        builder.AddContent(382, "Add");
        builder.CloseElement();
        builder.AddMarkupContent(383, "\n");
        builder.OpenElement(384, "button");
        builder.AddAttribute(385, "class", "btn btn-sm btn-outline-secondary");
        // Closing the form keeps _answerText, but the next OpenAddAnswerAsync clears it.
        builder.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _answerFor = null));
        builder.AddContent(387, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Cases load first in their own try, then the run list and the first run's detail. An error
    /// from the second step overwrites any message the first one left in _error.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadCasesAsync();
        try
        {
            _runs = await Knowledge.RunsAsync();
            if (_runs.Count > 0) await ShowRunAsync(_runs[0].Id);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Cancelling makes the pending Task.Delay throw, which ends the poll loop; the run itself is
    /// not touched.
    /// </summary>
    public void Dispose() => _poll?.Cancel();

    /// <summary>
    /// On failure the previous _cases value is kept, so a failed reload leaves the last table on
    /// screen.
    /// </summary>
    private async Task LoadCasesAsync()
    {
        try
        {
            _cases = await Knowledge.CasesAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    // ---------- playground ----------

    private async Task QuestionKey(KeyboardEventArgs e)
    {
        // Repeats the Ask button's disabled rule, so Enter cannot start a second request while one
        // is in flight.
        if (e.Key == "Enter" && !_asking && !string.IsNullOrWhiteSpace(_question))
            await AskAsync();
    }

    private async Task AskAsync()
    {
        // A question of only spaces returns here, before any flag changes.
        var q = _question.Trim();
        if (q.Length == 0) return;
        _asking = true;
        _error = null;
        try
        {
            // Blank page and department fields go out as null.
            var answer = await Knowledge.AskAsync(q, _conversationId, NullIfEmpty(_page), NullIfEmpty(_department));
            // A turn is recorded only when the call succeeds; on failure the question stays in the
            // box so it can be sent again.
            _turns.Add(new(q, answer));
            // After a handoff the bot has released the conversation; a new
            // question starts a clean bot conversation.
            _conversationId = answer.HandedOff ? null : answer.ConversationId;
            _question = "";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        // Reset after both the success and the failure path, so Ask is enabled again either way.
        _asking = false;
    }

    /// <summary>
    /// Clears the transcript and drops the conversation id, so the next question opens a new
    /// conversation.
    /// </summary>
    private void NewConversation()
    {
        _turns.Clear();
        _conversationId = null;
    }

    /// <summary>
    /// Pre-fills the case form from a turn: a handoff becomes the expected outcome, and any
    /// citation makes one required. ExpectedFacts is left empty for the user, Id is zero so saving
    /// adds a new case, and the page and department are read from the playground fields as they are
    /// now, not as they were when the question was asked.
    /// </summary>
    private void SaveAsCase(Turn t)
    {
        _edit = new BenchCaseInfo
        {
            Question = t.Question,
            ExpectHandoff = t.Answer.HandedOff,
            RequireCitation = t.Answer.Citations.Count > 0,
            Page = NullIfEmpty(_page),
            Department = NullIfEmpty(_department),
        };
        _ok = "Fill in the facts a right answer must contain, then add the test case.";
    }

    // ---------- cases ----------

    private void EditCase(BenchCaseInfo c) => _edit = new BenchCaseInfo
    {
        Id = c.Id,
        Question = c.Question,
        ExpectedFacts = c.ExpectedFacts,
        ExpectHandoff = c.ExpectHandoff,
        RequireCitation = c.RequireCitation,
        Page = c.Page,
        Department = c.Department,
    };

    /// <summary>
    /// The success text is chosen before _edit is reset, because the new blank case has Id zero and
    /// would always read "added". The list then reloads to show the stored case.
    /// </summary>
    private async Task SaveCaseAsync()
    {
        _busy = true;
        _error = null;
        _ok = null;
        try
        {
            await Knowledge.SaveCaseAsync(_edit);
            _ok = _edit.Id > 0 ? "Test case saved." : "Test case added.";
            _edit = new BenchCaseInfo();
            await LoadCasesAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    /// <summary>
    /// Unlike the other actions, this one leaves the banners as they are before calling the server;
    /// the table reloads after the delete.
    /// </summary>
    private async Task DeleteCaseAsync(BenchCaseInfo c)
    {
        _busy = true;
        try
        {
            await Knowledge.DeleteCaseAsync(c.Id);
            await LoadCasesAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    // ---------- runs ----------

    private async Task RunAllAsync()
    {
        _error = null;
        _ok = null;
        try
        {
            // The server returns the new run's id; _running is set only after that succeeds, so a
            // refused start leaves the button enabled.
            var id = await Knowledge.StartRunAsync();
            _running = true;
            await ShowRunAsync(id);
            // The first detail is shown at once, and later changes arrive through the poll loop.
            PollRun(id);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    // The run executes in the background on the server; poll until it settles
    // so the page does not have to hold one long request open.
    private void PollRun(int id)
    {
        // Cancelling the previous loop first keeps at most one loop updating _run.
        _poll?.Cancel();
        // The loop checks its own local source, so replacing _poll later does not affect a loop
        // that is already running.
        var cts = _poll = new CancellationTokenSource();
        // The task is not awaited; it runs until the run settles or the source is cancelled.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // Each pass waits two seconds before reading. A run that finishes about five
                    // seconds in is seen on the third read, near the six-second mark.
                    await Task.Delay(TimeSpan.FromSeconds(2), cts.Token);
                    try
                    {
                        // Every read replaces the shown detail, so the counts update while the run
                        // is in progress.
                        var detail = await Knowledge.RunAsync(id);
                        _run = detail;
                        // Once the status leaves "running", the run list and the cases, with their
                        // last-run badges, are reloaded once and the loop ends. If those reloads
                        // fail, the next pass repeats this branch.
                        if (detail.Run.Status != "running")
                        {
                            _running = false;
                            _runs = await Knowledge.RunsAsync();
                            _cases = await Knowledge.CasesAsync();
                            // InvokeAsync runs StateHasChanged on the component's dispatcher,
                            // since this code runs on a pool thread.
                            await InvokeAsync(StateHasChanged);
                            return;
                        }
                        await InvokeAsync(StateHasChanged);
                    }
                    catch
                    {
                        // A dropped poll is not a failed run; the next one retries.
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Navigated away; leave the run to finish on its own.
            }
        });
    }

    /// <summary>
    /// On failure the previously shown run stays on screen and only the error banner changes.
    /// </summary>
    private async Task ShowRunAsync(int id)
    {
        try
        {
            _run = await Knowledge.RunAsync(id);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    // ---------- add an answer ----------

    private async Task OpenAddAnswerAsync(int caseId)
    {
        // Opening a form for a case closes any other one and starts with empty answer text.
        _answerFor = caseId;
        _answerText = "";
        // Portals are fetched only once. A failed fetch caches an empty list, which is not null,
        // so it is not retried, and the article target then has no portal to choose.
        if (_portals == null)
        {
            try { _portals = await Api.GetHcPortalsAsync(); }
            catch { _portals = new(); }
            if (_portals.Count > 0) _answerPortal = _portals[0].PortalId;
        }
    }

    private async Task AddAnswerAsync(int caseId)
    {
        // The form closes only on success; on failure it stays open with the typed answer.
        _busy = true;
        _error = null;
        _ok = null;
        try
        {
            // A portal id is sent only for an article; for a snippet it is null.
            await Knowledge.AddAnswerAsync(caseId, _answerText, _answerTarget,
                _answerTarget == "article" ? _answerPortal : null);
            // The message tells the user what happens next for each target, since neither path
            // reruns the tests.
            _ok = _answerTarget == "article"
                ? "A draft article was created in the help center. Publish it there and the bot will answer from it."
                : "Added as a knowledge snippet; the bot answers from it once it is indexed (a few seconds). Run the tests again to check.";
            _answerFor = null;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    /// <summary>
    /// Builds the "Expects" cell. A handoff expectation overrides everything else. Otherwise facts
    /// are split on newlines, empty lines are dropped and at most three are shown: "30
    /// days\n\nrefund|money back" gives "30 days; refund|money back", a fourth fact adds "; ...",
    /// and requiring a citation appends " + cites". With no facts it gives "cites a source" or an
    /// empty string.
    /// </summary>
    private static string Expects(BenchCaseInfo c)
    {
        if (c.ExpectHandoff) return "hands off";
        var facts = (c.ExpectedFacts ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var text = facts.Length == 0 ? "" : string.Join("; ", facts.Take(3)) + (facts.Length > 3 ? "; ..." : "");
        return c.RequireCitation ? (text.Length > 0 ? text + " + cites" : "cites a source") : text;
    }

    // Citations for a web page carry its address and can be a link; ones for a
    // stored snippet do not have one.
    private static bool IsWebLink(string? url)
        => url != null && (url.StartsWith("https://") || url.StartsWith("http://"));

    /// <summary>
    /// Whitespace-only or null input gives null, and anything else is trimmed: "  /pricing "
    /// becomes "/pricing".
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// A playground exchange: the trimmed question as sent and the answer the server returned for
    /// it.
    /// </summary>
    private sealed record Turn(string Question, BenchAnswerInfo Answer);
}
