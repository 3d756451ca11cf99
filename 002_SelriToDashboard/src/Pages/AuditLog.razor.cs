/*
 * A page for users in the Admin role that lists audit entries and exports them as CSV. The actor,
 * action and date filter fields feed BuildUrl, which both the JSON list load and the CSV export
 * use, so the table and the exported file match the same filters. Typing or picking a date goes
 * through DebounceReload, which waits 300 ms before calling Reload. The page shows one of three
 * states: an error alert with Retry, a spinner while _rows is null, or the card with the results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// The second attribute narrows access to the Admin role; the route maps the page to /audit-log.
/// </summary>
[Authorize]
[Authorize(Roles = "Admin")]
[Route("/audit-log")]
public class AuditLog : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Null means no result is ready, and the render shows the spinner; an empty list means the
    /// server answered with no entries.
    /// </summary>
    private List<AuditEntry>? _rows;
    private string _actor = "";
    private string _action = "";
    private DateTime? _from;
    private DateTime? _to;
    /// <summary>
    /// When set, the alert replaces the spinner and the table until Reload clears it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Disables the export button and makes a second click return early while a download is
    /// running.
    /// </summary>
    private bool _exporting;
    /// <summary>
    /// Holds the source for the pending debounce wait; each new filter change cancels the previous
    /// wait so only the latest one reloads.
    /// </summary>
    private CancellationTokenSource? _debounceCts;

    /// <summary>
    /// Sequence numbers are fixed per source position, and rows inside the loop reuse the same
    /// numbers, so the renderer can diff the tree between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Audit Log - SelriTo Admin")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h1 class=\"h3\">Audit Log</h1>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex gap-2 align-items-center flex-wrap");

        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "text");
        builder.AddAttribute(11, "class", "form-control form-control-sm");
        builder.AddAttribute(12, "style", "width: 150px;");
        builder.AddAttribute(13, "placeholder", "Actor...");
        // The value is formatted from the field, and the binder writes each keystroke back to
        // _actor before starting a debounced reload; SetUpdatesAttributeName keeps the DOM value
        // and the render tree in step.
        builder.AddAttribute(14, "value", BindConverter.FormatValue(_actor));
        builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this,
            (string value) => { _actor = value; return DebounceReload(); }, _actor));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "text");
        builder.AddAttribute(19, "class", "form-control form-control-sm");
        builder.AddAttribute(20, "style", "width: 150px;");
        builder.AddAttribute(21, "placeholder", "Action (e.g. agent.)");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_action));
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this,
            (string value) => { _action = value; return DebounceReload(); }, _action));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "date");
        builder.AddAttribute(27, "class", "form-control form-control-sm");
        builder.AddAttribute(28, "style", "width: 145px;");
        builder.AddAttribute(29, "title", "From (UTC)");
        // Dates use yyyy-MM-dd in the invariant culture, the format an HTML date input reads and
        // writes; clearing the input binds null and drops the filter.
        builder.AddAttribute(30, "value", BindConverter.FormatValue(_from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime? value) => { _from = value; return DebounceReload(); }, _from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(33, "<span class=\"text-muted\">to</span>");

        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "date");
        builder.AddAttribute(36, "class", "form-control form-control-sm");
        builder.AddAttribute(37, "style", "width: 145px;");
        builder.AddAttribute(38, "title", "To (UTC)");
        builder.AddAttribute(39, "value", BindConverter.FormatValue(_to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime? value) => { _to = value; return DebounceReload(); }, _to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsvAsync));
        // Stays disabled until the finally block in ExportCsvAsync resets the flag.
        builder.AddAttribute(45, "disabled", _exporting);
        builder.AddMarkupContent(46, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -1px; margin-right: 4px;\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>");
        builder.AddContent(47, _exporting ? "Exporting..." : "Export CSV");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The early return means an error hides the table even when rows were loaded before, for
        // example after a failed export.
        if (_error != null)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "alert alert-danger");
            builder.AddAttribute(50, "role", "alert");
            builder.AddContent(51, _error);
            builder.AddContent(52, " ");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "class", "btn btn-sm btn-outline-danger ms-2");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            builder.AddContent(56, "Retry");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (_rows == null)
        {
            builder.AddMarkupContent(57, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div><p class=\"text-muted mt-2\">Loading...</p></div>");
            return;
        }

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "card");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "card-header d-flex justify-content-between align-items-center py-2");
        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "class", "text-muted fs-sm");
        // This counts the rows returned, and the request asks for top=200, so it is not
        // necessarily the total number of matches.
        builder.AddContent(64, _rows.Count);
        builder.AddContent(65, " entries");
        builder.CloseElement();
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        builder.AddContent(70, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "card-body p-0");
        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(74, "<div class=\"empty-state\"><h2 class=\"h5\">No audit entries yet</h2><p>Admin actions like creating agents, changing settings, exporting GDPR data, or blocking IPs will appear here.</p></div>");
        }
        else
        {
            builder.OpenElement(75, "table");
            builder.AddAttribute(76, "class", "table table-hover mb-0");
            builder.AddMarkupContent(77, "<thead><tr><th>When</th><th>Actor</th><th>Action</th><th>Target</th><th>Details</th><th>IP</th></tr></thead>");
            builder.OpenElement(78, "tbody");
            foreach (var entry in _rows)
            {
                builder.OpenElement(79, "tr");

                builder.OpenElement(80, "td");
                builder.AddAttribute(81, "class", "text-muted");
                builder.AddAttribute(82, "style", "white-space: nowrap;");
                // ToLocalTime treats a UTC or unspecified value as UTC, so the time shows in the
                // local zone of the running code, while the date filters are labelled UTC.
                builder.AddContent(83, entry.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                builder.CloseElement();

                builder.OpenElement(85, "td");
                builder.AddAttribute(86, "style", "font-weight: 500;");
                // An empty actor is shown as "(system)".
                builder.AddContent(87, string.IsNullOrEmpty(entry.Actor) ? "(system)" : entry.Actor);
                builder.CloseElement();

                builder.OpenElement(89, "td");
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "badge bg-light text-dark border");
                builder.AddContent(92, entry.Action);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(94, "td");
                builder.AddAttribute(95, "class", "text-muted");
                builder.AddContent(96, entry.Target ?? "-");
                builder.CloseElement();

                builder.OpenElement(98, "td");
                builder.AddAttribute(99, "class", "text-muted text-truncate");
                builder.AddAttribute(100, "style", "max-width: 320px;");
                // The cell is cut off at 320px, so the full text goes in the tooltip.
                builder.AddAttribute(101, "title", entry.Details);
                builder.AddContent(102, entry.Details ?? "-");
                builder.CloseElement();

                builder.OpenElement(104, "td");
                builder.AddAttribute(105, "class", "text-muted");
                builder.AddContent(106, entry.IpAddress ?? "-");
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
    /// The first load runs with empty filters.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Reload();

    /// <summary>
    /// Clears any error and the rows, then fetches; a JSON null body becomes an empty list, and any
    /// exception's message is kept in _error for the alert.
    /// </summary>
    private async Task Reload()
    {
        _error = null;
        _rows = null;
        try
        {
            // The base URL already has a query string, which BuildUrl needs, since it appends
            // every filter with "&".
            var url = BuildUrl($"/api/v1/audit-log?top=200");
            _rows = await Http.GetFromJsonAsync<List<AuditEntry>>(url) ?? new();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Adds only the filters that are set; whitespace-only text is skipped, and values are escaped,
    /// so actor "a b" adds "&amp;actor=a%20b" and the colons in times become %3A.
    /// </summary>
    private string BuildUrl(string baseUrl)
    {
        string url = baseUrl;
        if (!string.IsNullOrWhiteSpace(_actor))
            url += "&actor=" + Uri.EscapeDataString(_actor);
        if (!string.IsNullOrWhiteSpace(_action))
            url += "&action=" + Uri.EscapeDataString(_action);
        if (_from.HasValue)
            url += "&fromUtc=" + Uri.EscapeDataString(_from.Value.ToString("yyyy-MM-ddTHH:mm:ss"));
        if (_to.HasValue)
            url += "&toUtc=" + Uri.EscapeDataString(_to.Value.AddDays(1).AddSeconds(-1).ToString("yyyy-MM-ddTHH:mm:ss"));
        return url;
    }

    /// <summary>
    /// Each call cancels the previous wait, so Task.Delay in that call throws
    /// TaskCanceledException, which is swallowed. Only a change followed by 300 ms of quiet reaches
    /// Reload. The token governs only the delay, so a Reload already started runs to completion.
    /// </summary>
    private async Task DebounceReload()
    {
        _debounceCts?.Cancel();
        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;
        try
        {
            await Task.Delay(300, token);
            await Reload();
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Uses the same filters as the table but asks for up to 1000 rows. The raw bytes are
    /// base64-encoded so they can pass through JS interop as a string to SelriToDom.saveBlob,
    /// together with the filename and MIME type.
    /// </summary>
    private async Task ExportCsvAsync()
    {
        // Stops a second export while one is running.
        if (_exporting) return;
        _exporting = true;
        try
        {
            var url = BuildUrl($"/api/v1/audit-log/export.csv?top=1000");
            // Server returns CSV directly (no JSON wrapper).
            var bytes = await Http.GetByteArrayAsync(url);
            // The filename carries the current UTC time to the second, as in
            // selrito-audit-yyyyMMdd-HHmmss.csv.
            var filename = $"selrito-audit-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
            var base64 = Convert.ToBase64String(bytes);
            await JS.InvokeVoidAsync("SelriToDom.saveBlob", filename, "text/csv", base64);
        }
        catch (Exception ex) { _error = "Export failed: " + ex.Message; }
        finally
        {
            // StateHasChanged makes the button re-enable and any export error show once the export
            // ends.
            _exporting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Holds one audit row from the JSON list. Id and atUtc are mapped by name attributes, and the
    /// other properties rely on the web defaults that GetFromJsonAsync uses, which match camelCase
    /// names without regard to case.
    /// </summary>
    private class AuditEntry
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public long AuditLogId { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("atUtc")] public DateTime At { get; set; }
        public string Actor { get; set; } = "";
        public string Action { get; set; } = "";
        public string? Target { get; set; }
        public string? Details { get; set; }
        public string? IpAddress { get; set; }
    }
}
