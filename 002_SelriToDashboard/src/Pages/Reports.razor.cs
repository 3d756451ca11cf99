using System.Globalization;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>The admin's reports. The page shows a live snapshot of the inbox. For a range of UTC days it also
/// shows the conversation, group, SLA, bot and AI resolution reports from /api/v1/reports. The reports are drawn
/// as tiles, inline SVG and bars, and the current tab can be exported as CSV.</summary>
[Authorize(Policy = "perm:reports.view")]
[Route("/reports")]
public partial class Reports : ComponentBase, IDisposable
{
    /// <summary>The tabs, in the order they are shown.</summary>
    private static readonly (string Key, string Label)[] Tabs =
    {
        ("live", "Live"), ("conversations", "Conversations"), ("labels", "Labels"),
        ("departments", "Departments"), ("teams", "Teams"), ("sites", "Sites"), ("inboxes", "Inboxes"),
        ("agents", "Agents"), ("sla", "SLA"), ("bot", "Bot"), ("ai", "AI resolution")
    };

    /// <summary>The conversation statuses, in the stacked chart's order.</summary>
    private static readonly string[] Statuses = { "open", "pending", "snoozed", "resolved" };

    /// <summary>How often the live tab re-reads the snapshot while it is showing.</summary>
    private const int LiveRefreshSeconds = 15;

    /// <summary>The names shown for the AI resolution chart's three segments.</summary>
    private static readonly Dictionary<string, string> AiSeriesNames = new()
    {
        ["snoozed"] = "resolved by the bot",
        ["pending"] = "handed off",
        ["open"] = "came back, not helped or still open"
    };

    /// <summary>
    /// Read only when the page initialises and when parameters are set; an unknown key is ignored,
    /// and the tab shown stays as it was.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    [Inject]
    private NavigationManager Nav { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IdentityApi Identity { get; set; } = default!;
    /// <summary>
    /// The tab a fresh page opens on when ?tab= is absent or names no tab.
    /// </summary>
    private string _tab = "conversations";
    /// <summary>
    /// Thirty days in all: the range counts today and the 29 days before it.
    /// </summary>
    private DateTime _from = DateTime.UtcNow.Date.AddDays(-29);   // first day, inclusive (UTC)
    private DateTime _to = DateTime.UtcNow.Date;                  // last day, inclusive
    private ConversationsReport? _conv;
    private GroupReport? _group;
    private BotReport? _bot;
    private BotResolutionReport? _ai;
    /// <summary>
    /// Set when the AI report answers 402; the AI tab then shows the plan-locked panel in place of
    /// the report.
    /// </summary>
    private bool _aiLocked;
    /// <summary>
    /// Hours a bot conversation must stay away to count as resolved; Query clamps it to 1..336
    /// before sending.
    /// </summary>
    private int _reopenHours = 24;
    private LiveOverview? _live;
    private SlaReportResult? _sla;
    /// <summary>
    /// Only a successful load overwrites this, so a failed load leaves the previous report's
    /// warning showing.
    /// </summary>
    private bool _truncated;
    /// <summary>
    /// The live polling loop's token; every call to StartLiveLoop cancels it, so at most one loop
    /// keeps writing _live.
    /// </summary>
    private CancellationTokenSource? _liveLoop;
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Keeps OnParametersSetAsync from loading a second time during the first render, before
    /// OnInitializedAsync has finished.
    /// </summary>
    private bool _initialised;

    protected override async Task OnInitializedAsync()
    {
        // Only a known key is used, so a mistyped ?tab= opens the default tab and not an empty
        // page.
        if (TabQuery is not null && Tabs.Any(t => t.Key == TabQuery))
            _tab = TabQuery;
        await LoadAsync();
        _initialised = true;
        // This comes after the first load, so the live tab's first poll happens one interval after
        // its snapshot.
        StartLiveLoop();
    }

    /// <summary>A change of ?tab= while the page is open loads that tab and turns the live refresh on or off.</summary>
    protected override async Task OnParametersSetAsync()
    {
        // A tab picked with a button does not change TabQuery, so this fires only when the URL's
        // tab differs from the one shown.
        if (_initialised && TabQuery is not null && TabQuery != _tab && Tabs.Any(t => t.Key == TabQuery))
        {
            _tab = TabQuery;
            await LoadAsync();
            StartLiveLoop();
        }
    }

    /// <summary>Polls the live snapshot while the live tab is showing.</summary>
    private void StartLiveLoop()
    {
        // This cancels the previous loop before checking the tab, so a move away from live stops
        // polling.
        _liveLoop?.Cancel();
        if (_tab != "live")
            return;
        // The loop holds onto its own token; a later loop overwriting _liveLoop does not leave
        // this one running.
        var cts = _liveLoop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The wait comes before the fetch, because LoadAsync has already read the
                    // first snapshot.
                    await Task.Delay(TimeSpan.FromSeconds(LiveRefreshSeconds), cts.Token);
                    // This covers a tab change that landed while the delay was running but before
                    // the token was cancelled.
                    if (_tab != "live")
                        return;
                    try
                    {
                        var next = await Identity.GetAsync<LiveOverview>("/api/v1/reports/live");
                        // A response that comes back after cancellation is dropped, so it cannot
                        // write over a newer tab's state.
                        if (cts.IsCancellationRequested)
                            return;
                        _live = next;
                        // The loop runs off the render context, so the repaint has to be sent
                        // through InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                    catch
                    {
                        // a failed refresh keeps what is on screen
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Only the polling loop needs stopping; the token source is not disposed.
    /// </summary>
    public void Dispose() => _liveLoop?.Cancel();

    /// <summary>
    /// Any list link built here carries the report's from/to range as yyyy-MM-dd.
    /// </summary>
    private string ListLink(string filter) => $"sessions?{filter}&from={_from:yyyy-MM-dd}&to={_to:yyyy-MM-dd}";

    /// <summary>The session list behind a report row, filtered by the row's key. Null when the row leads nowhere.</summary>
    private string? GroupLink(string key) => _tab switch
    {
        "labels" => string.IsNullOrEmpty(key) ? null : ListLink($"label={Uri.EscapeDataString(key)}"),
        "departments" => DepartmentLink(key),
        "teams" => ListLink($"team={Uri.EscapeDataString(string.IsNullOrEmpty(key) ? "none" : key)}"),
        "sites" => ListLink($"site={Uri.EscapeDataString(string.IsNullOrEmpty(key) ? "none" : key)}"),
        "inboxes" => ListLink($"inbox={Uri.EscapeDataString(string.IsNullOrEmpty(key) ? "web" : key)}"),
        "agents" => AgentLink(key),
        _ => null
    };

    /// <summary>An assignee bar's conversations: the list's assignee tab, with "unassigned" for those.</summary>
    private string? AgentLink(string key) => ListLink($"assignee={Uri.EscapeDataString(string.IsNullOrEmpty(key) ? "unassigned" : key)}");

    /// <summary>A department bar's conversations: the list's department= filter (0 for the "None" group).</summary>
    private string? DepartmentLink(string key) => ListLink($"department={Uri.EscapeDataString(string.IsNullOrEmpty(key) ? "0" : key)}");

    /// <summary>
    /// The stacked chart sets a click handler on every segment, so charts drawn with clickable
    /// false stop here.
    /// </summary>
    private void OpenSegment(bool clickable, string status, string day)
    {
        if (!clickable)
            return;
        // A segment covers a single day, which makes from and to the same date.
        Nav.NavigateTo($"sessions?status={status}&from={day}&to={day}");
    }

    /// <summary>
    /// A live figure drawn as a card and wrapped in a link, so a click on the tile opens those
    /// conversations.
    /// </summary>
    private RenderFragment LiveTile(string label, int value, string href, string id) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-6 col-md-3");
        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "class", "rv-tile");
        builder.AddAttribute(4, "href", href);
        builder.AddAttribute(5, "id", id);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card-body py-2");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "rv-muted");
        builder.AddContent(12, label);
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "rv-hero");
        builder.AddContent(15, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>The report's URL: from, to and, on the AI tab, the re-open window; with csv, the CSV form.</summary>
    private string Query(bool csv = false) =>
        (_tab == "ai"
            ? $"/api/v1/reports/bot-resolution?from={_from:yyyy-MM-dd}&to={_to:yyyy-MM-dd}&reopenHours={Math.Clamp(_reopenHours, 1, 336)}"
            : $"/api/v1/reports/{_tab}?from={_from:yyyy-MM-dd}&to={_to:yyyy-MM-dd}") + (csv ? "&format=csv" : "");

    /// <summary>
    /// Turns a 0..1 rate into a whole percent, so 0.456 shows as "46%"; null shows as "-".
    /// </summary>
    private static string Pct(double? rate) =>
        rate is null ? "-" : (rate.Value * 100).ToString("0", CultureInfo.InvariantCulture) + "%";

    private async Task SwitchAsync(string tab)
    {
        _tab = tab;
        await LoadAsync();
        StartLiveLoop();
    }

    /// <summary>
    /// Each report field is cleared first, so the render check finds only the new tab's data. On
    /// the live tab the old snapshot stays up while the reload runs.
    /// </summary>
    private async Task LoadAsync()
    {
        _busy = true;
        _error = null;
        _conv = null;
        _group = null;
        _bot = null;
        _ai = null;
        _aiLocked = false;
        _sla = null;
        if (_tab != "live")
            _live = null;
        try
        {
            switch (_tab)
            {
                case "live":
                    _live = await Identity.GetAsync<LiveOverview>("/api/v1/reports/live");
                    // The live snapshot has no truncation flag, so the warning from an earlier tab
                    // is cleared here.
                    _truncated = false;
                    break;
                case "sla":
                    _sla = await Identity.GetAsync<SlaReportResult>(Query());
                    _truncated = _sla.Meta.Truncated;
                    break;
                case "conversations":
                    _conv = await Identity.GetAsync<ConversationsReport>(Query());
                    _truncated = _conv.Meta.Truncated;
                    break;
                case "bot":
                    _bot = await Identity.GetAsync<BotReport>(Query());
                    _truncated = _bot.Meta.Truncated;
                    break;
                case "ai":
                    try
                    {
                        _ai = await Identity.GetAsync<BotResolutionReport>(Query());
                        _truncated = _ai.Meta.Truncated;
                    }
                    catch (ApiException locked) when (locked.Status == 402)
                    {
                        _aiLocked = true;
                    }
                    break;
                default:
                    _group = await Identity.GetAsync<GroupReport>(Query());
                    _truncated = _group.Meta.Truncated;
                    break;
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    /// <summary>
    /// Fetches the current tab's report again as CSV and hands it to the browser as a download.
    /// </summary>
    private async Task ExportAsync()
    {
        _busy = true;
        try
        {
            var csv = await Identity.GetTextAsync(Query(true));
            var bytes = System.Text.Encoding.UTF8.GetBytes(csv);
            // The text is sent base64-encoded as UTF-8, and the file name carries the tab and the
            // date range.
            await JS.InvokeVoidAsync("SelriToDom.saveBlob", $"selrito-{_tab}-{_from:yyyy-MM-dd}-to-{_to:yyyy-MM-dd}.csv", "text/csv", Convert.ToBase64String(bytes));
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }
}
