/*
 * Renders the authorized "/missed-chats" admin page by building its render tree by hand, and lists
 * "leave a message" submissions fetched through ApiClient. OnInitializedAsync calls Reload, which
 * fills _items. The render then picks one of three views: the error alert when _errorMessage is
 * set, a spinner while _items is null, and the table otherwise. Row and header buttons call
 * Reload, ExportCsvAsync, DeleteAsync, OpenReply, CloseReply and SendReplyAsync, which change the
 * private fields that the next render reads. The reply fields hold one shared draft, so only the
 * row whose id equals _replyingId gets an inline reply editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Any authenticated user who passes the default policy can open the page. Export and Delete are
/// further limited by ManagePolicy through AuthorizeView.
/// </summary>
[Authorize]
[Route("/missed-chats")]
public class MissedChats : ComponentBase
{
    /// <summary>
    /// Both AuthorizeView wrappers use this policy name, so it gates only the Export CSV and Delete
    /// buttons. Refresh and Reply are shown to every user who reaches the page.
    /// </summary>
    private const string ManagePolicy = "perm:conversations.manage";

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Null means loading, or that the last load failed. An empty list means the load succeeded
    /// with no entries. BuildRenderTree relies on this difference to choose between the spinner and
    /// the "all caught up" state.
    /// </summary>
    private List<MissedChatItem>? _items;
    /// <summary>
    /// When this is non-null the render shows only the alert and Retry and returns early, so the
    /// table is hidden even if _items is loaded. Export and delete failures set it as well, and
    /// only Reload clears it.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// Guards against a second export starting while one is running, and drives the button's
    /// disabled state and label.
    /// </summary>
    private bool _exporting;

    // Inline-reply state. Only one row can be open at a time.
    private int? _replyingId;
    /// <summary>
    /// This is the single draft buffer for whichever row is open. OpenReply clears it only when the
    /// user switches to a different row.
    /// </summary>
    private string _replyText = "";
    /// <summary>
    /// Send failures are shown inside the reply row instead of in _errorMessage, so a failed send
    /// does not replace the whole table with the page alert.
    /// </summary>
    private string? _replyError;
    /// <summary>
    /// True while a send is in flight. It disables the textarea, Send and Cancel, and makes
    /// SendReplyAsync ignore repeated clicks.
    /// </summary>
    private bool _sending;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff successive renders.
    /// Numbers inside the foreach repeat for each row, and branches that are skipped simply leave
    /// their numbers unused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Missed Chats - SelriTo Admin")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<div class=\"page-header\"><h1 class=\"h3\">Missed Chats</h1>\n    <span class=\"text-muted fs-sm\">\"Leave a message\" submissions captured when no agent was online.</span></div>");

        // The error check comes before the null check, so a failed load shows the alert instead of
        // a spinner that would never finish.
        if (_errorMessage != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "alert alert-danger d-flex align-items-center gap-2 mb-3");
            builder.AddMarkupContent(6, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"></line><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"></line></svg>\n        ");
            builder.OpenElement(7, "div");
            builder.AddContent(8, _errorMessage);
            builder.AddContent(9, " ");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn btn-sm btn-outline-danger ms-2");
            // Retry calls the same Reload, which clears the error and shows the spinner again
            // while it fetches.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            builder.AddContent(13, "Retry");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (_items == null)
        {
            builder.AddMarkupContent(14, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div>\n        <p class=\"text-muted mt-2\">Loading...</p></div>");
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card");

        // ---------- Header ----------
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "card-header d-flex justify-content-between align-items-center py-2");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "text-muted fs-sm");
        // The count and the word agree in number: 1 gives "1 missed message", and 3 or 0 give "3
        // missed messages" or "0 missed messages".
        builder.AddContent(21, _items.Count);
        builder.AddContent(22, " missed ");
        builder.AddContent(23, _items.Count == 1 ? "message" : "messages");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n            ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "d-flex gap-2");
        // AuthorizeView renders the Authorized fragment only when the current user meets
        // ManagePolicy. Otherwise nothing appears in place of the Export button.
        builder.OpenComponent<AuthorizeView>(27);
        builder.AddComponentParameter(28, "Policy", ManagePolicy);
        builder.AddComponentParameter(29, "Authorized", (RenderFragment<AuthenticationState>)(context => export =>
        {
            export.OpenElement(30, "button");
            export.AddAttribute(31, "class", "btn btn-sm btn-outline-secondary");
            export.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsvAsync));
            export.AddAttribute(33, "disabled", _exporting);
            export.AddAttribute(34, "title", "Download as CSV");
            export.AddMarkupContent(35, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -1px; margin-right: 4px;\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></svg>\n                            ");
            export.AddContent(36, _exporting ? "Exporting..." : "Export CSV");
            export.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\n                ");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        builder.AddContent(41, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ---------- Body ----------
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "card-body p-0");
        // An empty list gets the empty-state panel instead of a table with no body rows.
        if (_items.Count == 0)
        {
            builder.AddMarkupContent(44, "<div class=\"empty-state\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\"><polyline points=\"20 6 9 17 4 12\"></polyline></svg>\n                    <h2 class=\"h5\">You're all caught up</h2>\n                    <p>No missed chats. New \"leave a message\" submissions will appear here.</p></div>");
        }
        else
        {
            builder.OpenElement(45, "table");
            builder.AddAttribute(46, "class", "table table-hover mb-0");
            builder.AddMarkupContent(47, "<thead><tr><th>ID</th>\n                            <th>When</th>\n                            <th>Name</th>\n                            <th>Email</th>\n                            <th>Department</th>\n                            <th>Question</th>\n                            <th>Page</th>\n                            <th style=\"width: 120px;\"></th></tr></thead>\n                    ");
            builder.OpenElement(48, "tbody");

            // Each item produces one data row. The item whose id matches _replyingId also gets a
            // second row holding the reply editor.
            foreach (var item in _items)
            {
                builder.OpenElement(49, "tr");

                builder.OpenElement(50, "td");
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "badge bg-light text-dark border");
                builder.AddContent(53, item.MissChatId);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(54, "td");
                builder.AddAttribute(55, "class", "text-muted");
                // ToLocalTime treats a DateTime of Unspecified kind as UTC and converts it to the
                // server process's time zone. The "g" format gives the current culture's short
                // date and short time.
                builder.AddContent(56, item.BeginTime.ToLocalTime().ToString("g"));
                builder.CloseElement();

                builder.OpenElement(57, "td");
                builder.AddAttribute(58, "style", "font-weight: 500;");
                builder.AddContent(59, item.DisplayName);
                builder.CloseElement();

                builder.OpenElement(60, "td");
                // Rows without an email show a dash here, and the Actions cell below then leaves
                // out the Reply button.
                if (!string.IsNullOrEmpty(item.Email))
                {
                    builder.OpenElement(61, "a");
                    builder.AddAttribute(62, "href", "mailto:" + item.Email);
                    builder.AddContent(63, item.Email);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(64, "<span class=\"text-muted\">-</span>");
                }
                // The badge tooltip carries the reply time. The " by name" suffix appears only
                // when RepliedBy is set, so a reply sent from this page shows plain "Replied"
                // until the next Reload.
                if (item.RepliedAt.HasValue)
                {
                    builder.OpenElement(65, "div");
                    builder.OpenElement(66, "span");
                    builder.AddAttribute(67, "class", "badge bg-success-subtle text-success-emphasis border border-success-subtle mt-1");
                    builder.AddAttribute(68, "title", item.RepliedAt.Value.ToLocalTime().ToString("g"));
                    builder.AddMarkupContent(69, "\n                                            Replied");
                    builder.AddContent(70, string.IsNullOrEmpty(item.RepliedBy) ? "" : " by " + item.RepliedBy);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(71, "td");
                builder.AddAttribute(72, "class", "text-muted");
                builder.AddContent(73, string.IsNullOrEmpty(item.DepartmentName) ? "-" : item.DepartmentName);
                builder.CloseElement();

                builder.OpenElement(74, "td");
                builder.AddAttribute(75, "class", "text-truncate");
                builder.AddAttribute(76, "style", "max-width: 320px;");
                // The full question goes in the title so it stays readable on hover after
                // text-truncate cuts it at 320px.
                builder.AddAttribute(77, "title", item.Question);
                builder.AddContent(78, string.IsNullOrEmpty(item.Question) ? "-" : item.Question);
                builder.CloseElement();

                builder.OpenElement(79, "td");
                // Only absolute http or https URLs become links; anything else renders a dash. The
                // link shows the normalized text from TryGetSafeUrl, not the raw stored value.
                if (TryGetSafeUrl(item.PageUrl, out var safeUrl))
                {
                    builder.OpenElement(80, "a");
                    builder.AddAttribute(81, "href", safeUrl);
                    builder.AddAttribute(82, "target", "_blank");
                    // With noopener and noreferrer, the opened tab gets no window.opener reference
                    // back to this page and no referrer.
                    builder.AddAttribute(83, "rel", "noopener noreferrer");
                    builder.AddAttribute(84, "class", "text-truncate d-inline-block");
                    builder.AddAttribute(85, "style", "max-width: 180px;");
                    builder.AddAttribute(86, "title", safeUrl);
                    builder.AddContent(87, safeUrl);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(88, "<span class=\"text-muted\">-</span>");
                }
                builder.CloseElement();

                builder.OpenElement(89, "td");
                builder.AddAttribute(90, "class", "text-nowrap");
                // The Reply button is shown only when there is an email address, because the reply
                // is sent by email.
                if (!string.IsNullOrEmpty(item.Email))
                {
                    builder.OpenElement(91, "button");
                    builder.AddAttribute(92, "class", "btn btn-sm btn-outline-primary me-1");
                    // The lambda captures the foreach variable, which is a fresh variable on every
                    // iteration. Each Reply button therefore opens its own row's id.
                    builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenReply(item.MissChatId)));
                    builder.AddContent(94, "Reply");
                    builder.CloseElement();
                }
                builder.OpenComponent<AuthorizeView>(95);
                builder.AddComponentParameter(96, "Policy", ManagePolicy);
                builder.AddComponentParameter(97, "Authorized", (RenderFragment<AuthenticationState>)(context => delete =>
                {
                    delete.OpenElement(98, "button");
                    delete.AddAttribute(99, "class", "btn btn-sm btn-outline-danger");
                    // The Delete button captures item the same way, so each button deletes the id
                    // of its own row.
                    delete.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(item.MissChatId)));
                    delete.AddContent(101, "Delete");
                    delete.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();

                // ---------- Inline reply row ----------
                if (_replyingId == item.MissChatId)
                {
                    // The label's for attribute and the textarea's id share this value, so
                    // clicking the label focuses the matching textarea.
                    var inputId = "reply-" + item.MissChatId;

                    builder.OpenElement(102, "tr");
                    builder.AddAttribute(103, "class", "table-light");
                    builder.OpenElement(104, "td");
                    // Colspan 8 matches the eight header columns, so the editor spans the full
                    // width of the table.
                    builder.AddAttribute(105, "colspan", "8");

                    builder.OpenElement(106, "label");
                    builder.AddAttribute(107, "class", "form-label fs-sm mb-1");
                    builder.AddAttribute(108, "for", inputId);
                    builder.AddContent(109, "Reply to ");
                    builder.AddContent(110, item.DisplayName);
                    builder.AddContent(111, " <");
                    builder.AddContent(112, item.Email);
                    builder.AddContent(113, "> - sent by email; the visitor's answer goes to your Support Email");
                    builder.CloseElement();

                    builder.OpenElement(114, "textarea");
                    builder.AddAttribute(115, "id", inputId);
                    builder.AddAttribute(116, "class", "form-control mb-2");
                    builder.AddAttribute(117, "rows", "4");
                    // The 4000-character limit is applied only in the browser. SendReplyAsync does
                    // not check the length itself.
                    builder.AddAttribute(118, "maxlength", "4000");
                    builder.AddAttribute(119, "disabled", _sending);
                    // This is a manual two-way binding. The value comes from _replyText, oninput
                    // writes each keystroke back, and SetUpdatesAttributeName tells the renderer
                    // the event updates "value". Updating on every keystroke also lets the Send
                    // button enable as soon as text appears.
                    builder.AddAttribute(120, "value", BindConverter.FormatValue(_replyText));
                    builder.AddAttribute(121, "oninput", EventCallback.Factory.CreateBinder(this, value => _replyText = value, _replyText));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();

                    if (_replyError != null)
                    {
                        builder.OpenElement(122, "div");
                        builder.AddAttribute(123, "class", "alert alert-danger py-1 px-2 mb-2 fs-sm");
                        builder.AddAttribute(124, "role", "alert");
                        builder.AddContent(125, _replyError);
                        builder.CloseElement();
                    }

                    builder.OpenElement(126, "div");
                    builder.AddAttribute(127, "class", "d-flex gap-2");
                    builder.OpenElement(128, "button");
                    builder.AddAttribute(129, "class", "btn btn-sm btn-primary");
                    builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendReplyAsync(item)));
                    // Send is disabled for whitespace-only text or while a send is running.
                    // SendReplyAsync repeats this check in case a click arrives anyway.
                    builder.AddAttribute(131, "disabled", _sending || string.IsNullOrWhiteSpace(_replyText));
                    builder.AddContent(132, _sending ? "Sending..." : "Send reply");
                    builder.CloseElement();
                    builder.AddMarkupContent(133, "\n                                            ");
                    builder.OpenElement(134, "button");
                    builder.AddAttribute(135, "class", "btn btn-sm btn-outline-secondary");
                    builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseReply));
                    builder.AddAttribute(137, "disabled", _sending);
                    builder.AddContent(138, "Cancel");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await Reload();
    }

    /// <summary>
    /// Setting _items to null before the await makes the renders during the fetch show the spinner.
    /// Any exception becomes the page error message instead of propagating.
    /// </summary>
    private async Task Reload()
    {
        _errorMessage = null;
        _items = null;
        try { _items = await Api.GetMissedChatsAsync(); }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }

    /// <summary>
    /// The API call returns the CSV bytes and a filename. The bytes are Base64-encoded because the
    /// JS interop call passes them as a string to SelriToDom.saveBlob along with the text/csv MIME
    /// type. A failure sets the page error, which replaces the table with the alert.
    /// </summary>
    private async Task ExportCsvAsync()
    {
        if (_exporting) return;
        _exporting = true;
        try
        {
            var (bytes, filename) = await Api.DownloadMissChatsCsvAsync(1000);
            await JS.InvokeVoidAsync("SelriToDom.saveBlob", filename, "text/csv", Convert.ToBase64String(bytes));
        }
        catch (Exception ex)
        {
            _errorMessage = "Export failed: " + ex.Message;
        }
        finally
        {
            _exporting = false;
            // The finally block resets the flag and calls StateHasChanged so the button comes back
            // on both the success path and the failure path.
            StateHasChanged();
        }
    }

    private async Task DeleteAsync(int id)
    {
        // If the browser confirm dialog is cancelled, the method returns before any API call, and
        // the list is left unchanged.
        if (!await JS.InvokeAsync<bool>("confirm", $"Delete missed chat #{id}?")) return;
        try
        {
            await Api.DeleteMissedChatAsync(id);
            // The deleted row is removed locally instead of reloading. The null-conditional keeps
            // _items null if the list was never loaded.
            _items = _items?.Where(x => x.MissChatId != id).ToList();
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }

    // ---------- Inline reply ----------
    private void OpenReply(int id)
    {
        // Opening the same row again keeps its draft, while switching rows discards it. For
        // example, typing in row 5 and then clicking Reply on row 5 keeps the text, but clicking
        // Reply on row 7 clears it.
        if (_replyingId != id)
        {
            _replyText = "";
        }
        _replyingId = id;
        _replyError = null;
    }

    /// <summary>
    /// Resets all three reply fields together. Both Cancel and a successful send end here, so the
    /// next OpenReply starts clean.
    /// </summary>
    private void CloseReply()
    {
        _replyingId = null;
        _replyText = "";
        _replyError = null;
    }

    private async Task SendReplyAsync(MissedChatItem item)
    {
        if (_sending || string.IsNullOrWhiteSpace(_replyText)) return;
        _sending = true;
        _replyError = null;
        try
        {
            // The timestamp returned by the API is written onto the row, so the badge tooltip
            // shows that value without a refetch.
            var repliedAt = await Api.ReplyToMissedChatAsync(item.MissChatId, _replyText);
            // Update in place so the "Replied" badge shows on this row without
            // a full Reload.
            item.RepliedAt = repliedAt;
            item.RepliedBy = null; // refreshed on next Reload
            CloseReply();
        }
        catch (Exception ex)
        {
            // On failure the row stays open and _replyText is kept, so the user can retry without
            // retyping.
            _replyError = ex.Message;
        }
        finally
        {
            _sending = false;
        }
    }

    // ---------- Safety helpers ----------
    private static bool TryGetSafeUrl(string? value, out string safeUrl)
    {
        safeUrl = "";
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        // The output is Uri's normalized text rather than the raw input, so the href and the
        // visible text are identical.
        safeUrl = uri.ToString();
        return true;
    }

    /// <summary>
    /// The properties are mutable setters because SendReplyAsync updates RepliedAt and RepliedBy on
    /// the listed instance in place.
    /// </summary>
    public class MissedChatItem
    {
        public int MissChatId { get; set; }
        public DateTime BeginTime { get; set; }
        public string DisplayName { get; set; } = "";
        public string? Email { get; set; }
        public string? Question { get; set; }
        public string? PageUrl { get; set; }
        public string? PageTitle { get; set; }
        public int DepartmentId { get; set; }
        /// <summary>
        /// The JSON name "department" maps to DepartmentName when System.Text.Json deserializes or
        /// serializes this type.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("department")] public string? DepartmentName { get; set; }
        public DateTime? RepliedAt { get; set; }
        public string? RepliedBy { get; set; }
    }
}
