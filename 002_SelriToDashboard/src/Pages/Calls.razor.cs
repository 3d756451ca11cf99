/*
 * Renders the voice calls page: a period picker, call totals, a browser softphone card, a
 * click-to-call form and a table of recent calls. Data comes from ApiClient into _config, _report
 * and _calls through LoadAsync. LoadAsync runs on first load, on a period change, on Refresh,
 * after a click-to-call and when the softphone reports a call ended or missed. The softphone runs
 * in script under SelriToSoftphone: StartPhoneAsync hands it a token and a DotNetObjectReference,
 * and the script calls back into OnSoftphoneEvent, which moves _phoneState through off, starting,
 * ready, ringing and in-call. Buttons read _busy, _phoneState and the form fields to decide
 * whether they are enabled, and DisposeAsync switches a running phone off and releases the
 * reference.
 */
using System.Text.Json;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

[Route("/calls")]
[Authorize]
public class Calls : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Voice settings from the API; null until a load succeeds. Its Inboxes count decides between
    /// the no-inbox notice and the softphone and click-to-call cards.
    /// </summary>
    private SelriTo.Dashboard.Models.VoiceConfigInfo? _config;
    /// <summary>
    /// Totals for the chosen period; null hides the stat row. It keeps its previous value if a
    /// later fetch fails.
    /// </summary>
    private SelriTo.Dashboard.Models.VoiceReportInfo? _report;
    /// <summary>
    /// Calls in the chosen period; null renders "Loading...". A failed load turns a still-null list
    /// into an empty one, so the table stops showing Loading.
    /// </summary>
    private List<SelriTo.Dashboard.Models.VoiceCallInfo>? _calls;
    /// <summary>
    /// Shown in the red alert. It is cleared when a load, a phone start or either kind of call
    /// begins, and set by failures and by the softphone "error" event.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Green alert text, set only after a successful click-to-call and cleared only when the next
    /// one starts, so it survives reloads.
    /// </summary>
    private string? _status;
    /// <summary>
    /// True while starting or stopping the phone or placing a click-to-call; it disables the
    /// buttons that could start overlapping requests.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Days sent to both the report and the call list endpoints; the select offers 1, 7, 30 or 90.
    /// </summary>
    private int _days = 30;
    /// <summary>
    /// Inbox chosen in the From select. 0 means none chosen: LoadAsync then picks the first inbox,
    /// and CallViaPhoneAsync sends null.
    /// </summary>
    private int _inboxId;
    /// <summary>
    /// Customer number, seeded from ?to= and trimmed before dialing; blank or whitespace disables
    /// both call buttons.
    /// </summary>
    private string _to = "";
    /// <summary>
    /// Agent's own number for "Call via my phone"; blank disables that button.
    /// </summary>
    private string _agentPhone = "";

    // Softphone state ("off" | "starting" | "ready" | "ringing" | "in-call") and the call in hand.
    private string _phoneState = "off";
    /// <summary>
    /// Caller shown in the incoming alert; null hides the alert. It is set by the "incoming" event
    /// and cleared on accept, end, miss or stop.
    /// </summary>
    private string? _incoming;
    /// <summary>
    /// Call id read from the "incoming" event detail and reported to the API when the call is
    /// accepted; cleared when the call ends or is missed.
    /// </summary>
    private string? _incomingCallSid;
    /// <summary>
    /// Mirrors the last value sent to SelriToSoftphone.mute; reset to false when a call ends or is
    /// missed.
    /// </summary>
    private bool _muted;
    /// <summary>
    /// Created on the first start and then reused, so the script always calls back into this same
    /// instance; DisposeAsync releases it.
    /// </summary>
    private DotNetObjectReference<Calls>? _ref;

    /// <summary>
    /// Read only in OnInitializedAsync to prefill the customer number.
    /// </summary>
    [SupplyParameterFromQuery(Name = "to")]
    public string? ToQuery { get; set; }
    /// <summary>
    /// Passed unchanged, possibly null, to both dial paths: the browser call and ClickToCallAsync.
    /// </summary>
    [SupplyParameterFromQuery(Name = "session")]
    public int? SessionQuery { get; set; }

    /// <summary>
    /// Auth supplies the bearer token that PlayAsync hands to the script with the recording URL.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// Hand-written render tree. Each call site has its own fixed sequence number, so the diff can
    /// match elements between renders; keep them constant and unique when editing. Loop bodies
    /// reuse the same numbers for every item, which the renderer allows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Calls - SelriTo")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "h3");
        builder.AddContent(8, "Calls ");
        builder.OpenComponent<PlanBadge>(9);
        builder.AddComponentParameter(10, "Feature", "voice");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex gap-2 align-items-center");
        builder.OpenElement(14, "select");
        builder.AddAttribute(15, "class", "form-select form-select-sm");
        builder.AddAttribute(16, "style", "width: auto;");
        builder.AddAttribute(17, "aria-label", "Period");
        // Two-way binding by hand: FormatValue writes the current value, and the binder parses the
        // chosen option back to an int. It sets _days and then reloads, and
        // SetUpdatesAttributeName marks "value" as the attribute this event updates.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(_days));
        builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this,
            (Func<int, Task>)(async value => { _days = value; await LoadAsync(); }), _days));
        builder.SetUpdatesAttributeName("value");
        // Option values are strings that the binder parses into _days; for example, choosing "7
        // days" sets _days to 7 and reloads the totals and the list for 7 days.
        foreach (var (value, label) in new[] { ("1", "Today"), ("7", "7 days"), ("30", "30 days"), ("90", "90 days") })
        {
            builder.OpenElement(20, "option");
            builder.AddAttribute(21, "value", value);
            builder.AddContent(22, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-sm btn-outline-secondary");
        // Reloads config, totals and calls in that order.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddContent(39, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<PlanLockedPanel>(41);
        builder.AddComponentParameter(42, "Feature", "voice");
        builder.AddComponentParameter(43, "Detail",
            "Calls to your number are still filed on their conversations and go to voicemail; ringing agents and calling out are off.");
        builder.CloseComponent();

        // The error and success alerts are independent and can both show at once.
        if (_error != null)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "alert alert-danger");
            builder.AddAttribute(46, "role", "alert");
            builder.AddContent(47, _error);
            builder.CloseElement();
        }
        if (_status != null)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "alert alert-success");
            builder.AddAttribute(50, "role", "status");
            builder.AddContent(51, _status);
            builder.CloseElement();
        }
        // Shown only once the config has loaded with no inboxes; while the config is null neither
        // this notice nor the cards appear.
        if (_config != null && _config.Inboxes.Count == 0)
        {
            builder.AddMarkupContent(52, "<div class=\"alert alert-info\">\r\n        No voice inbox yet. Add a <strong>Voice (Twilio)</strong> inbox on the <a href=\"inboxes\">Inboxes</a> page with your Twilio number;\r\n        calls to it then ring here and appear in Conversations.\r\n    </div>");
        }

        if (_report != null)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "row g-3 mb-3");
            builder.AddAttribute(55, "data-section", "call-report");
            // Answer rate prints "-" when null, otherwise with at most one decimal, e.g. 66.666
            // gives "66.7%" and 50 gives "50%". Average talk time goes through Mmss.
            var stats = new (string Label, string Value, string Css, string Key)[]
            {
                ("Calls", _report.Total.ToString(), "stat-blue", "total"),
                ("Answered", _report.Answered.ToString(), "stat-green", "answered"),
                ("Missed", _report.Missed.ToString(), "stat-rose", "missed"),
                ("Voicemail", _report.Voicemail.ToString(), "stat-amber", "voicemail"),
                ("Avg. talk time", Mmss(_report.AverageAnsweredSeconds), "stat-purple", "avg"),
                ("Answer rate", _report.AnswerRate is { } rate ? $"{rate:0.#}%" : "-", "stat-cyan", "rate"),
            };
            foreach (var (label, value, css, key) in stats)
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "col-6 col-md-4 col-xl-2");
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "stat-card " + css);
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "stat-label");
                builder.AddContent(62, label);
                builder.CloseElement();
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "stat-value");
                builder.AddAttribute(66, "data-stat", key);
                builder.AddContent(67, value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The softphone and click-to-call cards need at least one voice inbox.
        if (_config != null && _config.Inboxes.Count > 0)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "row g-3 mb-3");

            // Softphone card
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "col-lg-5");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "card h-100");
            builder.AddAttribute(74, "data-section", "softphone");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "card-header d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(77, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Softphone</h2>");
            builder.OpenElement(78, "span");
            // The badge is grey only in "off"; starting, ready, ringing and in-call are all green.
            builder.AddAttribute(79, "class", "badge " + (_phoneState == "off" ? "bg-secondary" : "bg-success"));
            builder.AddAttribute(80, "data-softphone-state");
            builder.AddContent(81, PhoneLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "card-body");
            builder.AddAttribute(85, "style", "font-size: .875rem;");
            // If no inbox has Softphone set, only this hint shows, whatever _phoneState holds, so
            // there is no switch-on button.
            if (!_config.Inboxes.Any(i => i.Softphone))
            {
                builder.AddMarkupContent(86, "<p class=\"text-muted mb-2\">The browser softphone needs an API key and a TwiML app on the voice inbox (Inboxes page). Until then use \"Call via my phone\" below, or forward calls to a phone.</p>");
            }
            else if (_phoneState == "off")
            {
                builder.OpenElement(87, "p");
                builder.AddAttribute(88, "class", "text-muted mb-2");
                builder.AddContent(89, "Switch on to have incoming calls to ");
                // Lists the numbers of all inboxes, including any without Softphone set.
                builder.AddContent(90, string.Join(", ", _config.Inboxes.Select(i => i.PhoneNumber)));
                builder.AddContent(91, " ring in this browser.");
                builder.CloseElement();
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "btn btn-success btn-sm");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPhoneAsync));
                // Also disabled while the config is Locked.
                builder.AddAttribute(96, "disabled", _busy || _config.Locked);
                builder.AddAttribute(97, "data-softphone-on");
                builder.AddContent(98, "Switch softphone on");
                builder.CloseElement();
            }
            else
            {
                // The incoming alert depends only on _incoming, not on _phoneState.
                if (_incoming != null)
                {
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "alert alert-info py-2 mb-2");
                    builder.AddAttribute(101, "data-incoming");
                    builder.AddMarkupContent(102, "\r\n                                Incoming call from ");
                    builder.OpenElement(103, "strong");
                    builder.AddContent(104, _incoming);
                    builder.CloseElement();
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "mt-1 d-flex gap-2");
                    builder.OpenElement(108, "button");
                    builder.AddAttribute(109, "class", "btn btn-success btn-sm");
                    builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptAsync));
                    builder.AddContent(111, "Answer");
                    builder.CloseElement();
                    builder.OpenElement(113, "button");
                    builder.AddAttribute(114, "class", "btn btn-outline-danger btn-sm");
                    builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RejectAsync));
                    builder.AddContent(116, "Decline");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Hang up and Mute appear only in "in-call"; the mute label reflects _muted.
                if (_phoneState == "in-call")
                {
                    builder.OpenElement(117, "div");
                    builder.AddAttribute(118, "class", "d-flex gap-2 mb-2");
                    builder.OpenElement(119, "button");
                    builder.AddAttribute(120, "class", "btn btn-danger btn-sm");
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HangupAsync));
                    builder.AddContent(122, "Hang up");
                    builder.CloseElement();
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "class", "btn btn-outline-secondary btn-sm");
                    builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMuteAsync));
                    builder.AddContent(127, _muted ? "Unmute" : "Mute");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(128, "button");
                builder.AddAttribute(129, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopPhoneAsync));
                // Switching off is blocked only while busy, not by Locked.
                builder.AddAttribute(131, "disabled", _busy);
                builder.AddAttribute(132, "data-softphone-off");
                builder.AddContent(133, "Switch softphone off");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Click-to-call card
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "col-lg-7");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "card h-100");
            builder.AddAttribute(139, "data-section", "click-to-call");
            builder.AddMarkupContent(140, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Call a customer</h2></div>");
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "card-body");
            builder.AddAttribute(143, "style", "font-size: .875rem;");
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "row g-2");

            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "col-md-6");
            builder.AddMarkupContent(148, "<label class=\"form-label mb-1\" for=\"call-to\">Customer's number</label>");
            builder.OpenElement(149, "input");
            builder.AddAttribute(150, "id", "call-to");
            builder.AddAttribute(151, "class", "form-control form-control-sm");
            builder.AddAttribute(152, "placeholder", "+14155550100");
            builder.AddAttribute(153, "value", BindConverter.FormatValue(_to));
            builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _to = value, _to));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "col-md-6");
            builder.AddMarkupContent(158, "<label class=\"form-label mb-1\" for=\"call-inbox\">From</label>");
            builder.OpenElement(159, "select");
            builder.AddAttribute(160, "id", "call-inbox");
            builder.AddAttribute(161, "class", "form-select form-select-sm");
            builder.AddAttribute(162, "value", BindConverter.FormatValue(_inboxId));
            // Option values are InboxIds, so the binder parses the chosen option straight into
            // _inboxId.
            builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _inboxId = value, _inboxId));
            builder.SetUpdatesAttributeName("value");
            foreach (var inbox in _config.Inboxes)
            {
                builder.OpenElement(164, "option");
                builder.AddAttribute(165, "value", inbox.InboxId);
                builder.AddContent(166, inbox.Name);
                builder.AddContent(167, " (");
                builder.AddContent(168, inbox.PhoneNumber);
                builder.AddContent(169, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "col-md-6");
            builder.AddMarkupContent(173, "<label class=\"form-label mb-1\" for=\"call-agent-phone\">My phone (for \"Call via my phone\")</label>");
            builder.OpenElement(174, "input");
            builder.AddAttribute(175, "id", "call-agent-phone");
            builder.AddAttribute(176, "class", "form-control form-control-sm");
            builder.AddAttribute(177, "placeholder", "+447700900123");
            builder.AddAttribute(178, "value", BindConverter.FormatValue(_agentPhone));
            builder.AddAttribute(179, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _agentPhone = value, _agentPhone));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "col-md-6 d-flex align-items-end gap-2 flex-wrap");
            builder.OpenElement(183, "button");
            builder.AddAttribute(184, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CallFromBrowserAsync));
            // Browser dialing needs the phone in exactly "ready", so it is unavailable while
            // starting, ringing or already in a call, and it also needs a non-blank number.
            builder.AddAttribute(186, "disabled", _busy || _phoneState != "ready" || string.IsNullOrWhiteSpace(_to));
            builder.AddAttribute(187, "title", "Needs the softphone switched on");
            builder.AddContent(188, "Call from browser");
            builder.CloseElement();
            builder.OpenElement(190, "button");
            builder.AddAttribute(191, "class", "btn btn-outline-primary btn-sm");
            builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CallViaPhoneAsync));
            // This path does not depend on the softphone: it needs an unlocked config, a customer
            // number and the agent's number.
            builder.AddAttribute(193, "disabled", _busy || _config.Locked || string.IsNullOrWhiteSpace(_to) || string.IsNullOrWhiteSpace(_agentPhone));
            builder.AddAttribute(194, "data-call-via-phone");
            builder.AddContent(195, "Call via my phone");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(197, "<div class=\"text-muted mt-2\" style=\"font-size: .78rem;\">\"Call via my phone\" rings your phone first, then connects the customer; they see the inbox's number.</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "card");
        builder.AddAttribute(200, "data-section", "call-list");
        builder.AddMarkupContent(201, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Recent calls</h2></div>");
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "card-body p-0");
        // null means the first load has not finished; an empty list means it finished with no
        // calls in the period.
        if (_calls == null)
        {
            builder.AddMarkupContent(204, "<p class=\"text-muted p-3 mb-0\">Loading...</p>");
        }
        else if (_calls.Count == 0)
        {
            builder.AddMarkupContent(205, "<p class=\"text-muted p-3 mb-0\">No calls in this period.</p>");
        }
        else
        {
            builder.OpenElement(206, "table");
            builder.AddAttribute(207, "class", "table table-hover mb-0");
            builder.AddAttribute(208, "style", "font-size: .85rem;");
            builder.AddMarkupContent(209, "<thead><tr><th>When</th><th></th><th>Caller / callee</th><th>Status</th><th>Agent</th><th>Duration</th><th>Voicemail</th><th></th></tr></thead>");
            builder.OpenElement(210, "tbody");
            foreach (var c in _calls)
            {
                builder.OpenElement(211, "tr");
                // Each row is tagged with its CallSid.
                builder.AddAttribute(212, "data-call", c.CallSid);

                builder.OpenElement(213, "td");
                builder.AddAttribute(214, "style", "white-space: nowrap;");
                // StartedAt is shown in local time using the current culture's short date and time
                // pattern "g".
                builder.AddContent(215, c.StartedAt.ToLocalTime().ToString("g"));
                builder.CloseElement();

                builder.OpenElement(217, "td");
                builder.AddAttribute(218, "title", c.Direction);
                // Any direction other than "inbound" is shown as Out.
                builder.AddContent(219, c.Direction == "inbound" ? "In" : "Out");
                builder.CloseElement();

                builder.OpenElement(221, "td");
                // Shows the other party: the caller for inbound calls, the dialed number
                // otherwise.
                builder.AddContent(222, c.Direction == "inbound" ? c.FromNumber : c.ToNumber);
                builder.CloseElement();

                builder.OpenElement(224, "td");
                builder.OpenElement(225, "span");
                builder.AddAttribute(226, "class", "badge " + StatusClass(c.Status));
                builder.AddContent(227, c.Status);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(229, "td");
                builder.AddContent(230, c.AgentUserId ?? "-");
                builder.CloseElement();

                builder.OpenElement(232, "td");
                builder.AddContent(233, Mmss(c.DurationSeconds));
                builder.CloseElement();

                builder.OpenElement(235, "td");
                builder.AddAttribute(236, "style", "max-width: 320px;");
                if (c.HasRecording)
                {
                    builder.OpenElement(237, "button");
                    builder.AddAttribute(238, "class", "btn btn-link btn-sm p-0");
                    // The lambda captures this iteration's call, so each Play button plays its own
                    // recording.
                    builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlayAsync(c)));
                    builder.AddContent(240, "Play (");
                    builder.AddContent(241, Mmss(c.RecordingSeconds));
                    builder.AddContent(242, ")");
                    builder.CloseElement();
                    builder.OpenElement(244, "audio");
                    // Rendered empty; PlayAsync passes this same vm-{VoiceCallId} id to the script
                    // so it targets this element.
                    builder.AddAttribute(245, "id", $"vm-{c.VoiceCallId}");
                    builder.AddAttribute(246, "controls");
                    builder.AddAttribute(247, "style", "height: 28px; max-width: 220px; display: block;");
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(c.TranscriptionText))
                {
                    builder.OpenElement(248, "div");
                    builder.AddAttribute(249, "class", "text-muted");
                    builder.AddAttribute(250, "style", "font-size: .78rem; white-space: pre-wrap;");
                    builder.AddContent(251, "\"");
                    builder.AddContent(252, c.TranscriptionText);
                    builder.AddContent(253, "\"");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(255, "td");
                // The Conversation link appears only when the call has a session id.
                if (c.SessionId is int sessionId)
                {
                    builder.OpenElement(256, "a");
                    builder.AddAttribute(257, "href", $"sessions?open={sessionId}");
                    builder.AddContent(258, "Conversation");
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

    protected override async Task OnInitializedAsync()
    {
        // Runs once per component instance, so a later ?to= change on the same instance does not
        // refill the field.
        _to = ToQuery ?? "";
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Cleared first, so a successful reload removes an earlier error.
        _error = null;
        try
        {
            // The calls run in sequence. If the config call fails, the report and calls are not
            // fetched, and all three fields keep their old values.
            _config = await Api.GetVoiceConfigAsync();
            // A default is picked only while nothing is chosen, so the agent's choice survives
            // reloads.
            if (_inboxId == 0 && _config.Inboxes.Count > 0)
                _inboxId = _config.Inboxes[0].InboxId;

            _report = await Api.GetVoiceReportAsync(_days);
            _calls = await Api.GetVoiceCallsAsync(_days);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            // Only replaces a null list; calls from an earlier successful load stay visible.
            _calls ??= [];
        }
    }

    // --- Softphone (needs the agent's JWT to register, and the official SDK script). ---

    private string PhoneLabel => _phoneState switch
    {
        "starting" => "Connecting...",
        "ready" => "On - waiting for calls",
        "ringing" => "Ringing",
        "in-call" => "In a call",
        _ => "Off",
    };

    /// <summary>
    /// Sets "starting" and waits for the script: the state becomes "ready" only when
    /// OnSoftphoneEvent receives "ready".
    /// </summary>
    private async Task StartPhoneAsync()
    {
        _busy = true;
        _error = null;
        _phoneState = "starting";
        try
        {
            // Asks for a token for the first inbox with Softphone set, or null if there is none.
            var token = await Api.GetVoiceTokenAsync(
                _config?.Inboxes.FirstOrDefault(i => i.Softphone)?.InboxId);
            _ref ??= DotNetObjectReference.Create(this);
            // Passes the token, the SDK URL, its integrity value and the callback reference to the
            // script.
            await JS.InvokeVoidAsync("SelriToSoftphone.start", token.Token, _config!.SdkUrl,
                _config.SdkIntegrity, _ref);
        }
        catch (Exception ex)
        {
            _phoneState = "off";
            _error = ex.Message;
            // On failure, the phone goes back to off, and the API is told to stop voice; any error
            // from that is ignored.
            try { await Api.StopVoiceAsync(); } catch { /* already off */ }
        }
        _busy = false;
    }

    /// <summary>
    /// Stops the script first, ignoring errors, then the API; only an API failure is reported. The
    /// state ends "off" either way.
    /// </summary>
    private async Task StopPhoneAsync()
    {
        _busy = true;
        try { await JS.InvokeVoidAsync("SelriToSoftphone.stop"); } catch { /* not started */ }
        try { await Api.StopVoiceAsync(); } catch (Exception ex) { _error = ex.Message; }
        _phoneState = "off";
        _incoming = null;
        _busy = false;
    }

    /// <summary>Called by JS: the SDK's ready / incoming / token / ... events.</summary>
    [JSInvokable]
    public async Task OnSoftphoneEvent(string kind, string detail)
    {
        // Stays default (Undefined) when detail is empty or not JSON, so every Str lookup returns
        // null and its fallback applies.
        JsonElement d = default;
        try
        {
            if (!string.IsNullOrEmpty(detail))
                d = JsonDocument.Parse(detail).RootElement;
        }
        catch { /* not JSON */ }

        // Unknown kinds change nothing but still trigger a re-render below.
        switch (kind)
        {
            case "ready":
                _phoneState = "ready";
                break;
            case "incoming":
                _phoneState = "ringing";
                _incoming = Str(d, "from") ?? "unknown number";
                // The webhook sends "selritoCallSid"; a backend predating that rename sent
                // "sydelioCallSid". Accept either.
                _incomingCallSid = Str(d, "selritoCallSid") ?? Str(d, "sydelioCallSid");
                break;
            // Reports the accept to the API only when the incoming event carried a call id;
            // failures are ignored.
            case "accepted":
                _phoneState = "in-call";
                _incoming = null;
                if (_incomingCallSid != null)
                {
                    try { await Api.VoiceCallAcceptedAsync(_incomingCallSid); } catch { /* best effort */ }
                }
                break;
            // Returns to "ready", not "off", so the phone keeps waiting for the next call, and
            // then reloads totals and the list.
            case "ended":
            case "missed":
                _phoneState = "ready";
                _incoming = null;
                _incomingCallSid = null;
                _muted = false;
                await LoadAsync(); // the ledger now has the final status
                break;
            // Fetches a new token with no inbox id and passes it to updateToken; a failure is
            // ignored until the script asks again.
            case "token":
                try
                {
                    var token = await Api.GetVoiceTokenAsync(null);
                    await JS.InvokeVoidAsync("SelriToSoftphone.updateToken", token.Token);
                }
                catch { /* next refresh retries */ }
                break;
            case "error":
                _error = "Softphone: " + (Str(d, "message") ?? "error");
                break;
        }
        // Needed because the call comes from script, not from a Blazor event handler, so the
        // component would not otherwise re-render.
        StateHasChanged();
    }

    /// <summary>
    /// Accept, Decline and Hang up only forward to the script; the resulting state arrives later as
    /// "accepted", "ended" or "missed" events.
    /// </summary>
    private async Task AcceptAsync() => await JS.InvokeVoidAsync("SelriToSoftphone.accept");
    private async Task RejectAsync() => await JS.InvokeVoidAsync("SelriToSoftphone.reject");
    private async Task HangupAsync() => await JS.InvokeVoidAsync("SelriToSoftphone.hangup");

    /// <summary>
    /// Flips the local flag first, then sends the new value, so the label and the script agree
    /// after the call.
    /// </summary>
    private async Task ToggleMuteAsync()
    {
        _muted = !_muted;
        await JS.InvokeVoidAsync("SelriToSoftphone.mute", _muted);
    }

    /// <summary>Dial out from the browser (agent to customer) via the TwiML app.</summary>
    private async Task CallFromBrowserAsync()
    {
        _error = null;
        try
        {
            // The state is set to "in-call" as soon as the script call returns, without waiting
            // for an event; it goes back to "ready" on "ended" or "missed".
            await JS.InvokeVoidAsync("SelriToSoftphone.call", _to.Trim(), SessionQuery);
            _phoneState = "in-call";
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>Rings the agent's phone first, then connects the customer, who sees the
    /// inbox's number.</summary>
    private async Task CallViaPhoneAsync()
    {
        _busy = true;
        _error = null;
        _status = null;
        try
        {
            // An unchosen inbox (0) is sent as null.
            await Api.ClickToCallAsync(_to.Trim(), _agentPhone.Trim(),
                _inboxId == 0 ? null : _inboxId, SessionQuery);
            _status = $"Calling: Twilio rings {_agentPhone} first, then {_to}.";
            // Reloads so the new call can appear in the totals and the list.
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        _busy = false;
    }

    private async Task PlayAsync(SelriTo.Dashboard.Models.VoiceCallInfo c)
    {
        try
        {
            // Sends the recording URL, the current bearer token and the id of the row's audio
            // element to the script.
            await JS.InvokeVoidAsync("SelriToSoftphone.playRecording",
                $"/api/v1/voice/calls/{c.VoiceCallId}/recording", Auth.Token, $"vm-{c.VoiceCallId}");
        }
        catch (Exception ex)
        {
            _error = "Could not play the voicemail: " + ex.Message;
        }
    }

    /// <summary>
    /// Stops the script and the API only if the phone is not off, ignoring both errors, then
    /// releases the callback reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_phoneState != "off")
        {
            try { await JS.InvokeVoidAsync("SelriToSoftphone.stop"); } catch { }
            try { await Api.StopVoiceAsync(); } catch { }
        }
        _ref?.Dispose();
    }

    /// <summary>
    /// Returns a value only when d is an object with a string property of that name. A default
    /// element, a missing property or a non-string value gives null; for example, {"from": 123}
    /// gives null, so the caller shows "unknown number".
    /// </summary>
    private static string? Str(JsonElement d, string name)
    {
        return d.ValueKind == JsonValueKind.Object
            && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
    }

    /// <summary>
    /// Truncates to whole seconds and does not roll minutes into hours: 125.7 gives "2:05", 3725
    /// gives "62:05", and null gives "-".
    /// </summary>
    private static string Mmss(double? seconds)
        => seconds is { } s ? $"{(int)s / 60}:{(int)s % 60:00}" : "-";

    /// <summary>
    /// Converts an int to double? and formats it the same way, e.g. 90 gives "1:30".
    /// </summary>
    private static string Mmss(int? seconds)
        => Mmss(seconds is { } s ? s : (double?)null);

    /// <summary>
    /// Maps a call status to badge colours; any status not listed gets grey.
    /// </summary>
    private static string StatusClass(string status) => status switch
    {
        "answered" or "completed" => "bg-success",
        "missed" => "bg-danger",
        "voicemail" => "bg-warning text-dark",
        "ringing" => "bg-info text-dark",
        _ => "bg-secondary",
    };
}
