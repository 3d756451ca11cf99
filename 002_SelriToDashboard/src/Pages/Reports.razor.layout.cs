/*
 * Builds the reports page's render tree by hand. BuildRenderTree emits the header with the UTC
 * date range, the Apply and Export buttons, the tab bar and the error and truncation alerts. It
 * then picks one Render method from the current tab and whichever report field LoadAsync filled,
 * and ends with the report e-mails panel and a style block. Each Render method turns one report
 * model into hero tiles, HorizontalBars rows and StackedBars days, linking figures to the sessions
 * list through ListLink, AgentLink, DepartmentLink and GroupLink. The style block defines the
 * --rv-* colours that chart fills and legend swatches read, so its names and the series keys must
 * agree, and input changes only set fields until a button or tab calls LoadAsync.
 */
using System.Globalization;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>The page's markup: the range and tab bar, the current tab's report, the report e-mails panel and the
/// page's styles.</summary>
public partial class Reports
{
    /// <summary>
    /// Sequence numbers are fixed per call site; inside loops the same numbers repeat for each
    /// item. Each Render method keeps its own range, so the branches chosen below never share a
    /// number with each other or with this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab's title; its text goes in as the ChildContent fragment.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Reports - SelriTo Admin")));
        builder.CloseComponent();

        // The header row holds the range inputs and the two buttons; the h1 is static markup.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h1 class=\"h3\">Reports</h1>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex flex-wrap gap-2 align-items-end");
        builder.OpenElement(9, "div");
        builder.AddMarkupContent(10, "<label class=\"form-label mb-0\" for=\"r-from\" style=\"font-size: .75rem;\">From</label>");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "id", "r-from");
        builder.AddAttribute(13, "type", "date");
        builder.AddAttribute(14, "class", "form-control form-control-sm");
        // A date input needs yyyy-MM-dd in its value attribute; the binder parses the picked date
        // back with the same format and only writes _from. The report is not re-read until Apply
        // or another LoadAsync call, so changing a date alone leaves the old figures on screen.
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _from = value, _from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // SetUpdatesAttributeName tells the renderer that this onchange updates value, so the
        // rendered value and the field stay in step after the browser changes it.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(18, "div");
        // The label says UTC days because the range fields start from DateTime.UtcNow.Date and
        // Query sends them as plain dates.
        builder.AddMarkupContent(19, "<label class=\"form-label mb-0\" for=\"r-to\" style=\"font-size: .75rem;\">To (UTC days)</label>");
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "id", "r-to");
        builder.AddAttribute(22, "type", "date");
        builder.AddAttribute(23, "class", "form-control form-control-sm");
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Same two-way binding as the first input, writing _to; nothing checks that _to is not
        // before _from.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _to = value, _to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(29, "id", "r-apply");
        // Apply runs LoadAsync for the current tab with the current range; on the live tab it just
        // re-reads the snapshot, which takes no range. Because the callback is created with this
        // component as receiver, Blazor re-renders when the handler starts awaiting and again when
        // it finishes, which is how _busy and the new report reach the screen without LoadAsync
        // calling StateHasChanged itself.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        // _busy is set by LoadAsync and ExportAsync, so both buttons are greyed out while a load
        // or an export runs.
        builder.AddAttribute(31, "disabled", _busy);
        builder.AddContent(32, "Apply");
        builder.CloseElement();
        // Export is left off the live tab: Query builds the range-report URL from the tab key, and
        // ExportAsync would request it with format=csv.
        if (_tab != "live")
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(35, "id", "r-csv");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
            builder.AddAttribute(37, "disabled", _busy);
            builder.AddContent(38, "Export CSV");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The tab bar is drawn in Tabs order; the active class marks the button whose key equals
        // _tab.
        builder.OpenElement(40, "ul");
        builder.AddAttribute(41, "class", "nav nav-tabs mb-3");
        foreach (var (key, label) in Tabs)
        {
            builder.OpenElement(42, "li");
            builder.AddAttribute(43, "class", "nav-item");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "nav-link " + (_tab == key ? "active" : ""));
            builder.AddAttribute(46, "id", "rtab-" + key);
            // Clicking calls SwitchAsync, which sets _tab, loads and starts or stops the live
            // poll; it does not change the ?tab= query, so OnParametersSetAsync plays no part.
            // Each iteration's key is captured by its own lambda.
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchAsync(key)));
            builder.AddContent(48, label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // _error holds the message of the last exception caught by LoadAsync or ExportAsync.
        if (_error is not null)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "alert alert-danger");
            builder.AddAttribute(51, "role", "alert");
            builder.AddContent(52, _error);
            builder.CloseElement();
        }
        // _truncated is taken from the report's Meta.Truncated and set to false on the live tab,
        // so the warning concerns the range tabs.
        if (_truncated)
            builder.AddMarkupContent(53, "<div class=\"alert alert-warning py-2\">This range has more conversations than one report reads; the oldest are left out. Choose a shorter range.</div>");

        // The report-viz wrapper is where the --rv-* variables are declared; every chart and
        // legend must render inside it to resolve its colours.
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "report-viz");
        // LoadAsync clears every report field before reading, except _live while on the live tab,
        // so "Loading..." shows on range-tab loads and the first load, while a live refresh keeps
        // the old tiles on screen. The 402 lock check on the AI tab comes before the _ai check,
        // and any other tab falls through to the group report, which serves labels, departments,
        // teams, sites, inboxes and agents. After a failed load all fields are null and only the
        // error alert shows.
        if (_busy && _conv is null && _group is null && _bot is null && _live is null && _sla is null && _ai is null)
            builder.AddMarkupContent(56, "<p class=\"text-muted\">Loading...</p>");
        else if (_tab == "live" && _live is not null)
            RenderLive(builder, _live);
        else if (_tab == "sla" && _sla is not null)
            RenderSla(builder, _sla);
        else if (_tab == "conversations" && _conv is not null)
            RenderConversations(builder, _conv);
        else if (_tab == "bot" && _bot is not null)
            RenderBot(builder, _bot);
        else if (_tab == "ai" && _aiLocked)
        {
            // Shown when the AI report answered 402; the detail points to the Bot tab, which loads
            // its own report.
            builder.OpenComponent<PlanLockedPanel>(422);
            builder.AddComponentParameter(423, "Feature", "ai_assistant");
            builder.AddComponentParameter(424, "Detail", "The Bot tab still counts conversations the assistant handled and handed off.");
            builder.CloseComponent();
        }
        else if (_tab == "ai" && _ai is not null)
            RenderAi(builder, _ai);
        else if (_group is not null)
            RenderGroup(builder, _group);
        builder.CloseElement();

        // The report e-mails panel takes no parameters and appears under every tab, loading or
        // not.
        builder.OpenComponent<ReportEmailsPanel>(664);
        builder.CloseComponent();

        // The colour variables are named after conversation statuses, and StackedBars fills with
        // var(--rv-<series>), so the bot and AI charts pass status keys only to borrow these
        // colours. A new series key needs a new variable here, or its segments get no fill. The
        // rules are scoped to .report-viz and the rv-* classes that the drawing methods emit.
        builder.AddMarkupContent(666, "<style>\n"
            + "    .report-viz {\n"
            + "        --rv-open: #2a78d6;\n"
            + "        --rv-pending: #eb6834;\n"
            + "        --rv-snoozed: #1baf7a;\n"
            + "        --rv-resolved: #eda100;\n"
            + "        --rv-bar: #404040;\n"
            + "        --rv-grid: #e5e7eb;\n"
            + "        --rv-text: #52514e;\n"
            + "    }\n"
            + "    .rv-hero { font-family: var(--font-display); font-size: 2rem; font-weight: 400; letter-spacing: -.03em; line-height: 1.15; color: #0d0d0d; }\n"
            + "    .rv-muted { color: var(--rv-text); font-size: .8rem; }\n"
            + "    .rv-legend { font-size: .8rem; color: var(--rv-text); }\n"
            + "    .rv-swatch { display: inline-block; width: 10px; height: 10px; border-radius: 2px; margin-right: 4px; vertical-align: -1px; }\n"
            + "    /* The name column is capped at a third of the card: at 16rem it took the\n"
            + "       whole width of a phone and the bars shrank to slivers. */\n"
            + "    .rv-hbar { display: grid; grid-template-columns: minmax(5rem, min(16rem, 35%)) 1fr minmax(2rem, auto); gap: 6px 10px; align-items: center; font-size: .85rem; }\n"
            + "    .rv-hbar .rv-track { height: 14px; }\n"
            + "    .rv-hbar .rv-fill { height: 14px; background: var(--rv-bar); border-radius: 0 4px 4px 0; min-width: 2px; }\n"
            + "    .rv-hbar .rv-name { overflow: hidden; text-overflow: ellipsis; white-space: nowrap; color: #0b0b0b; }\n"
            + "    .rv-hbar .rv-value { text-align: right; color: var(--rv-text); }\n"
            + "    .report-viz svg rect.rv-seg:hover { opacity: .8; }\n"
            + "    .report-viz svg rect.rv-seg.rv-click { cursor: pointer; }\n"
            + "    .rv-legend-link { color: inherit; text-decoration: none; }\n"
            + "    .rv-legend-link:hover { text-decoration: underline; }\n"
            + "    /* A 24px-tall target (WCAG 2.5.8): the rows sit 6px apart. */\n"
            + "    .rv-hbar a.rv-name { color: #0d0d0d; display: block; min-height: 24px; line-height: 24px; }\n"
            + "    .rv-tile { display: block; color: inherit; text-decoration: none; }\n"
            + "    .rv-tile:hover .card { border-color: #0d0d0d; }\n"
            + "</style>");
    }

    /// <summary>
    /// The live tab: a caption with the snapshot time and a manual refresh, eight link tiles, then
    /// status bars, the online agents table and, when there is any, the per-assignee workload.
    /// </summary>
    private void RenderLive(RenderTreeBuilder builder, LiveOverview live)
    {
        // The "resolved today" link filters the list to the current UTC day, matching the UTC days
        // the range inputs use; the tile and the bar below share it.
        var resolvedToday = $"sessions?status=resolved&from={DateTime.UtcNow:yyyy-MM-dd}&to={DateTime.UtcNow:yyyy-MM-dd}";

        // The caption row puts the explanatory text on the left and the Refresh button on the
        // right.
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.AddAttribute(59, "style", "font-size: .8rem;");
        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "text-muted");
        builder.AddAttribute(62, "data-live-updated");
        builder.AddContent(63, "The inbox right now - refreshes every ");
        builder.AddContent(64, LiveRefreshSeconds);
        builder.AddContent(65, " seconds (last ");
        // The time is the server's At value, shown in local time with the culture's long time
        // pattern; each pass of the live loop replaces _live and re-renders, so it moves about
        // every 15 seconds.
        builder.AddContent(66, live.At.ToLocalTime().ToString("T"));
        builder.AddContent(67, "). Click a figure to open those conversations.");
        builder.CloseElement();
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "btn btn-sm btn-outline-secondary");
        // Refresh now runs LoadAsync, which keeps _live on this tab so the tiles stay until the
        // new snapshot lands; it does not restart the background poll, which keeps its own
        // schedule.
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(72, "disabled", _busy);
        builder.AddContent(73, "Refresh now");
        builder.CloseElement();
        builder.CloseElement();

        // The tiles sit two to a row on narrow screens and four on medium and up, through the
        // col-6 col-md-3 class LiveTile sets.
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "row g-3 mb-3");
        builder.AddAttribute(77, "id", "live-tiles");
        // Each tile is a link card built by LiveTile; two tiles lead to the live-chat page, the
        // rest to the sessions list with a status or assignee filter, and "Waiting on a reply"
        // lists open conversations oldest first.
        builder.AddContent(78, LiveTile("Open", live.Open, "sessions?status=open", "live-open"));
        builder.AddContent(80, LiveTile("Unassigned", live.Unassigned, "sessions?status=open&assignee=unassigned", "live-unassigned"));
        builder.AddContent(82, LiveTile("Waiting on a reply", live.AwaitingReply, "sessions?status=open&sort=oldest", "live-awaiting"));
        builder.AddContent(84, LiveTile("Visitors in the queue", live.WaitingVisitors, "live-chat", "live-queue"));
        builder.AddContent(86, LiveTile("Pending", live.Pending, "sessions?status=pending", "live-pending"));
        builder.AddContent(88, LiveTile("Snoozed", live.Snoozed, "sessions?status=snoozed", "live-snoozed"));
        builder.AddContent(90, LiveTile("Resolved today", live.ResolvedToday, resolvedToday, "live-resolved"));
        builder.AddContent(92, LiveTile("Live web chats", live.LiveChats, "live-chat", "live-chats"));
        builder.CloseElement();

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "row g-3");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "col-md-6");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "card mb-3");
        builder.AddMarkupContent(100, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Conversations per status</h2></div>");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "card-body");
        // The same four counts as bars, scaled against the largest of them; e.g. 40 open, 10
        // pending, 0 snoozed and 20 resolved give fills of 100%, 25%, 0% and 50%.
        builder.AddContent(103, HorizontalBars(new List<(string Name, double Value, string Label, string? Link)>
        {
            ("Open", live.Open, live.Open.ToString(), "sessions?status=open"),
            ("Pending", live.Pending, live.Pending.ToString(), "sessions?status=pending"),
            ("Snoozed", live.Snoozed, live.Snoozed.ToString(), "sessions?status=snoozed"),
            ("Resolved today", live.ResolvedToday, live.ResolvedToday.ToString(), resolvedToday)
        }));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The right-hand column holds the online agents card and, below it, the workload card.
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "col-md-6");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "card mb-3");
        builder.AddAttribute(109, "data-section", "online-agents");
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "card-header");
        builder.OpenElement(112, "h2");
        builder.AddAttribute(113, "class", "h5 mb-0");
        builder.AddAttribute(114, "style", "font-size: 1rem;");
        builder.AddContent(115, "Agents online (");
        // The heading shows how many agents the snapshot lists, including those whose status is
        // not ONLINE.
        builder.AddContent(116, live.OnlineAgents.Count);
        builder.AddContent(117, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "card-body p-0");
        // An empty list gets a single line of text instead of an empty table.
        if (live.OnlineAgents.Count == 0)
            builder.AddMarkupContent(121, "<p class=\"text-muted p-3 mb-0\">Nobody is online.</p>");
        else
        {
            builder.OpenElement(122, "table");
            builder.AddAttribute(123, "class", "table table-sm mb-0");
            builder.AddMarkupContent(124, "<thead><tr><th>Agent</th><th>Status</th><th class=\"text-end\">Open + pending</th></tr></thead>");
            builder.OpenElement(125, "tbody");
            foreach (var agent in live.OnlineAgents)
            {
                builder.OpenElement(126, "tr");
                builder.OpenElement(127, "td");
                builder.AddContent(128, agent.Name);
                builder.AddContent(129, " ");
                builder.OpenElement(130, "span");
                builder.AddAttribute(131, "class", "text-muted");
                builder.AddAttribute(132, "style", "font-size: .75rem;");
                builder.AddContent(133, agent.Login);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(135, "td");
                builder.OpenElement(136, "span");
                // Only the exact upper-case status ONLINE gets the green badge; any other status
                // is grey, and the text is shown lower-cased.
                builder.AddAttribute(137, "class", "badge " + (agent.Status == "ONLINE" ? "bg-success" : "bg-secondary"));
                builder.AddContent(138, agent.Status.ToLowerInvariant());
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(140, "td");
                builder.AddAttribute(141, "class", "text-end");
                builder.OpenElement(142, "a");
                // The figure links to that agent's open conversations, with the login escaped for
                // the query string.
                builder.AddAttribute(143, "href", "sessions?status=open&assignee=" + Uri.EscapeDataString(agent.Login));
                builder.AddContent(144, agent.OpenConversations);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The workload card is left out when Workload is empty rather than drawn with no bars.
        if (live.Workload.Count > 0)
        {
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "card mb-3");
            builder.AddMarkupContent(147, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Open and pending by assignee</h2></div>");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "card-body");
            // Each link is cast to string? so the tuple matches the row type HorizontalBars takes;
            // the fill is scaled against the busiest assignee.
            builder.AddContent(150, HorizontalBars(live.Workload
                .Select(w => (w.Name, (double)w.Conversations, w.Conversations.ToString(), (string?)("sessions?status=open&assignee=" + Uri.EscapeDataString(w.Login))))
                .ToList()));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Two cards: first-response figures under a Free badge, and policy breaches under the
    /// advanced_sla plan badge.
    /// </summary>
    private void RenderSla(RenderTreeBuilder builder, SlaReportResult sla)
    {
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "card mb-3");
        builder.AddAttribute(153, "data-section", "sla-first-response");
        builder.AddMarkupContent(154, "<div class=\"card-header d-flex justify-content-between align-items-center\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">First response</h2>\n            <span class=\"badge bg-light text-dark border\">Free</span></div>");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "card-body");
        // With first-response SLA switched off, the server's message is shown in place of any
        // figures.
        if (!sla.FirstResponse.Enabled)
        {
            builder.OpenElement(157, "p");
            builder.AddAttribute(158, "class", "text-muted mb-0");
            builder.AddContent(159, sla.FirstResponse.Message);
            builder.CloseElement();
        }
        else
        {
            // total carries the summed attainment, met and missed counts used by the four tiles.
            var total = sla.FirstResponse.Total;
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "row g-3 mb-3");
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "col-6 col-md-3");
            builder.AddMarkupContent(164, "<div class=\"rv-muted\">Target</div>");
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "rv-hero");
            builder.AddContent(167, sla.FirstResponse.TargetMinutes);
            builder.AddContent(168, " min");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "col-6 col-md-3");
            builder.AddMarkupContent(172, "<div class=\"rv-muted\">Attainment</div>");
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "rv-hero");
            builder.AddAttribute(175, "data-sla-attainment");
            // Attainment shows at most one decimal, e.g. 92.46 → "92.5".
            builder.AddContent(176, total.AttainmentPercent?.ToString("0.#") ?? "-");
            builder.AddContent(177, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "col-6 col-md-3");
            builder.AddMarkupContent(181, "<div class=\"rv-muted\">Met</div>");
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "rv-hero");
            builder.AddContent(184, total.Met);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "col-6 col-md-3");
            builder.AddMarkupContent(188, "<div class=\"rv-muted\">Missed</div>");
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "rv-hero");
            builder.AddAttribute(191, "data-sla-missed");
            builder.AddContent(192, total.Breached);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "row g-3");
            builder.OpenElement(196, "div");
            builder.AddAttribute(197, "class", "col-md-6");
            builder.AddMarkupContent(198, "<h3 class=\"h6\">Missed by agent</h3>");
            // Only agents with at least one miss, capped at the first 15 in the order the server
            // sent; the caption reads e.g. "3 (92.5% met)". AgentLink maps an empty key to the
            // unassigned list.
            builder.AddContent(199, HorizontalBars(sla.FirstResponse.ByAgent
                .Where(r => r.Breached > 0)
                .Take(15)
                .Select(r => (r.Name, (double)r.Breached, $"{r.Breached} ({r.AttainmentPercent?.ToString("0.#") ?? "-"}% met)", AgentLink(r.Key)))
                .ToList()));
            builder.CloseElement();
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "col-md-6");
            builder.AddMarkupContent(203, "<h3 class=\"h6\">Missed by department</h3>");
            // The same for departments; DepartmentLink maps an empty key to department=0, the
            // "None" group.
            builder.AddContent(204, HorizontalBars(sla.FirstResponse.ByDepartment
                .Where(r => r.Breached > 0)
                .Take(15)
                .Select(r => (r.Name, (double)r.Breached, $"{r.Breached} ({r.AttainmentPercent?.ToString("0.#") ?? "-"}% met)", DepartmentLink(r.Key)))
                .ToList()));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "card mb-3");
        builder.AddAttribute(207, "data-section", "sla-advanced");
        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "card-header d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(210, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Breaches by policy (next response, resolution, first response)</h2>");
        // The badge beside the heading marks the feature's plan whether or not it is enabled.
        builder.OpenComponent<PlanBadge>(211);
        builder.AddComponentParameter(212, "Feature", "advanced_sla");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "card-body");
        // The lock panel does not replace the figures: the total check below runs whatever Enabled
        // says, so breach records kept from before still show.
        if (!sla.Advanced.Enabled)
        {
            builder.OpenComponent<PlanLockedPanel>(216);
            builder.AddComponentParameter(217, "Feature", "advanced_sla");
            builder.AddComponentParameter(218, "Detail", "Breach records kept from an earlier Enterprise period are still shown below; no new ones are recorded.");
            builder.CloseComponent();
        }
        // A zero total gets a line of text and skips the counts, bars and table.
        if (sla.Advanced.Total == 0)
            builder.AddMarkupContent(219, "<p class=\"text-muted mb-0\" data-sla-no-breaches>No SLA policy breaches recorded in this range.</p>");
        else
        {
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "d-flex gap-4 mb-3");
            builder.AddAttribute(222, "style", "font-size: .85rem;");
            builder.OpenElement(223, "span");
            builder.OpenElement(224, "strong");
            builder.AddAttribute(225, "data-sla-breach-total");
            builder.AddContent(226, sla.Advanced.Total);
            builder.CloseElement();
            builder.AddContent(227, " breaches");
            builder.CloseElement();
            // One muted count per breach kind, with each kind passed through
            // AutomationText.SlaKind for its text, in the order ByKind yields them.
            foreach (var (kind, count) in sla.Advanced.ByKind)
            {
                builder.OpenElement(228, "span");
                builder.AddAttribute(229, "class", "text-muted");
                builder.AddContent(230, AutomationText.SlaKind(kind));
                builder.AddContent(231, ": ");
                builder.AddContent(232, count);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "row g-3");
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "col-md-4");
            builder.AddMarkupContent(238, "<h3 class=\"h6\">By policy</h3>");
            // Policy rows carry no link; the agent and department rows reuse the same list links
            // as the first-response bars.
            builder.AddContent(239, HorizontalBars(sla.Advanced.ByPolicy
                .Select(r => (r.Name, (double)r.Breaches, r.Breaches.ToString(), (string?)null))
                .ToList()));
            builder.CloseElement();
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "col-md-4");
            builder.AddMarkupContent(243, "<h3 class=\"h6\">By agent</h3>");
            builder.AddContent(244, HorizontalBars(sla.Advanced.ByAgent
                .Select(r => (r.Name, (double)r.Breaches, r.Breaches.ToString(), AgentLink(r.Key)))
                .ToList()));
            builder.CloseElement();
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "col-md-4");
            builder.AddMarkupContent(248, "<h3 class=\"h6\">By department</h3>");
            builder.AddContent(249, HorizontalBars(sla.Advanced.ByDepartment
                .Select(r => (r.Name, (double)r.Breaches, r.Breaches.ToString(), DepartmentLink(r.Key)))
                .ToList()));
            builder.CloseElement();
            builder.CloseElement();

            // The Latest table lists Recent in the order the server sent it.
            builder.AddMarkupContent(251, "<h3 class=\"h6 mt-3\">Latest</h3>");
            builder.OpenElement(252, "table");
            builder.AddAttribute(253, "class", "table table-sm mb-0");
            builder.AddAttribute(254, "style", "font-size: .8rem;");
            builder.AddMarkupContent(255, "<thead><tr><th>Conversation</th><th>Target</th><th>Policy</th><th>Due</th><th>Assignee</th></tr></thead>");
            builder.OpenElement(256, "tbody");
            foreach (var breach in sla.Advanced.Recent)
            {
                builder.OpenElement(257, "tr");
                builder.OpenElement(258, "td");
                builder.OpenElement(259, "a");
                // Each row's conversation number opens that conversation through the sessions
                // page's open parameter.
                builder.AddAttribute(260, "href", "sessions?open=" + breach.SessionId);
                builder.AddContent(261, "#");
                builder.AddContent(262, breach.SessionId);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(264, "td");
                builder.AddContent(265, AutomationText.SlaKind(breach.Kind));
                builder.CloseElement();
                builder.OpenElement(267, "td");
                builder.AddContent(268, breach.Policy);
                builder.CloseElement();
                builder.OpenElement(270, "td");
                // The due time is shown in local time with the culture's short date and time
                // pattern.
                builder.AddContent(271, breach.DueAt.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.OpenElement(273, "td");
                // A breach with no assignee shows "-".
                builder.AddContent(274, breach.Assignee ?? "-");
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
    /// Four summary tiles, the per-day chart with a status legend, the channel bars and, when any
    /// conversation was classified, the sentiment bars.
    /// </summary>
    private void RenderConversations(RenderTreeBuilder builder, ConversationsReport conv)
    {
        var summary = conv.Summary;
        builder.OpenElement(275, "div");
        builder.AddAttribute(276, "class", "row g-3 mb-3");
        builder.AddAttribute(277, "id", "report-tiles");

        // Each tile is a plain card with a muted label and a hero figure; unlike the live tiles,
        // these are not links.
        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "class", "col-6 col-md-3");
        builder.OpenElement(280, "div");
        builder.AddAttribute(281, "class", "card");
        builder.OpenElement(282, "div");
        builder.AddAttribute(283, "class", "card-body py-2");
        builder.AddMarkupContent(284, "<div class=\"rv-muted\">Conversations</div>");
        builder.OpenElement(285, "div");
        builder.AddAttribute(286, "class", "rv-hero");
        builder.AddContent(287, summary.Conversations);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(289, "div");
        builder.AddAttribute(290, "class", "col-6 col-md-3");
        builder.OpenElement(291, "div");
        builder.AddAttribute(292, "class", "card");
        builder.OpenElement(293, "div");
        builder.AddAttribute(294, "class", "card-body py-2");
        builder.AddMarkupContent(295, "<div class=\"rv-muted\">Avg first response</div>");
        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "rv-hero");
        // Duration turns the average into e.g. "2.5m", or "-" when the server sends no average.
        builder.AddContent(298, Duration(summary.AvgFirstResponseSeconds));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "col-6 col-md-3");
        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "card");
        builder.OpenElement(304, "div");
        builder.AddAttribute(305, "class", "card-body py-2");
        builder.AddMarkupContent(306, "<div class=\"rv-muted\">Avg resolution time</div>");
        builder.OpenElement(307, "div");
        builder.AddAttribute(308, "class", "rv-hero");
        builder.AddContent(309, Duration(summary.AvgResolutionSeconds));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(311, "div");
        builder.AddAttribute(312, "class", "col-6 col-md-3");
        builder.OpenElement(313, "div");
        builder.AddAttribute(314, "class", "card");
        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "card-body py-2");
        builder.AddMarkupContent(317, "<div class=\"rv-muted\">CSAT</div>");
        builder.OpenElement(318, "div");
        builder.AddAttribute(319, "class", "rv-hero");
        // The CSAT average shows one decimal, or "-", followed by the number of responses it rests
        // on.
        builder.AddContent(320, summary.CsatAverage?.ToString("0.0") ?? "-");
        builder.AddContent(321, " ");
        builder.OpenElement(322, "span");
        builder.AddAttribute(323, "class", "rv-muted");
        builder.AddAttribute(324, "style", "font-size: .8rem;");
        builder.AddContent(325, "(");
        builder.AddContent(326, summary.CsatResponses);
        builder.AddContent(327, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(328, "<a class=\"rv-muted\" style=\"font-size: .75rem;\" href=\"csat\" data-csat-nps-link>By channel, and NPS</a>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(329, "div");
        builder.AddAttribute(330, "class", "card mb-3");
        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "card-header d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(333, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Conversations per day, by status</h2>");
        builder.OpenElement(334, "div");
        builder.AddAttribute(335, "class", "d-flex gap-3 rv-legend");
        // The legend walks Statuses in the chart's stack order; each entry links to that status
        // over the whole range and shows its count, 0 when ByStatus lacks the status.
        foreach (var status in Statuses)
        {
            builder.OpenElement(336, "a");
            builder.AddAttribute(337, "class", "rv-legend-link");
            builder.AddAttribute(338, "href", ListLink("status=" + status));
            builder.AddAttribute(339, "data-status-link", status);
            builder.OpenElement(340, "span");
            builder.AddAttribute(341, "class", "rv-swatch");
            builder.AddAttribute(342, "style", "background: var(--rv-" + status + ");");
            builder.CloseElement();
            builder.AddContent(343, status);
            builder.AddContent(344, " (");
            builder.AddContent(345, conv.ByStatus.TryGetValue(status, out var count) ? count : 0);
            builder.AddContent(346, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(348, "div");
        builder.AddAttribute(349, "class", "card-body");
        // Every day gets all four statuses in Statuses order, 0 where its ByStatus lacks one, so
        // open always sits at the bottom of each stack and the colours line up with the legend.
        // The chart is clickable: a segment opens that status on that one day.
        builder.AddContent(350, StackedBars(conv.Daily
            .Select(d => (d.Date, Statuses.Select(s => (s, d.ByStatus.TryGetValue(s, out var n) ? n : 0)).ToList()))
            .ToList(), true, null));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(351, "div");
        builder.AddAttribute(352, "class", "card mb-3");
        builder.AddMarkupContent(353, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">By channel</h2></div>");
        builder.OpenElement(354, "div");
        builder.AddAttribute(355, "class", "card-body");
        // Biggest channel first. Only "web" gets its own name and link; every other channel key
        // links to the same inbox=channels list.
        builder.AddContent(356, HorizontalBars(conv.ByChannel
            .OrderByDescending(kv => kv.Value)
            .Select(kv => (kv.Key == "web" ? "Web chat" : kv.Key, (double)kv.Value, kv.Value.ToString(), (string?)ListLink("inbox=" + (kv.Key == "web" ? "web" : "channels"))))
            .ToList()));
        builder.CloseElement();
        builder.CloseElement();

        // The sentiment card appears only when the counts add up to more than zero.
        if (conv.BySentiment.Values.Sum() > 0)
        {
            builder.OpenElement(357, "div");
            builder.AddAttribute(358, "class", "card mb-3");
            builder.AddAttribute(359, "data-sentiment-report");
            builder.AddMarkupContent(360, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">By sentiment (AI triage)</h2></div>");
            builder.OpenElement(361, "div");
            builder.AddAttribute(362, "class", "card-body");
            // The key's first letter is upper-cased, e.g. "negative" becomes "Negative"; these
            // rows carry no link.
            builder.AddContent(363, HorizontalBars(conv.BySentiment
                .Select(kv => (char.ToUpperInvariant(kv.Key[0]) + kv.Key[1..], (double)kv.Value, kv.Value.ToString(), (string?)null))
                .ToList()));
            builder.AddMarkupContent(365, "<div class=\"rv-muted mt-1\" style=\"font-size: .8rem;\">Conversations an AI classify rule labelled; an agent's correction counts. Unclassified conversations are not shown.</div>");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Four bot tiles, then a per-day chart of handled against handed-off conversations, the
    /// handoff reasons when there are any, and a note on what is counted.
    /// </summary>
    private void RenderBot(RenderTreeBuilder builder, BotReport bot)
    {
        builder.OpenElement(366, "div");
        builder.AddAttribute(367, "class", "row g-3 mb-3");

        builder.OpenElement(368, "div");
        builder.AddAttribute(369, "class", "col-6 col-md-3");
        builder.OpenElement(370, "div");
        builder.AddAttribute(371, "class", "card");
        builder.OpenElement(372, "div");
        builder.AddAttribute(373, "class", "card-body py-2");
        builder.AddMarkupContent(374, "<div class=\"rv-muted\">Bot conversations</div>");
        builder.OpenElement(375, "div");
        builder.AddAttribute(376, "class", "rv-hero");
        builder.AddContent(377, bot.Conversations);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(379, "div");
        builder.AddAttribute(380, "class", "col-6 col-md-3");
        builder.OpenElement(381, "div");
        builder.AddAttribute(382, "class", "card");
        builder.OpenElement(383, "div");
        builder.AddAttribute(384, "class", "card-body py-2");
        builder.AddMarkupContent(385, "<div class=\"rv-muted\">Handled by the bot</div>");
        builder.OpenElement(386, "div");
        builder.AddAttribute(387, "class", "rv-hero");
        builder.AddContent(388, bot.HandledByBot);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(390, "div");
        builder.AddAttribute(391, "class", "col-6 col-md-3");
        builder.OpenElement(392, "div");
        builder.AddAttribute(393, "class", "card");
        builder.OpenElement(394, "div");
        builder.AddAttribute(395, "class", "card-body py-2");
        builder.AddMarkupContent(396, "<div class=\"rv-muted\">Handed to a person</div>");
        builder.OpenElement(397, "div");
        builder.AddAttribute(398, "class", "rv-hero");
        builder.AddContent(399, bot.HandedOff);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(401, "div");
        builder.AddAttribute(402, "class", "col-6 col-md-3");
        builder.OpenElement(403, "div");
        builder.AddAttribute(404, "class", "card");
        builder.OpenElement(405, "div");
        builder.AddAttribute(406, "class", "card-body py-2");
        builder.AddMarkupContent(407, "<div class=\"rv-muted\">Avg turns</div>");
        builder.OpenElement(408, "div");
        builder.AddAttribute(409, "class", "rv-hero");
        // Average turns show one decimal, or "-" when the server sends none.
        builder.AddContent(410, bot.AvgTurns?.ToString("0.0") ?? "-");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(412, "div");
        builder.AddAttribute(413, "class", "card mb-3");
        // The legend is fixed markup; its swatches use the open and pending variables that the
        // chart below borrows.
        builder.AddMarkupContent(414, "<div class=\"card-header d-flex justify-content-between align-items-center flex-wrap gap-2\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Per day</h2>\n"
            + "            <div class=\"d-flex gap-3 rv-legend\"><span><span class=\"rv-swatch\" style=\"background: var(--rv-open);\"></span>handled by bot</span>\n"
            + "                <span><span class=\"rv-swatch\" style=\"background: var(--rv-pending);\"></span>handed off</span></div></div>");
        builder.OpenElement(415, "div");
        builder.AddAttribute(416, "class", "card-body");
        // The bot's counts reuse the open and pending keys only for their colours, handled at the
        // bottom. Clickable is off because OpenSegment would filter the list by that status, which
        // these series are not.
        builder.AddContent(417, StackedBars(bot.Daily
            .Select(d => (d.Date, new List<(string, int)> { ("open", d.Handled), ("pending", d.HandedOff) }))
            .ToList(), false, null));
        // Handoff reasons appear only when any were recorded, in the order the server sent them,
        // without links.
        if (bot.TopHandoffReasons.Count > 0)
        {
            builder.AddMarkupContent(418, "<h3 class=\"h6 mt-3\">Why the bot handed off</h3>");
            builder.AddContent(419, HorizontalBars(bot.TopHandoffReasons
                .Select(r => (r.Reason, (double)r.Count, r.Count.ToString(), (string?)null))
                .ToList()));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(421, "<p class=\"text-muted\" style=\"font-size: .85rem;\">Counts the AI assistant's conversations in the website widget (Premium). Nothing is recorded while it is switched off.</p>");
    }

    /// <summary>
    /// The reopen window input, six tiles, the per-day chart, cited sources and unanswered
    /// questions, then a note on how a conversation counts as resolved.
    /// </summary>
    private void RenderAi(RenderTreeBuilder builder, BotResolutionReport ai)
    {
        builder.OpenElement(425, "div");
        builder.AddAttribute(426, "class", "d-flex flex-wrap gap-2 align-items-end mb-3");
        builder.OpenElement(427, "div");
        builder.AddMarkupContent(428, "<label class=\"form-label mb-0\" for=\"r-reopen\" style=\"font-size: .75rem;\">Resolved if not back within (hours)</label>");
        // The input's min and max match the clamp in Query, which sends a value between 1 and 336
        // whatever is typed, e.g. 500 is sent as 336. The binder only writes _reopenHours; the
        // report is not re-read until Recalculate.
        builder.OpenElement(429, "input");
        builder.AddAttribute(430, "id", "r-reopen");
        builder.AddAttribute(431, "type", "number");
        builder.AddAttribute(432, "min", "1");
        builder.AddAttribute(433, "max", "336");
        builder.AddAttribute(434, "class", "form-control form-control-sm");
        builder.AddAttribute(435, "style", "width: 8rem;");
        builder.AddAttribute(436, "value", BindConverter.FormatValue(_reopenHours, CultureInfo.InvariantCulture));
        builder.AddAttribute(437, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _reopenHours = value, _reopenHours, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(439, "button");
        builder.AddAttribute(440, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(441, "id", "r-reopen-apply");
        // Recalculate runs LoadAsync, so the range inputs take effect too, and a 402 answer turns
        // the tab into the lock panel.
        builder.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(443, "disabled", _busy);
        builder.AddContent(444, "Recalculate");
        builder.CloseElement();
        builder.CloseElement();

        // Six tiles at col-md-2 fill one row on medium screens and wrap to two per row on narrow
        // ones.
        builder.OpenElement(446, "div");
        builder.AddAttribute(447, "class", "row g-3 mb-3");
        builder.AddAttribute(448, "data-ai-tiles");

        builder.OpenElement(449, "div");
        builder.AddAttribute(450, "class", "col-6 col-md-2");
        builder.OpenElement(451, "div");
        builder.AddAttribute(452, "class", "card");
        builder.OpenElement(453, "div");
        builder.AddAttribute(454, "class", "card-body py-2");
        builder.AddMarkupContent(455, "<div class=\"rv-muted\">Bot conversations</div>");
        builder.OpenElement(456, "div");
        builder.AddAttribute(457, "class", "rv-hero");
        builder.AddAttribute(458, "data-ai-conversations");
        builder.AddContent(459, ai.Conversations);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(461, "div");
        builder.AddAttribute(462, "class", "col-6 col-md-2");
        builder.OpenElement(463, "div");
        builder.AddAttribute(464, "class", "card");
        builder.OpenElement(465, "div");
        builder.AddAttribute(466, "class", "card-body py-2");
        builder.AddMarkupContent(467, "<div class=\"rv-muted\">Resolved by the bot</div>");
        builder.OpenElement(468, "div");
        builder.AddAttribute(469, "class", "rv-hero");
        builder.AddAttribute(470, "data-ai-resolved");
        builder.AddContent(471, ai.Resolved);
        builder.CloseElement();
        builder.OpenElement(472, "div");
        builder.AddAttribute(473, "class", "rv-muted");
        // The resolved figure is split below into confirmed and assumed counts.
        builder.AddContent(474, ai.Confirmed);
        builder.AddContent(475, " confirmed, ");
        builder.AddContent(476, ai.Assumed);
        builder.AddContent(477, " assumed");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(479, "div");
        builder.AddAttribute(480, "class", "col-6 col-md-2");
        builder.OpenElement(481, "div");
        builder.AddAttribute(482, "class", "card");
        builder.OpenElement(483, "div");
        builder.AddAttribute(484, "class", "card-body py-2");
        builder.AddMarkupContent(485, "<div class=\"rv-muted\">Handed to a person</div>");
        builder.OpenElement(486, "div");
        builder.AddAttribute(487, "class", "rv-hero");
        builder.AddAttribute(488, "data-ai-handedoff");
        builder.AddContent(489, ai.HandedOff);
        builder.CloseElement();
        builder.AddMarkupContent(490, "<div class=\"rv-muted\">by the bot or the visitor</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(492, "div");
        builder.AddAttribute(493, "class", "col-6 col-md-2");
        builder.OpenElement(494, "div");
        builder.AddAttribute(495, "class", "card");
        builder.OpenElement(496, "div");
        builder.AddAttribute(497, "class", "card-body py-2");
        builder.AddMarkupContent(498, "<div class=\"rv-muted\">Containment</div>");
        builder.OpenElement(499, "div");
        builder.AddAttribute(500, "class", "rv-hero");
        builder.AddAttribute(501, "data-ai-containment");
        // Pct multiplies the rate by 100 and rounds to a whole number, e.g. 0.456 → "46%"; a null
        // rate shows "-".
        builder.AddContent(502, Pct(ai.ContainmentRate));
        builder.CloseElement();
        builder.AddMarkupContent(503, "<div class=\"rv-muted\">not handed off</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(505, "div");
        builder.AddAttribute(506, "class", "col-6 col-md-2");
        builder.OpenElement(507, "div");
        builder.AddAttribute(508, "class", "card");
        builder.OpenElement(509, "div");
        builder.AddAttribute(510, "class", "card-body py-2");
        builder.AddMarkupContent(511, "<div class=\"rv-muted\">Resolution rate</div>");
        builder.OpenElement(512, "div");
        builder.AddAttribute(513, "class", "rv-hero");
        builder.AddAttribute(514, "data-ai-resolution");
        builder.AddContent(515, Pct(ai.ResolutionRate));
        builder.CloseElement();
        builder.OpenElement(516, "div");
        builder.AddAttribute(517, "class", "rv-muted");
        // Pending counts conversations still inside the reopen window, which the resolution rate
        // leaves out; came back and not helped are shown beside it.
        builder.AddContent(518, ai.Pending);
        builder.AddContent(519, " in the window, ");
        builder.AddContent(520, ai.Reopened);
        builder.AddContent(521, " came back, ");
        builder.AddContent(522, ai.NotHelped);
        builder.AddContent(523, " not helped");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(525, "div");
        builder.AddAttribute(526, "class", "col-6 col-md-2");
        builder.OpenElement(527, "div");
        builder.AddAttribute(528, "class", "card");
        builder.OpenElement(529, "div");
        builder.AddAttribute(530, "class", "card-body py-2");
        builder.AddMarkupContent(531, "<div class=\"rv-muted\">Bot CSAT</div>");
        builder.OpenElement(532, "div");
        builder.AddAttribute(533, "class", "rv-hero");
        builder.AddAttribute(534, "data-ai-csat");
        // Bot CSAT goes through Pct too, with the helped and did-not answers it rests on shown
        // below.
        builder.AddContent(535, Pct(ai.BotCsat));
        builder.CloseElement();
        builder.OpenElement(536, "div");
        builder.AddAttribute(537, "class", "rv-muted");
        builder.AddContent(538, ai.HelpfulYes);
        builder.AddContent(539, " helped, ");
        builder.AddContent(540, ai.HelpfulNo);
        builder.AddContent(541, " did not");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(543, "div");
        builder.AddAttribute(544, "class", "card mb-3");
        // The legend order and swatches match the three series keys passed to the chart below.
        builder.AddMarkupContent(545, "<div class=\"card-header d-flex justify-content-between align-items-center flex-wrap gap-2\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Per day</h2>\n"
            + "            <div class=\"d-flex gap-3 rv-legend\"><span><span class=\"rv-swatch\" style=\"background: var(--rv-snoozed);\"></span>resolved by the bot</span>\n"
            + "                <span><span class=\"rv-swatch\" style=\"background: var(--rv-pending);\"></span>handed off</span>\n"
            + "                <span><span class=\"rv-swatch\" style=\"background: var(--rv-open);\"></span>came back, not helped or still open</span></div></div>");
        builder.OpenElement(546, "div");
        builder.AddAttribute(547, "class", "card-body");
        // Each day stacks resolved (snoozed colour), handed off (pending colour) and the rest
        // (open colour); the rest is Conversations minus Resolved minus HandedOff, e.g. 10 − 6 − 3
        // = 1, and StackedBars skips it when that is zero or less. AiSeriesNames puts these labels
        // in the tooltips instead of the keys, and the chart is not clickable.
        builder.AddContent(548, StackedBars(ai.Daily
            .Select(d => (d.Date, new List<(string, int)>
            {
                ("snoozed", d.Resolved),
                ("pending", d.HandedOff),
                ("open", d.Conversations - d.Resolved - d.HandedOff)
            }))
            .ToList(), false, AiSeriesNames));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(550, "div");
        builder.AddAttribute(551, "class", "row g-3 mb-3");
        builder.OpenElement(552, "div");
        builder.AddAttribute(553, "class", "col-lg-6");
        builder.OpenElement(554, "div");
        builder.AddAttribute(555, "class", "card h-100");
        builder.AddMarkupContent(556, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Knowledge the bot cited</h2></div>");
        builder.OpenElement(557, "div");
        builder.AddAttribute(558, "class", "card-body");
        builder.AddAttribute(559, "data-ai-sources");
        // A source links by its kind: "source" to knowledge-sources, "help_center" to help-center
        // and any other kind to knowledge-base.
        if (ai.Sources.Count == 0)
            builder.AddMarkupContent(560, "<p class=\"text-muted mb-0\">No answers cited a source in this range.</p>");
        else
            builder.AddContent(561, HorizontalBars(ai.Sources
                .Select(x => (x.Title, (double)x.Count, x.Count.ToString(),
                    (string?)(x.Kind == "source" ? "knowledge-sources" : x.Kind == "help_center" ? "help-center" : "knowledge-base")))
                .ToList()));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(563, "div");
        builder.AddAttribute(564, "class", "col-lg-6");
        builder.OpenElement(565, "div");
        builder.AddAttribute(566, "class", "card h-100");
        // The heading links to the content gaps tab of the copilot page.
        builder.AddMarkupContent(567, "<div class=\"card-header d-flex justify-content-between align-items-center\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Top unanswered questions</h2>\n"
            + "                    <a href=\"ai-copilot?tab=gaps\" class=\"fs-sm\" data-ai-gaps-link>Open content gaps</a></div>");
        builder.OpenElement(568, "div");
        builder.AddAttribute(569, "class", "card-body");
        builder.AddAttribute(570, "data-ai-unanswered");
        if (ai.Unanswered.Count == 0)
            builder.AddMarkupContent(571, "<p class=\"text-muted mb-0\">The bot answered everything it was asked in this range.</p>");
        else
        {
            builder.OpenElement(572, "ol");
            builder.AddAttribute(573, "class", "mb-0 ps-3");
            builder.AddAttribute(574, "style", "font-size: .85rem;");
            // Unanswered questions are listed in the order the server sent them, each followed by
            // its count.
            foreach (var question in ai.Unanswered)
            {
                builder.OpenElement(575, "li");
                builder.OpenElement(576, "span");
                builder.AddContent(577, question.Question);
                builder.CloseElement();
                builder.AddContent(578, " ");
                builder.OpenElement(579, "span");
                builder.AddAttribute(580, "class", "text-muted");
                builder.AddContent(581, "(");
                builder.AddContent(582, question.Count);
                builder.AddContent(583, ")");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(585, "p");
        builder.AddAttribute(586, "class", "text-muted");
        builder.AddAttribute(587, "style", "font-size: .85rem;");
        builder.AddMarkupContent(588, "\n        A bot conversation counts as resolved when it was not handed to a person and the visitor did not come back to the bot within\n        ");
        // ReopenHours comes from the report rather than _reopenHours, so the note states the
        // window the figures were worked out with, even if the input was changed without
        // Recalculate.
        builder.AddContent(589, ai.ReopenHours);
        builder.AddMarkupContent(590, " hours; \"confirmed\" when the visitor answered \"Did that help?\" with yes. Conversations still inside that window are left out of the resolution rate.\n    ");
        builder.CloseElement();
    }

    /// <summary>
    /// One layout serves labels, departments, teams, sites, inboxes and agents: bars for the top
    /// rows, then a table of every row.
    /// </summary>
    private void RenderGroup(RenderTreeBuilder builder, GroupReport group)
    {
        builder.OpenElement(591, "div");
        builder.AddAttribute(592, "class", "card mb-3");
        builder.AddMarkupContent(593, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Conversations</h2></div>");
        builder.OpenElement(594, "div");
        builder.AddAttribute(595, "class", "card-body");
        if (group.Rows.Count == 0)
            builder.AddMarkupContent(596, "<p class=\"text-muted mb-0\">Nothing in this range.</p>");
        else
            builder.AddContent(597, HorizontalBars(group.Rows
                .Take(15)
                .Select(r => (r.Name, (double)r.Conversations, r.Conversations.ToString(), GroupLink(r.Key)))
                .ToList()));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(599, "div");
        builder.AddAttribute(600, "class", "card");
        // The table has eight columns, so the card scrolls sideways on narrow screens instead of
        // squeezing them.
        builder.AddAttribute(601, "style", "overflow-x: auto;");
        builder.OpenElement(602, "div");
        builder.AddAttribute(603, "class", "card-body");
        builder.OpenElement(604, "table");
        builder.AddAttribute(605, "class", "table table-sm align-middle mb-0");
        builder.AddAttribute(606, "id", "report-table");
        builder.OpenElement(607, "thead");
        builder.OpenElement(608, "tr");
        builder.OpenElement(609, "th");
        // _tab is only set to a key from Tabs (the query is checked against Tabs, tab buttons pass
        // their own keys, and the default is conversations), so First finds a match. TrimEnd('s')
        // makes the label singular, e.g. "Departments" → "Department"; Inboxes is special-cased
        // because trimming would leave "Inboxe".
        var tabLabel = Tabs.First(t => t.Key == _tab).Label;
        builder.AddContent(610, tabLabel == "Inboxes" ? "Inbox" : tabLabel.TrimEnd('s'));
        builder.CloseElement();
        builder.AddMarkupContent(612, "<th class=\"text-end\">Conversations</th>");
        builder.AddMarkupContent(613, "<th class=\"text-end\">Open</th>");
        builder.AddMarkupContent(614, "<th class=\"text-end\">Resolved</th>");
        builder.AddMarkupContent(615, "<th class=\"text-end\">Avg first response</th>");
        builder.AddMarkupContent(616, "<th class=\"text-end\">Median first response</th>");
        builder.AddMarkupContent(617, "<th class=\"text-end\">Avg resolution</th>");
        builder.AddMarkupContent(618, "<th class=\"text-end\">CSAT</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(620, "tbody");
        // Every row, not just the 15 in the bars, gets a table line.
        foreach (var row in group.Rows)
        {
            builder.OpenElement(621, "tr");
            builder.OpenElement(622, "td");
            // The row uses the same GroupLink as its bar; data-group-link carries the raw key,
            // which may be empty.
            var link = GroupLink(row.Key);
            if (link is not null)
            {
                builder.OpenElement(623, "a");
                builder.AddAttribute(624, "href", link);
                builder.AddAttribute(625, "data-group-link", row.Key);
                builder.AddContent(626, row.Name);
                builder.CloseElement();
            }
            else
                builder.AddContent(627, row.Name);
            builder.CloseElement();
            builder.OpenElement(629, "td");
            builder.AddAttribute(630, "class", "text-end");
            builder.AddContent(631, row.Conversations);
            builder.CloseElement();
            builder.OpenElement(633, "td");
            builder.AddAttribute(634, "class", "text-end");
            builder.AddContent(635, row.Open);
            builder.CloseElement();
            builder.OpenElement(637, "td");
            builder.AddAttribute(638, "class", "text-end");
            builder.AddContent(639, row.Resolved);
            builder.CloseElement();
            builder.OpenElement(641, "td");
            builder.AddAttribute(642, "class", "text-end");
            // Each duration column goes through Duration, which shows "-" when the server sends no
            // figure.
            builder.AddContent(643, Duration(row.AvgFirstResponseSeconds));
            builder.CloseElement();
            builder.OpenElement(645, "td");
            builder.AddAttribute(646, "class", "text-end");
            builder.AddContent(647, Duration(row.MedianFirstResponseSeconds));
            builder.CloseElement();
            builder.OpenElement(649, "td");
            builder.AddAttribute(650, "class", "text-end");
            builder.AddContent(651, Duration(row.AvgResolutionSeconds));
            builder.CloseElement();
            builder.OpenElement(653, "td");
            builder.AddAttribute(654, "class", "text-end");
            // CSAT shows one decimal, or "-", with the response count in muted text, as on the
            // conversations tab.
            builder.AddContent(655, row.CsatAverage?.ToString("0.0") ?? "-");
            builder.AddContent(656, " ");
            builder.OpenElement(657, "span");
            builder.AddAttribute(658, "class", "text-muted");
            builder.AddAttribute(659, "style", "font-size: .75rem;");
            builder.AddContent(660, "(");
            builder.AddContent(661, row.CsatResponses);
            builder.AddContent(662, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
