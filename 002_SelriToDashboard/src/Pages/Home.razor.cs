/*
 * Renders the chat-system dashboard home page by writing the Blazor render tree directly, for
 * signed-in users only. On first load, Reload fetches the headline stats and the recent sessions,
 * and either failure switches the page to an error panel with a Retry button. It then fetches
 * optional analytics (time series, heatmap, CSAT, SLA, leaderboard, failed webhooks), where each
 * failure just blanks its field so the section is skipped. BuildRenderTree reads those fields in a
 * fixed order: header, admin card, then error, spinner, or the data sections. A five-second timer
 * re-fetches only the headline stats, and Dispose stops it. The CSV export downloads through the
 * API and hands the file to a JavaScript function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;

namespace SelriTo.Dashboard.Pages
{
    /// <summary>
    /// Served at the site root, and [Authorize] keeps anonymous users out. All page state lives in
    /// the fields below. Reload fills them, the timer updates _stats, and BuildRenderTree only
    /// reads them, so every render reflects the last completed fetch.
    /// </summary>
    [Authorize]
    [Route("/")]
    public class Home : ComponentBase, IDisposable
    {
        /// <summary>
        /// Used only by ExportCsvAsync, to pass the downloaded CSV to the page's JavaScript.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Source of every data field on this page. Reload calls it once per load or retry, and
        /// RefreshStatsAsync calls it every five seconds.
        /// </summary>
        [Inject] private ApiClient Api { get; set; } = default!;

        /// <summary>
        /// Null doubles as the loading flag: BuildRenderTree shows the spinner while it is null.
        /// Reload clears it before fetching so Retry shows the spinner again, and the timer
        /// replaces it with fresh numbers.
        /// </summary>
        private DashboardStats? _stats;
        /// <summary>
        /// Starts as an empty list rather than null, so the summary card's Count and the
        /// recent-sessions table work before the first load finishes.
        /// </summary>
        private List<SessionInfo> _recentSessions = new();
        /// <summary>
        /// This field and the next four are optional sections. Each stays null until loaded and is
        /// set back to null when its own fetch throws, and BuildRenderTree skips any section whose
        /// field is null or empty.
        /// </summary>
        private List<AgentLeaderboardEntry>? _leaderboard;
        private TimeSeriesResponse? _timeseries;
        private HeatmapResponse? _heatmap;
        private CsatResponse? _csat;
        private SlaResponse? _sla;
        /// <summary>
        /// Number of failed webhook deliveries. Zero or less hides the admin warning banner, and
        /// Reload resets it to zero whenever the outbox call throws.
        /// </summary>
        private int _webhookFailed;
        /// <summary>
        /// When non-null, the error panel replaces every data section. Both Reload failures and a
        /// failed export set it, and only the start of Reload clears it.
        /// </summary>
        private string? _errorMessage;
        /// <summary>
        /// Created once, after the first Reload finishes, whether that load succeeded or failed,
        /// unless the component was disposed meanwhile. Dispose releases it.
        /// </summary>
        private System.Threading.Timer? _refreshTimer;
        /// <summary>
        /// Set by Dispose and checked after the initial await, so a page torn down mid-load never
        /// starts a timer that nothing would stop.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Blocks a second export while one is running, and drives the button's disabled state and
        /// its "Exporting..." label.
        /// </summary>
        private bool _exporting;

        /// <summary>
        /// Heatmap row labels indexed by a cell's Day value, so Day 0 is labelled "Sun" and Day 6
        /// "Sat".
        /// </summary>
        private static readonly string[] DayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

        /// <summary>
        /// Opening svg tag shared by the four stat icons. RenderStatCard appends each card's shapes
        /// and the closing tag, so this string must stay an unclosed opening tag.
        /// </summary>
        private const string StatIconOpen =
            "<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" opacity=\".5\">";

        /// <summary>
        /// Each helper uses its own block of literal sequence numbers (error 9-20, spinner 21,
        /// webhook 22-36, stat cards 37-45, summary 102-143, and so on upward). Frames from
        /// different helpers therefore never share a number, and the diff can match frames between
        /// renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title through PageTitle's ChildContent fragment.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dashboard - SelriTo Admin")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.AddMarkupContent(4,
                "<div class=\"page-header dashboard-hero\"><div><span class=\"eyebrow\">Command center</span>\r\n" +
                "        <h1 class=\"h3\">Dashboard</h1>\r\n" +
                "        <span class=\"text-muted fs-sm\">Real-time overview of your chat system</span></div>\r\n" +
                "    <div class=\"dashboard-live-pill\"><span class=\"live-dot\"></span>\r\n" +
                "        Updates every 5s\r\n" +
                "    </div></div>\r\n\r\n");

            // Only users in the Admin role see GettingStartedCard; others get nothing, because no
            // NotAuthorized fragment is given. It is emitted before the error and loading checks,
            // so it shows in every state.
            builder.OpenComponent<AuthorizeView>(5);
            builder.AddComponentParameter(6, "Roles", "Admin");
            builder.AddAttribute(7, "Authorized", (RenderFragment<AuthenticationState>)(context => admin =>
            {
                admin.OpenComponent<GettingStartedCard>(8);
                admin.CloseComponent();
            }));
            builder.CloseComponent();

            // The error check comes before the loading check. Once an error is set, the page stops
            // at the error panel even if _stats still holds older numbers from the timer.
            if (_errorMessage != null)
            {
                RenderError(builder);
                return;
            }

            if (_stats == null)
            {
                builder.AddMarkupContent(21,
                    "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div>\r\n" +
                    "        <p class=\"text-muted mt-2\">Loading dashboard...</p></div>");
                return;
            }

            // These three always render once stats exist. Each section after them needs its data
            // present and meaningful: at least one time-series point, a positive heatmap peak, SLA
            // enabled, at least one CSAT rating, and a non-empty leaderboard.
            RenderWebhookWarning(builder);
            RenderStatCards(builder, _stats);
            RenderSummaryCards(builder, _stats);

            // RenderTimeSeries calls Max, First and Last on the points, and those LINQ calls throw
            // on an empty sequence, so the count check here is required.
            if (_timeseries != null && _timeseries.Points.Count > 0)
            {
                RenderTimeSeries(builder, _timeseries);
            }

            // A positive Max also keeps the heatmap's intensity denominator above zero.
            if (_heatmap != null && _heatmap.Max > 0)
            {
                RenderHeatmap(builder, _heatmap);
            }

            if (_sla != null && _sla.Enabled)
            {
                RenderSla(builder, _sla);
            }

            if (_csat != null && _csat.Count > 0)
            {
                RenderCsat(builder, _csat);
            }

            if (_leaderboard != null && _leaderboard.Count > 0)
            {
                RenderLeaderboard(builder, _leaderboard);
            }

            RenderRecentSessions(builder);
        }

        /// <summary>
        /// The message goes in through AddContent, so it is rendered as text. Retry is wired to
        /// Reload through an EventCallback, so Blazor re-renders around the handler: first the
        /// spinner, because Reload cleared both fields, then the data or a new error.
        /// </summary>
        private void RenderError(RenderTreeBuilder builder)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert alert-danger d-flex align-items-center gap-2");
            builder.AddAttribute(11, "role", "alert");
            builder.AddMarkupContent(12,
                "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" +
                "<circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"></line>" +
                "<line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"></line></svg>\r\n        ");
            builder.OpenElement(13, "div");
            builder.AddMarkupContent(14, "<strong>Error loading dashboard:</strong> ");
            builder.AddContent(15, _errorMessage);
            builder.AddMarkupContent(16, "\r\n            ");
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "btn btn-sm btn-outline-danger ms-2");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            builder.AddContent(20, "Retry");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The failed-count check runs inside the Admin AuthorizeView fragment, so non-admins never
        /// see the banner and admins see it only when the count is positive. For example, 1 reads
        /// "1 webhook delivery has failed." and 3 reads "3 webhook deliveries have failed."
        /// </summary>
        private void RenderWebhookWarning(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(22);
            builder.AddComponentParameter(23, "Roles", "Admin");
            builder.AddAttribute(24, "Authorized", (RenderFragment<AuthenticationState>)(context => admin =>
            {
                if (_webhookFailed <= 0)
                {
                    return;
                }

                admin.OpenElement(25, "div");
                admin.AddAttribute(26, "class", "alert alert-warning d-flex align-items-center gap-2");
                admin.AddAttribute(27, "role", "alert");
                admin.AddMarkupContent(28,
                    "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\">" +
                    "<path d=\"M10.29 3.86 1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z\"></path>" +
                    "<line x1=\"12\" y1=\"9\" x2=\"12\" y2=\"13\"></line><line x1=\"12\" y1=\"17\" x2=\"12.01\" y2=\"17\"></line></svg>\r\n                    ");
                admin.OpenElement(29, "div");
                admin.OpenElement(30, "strong");
                admin.AddContent(31, _webhookFailed);
                admin.AddContent(32, " webhook ");
                admin.AddContent(33, _webhookFailed == 1 ? "delivery has" : "deliveries have");
                admin.AddContent(34, " failed.");
                admin.CloseElement();
                admin.AddMarkupContent(35, "\r\n                        ");
                admin.AddMarkupContent(36, "<a href=\"webhooks\" class=\"alert-link ms-1\">Review and retry</a>");
                admin.CloseElement();
                admin.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The four cards each get their own region sequence (39, 41, 43, 45), so the shared inner
        /// numbers in RenderStatCard never clash. The values come straight from stats, so the
        /// timer's refresh changes only these numbers.
        /// </summary>
        private static void RenderStatCards(RenderTreeBuilder builder, DashboardStats stats)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "row g-3 mb-4");

            RenderStatCard(builder, 39, "stat-green", "Online Agents", stats.OnlineAgents, "Ready to accept chats",
                "<path d=\"M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle>\r\n" +
                "                            <path d=\"M23 21v-2a4 4 0 0 0-3-3.87\"></path><path d=\"M16 3.13a4 4 0 0 1 0 7.75\"></path>");
            builder.AddMarkupContent(40, "\r\n        ");
            RenderStatCard(builder, 41, "stat-blue", "Active Sessions", stats.ActiveSessions, "Conversations in progress",
                "<path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"></path>");
            builder.AddMarkupContent(42, "\r\n        ");
            RenderStatCard(builder, 43, "stat-amber", "Waiting Visitors", stats.WaitingVisitors, "Queue pressure right now",
                "<circle cx=\"12\" cy=\"12\" r=\"10\"></circle><polyline points=\"12 6 12 12 16 14\"></polyline>");
            builder.AddMarkupContent(44, "\r\n        ");
            RenderStatCard(builder, 45, "stat-cyan", "Sessions Today", stats.TotalSessionsToday, "Volume since midnight",
                "<polyline points=\"22 12 18 12 15 21 9 3 6 12 2 12\"></polyline>");

            builder.CloseElement();
        }

        /// <summary>
        /// Label, hint and icon shapes are spliced into markup strings, and every caller here
        /// passes string literals. The value goes through AddContent, so numbers are rendered as
        /// text.
        /// </summary>
        private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string accent, string label,
            object value, string hint, string iconShapes)
        {
            // A region restarts sequence numbering at zero inside its own scope, which lets every
            // card reuse the numbers 0-14.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-6 col-xl-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "stat-card " + accent);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-start");
            builder.OpenElement(6, "div");
            builder.AddMarkupContent(7, "<div class=\"stat-label\">" + label + "</div>\r\n                        ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "stat-value");
            builder.AddContent(10, value);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n                        ");
            builder.AddMarkupContent(12, "<div class=\"stat-hint\">" + hint + "</div>");
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n                    ");
            builder.AddMarkupContent(14, "<div class=\"stat-icon\">" + StatIconOpen + iconShapes + "</svg></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Three centred cards: the 30-day average rating, the average response time, and the
        /// number of sessions returned by GetSessionsAsync.
        /// </summary>
        private void RenderSummaryCards(RenderTreeBuilder builder, DashboardStats stats)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "row g-3 mb-4");

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "col-md-4");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "card");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "card-body text-center py-3");
            builder.AddMarkupContent(110, "<div class=\"text-muted fs-sm fw-600 mb-1\">Avg Rating (30 days)</div>\r\n                    ");
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "style", "font-size: 1.5rem; color: #f59e0b;");
            // Example: AvgRating 4.26 rounds to 4 stars, shown as "★★★★☆", with "4.3 / 5.0" below.
            // Zero or less shows "--" and skips the numeric line.
            builder.AddContent(113, stats.AvgRating > 0 ? RatingStars(stats.AvgRating) : "--");
            builder.CloseElement();
            if (stats.AvgRating > 0)
            {
                builder.OpenElement(114, "small");
                builder.AddAttribute(115, "class", "text-muted");
                builder.AddContent(116, stats.AvgRating.ToString("F1"));
                builder.AddContent(117, " / 5.0");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(118, "\r\n        ");

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "col-md-4");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "card");
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "card-body text-center py-3");
            builder.AddMarkupContent(125, "<div class=\"text-muted fs-sm fw-600 mb-1\">Avg Response Time</div>\r\n                    ");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "style", "font-size: 1.5rem; font-weight: 700; color: #0f172a;");
            // Example: AvgResponseTime 12.6 is formatted F0 as "13s"; zero or less shows "--".
            builder.AddContent(128, stats.AvgResponseTime > 0 ? $"{stats.AvgResponseTime:F0}s" : "--");
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n                    ");
            builder.AddMarkupContent(130, "<small class=\"text-muted\">seconds</small>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(131, "\r\n        ");

            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "col-md-4");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "card");
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "card-body text-center py-3");
            builder.AddMarkupContent(138, "<div class=\"text-muted fs-sm fw-600 mb-1\">Total Sessions</div>\r\n                    ");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "style", "font-size: 1.5rem; font-weight: 700; color: #0f172a;");
            // Counts the whole list returned by GetSessionsAsync, not just the ten rows the
            // recent-sessions table shows.
            builder.AddContent(141, _recentSessions.Count);
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n                    ");
            builder.AddMarkupContent(143, "<small class=\"text-muted\">all time</small>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Draws a sparkline of daily session counts, with the total in the header and the first
        /// and last dates under the line. The caller ensures at least one point.
        /// </summary>
        private static void RenderTimeSeries(RenderTreeBuilder builder, TimeSeriesResponse series)
        {
            var points = series.Points;

            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "card mb-4");
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(148, "h2");
            builder.AddAttribute(149, "class", "h5 mb-0");
            builder.AddAttribute(150, "style", "font-size: 1rem;");
            builder.AddContent(151, "Sessions over the last ");
            builder.AddContent(152, series.Days);
            builder.AddContent(153, " days");
            builder.CloseElement();
            builder.AddMarkupContent(154, "\r\n                ");
            builder.OpenElement(155, "span");
            builder.AddAttribute(156, "class", "text-muted fs-sm");
            builder.AddContent(157, "total: ");
            // Sum of every point's count across the whole window shown.
            builder.AddContent(158, points.Sum(p => p.Count));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(159, "\r\n            ");

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "card-body");
            builder.AddAttribute(162, "style", "padding: 12px 18px;");

            // Counts are scaled so the peak sits at y=4 and zero at y=70. Example with counts 0,
            // 5, 10 on width 600: step is 300 and maxCount 10, giving "0.0,70.0 300.0,37.0
            // 600.0,4.0". The floor of 1 avoids dividing by zero when every count is 0.
            var maxCount = Math.Max(1, points.Max(p => p.Count));
            const double width = 600d;
            const double height = 70d;
            // With a single point the step is 0, so that point is drawn at x=0.
            var step = points.Count > 1 ? width / (points.Count - 1) : 0d;
            // Invariant culture keeps '.' as the decimal separator. In a culture that formats 37.5
            // as "37,5", the comma would break the SVG point list.
            var polyline = string.Join(" ", points.Select((p, i) =>
                (i * step).ToString("F1", CultureInfo.InvariantCulture) + "," +
                (height - p.Count * (height - 4d) / maxCount).ToString("F1", CultureInfo.InvariantCulture)));

            builder.OpenElement(163, "svg");
            // Yields "0 0 600 74", leaving 4 units below the zero baseline at y=70 to match the 4
            // units above the peak, so the stroke is not clipped at either edge.
            builder.AddAttribute(164, "viewBox",
                "0 0 " + width.ToString("F0", CultureInfo.InvariantCulture) + " " +
                (height + 4d).ToString("F0", CultureInfo.InvariantCulture));
            // "none" lets the 600-unit-wide drawing stretch to the card's width while staying 80px
            // tall.
            builder.AddAttribute(165, "preserveAspectRatio", "none");
            builder.AddAttribute(166, "style", "width: 100%; height: 80px; display: block;");
            builder.OpenElement(167, "polyline");
            builder.AddAttribute(168, "points", polyline);
            builder.AddAttribute(169, "fill", "none");
            builder.AddAttribute(170, "stroke", "#0d0d0d");
            builder.AddAttribute(171, "stroke-width", "1.5");
            builder.AddAttribute(172, "stroke-linecap", "round");
            builder.AddAttribute(173, "stroke-linejoin", "round");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(174, "\r\n                ");

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "d-flex justify-content-between text-muted");
            builder.AddAttribute(177, "style", "font-size: .72rem;");
            builder.OpenElement(178, "span");
            // Date values are shown exactly as the API supplies them, for the first and last
            // points.
            builder.AddContent(179, points.First().Date);
            builder.CloseElement();
            builder.AddMarkupContent(180, "\r\n                    ");
            builder.OpenElement(181, "span");
            builder.AddContent(182, points.Last().Date);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws a 7×24 table with one cell per weekday and UTC hour, shading each cell by its
        /// session count relative to the peak.
        /// </summary>
        private static void RenderHeatmap(RenderTreeBuilder builder, HeatmapResponse heatmap)
        {
            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "card mb-4");
            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(187, "h2");
            builder.AddAttribute(188, "class", "h5 mb-0");
            builder.AddAttribute(189, "style", "font-size: 1rem;");
            builder.AddContent(190, "Busy hours (last ");
            builder.AddContent(191, heatmap.Days);
            builder.AddContent(192, " days, UTC)");
            builder.CloseElement();
            builder.AddMarkupContent(193, "\r\n                ");
            builder.OpenElement(194, "span");
            builder.AddAttribute(195, "class", "text-muted fs-sm");
            builder.AddContent(196, "peak: ");
            builder.AddContent(197, heatmap.Max);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(198, "\r\n            ");

            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "card-body");
            builder.AddAttribute(201, "style", "padding: 12px 18px; overflow-x: auto;");

            // Keys combine day and hour, so Day 2 at hour 14 becomes 62. Grouping first and
            // keeping the first count means duplicate cells cannot make ToDictionary throw on a
            // repeated key.
            var countsByCell = heatmap.Cells
                .GroupBy(c => c.Day * 24 + c.Hour)
                .ToDictionary(g => g.Key, g => g.First().Count);

            builder.OpenElement(202, "table");
            builder.AddAttribute(203, "style", "border-collapse: separate; border-spacing: 2px; font-size: .7rem;");
            builder.OpenElement(204, "thead");
            builder.OpenElement(205, "tr");
            builder.AddMarkupContent(206, "<th></th>");
            // 24 header columns, labelled only at 0, 3, 6 ... 21; the rest stay blank so each
            // column can remain 22px wide.
            for (var hour = 0; hour < 24; hour++)
            {
                builder.OpenElement(207, "th");
                builder.AddAttribute(208, "class", "text-center text-muted");
                builder.AddAttribute(209, "style", "font-weight: 500; width: 22px;");
                builder.AddContent(210, hour % 3 == 0 ? hour.ToString() : "");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(211, "\r\n                    ");

            builder.OpenElement(212, "tbody");
            // Rows run from DayNames[0] to DayNames[6]. Only the day/hour keys 0-167 are looked
            // up, and any missing combination counts as 0.
            for (var day = 0; day < 7; day++)
            {
                builder.OpenElement(213, "tr");
                builder.OpenElement(214, "td");
                builder.AddAttribute(215, "class", "text-muted pe-2");
                builder.AddAttribute(216, "style", "font-weight: 500;");
                builder.AddContent(217, DayNames[day]);
                builder.CloseElement();

                for (var hour = 0; hour < 24; hour++)
                {
                    var count = countsByCell.TryGetValue(day * 24 + hour, out var found) ? found : 0;
                    // Example: Max 20 and count 5 give intensity 0.25, so "rgba(13, 13, 13,
                    // 0.25)"; a count equal to Max gives alpha 1.00. A zero count uses the flat
                    // light colour instead of a transparent tint.
                    var intensity = heatmap.Max > 0 ? (double)count / heatmap.Max : 0d;
                    var background = count == 0
                        ? "#f5f7f5"
                        : "rgba(13, 13, 13, " + intensity.ToString("F2", CultureInfo.InvariantCulture) + ")";

                    builder.OpenElement(218, "td");
                    // Tooltip text such as "Mon 9:00 UTC - 4 sessions"; the hour is not
                    // zero-padded.
                    builder.AddAttribute(219, "title", DayNames[day] + " " + hour + ":00 UTC - " + count + " sessions");
                    builder.AddAttribute(220, "style", "background: " + background + "; width: 22px; height: 22px; border-radius: 3px;");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(221, "\r\n                ");
            builder.AddMarkupContent(222,
                "<div class=\"text-muted mt-2\" style=\"font-size: .72rem;\">\r\n" +
                "                    Hours of day along the top (UTC). Darker = busier.\r\n" +
                "                </div>");

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the first-response SLA: the attainment percentage, four outcome counters, and a
        /// table of sessions still needing a reply, or a short note when that list is empty.
        /// </summary>
        private static void RenderSla(RenderTreeBuilder builder, SlaResponse sla)
        {
            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "card mb-4");
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(227, "h2");
            builder.AddAttribute(228, "class", "h5 mb-0");
            builder.AddAttribute(229, "style", "font-size: 1rem;");
            builder.AddContent(230, "First-response SLA (last ");
            builder.AddContent(231, sla.Days);
            builder.AddContent(232, " days)");
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                ");
            builder.OpenElement(234, "span");
            builder.AddAttribute(235, "class", "text-muted fs-sm");
            builder.AddMarkupContent(236, "\r\n                    target ");
            builder.AddContent(237, sla.TargetMinutes);
            builder.AddContent(238, " min");
            builder.AddContent(239, sla.BusinessHoursAware ? " - business hours" : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(240, "\r\n            ");

            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "card-body");
            builder.OpenElement(243, "div");
            builder.AddAttribute(244, "class", "d-flex align-items-center gap-4 mb-3 flex-wrap");

            builder.OpenElement(245, "div");
            // Green at 90% or above, amber from 70% to just under 90%, red below 70%. For example,
            // 85 is shown in amber.
            var attainmentColor = sla.AttainmentPercent >= 90d ? "#16a34a"
                : sla.AttainmentPercent >= 70d ? "#f59e0b"
                : "#dc2626";
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "style", "font-size: 2rem; font-weight: 700; line-height: 1; color: " + attainmentColor + ";");
            // "0.#" shows at most one decimal and drops a trailing zero, so 87.5 shows as "87.5"
            // and 90 as "90".
            builder.AddContent(248, sla.AttainmentPercent.ToString("0.#"));
            builder.AddMarkupContent(249, "<span style=\"font-size: 1rem; color: #5b6b7f;\">%</span>");
            builder.CloseElement();
            builder.AddMarkupContent(250, "\r\n                        ");
            builder.AddMarkupContent(251, "<div class=\"text-muted\" style=\"font-size: .75rem;\">answered inside target</div>");
            builder.CloseElement();
            builder.AddMarkupContent(252, "\r\n                    ");

            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "d-flex gap-3 flex-wrap");
            builder.AddAttribute(255, "style", "font-size: .8rem;");
            // Each counter is its own region (256, 258, 260, 262), so RenderSlaCount's inner
            // numbers can repeat.
            RenderSlaCount(builder, 256, "#16a34a", sla.Met, " met");
            builder.AddMarkupContent(257, "\r\n                        ");
            RenderSlaCount(builder, 258, "#dc2626", sla.Breached, " breached");
            builder.AddMarkupContent(259, "\r\n                        ");
            RenderSlaCount(builder, 260, "#f59e0b", sla.AtRisk, " at risk");
            builder.AddMarkupContent(261, "\r\n                        ");
            RenderSlaCount(builder, 262, "#64748b", sla.OnTrack, " on track");
            builder.CloseElement();

            builder.CloseElement();

            // Rows appear in the order the API returns Actionable.
            if (sla.Actionable.Count > 0)
            {
                builder.AddMarkupContent(279,
                    "<div class=\"text-muted mb-1\" style=\"font-size: .75rem; font-weight: 600; text-transform: uppercase; letter-spacing: .04em;\">Needs a reply now</div>\r\n                    ");
                builder.OpenElement(280, "table");
                builder.AddAttribute(281, "class", "table table-sm mb-0");
                builder.AddAttribute(282, "style", "font-size: .8rem;");
                builder.AddMarkupContent(283,
                    "<thead><tr><th>Visitor</th>\r\n" +
                    "                                <th>Waiting since</th>\r\n" +
                    "                                <th>Status</th>\r\n" +
                    "                                <th class=\"text-end\">Time left</th></tr></thead>\r\n                        ");
                builder.OpenElement(284, "tbody");
                foreach (var item in sla.Actionable)
                {
                    // Only the exact string "Breached" counts as breached; any other state gets
                    // the "At risk" badge and its RemainingMinutes.
                    var breached = item.State == "Breached";

                    builder.OpenElement(285, "tr");
                    builder.OpenElement(286, "td");
                    // A blank or whitespace name falls back to the session number, for example
                    // "Session 42".
                    builder.AddContent(287, !string.IsNullOrWhiteSpace(item.DisplayName) ? item.DisplayName : "Session " + item.SessionId);
                    builder.CloseElement();
                    builder.AddMarkupContent(288, "\r\n                                    ");
                    builder.OpenElement(289, "td");
                    // Converted to local time and shown as abbreviated month, day and 24-hour
                    // time.
                    builder.AddContent(290, item.StartTime.ToLocalTime().ToString("MMM d HH:mm"));
                    builder.CloseElement();
                    builder.AddMarkupContent(291, "\r\n                                    ");
                    builder.OpenElement(292, "td");
                    if (breached)
                    {
                        builder.AddMarkupContent(293, "<span class=\"badge\" style=\"background: #fee2e2; color: #b91c1c;\">Breached</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(294, "<span class=\"badge\" style=\"background: #fef3c7; color: #b45309;\">At risk</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(295, "\r\n                                    ");
                    builder.OpenElement(296, "td");
                    builder.AddAttribute(297, "class", "text-end");
                    // Breached rows show "overdue" instead of a minute count; others show, for
                    // example, "12 min".
                    builder.AddContent(298, breached ? "overdue" : item.RemainingMinutes + " min");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(299, "<div class=\"text-muted\" style=\"font-size: .8rem;\">Nothing waiting past its target. </div>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Writes a coloured count followed by its label. The region scopes the inner numbers 0-4
        /// so the four calls in RenderSla do not collide.
        /// </summary>
        private static void RenderSlaCount(RenderTreeBuilder builder, int sequence, string color, object value, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "span");
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "style", "color: " + color + "; font-weight: 600;");
            builder.AddContent(3, value);
            builder.CloseElement();
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Shows CSAT: the average out of 5, a bar per star level, and any recent comments. The
        /// caller ensures at least one rating.
        /// </summary>
        private static void RenderCsat(RenderTreeBuilder builder, CsatResponse csat)
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "card mb-4");
            builder.OpenElement(302, "div");
            builder.AddAttribute(303, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(304, "h2");
            builder.AddAttribute(305, "class", "h5 mb-0");
            builder.AddAttribute(306, "style", "font-size: 1rem;");
            builder.AddContent(307, "Customer satisfaction (last ");
            builder.AddContent(308, csat.Days);
            builder.AddContent(309, " days)");
            builder.CloseElement();
            builder.AddMarkupContent(310, "\r\n                ");
            builder.OpenElement(311, "span");
            builder.AddAttribute(312, "class", "text-muted fs-sm");
            builder.AddContent(313, csat.Count);
            builder.AddContent(314, " rating");
            builder.AddContent(315, csat.Count == 1 ? "" : "s");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(316, "\r\n            ");

            builder.OpenElement(317, "div");
            builder.AddAttribute(318, "class", "card-body");
            builder.OpenElement(319, "div");
            builder.AddAttribute(320, "class", "d-flex align-items-center gap-4 mb-3 flex-wrap");

            builder.OpenElement(321, "div");
            builder.OpenElement(322, "div");
            builder.AddAttribute(323, "style", "font-size: 2rem; font-weight: 700; color: #f59e0b; line-height: 1;");
            // "0.0" always shows one decimal, so 4 is shown as "4.0".
            builder.AddContent(324, csat.Average.ToString("0.0"));
            builder.AddMarkupContent(325, "<span style=\"font-size: 1rem; color: #5b6b7f;\">/5</span>");
            builder.CloseElement();
            builder.AddMarkupContent(326, "\r\n                        ");
            builder.AddMarkupContent(327, "<div class=\"text-muted\" style=\"font-size: .75rem;\">average rating</div>");
            builder.CloseElement();
            builder.AddMarkupContent(328, "\r\n                    ");

            builder.OpenElement(329, "div");
            builder.AddAttribute(330, "style", "flex: 1; min-width: 200px;");
            // Listed from five stars down to one, which is the top-to-bottom order of the bars.
            var distribution = new (int Stars, int Count)[]
            {
                (5, csat.Distribution.Five),
                (4, csat.Distribution.Four),
                (3, csat.Distribution.Three),
                (2, csat.Distribution.Two),
                (1, csat.Distribution.One)
            };
            // Bars are scaled against the largest bucket, not the total. With Five=8, Four=4 and
            // the rest 0, the peak is 8 and the bars are 100%, 50% and 0%. The floor of 1 avoids
            // dividing by zero.
            var peak = Math.Max(1, distribution.Max(d => d.Count));
            foreach (var (stars, count) in distribution)
            {
                // The int cast truncates, so count 1 against a peak of 3 gives 33%.
                var percent = (int)(100d * count / peak);

                builder.OpenElement(331, "div");
                builder.AddAttribute(332, "class", "d-flex align-items-center gap-2 mb-1");
                builder.AddAttribute(333, "style", "font-size: .75rem;");
                builder.OpenElement(334, "span");
                builder.AddAttribute(335, "style", "width: 42px; color: #64748b;");
                builder.AddContent(336, stars);
                builder.AddContent(337, " stars");
                builder.CloseElement();
                builder.AddMarkupContent(338, "\r\n                                ");
                builder.OpenElement(339, "div");
                builder.AddAttribute(340, "style", "flex: 1; background: #eef2f7; border-radius: 4px; height: 10px; overflow: hidden;");
                builder.OpenElement(341, "div");
                builder.AddAttribute(342, "style", "width: " + percent + "%; height: 100%; background: #f59e0b;");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(343, "\r\n                                ");
                builder.OpenElement(344, "span");
                builder.AddAttribute(345, "style", "width: 28px; text-align: right; color: #64748b;");
                builder.AddContent(346, count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            if (csat.RecentComments.Count > 0)
            {
                builder.OpenElement(347, "div");
                builder.AddAttribute(348, "class", "border-top pt-2");
                builder.AddMarkupContent(349, "<div class=\"text-muted mb-2\" style=\"font-size: .75rem; font-weight: 600;\">Recent comments</div>");
                foreach (var comment in csat.RecentComments)
                {
                    builder.OpenElement(350, "div");
                    builder.AddAttribute(351, "class", "mb-2");
                    builder.AddAttribute(352, "style", "font-size: .82rem;");
                    builder.OpenElement(353, "span");
                    builder.AddAttribute(354, "style", "color: #f59e0b;");
                    // A missing rating becomes 0 and renders as five empty stars.
                    builder.AddContent(355, RatingStars(comment.Rating.GetValueOrDefault()));
                    builder.CloseElement();
                    builder.AddMarkupContent(356, "\r\n                                ");
                    builder.OpenElement(357, "span");
                    builder.AddAttribute(358, "class", "text-muted ms-1");
                    builder.AddContent(359, comment.Agent);
                    builder.AddContent(360, " - ");
                    // "g" is the current culture's short date and time pattern, applied after
                    // converting to local time.
                    builder.AddContent(361, comment.When.ToLocalTime().ToString("g"));
                    builder.CloseElement();
                    builder.AddMarkupContent(362, "\r\n                                ");
                    builder.OpenElement(363, "div");
                    builder.AddAttribute(364, "style", "color: #334155;");
                    builder.AddContent(365, comment.Comment);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The header counts every entry, but the table lists only the first ten, in the order
        /// given; nothing is sorted here.
        /// </summary>
        private static void RenderLeaderboard(RenderTreeBuilder builder, List<AgentLeaderboardEntry> leaderboard)
        {
            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "card mb-4");
            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "card-header d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(370, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Top Agents (last 30 days)</h2>\r\n                ");
            builder.OpenElement(371, "span");
            builder.AddAttribute(372, "class", "text-muted fs-sm");
            builder.AddContent(373, leaderboard.Count);
            builder.AddContent(374, " agent");
            builder.AddContent(375, leaderboard.Count == 1 ? "" : "s");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(376, "\r\n            ");

            builder.OpenElement(377, "div");
            builder.AddAttribute(378, "class", "card-body p-0");
            builder.OpenElement(379, "table");
            builder.AddAttribute(380, "class", "table table-hover mb-0");
            builder.AddMarkupContent(381,
                "<thead><tr><th>Agent</th>\r\n" +
                "                            <th class=\"text-end\">Sessions</th>\r\n" +
                "                            <th class=\"text-end\">Avg rating</th>\r\n" +
                "                            <th class=\"text-end\">First-response</th>\r\n" +
                "                            <th>Last active</th></tr></thead>\r\n                    ");
            builder.OpenElement(382, "tbody");
            foreach (var agent in leaderboard.Take(10))
            {
                builder.OpenElement(383, "tr");
                builder.OpenElement(384, "td");
                builder.AddAttribute(385, "style", "font-weight: 500;");
                builder.AddContent(386, agent.AgentUserId);
                builder.CloseElement();
                builder.AddMarkupContent(387, "\r\n                                ");
                builder.OpenElement(388, "td");
                builder.AddAttribute(389, "class", "text-end");
                builder.OpenElement(390, "span");
                builder.AddAttribute(391, "class", "badge bg-light text-dark border");
                builder.AddContent(392, agent.SessionCount);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(393, "\r\n                                ");
                builder.OpenElement(394, "td");
                builder.AddAttribute(395, "class", "text-end");
                builder.AddAttribute(396, "style", "color: #f59e0b;");
                // Non-positive averages show "-". Otherwise one decimal in the current culture, so
                // 4.25 is shown as "4.3" in an English culture.
                builder.AddContent(397, agent.AvgRating > 0 ? agent.AvgRating.ToString("F1") : "-");
                builder.CloseElement();
                builder.AddMarkupContent(398, "\r\n                                ");
                builder.OpenElement(399, "td");
                builder.AddAttribute(400, "class", "text-end text-muted");
                // Example: 47.4 seconds is shown as "47s".
                builder.AddContent(401, agent.AvgFirstResponseSec > 0 ? $"{agent.AvgFirstResponseSec:F0}s" : "-");
                builder.CloseElement();
                builder.AddMarkupContent(402, "\r\n                                ");
                builder.OpenElement(403, "td");
                builder.AddAttribute(404, "class", "text-muted");
                builder.AddContent(405, agent.LastActivity.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Header with an optional CSV export button and a "View All" link, then the first ten
        /// sessions, or an empty-state message when none were loaded.
        /// </summary>
        private void RenderRecentSessions(RenderTreeBuilder builder)
        {
            builder.OpenElement(406, "div");
            builder.AddAttribute(407, "class", "card");
            builder.OpenElement(408, "div");
            builder.AddAttribute(409, "class", "card-header d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(410, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Recent Sessions</h2>\r\n            ");
            builder.OpenElement(411, "div");
            builder.AddAttribute(412, "class", "d-flex gap-2");

            // The export button appears only for users meeting the "perm:conversations.manage"
            // policy; others see only the "View All" link.
            builder.OpenComponent<AuthorizeView>(413);
            builder.AddComponentParameter(414, "Policy", "perm:conversations.manage");
            builder.AddAttribute(415, "Authorized", (RenderFragment<AuthenticationState>)(context => manager =>
            {
                manager.OpenElement(416, "button");
                manager.AddAttribute(417, "type", "button");
                manager.AddAttribute(418, "class", "btn btn-sm btn-outline-secondary");
                manager.AddAttribute(419, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsvAsync));
                // Blazor leaves a boolean attribute out when the value is false, so the button is
                // enabled whenever no export is running.
                manager.AddAttribute(420, "disabled", _exporting);
                manager.AddMarkupContent(421,
                    "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -1px; margin-right: 4px;\">" +
                    "<path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline>" +
                    "<line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>\r\n                            ");
                manager.AddContent(422, _exporting ? "Exporting..." : "Export CSV");
                manager.CloseElement();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(423, "\r\n                ");
            builder.AddMarkupContent(424,
                "<a href=\"sessions\" class=\"btn btn-sm btn-outline-primary\">\r\n" +
                "                    View All\r\n" +
                "                    <svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -1px; margin-left: 4px;\">" +
                "<polyline points=\"9 18 15 12 9 6\"></polyline></svg></a>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(425, "\r\n        ");

            builder.OpenElement(426, "div");
            builder.AddAttribute(427, "class", "card-body p-0");
            if (_recentSessions.Count > 0)
            {
                builder.OpenElement(428, "table");
                builder.AddAttribute(429, "class", "table table-hover mb-0");
                builder.AddMarkupContent(430,
                    "<thead><tr><th>ID</th>\r\n" +
                    "                            <th>Customer</th>\r\n" +
                    "                            <th>Agent</th>\r\n" +
                    "                            <th>Started</th>\r\n" +
                    "                            <th>Email</th>\r\n" +
                    "                            <th>Rating</th></tr></thead>\r\n                    ");
                builder.OpenElement(431, "tbody");
                // The first ten sessions, in the order GetSessionsAsync returned them.
                foreach (var session in _recentSessions.Take(10))
                {
                    builder.OpenElement(432, "tr");
                    builder.OpenElement(433, "td");
                    builder.OpenElement(434, "span");
                    builder.AddAttribute(435, "class", "badge bg-light text-dark border");
                    builder.AddContent(436, session.SessionId);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(437, "\r\n                                ");
                    builder.OpenElement(438, "td");
                    builder.AddAttribute(439, "style", "font-weight: 500;");
                    builder.AddContent(440, session.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(441, "\r\n                                ");
                    builder.OpenElement(442, "td");
                    builder.AddContent(443, session.AgentUserId);
                    builder.CloseElement();
                    builder.AddMarkupContent(444, "\r\n                                ");
                    builder.OpenElement(445, "td");
                    builder.AddAttribute(446, "class", "text-muted");
                    builder.AddContent(447, session.BeginTime.ToString("g"));
                    builder.CloseElement();
                    builder.AddMarkupContent(448, "\r\n                                ");
                    builder.OpenElement(449, "td");
                    builder.AddAttribute(450, "class", "text-muted");
                    // Null email shows "-".
                    builder.AddContent(451, session.Email ?? "-");
                    builder.CloseElement();
                    builder.AddMarkupContent(452, "\r\n                                ");
                    builder.OpenElement(453, "td");
                    builder.AddAttribute(454, "style", "color: #f59e0b;");
                    // A null AgentRating makes the lifted comparison false, so it shows "-".
                    // .Value is reached only when a positive rating is present.
                    builder.AddContent(455, session.AgentRating > 0 ? RatingStars(session.AgentRating.Value) : "-");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(456,
                    "<div class=\"empty-state\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\">" +
                    "<path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"></path></svg>\r\n" +
                    "                    <h2 class=\"h5\">No sessions yet</h2>\r\n" +
                    "                    <p>Chat sessions will appear here once visitors start chatting.</p></div>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Loads everything before starting the timer, so the first refresh cannot race the initial
        /// load's writes to _stats.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Reload();
            if (_disposed)
            {
                return;
            }
            // The first tick comes five seconds after loading, then one every five seconds. The
            // callback runs on a thread-pool thread, so InvokeAsync moves RefreshStatsAsync onto
            // the renderer's context before it touches fields or calls StateHasChanged.
            _refreshTimer = new System.Threading.Timer(_ => InvokeAsync(RefreshStatsAsync), null,
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Fetches run one after another. Stats and sessions are required, so an exception from
        /// either lands in the outer catch and shows the error panel. Each later fetch has its own
        /// catch, so a failure only hides its own section.
        /// </summary>
        private async Task Reload()
        {
            // Clearing both fields makes BuildRenderTree show the spinner while the retry runs.
            _errorMessage = null;
            _stats = null;
            try
            {
                _stats = await Api.GetStatsAsync();
                _recentSessions = await Api.GetSessionsAsync();
                try
                {
                    // A null response leaves the leaderboard null, which hides the section just
                    // like a failed call.
                    var lb = await Api.GetAgentPerformanceAsync(30);
                    _leaderboard = lb?.Leaderboard;
                }
                catch { _leaderboard = null; }
                // Each analytics section asks for a 30-day window. A failure nulls only that
                // field, so the rest of the page still renders.
                try { _timeseries = await Api.GetTimeSeriesAsync(30); } catch { _timeseries = null; }
                try { _heatmap = await Api.GetHeatmapAsync(30); } catch { _heatmap = null; }
                try { _csat = await Api.GetCsatAsync(30); } catch { _csat = null; }
                try { _sla = await Api.GetSlaAsync(30); } catch { _sla = null; }
                try
                {
                    // Only the per-status Counts map is read here; top: 1 keeps the returned item
                    // list minimal. A missing "Failed" key counts as zero, which hides the warning
                    // banner.
                    var outbox = await Api.GetWebhookOutboxAsync(status: "Failed", top: 1);
                    _webhookFailed = outbox.Counts.TryGetValue("Failed", out var n) ? n : 0;
                }
                catch { _webhookFailed = 0; }
            }
            catch (Exception ex)
            {
                // Only the exception's message text is kept, and RenderError shows it.
                _errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Replaces only _stats, so the stat cards and summary ratings change while every other
        /// section keeps its first-load data. While an error is set, new stats are stored but not
        /// shown, because the error panel comes first.
        /// </summary>
        private async Task RefreshStatsAsync()
        {
            try
            {
                _stats = await Api.GetStatsAsync();
                // Required because a timer tick is not a UI event, so Blazor would not re-render
                // on its own.
                StateHasChanged();
            }
            catch
            {
                // Silently fail on refresh — dashboard stays with last known data
            }
        }

        /// <summary>
        /// Sets the flag before releasing the timer, so an initial load still in progress sees it
        /// and skips creating a timer. The null-conditional call covers disposal before the timer
        /// exists.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _refreshTimer?.Dispose();
        }

        /// <summary>
        /// The guard and flag stop overlapping exports. Because this runs as an event handler,
        /// Blazor renders once the first await yields, so the button turns disabled and shows
        /// "Exporting..." while the download runs.
        /// </summary>
        private async Task ExportCsvAsync()
        {
            if (_exporting)
            {
                return;
            }
            _exporting = true;
            try
            {
                var (bytes, fileName) = await Api.DownloadSessionsCsvAsync();
                // Passes the file name, the "text/csv" MIME type and the bytes as a base64 string
                // to the JavaScript function SelriToDom.saveBlob.
                await JS.InvokeVoidAsync("SelriToDom.saveBlob", fileName, "text/csv", Convert.ToBase64String(bytes));
            }
            catch (Exception ex)
            {
                // A failed export sets the page-level error, so the dashboard is replaced by the
                // error panel until Retry runs Reload.
                _errorMessage = "Export failed: " + ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the button is re-enabled and the page
                // re-renders with either the data or the error.
                _exporting = false;
                StateHasChanged();
            }
        }

        // Star glyph for an average rating (0..5), rounded to the nearest
        // whole star.
        private static string RatingStars(double rating)
        {
            // Math.Round rounds half to even by default, so 2.5 becomes 2 and 3.5 becomes 4; 4.6
            // gives "★★★★★". Ratings above 5 are capped at five filled stars with no empty ones.
            var rounded = (int)Math.Round(rating);
            return new string('★', Math.Min(rounded, 5)) + new string('☆', Math.Max(0, 5 - rounded));
        }
    }
}
