/*
 * Lets an administrator bring data in from another help desk in two steps, then follows the
 * server-side import jobs on the same page. Choosing a source and asking for a preview stores a
 * draft job whose dry-run counts and problems are shown. Starting, discarding, resuming,
 * cancelling and removing all go through Run, which manages the busy flag and the alerts, then
 * reloads the job list. A background loop refreshes the list every two seconds, but only while
 * some job is active. The API token fields are cleared after a successful use and when the page is
 * disposed.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Both attributes apply, so the page needs a signed-in user who is also in the Admin role.
/// </summary>
[Authorize]
[Authorize(Roles = "Admin")]
[Route("/import")]
public class DataImport : ComponentBase, IDisposable
{
    /// <summary>
    /// Every server call on this page goes through this service; the framework sets it before
    /// OnInitializedAsync runs.
    /// </summary>
    [Inject] private ImportApi Imports { get; set; } = default!;

    /// <summary>
    /// Null until the first successful load, which renders "Loading...". LoadAsync and the poll
    /// loop replace the whole list, and it still contains drafts, which the table filters out.
    /// </summary>
    private List<ImportJobInfo>? _jobs;
    /// <summary>
    /// Set by either preview call and cleared by Start or Discard; its Preview decides whether the
    /// dry-run card is rendered at all.
    /// </summary>
    private ImportJobInfo? _draft;                 // the unstarted import from the last preview
    private List<ImportProblemInfo>? _errors;      // failed rows for the expanded row
    /// <summary>
    /// Id of the single job whose failure list is expanded. It is set together with _errors, and
    /// only after those errors have loaded.
    /// </summary>
    private int? _errorsFor;

    // Shown inline beside the Resume button for an API import, so the admin gives the token
    // again before it resumes.
    private int? _resumeFor;
    /// <summary>
    /// Bound to the inline password box; emptied when the box opens, after a successful resume, and
    /// on Dispose.
    /// </summary>
    private string _resumeToken = "";

    /// <summary>
    /// Run clears both _error and _ok before each action, so only the latest outcome is shown;
    /// LoadAsync and ToggleErrorsAsync can also set _error.
    /// </summary>
    private string? _error;
    private string? _ok;
    /// <summary>
    /// True while Run awaits an action; the action buttons and the file picker render disabled so a
    /// second click cannot start another call meanwhile. Refresh and the failure toggle are not
    /// tied to it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cancellation source of the current polling loop; StartPolling replaces it and Dispose
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _poll;

    // The token is only sent when a preview or start asks for it, and is cleared afterwards.
    private string _tab = "chatwoot";
    private string _cwUrl = "";
    /// <summary>
    /// Starts at 1, matching the input's min attribute.
    /// </summary>
    private int _cwAccount = 1;
    private string _cwToken = "";

    /// <summary>
    /// Builds the markup by hand in a fixed order: title, header, alerts, source card, preview
    /// card, job list. Each helper's output is wrapped in its own region, so the helper can number
    /// its frames from 0 without clashing with the caller's sequence numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Import Data - SelriTo Admin")));
        builder.CloseComponent();

        builder.AddMarkupContent(3,
            "<div class=\"page-header\"><h1 class=\"h3\">Import Data</h1>\n" +
            "    <span class=\"text-muted fs-sm\">Bring contacts, conversations, labels and canned responses over from another help desk. " +
            "Imported conversations arrive closed and labelled \"imported\"; nothing is sent to anyone.</span></div>");

        // The error alert is placed before the success alert; Run never leaves both set.
        if (_error is not null) RenderAlert(builder, 4, "alert-danger", "alert", "data-import-error", _error);
        if (_ok is not null) RenderAlert(builder, 5, "alert-success", "status", "data-import-ok", _ok);

        builder.OpenRegion(6);
        RenderSourceCard(builder);
        builder.CloseRegion();

        // The preview card appears only when a draft exists and the server returned a Preview with
        // it.
        var preview = _draft?.Preview;
        if (preview is not null)
        {
            builder.OpenRegion(7);
            RenderPreview(builder, _draft!, preview);
            builder.CloseRegion();
        }

        builder.OpenRegion(8);
        RenderJobs(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// The marker attribute is added with no value, so the alert can be picked out by the attribute
    /// name alone; role is "alert" for errors and "status" for success.
    /// </summary>
    private static void RenderAlert(RenderTreeBuilder builder, int sequence, string kind, string role, string marker, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"alert {kind} py-2");
        builder.AddAttribute(2, "role", role);
        builder.AddAttribute(3, marker);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Tab strip first, then the body for the selected source. The two forms use different region
    /// sequence numbers, so switching tabs replaces one form with the other instead of diffing
    /// their contents against each other.
    /// </summary>
    private void RenderSourceCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header py-2");
        builder.OpenElement(4, "ul");
        builder.AddAttribute(5, "class", "nav nav-tabs card-header-tabs");
        builder.AddAttribute(6, "role", "tablist");
        builder.AddAttribute(7, "aria-label", "Import from");
        RenderTab(builder, 8, "chatwoot", "Chatwoot");
        RenderTab(builder, 9, "file", "Export file");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body fs-sm");
        if (_tab == "chatwoot")
        {
            builder.OpenRegion(12);
            RenderChatwootForm(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(13);
            RenderFileForm(builder);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Clicking a tab only sets _tab. Because the callback is created with this component as
    /// receiver, the component re-renders afterwards and the other form appears.
    /// </summary>
    private void RenderTab(RenderTreeBuilder builder, int sequence, string tab, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.AddAttribute(2, "role", "presentation");
        builder.OpenElement(3, "button");
        // Only the selected tab gets "active"; the others keep a trailing space in the class,
        // which is harmless.
        builder.AddAttribute(4, "class", "nav-link " + (_tab == tab ? "active" : ""));
        builder.AddAttribute(5, "role", "tab");
        builder.AddAttribute(6, "aria-selected", _tab == tab);
        builder.AddAttribute(7, "data-import-tab", tab);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
        builder.AddContent(9, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderChatwootForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<p class=\"text-muted mb-2\">\n" +
            "                Reads your Chatwoot account through its API: contacts, every conversation with its messages and private notes, labels and canned responses.\n" +
            "                Use an administrator's access token (Chatwoot: Profile settings, Access Token). The token is used for this import only and is not saved.\n" +
            "            </p>");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "row g-2 align-items-end");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col-md-4");
        builder.AddMarkupContent(5, "<label class=\"form-label mb-0\" for=\"cw-url\">Chatwoot address</label>");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "id", "cw-url");
        builder.AddAttribute(8, "class", "form-control form-control-sm");
        builder.AddAttribute(9, "placeholder", "https://app.chatwoot.com");
        builder.AddAttribute(10, "autocomplete", "off");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_cwUrl));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value => _cwUrl = value, _cwUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "col-md-2");
        builder.AddMarkupContent(15, "<label class=\"form-label mb-0\" for=\"cw-account\">Account id</label>");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "id", "cw-account");
        builder.AddAttribute(18, "type", "number");
        builder.AddAttribute(19, "min", "1");
        builder.AddAttribute(20, "class", "form-control form-control-sm");
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_cwAccount, CultureInfo.InvariantCulture));
        // Parsed with the invariant culture, so the account number does not depend on the server's
        // locale.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value => _cwAccount = value, _cwAccount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "col-md-4");
        builder.AddMarkupContent(25, "<label class=\"form-label mb-0\" for=\"cw-token\">API access token</label>");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "id", "cw-token");
        // A password input keeps the token hidden on screen; the value still lives in _cwToken
        // until it is cleared.
        builder.AddAttribute(28, "type", "password");
        builder.AddAttribute(29, "class", "form-control form-control-sm");
        builder.AddAttribute(30, "autocomplete", "off");
        builder.AddAttribute(31, "value", BindConverter.FormatValue(_cwToken));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => _cwToken = value, _cwToken));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "col-md-2");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn btn-sm btn-primary w-100");
        builder.AddAttribute(37, "data-import-preview-chatwoot");
        // PreviewChatwootAsync trims the address and the token before sending them.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewChatwootAsync));
        builder.AddAttribute(39, "disabled", _busy);
        builder.AddContent(40, "Preview");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// There is no separate upload button: choosing a file fires OnChange, which goes straight into
    /// PreviewFileAsync. The accept list only filters the browser's picker; the size limit is
    /// enforced in PreviewFileAsync.
    /// </summary>
    private void RenderFileForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<p class=\"text-muted mb-2\">\n" +
            "                Up to 20 MB: the <strong>SelriTo import JSON</strong> (any desk's data converted to it; see <code>docs/import-format.md</code>),\n" +
            "                an <strong>Intercom</strong> conversation export (conversation objects as Intercom's API returns them),\n" +
            "                or a <strong>contacts CSV</strong> (Chatwoot, Intercom, Tidio and most CRMs: name, email, phone, company, city, country, tags).\n" +
            "            </p>");
        builder.AddMarkupContent(1, "<label class=\"form-label mb-0\" for=\"import-file\">File</label>");
        builder.OpenComponent<InputFile>(2);
        builder.AddComponentParameter(3, "id", "import-file");
        builder.AddComponentParameter(4, "class", "form-control form-control-sm");
        builder.AddComponentParameter(5, "accept", ".json,.csv");
        builder.AddComponentParameter(6, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, PreviewFileAsync));
        builder.AddComponentParameter(7, "disabled", _busy);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the dry-run result for the draft: item counts, the problem list or a no-problems
    /// line, any server notes, and the Start and Discard buttons. Nothing is imported until Start
    /// is clicked.
    /// </summary>
    private void RenderPreview(RenderTreeBuilder builder, ImportJobInfo draft, ImportPreviewInfo preview)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card mb-3 border-primary");
        builder.AddAttribute(2, "aria-labelledby", "preview-title");
        builder.AddAttribute(3, "data-import-preview", draft.ImportJobId);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-header py-2");
        builder.OpenElement(6, "h2");
        builder.AddAttribute(7, "class", "h6 mb-0");
        builder.AddAttribute(8, "id", "preview-title");
        builder.AddContent(9, "Dry run: ");
        builder.AddContent(10, draft.Label);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card-body fs-sm");

        builder.OpenElement(13, "ul");
        builder.AddAttribute(14, "class", "list-inline mb-2");
        builder.AddAttribute(15, "data-import-counts");
        RenderCount(builder, 16, "contacts", preview.Contacts, " contacts");
        RenderCount(builder, 17, "conversations", preview.Conversations, " conversations");
        // Messages is nullable; when it is null the item is left out, rather than shown as zero.
        if (preview.Messages is int messages)
            RenderCount(builder, 18, "messages", messages, " messages");
        RenderCount(builder, 19, "labels", preview.Labels, " labels");
        RenderCount(builder, 20, "canned", preview.CannedResponses, " canned responses");
        // Only shown when some items were already imported earlier, and muted by overriding the
        // default item class.
        if (preview.AlreadyImported > 0)
            RenderCount(builder, 21, "already", preview.AlreadyImported, " already imported earlier (skipped)", "list-inline-item me-3 text-muted");
        builder.CloseElement();

        if (preview.ProblemCount > 0)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "mb-1");
            builder.OpenElement(24, "strong");
            builder.AddContent(25, preview.ProblemCount);
            builder.AddContent(26, " problem(s)");
            builder.CloseElement();
            // The server can report more problems than it lists. For example, with ProblemCount
            // 250 and 50 problems listed, this reads "250 problem(s), the first 50:"; when the
            // counts match, it ends with just ":".
            builder.AddContent(27, preview.ProblemCount > preview.Problems.Count ? $", the first {preview.Problems.Count}:" : ":");
            builder.CloseElement();

            builder.OpenElement(28, "ul");
            builder.AddAttribute(29, "class", "mb-2");
            builder.AddAttribute(30, "data-import-problems");
            RenderProblemItems(builder, 31, preview.Problems);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(32, "<p class=\"text-success mb-2\" data-import-no-problems>No problems found.</p>");
        }

        // Each note gets its own muted line below the problems.
        foreach (var note in preview.Notes)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "text-muted");
            builder.AddContent(35, note);
            builder.CloseElement();
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "mt-2 d-flex gap-2");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(40, "data-import-start");
        // Starts the draft held in _draft at click time; StartAsync sends the API token only for
        // an API import.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAsync(_draft!)));
        builder.AddAttribute(42, "disabled", _busy);
        builder.AddContent(43, "Start import");
        builder.CloseElement();
        builder.AddMarkupContent(44, " ");
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardAsync));
        builder.AddAttribute(48, "disabled", _busy);
        builder.AddContent(49, "Discard");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wrapped in a region so a call site can use a single sequence number. The data-count
    /// attribute names which figure the number is, and itemClass lets the already-imported item
    /// appear muted.
    /// </summary>
    private static void RenderCount(RenderTreeBuilder builder, int sequence, string key, int count, string text,
        string itemClass = "list-inline-item me-3")
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", itemClass);
        builder.OpenElement(2, "strong");
        builder.AddAttribute(3, "data-count", key);
        builder.AddContent(4, count);
        builder.CloseElement();
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by the preview's problem list and the expanded failure row. A null ExternalId becomes
    /// an empty string, so such a line reads "Kind  - Message".
    /// </summary>
    private static void RenderProblemItems(RenderTreeBuilder builder, int sequence, IEnumerable<ImportProblemInfo> problems)
    {
        builder.OpenRegion(sequence);
        foreach (var problem in problems)
        {
            builder.OpenElement(0, "li");
            builder.AddContent(1, problem.Kind);
            builder.AddContent(2, " ");
            builder.AddContent(3, problem.ExternalId ?? "");
            builder.AddContent(4, " - ");
            builder.AddContent(5, problem.Message);
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one of three states: "Loading..." while _jobs is null, an empty message when there
    /// is no non-draft job, or a table of non-draft jobs in the order the server returned them.
    /// Refresh calls LoadAsync directly rather than Run, so it neither sets _busy nor clears a
    /// success message.
    /// </summary>
    private void RenderJobs(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header py-2 d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(4, "<h2 class=\"h6 mb-0\">Imports</h2>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(8, "aria-label", "Refresh the list");
        builder.AddContent(9, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body p-0 position-relative");
        builder.AddAttribute(12, "style", "overflow-x: auto;");
        if (_jobs is null)
        {
            builder.AddMarkupContent(13, "<p class=\"text-muted p-3 mb-0\">Loading...</p>");
        }
        else if (!_jobs.Any(j => j.Status != "draft"))
        {
            builder.AddMarkupContent(14, "<p class=\"text-muted p-3 mb-0\" data-import-empty>No imports yet.</p>");
        }
        else
        {
            builder.OpenElement(15, "table");
            builder.AddAttribute(16, "class", "table table-sm align-middle mb-0 fs-sm");
            builder.AddAttribute(17, "data-import-table");
            builder.AddMarkupContent(18,
                "<thead><tr><th scope=\"col\">Source</th><th scope=\"col\">Status</th><th scope=\"col\">Imported</th>" +
                "<th scope=\"col\">Skipped / failed</th><th scope=\"col\">Started</th>" +
                "<th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>");
            builder.OpenElement(19, "tbody");
            // Uses the same filter as the emptiness check, so the table is never rendered with no
            // rows.
            foreach (var job in _jobs.Where(j => j.Status != "draft"))
            {
                builder.OpenRegion(20);
                RenderJobRow(builder, job);
                builder.CloseRegion();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Writes one row per job with six cells: source and label, status, progress counts, skipped or
    /// failed, times, and actions. A second row spanning all six columns follows when this job's
    /// failures are expanded.
    /// </summary>
    private void RenderJobRow(RenderTreeBuilder builder, ImportJobInfo j)
    {
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "data-import-row", j.ImportJobId);

        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "style", "max-width: 300px;");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "badge bg-light text-dark border me-1");
        builder.AddContent(6, SourceLabel(j.Source));
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "text-truncate");
        builder.AddContent(10, j.Label);
        builder.CloseElement();
        // Any status can carry a last error; it is red only for a failed job and warning-tinted
        // otherwise.
        if (!string.IsNullOrEmpty(j.LastError))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", j.Status == "failed" ? "text-danger" : "text-warning-emphasis");
            builder.AddAttribute(13, "data-import-lasterror");
            builder.AddContent(14, j.LastError);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(15, "td");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "badge " + StatusClass(j.Status));
        builder.AddAttribute(18, "data-import-status");
        builder.AddContent(19, StatusLabel(j));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "td");
        builder.AddAttribute(21, "data-import-progress");
        builder.AddContent(22, j.ConversationsImported);
        builder.AddContent(23, " conversations, ");
        builder.AddContent(24, j.MessagesImported);
        builder.AddContent(25, " messages, ");
        builder.AddContent(26, j.NotesImported);
        builder.AddMarkupContent(27, " notes<br>");
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "text-muted");
        builder.AddContent(30, j.ContactsCreated);
        builder.AddContent(31, " new contacts (");
        builder.AddContent(32, j.ContactsMatched);
        builder.AddContent(33, " matched), ");
        builder.AddContent(34, j.LabelsCreated);
        builder.AddContent(35, " labels, ");
        builder.AddContent(36, j.CannedCreated);
        builder.AddContent(37, " canned");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(38, "td");
        builder.AddContent(39, j.AlreadyImported);
        builder.AddMarkupContent(40, " already there\n");
        // The failure toggle appears only when rows failed; aria-expanded is true while this job's
        // list is open.
        if (j.Failed > 0)
        {
            builder.OpenElement(41, "div");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn btn-link btn-sm p-0 text-danger");
            builder.AddAttribute(44, "data-import-errors", j.ImportJobId);
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleErrorsAsync(j.ImportJobId)));
            builder.AddAttribute(46, "aria-expanded", _errorsFor == j.ImportJobId);
            builder.AddContent(47, j.Failed);
            builder.AddContent(48, " failed - why?");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(49, "td");
        // Shows a dash when the job has not started. Times are converted to local time as
        // abbreviated month, day and 24-hour time.
        builder.AddContent(50, j.StartedAt?.ToLocalTime().ToString("MMM d, HH:mm") ?? "-");
        if (j.FinishedAt is DateTime finished)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "text-muted");
            builder.AddContent(53, "done ");
            builder.AddContent(54, finished.ToLocalTime().ToString("MMM d, HH:mm"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(55, "td");
        builder.AddAttribute(56, "class", "text-nowrap text-end");
        // An active job offers only Cancel. Inactive jobs offer Remove, plus Resume when the
        // server marks them resumable.
        if (j.IsActive)
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "btn btn-sm btn-outline-danger");
            builder.AddAttribute(59, "data-import-cancel", j.ImportJobId);
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CancelAsync(j)));
            builder.AddAttribute(61, "disabled", _busy);
            builder.AddContent(62, "Cancel");
            builder.CloseElement();
        }
        else
        {
            if (j.Resumable)
            {
                // The token box appears only for an API import, and only after a first Resume
                // click has set _resumeFor to this row; file imports resume in a single click.
                if (j.IsChatwoot && _resumeFor == j.ImportJobId)
                {
                    // The id includes the job id, so the hidden label's for attribute matches this
                    // row's input.
                    var inputId = "resume-token-" + j.ImportJobId.ToString();
                    builder.OpenElement(63, "label");
                    builder.AddAttribute(64, "class", "visually-hidden");
                    builder.AddAttribute(65, "for", inputId);
                    builder.AddContent(66, "API access token");
                    builder.CloseElement();
                    builder.OpenElement(67, "input");
                    builder.AddAttribute(68, "id", inputId);
                    builder.AddAttribute(69, "type", "password");
                    builder.AddAttribute(70, "class", "form-control form-control-sm d-inline-block");
                    builder.AddAttribute(71, "style", "width: 180px;");
                    builder.AddAttribute(72, "placeholder", "API access token");
                    builder.AddAttribute(73, "autocomplete", "off");
                    builder.AddAttribute(74, "value", BindConverter.FormatValue(_resumeToken));
                    builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => _resumeToken = value, _resumeToken));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(78, "data-import-resume", j.ImportJobId);
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResumeAsync(j)));
                builder.AddAttribute(80, "disabled", _busy);
                builder.AddContent(81, "Resume");
                builder.CloseElement();
            }
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(84, "data-import-delete", j.ImportJobId);
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(j)));
            builder.AddAttribute(86, "disabled", _busy);
            builder.AddAttribute(87, "aria-label", "Remove import " + j.ImportJobId.ToString() + " from the list");
            builder.AddContent(88, "Remove");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // _errorsFor is set only once errors have loaded, so checking both keeps a stale id from
        // rendering an empty row.
        if (_errorsFor == j.ImportJobId && _errors is not null)
        {
            builder.OpenElement(89, "tr");
            builder.OpenElement(90, "td");
            builder.AddAttribute(91, "colspan", "6");
            builder.AddAttribute(92, "class", "bg-light");
            builder.OpenElement(93, "ul");
            builder.AddAttribute(94, "class", "mb-0");
            builder.AddAttribute(95, "data-import-error-list");
            RenderProblemItems(builder, 96, _errors);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Loads the list first, so _jobs is filled before the loop checks it. If that load fails,
    /// _jobs stays null and the loop keeps skipping until Refresh or an action loads the list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        StartPolling();
    }

    /// <summary>
    /// Stops the polling loop and drops both tokens, so no entered token is held after the page
    /// goes away.
    /// </summary>
    public void Dispose()
    {
        _poll?.Cancel();
        _cwToken = _resumeToken = "";
    }

    // Follows progress while the server imports; skips the call while nothing is active.
    private void StartPolling()
    {
        // Cancels any earlier loop, so only one loop polls at a time.
        _poll?.Cancel();
        // The loop captures its own source in cts, so it keeps checking the right token even after
        // _poll is replaced.
        var cts = _poll = new();
        // Runs on the thread pool and is not awaited; cancellation is the only way it ends.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // On cancellation, Delay throws TaskCanceledException, which the outer catch
                    // absorbs to end the loop quietly.
                    await Task.Delay(TimeSpan.FromSeconds(2), cts.Token);
                    // No server call while nothing is active. A job becomes active through an
                    // action, and Run reloads the list, so the next tick sees it.
                    if (_jobs is null || !_jobs.Any(j => j.IsActive)) continue;
                    try
                    {
                        var jobs = await Imports.ListAsync();
                        // Checked again after the await, so a list that arrives after disposal is
                        // neither stored nor rendered.
                        if (cts.IsCancellationRequested) break;
                        _jobs = jobs;
                        // This code runs off the component's dispatcher, so the render is
                        // marshalled onto it through InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                    catch { /* the next tick retries */ }
                }
            }
            catch (TaskCanceledException) { }
        });
    }

    /// <summary>
    /// A successful load replaces the list and clears _error, so Refresh also dismisses an earlier
    /// error. A failed load keeps the previous list and shows the exception message.
    /// </summary>
    private async Task LoadAsync()
    {
        try { _jobs = await Imports.ListAsync(); _error = null; }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Wraps every state-changing action. It clears both alerts, runs the action, sets the success
    /// text only if the action returned, then reloads the list so the new status shows. On failure
    /// the message goes to _error and the list is not reloaded; _busy is reset either way because
    /// the catch takes every exception. Event handlers re-render after their first await, so the
    /// disabled buttons show while the call is pending.
    /// </summary>
    private async Task Run(Func<Task> action, string? ok = null)
    {
        _busy = true; _error = null; _ok = null;
        try { await action(); _ok = ok; await LoadAsync(); }
        catch (Exception ex) { _error = ex.Message; }
        _busy = false;
    }

    /// <summary>
    /// The returned job replaces any draft already on the page and becomes the previewed draft.
    /// </summary>
    private Task PreviewChatwootAsync() => Run(async () =>
        _draft = await Imports.PreviewChatwootAsync(_cwUrl.Trim(), _cwAccount, _cwToken.Trim()));

    private Task PreviewFileAsync(InputFileChangeEventArgs e) => Run(async () =>
    {
        var file = e.File;
        // The limit is 20 * 1024 * 1024 = 20,971,520 bytes. A file of exactly that size passes the
        // check; one byte more throws here, and Run shows the message.
        if (file.Size > 20L * 1024 * 1024) throw new InvalidOperationException("The file is larger than 20 MB; split it.");
        // The read limit is one byte above the checked size, so a file that passed the check is
        // not cut off by OpenReadStream's own limit. The stream is disposed once the preview call
        // returns.
        await using var stream = file.OpenReadStream(20L * 1024 * 1024 + 1);
        _draft = await Imports.PreviewFileAsync(file.Name, file.ContentType, stream);
    });

    /// <summary>
    /// File imports send null in place of a token. The draft and the token are cleared only after
    /// the server accepts the start; if it fails, both stay, so Start can be retried.
    /// </summary>
    private Task StartAsync(ImportJobInfo job) => Run(async () =>
    {
        await Imports.StartAsync(job.ImportJobId, job.IsChatwoot ? _cwToken.Trim() : null);
        _draft = null;
        _cwToken = "";   // not needed again
    }, "Import started. It runs on the server; this list follows it, and you can leave the page.");

    /// <summary>
    /// If the server delete throws, _draft is kept and the preview card stays on screen.
    /// </summary>
    private Task DiscardAsync() => Run(async () =>
    {
        if (_draft is not null) await Imports.DeleteAsync(_draft.ImportJobId);
        _draft = null;
    });

    /// <summary>
    /// Clicking Resume on another row moves the token box to that row and empties it; file imports
    /// go straight to Run.
    /// </summary>
    private Task ResumeAsync(ImportJobInfo job)
    {
        // An API import needs its token again; the first click opens the box beside this row,
        // the second one resumes with the token given there.
        if (job.IsChatwoot && _resumeFor != job.ImportJobId)
        {
            _resumeFor = job.ImportJobId;
            _resumeToken = "";
            return Task.CompletedTask;
        }
        // Resuming uses the same StartAsync call that starts a draft. The box closes only on
        // success, so after a failure the token can be corrected and Resume clicked again.
        return Run(async () =>
        {
            await Imports.StartAsync(job.ImportJobId, job.IsChatwoot ? _resumeToken.Trim() : null);
            _resumeFor = null;
            _resumeToken = "";
        }, "Import resumed. Anything already imported is skipped.");
    }

    /// <summary>
    /// Only asks the server to cancel. The reload in Run shows whatever status the server reports
    /// right away, and the poll keeps following the job while it is still active.
    /// </summary>
    private Task CancelAsync(ImportJobInfo job) => Run(
        () => Imports.CancelAsync(job.ImportJobId),
        "Cancelling. What was imported stays; Resume carries on later.");

    /// <summary>
    /// If this job's failure list was open, it is collapsed as well, so no row is left pointing at
    /// a removed job.
    /// </summary>
    private Task DeleteAsync(ImportJobInfo job) => Run(async () =>
    {
        await Imports.DeleteAsync(job.ImportJobId);
        if (_errorsFor == job.ImportJobId) { _errorsFor = null; _errors = null; }
    }, "Removed from the list. The imported data stays, and a later import of the same source still recognises it.");

    /// <summary>
    /// Clicking the open job collapses its list; clicking another job loads that job's errors and
    /// switches to it. This bypasses Run, so it does not touch _busy or the alerts on success; a
    /// failed load sets _error and leaves the previous expansion as it was.
    /// </summary>
    private async Task ToggleErrorsAsync(int id)
    {
        if (_errorsFor == id) { _errorsFor = null; _errors = null; return; }
        try { _errors = await Imports.ErrorsAsync(id); _errorsFor = id; }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Any source other than the three listed, including an unknown one, is shown as "Import JSON".
    /// </summary>
    private static string SourceLabel(string source) => source switch
    {
        "chatwoot" => "Chatwoot",
        "intercom-json" => "Intercom file",
        "contacts-csv" => "Contacts CSV",
        _ => "Import JSON"
    };

    /// <summary>
    /// A running job shows its phase when the server sends one, such as "Running: messages" for
    /// Phase "messages". Statuses not listed are shown verbatim.
    /// </summary>
    private static string StatusLabel(ImportJobInfo j) => j.Status switch
    {
        "queued" => "Queued",
        "running" => j.Phase is null ? "Running" : $"Running: {j.Phase}",
        "completed" => "Completed",
        "failed" => "Failed",
        "cancelled" => "Cancelled",
        "interrupted" => "Interrupted",
        _ => j.Status
    };

    /// <summary>
    /// Statuses not listed, such as "cancelled" or "draft", fall back to the grey badge.
    /// </summary>
    private static string StatusClass(string status) => status switch
    {
        "completed" => "bg-success",
        "failed" => "bg-danger",
        "running" or "queued" => "bg-primary",
        "interrupted" => "bg-warning text-dark",
        _ => "bg-secondary"
    };
}
