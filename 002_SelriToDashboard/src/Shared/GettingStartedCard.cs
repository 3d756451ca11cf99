/*
 * Renders a dashboard onboarding checklist from the onboarding info loaded through ApiClient, with
 * progress counted over required items only. Info loads on init and again each time a test chat is
 * sent or polled; if the first load fails, nothing is drawn. Sending a test chat picks a random
 * visitor name and opens the widget test page with that name in a new tab. It then starts a
 * three-second timer that reloads the info with that name until the chat is reported arrived or
 * ten minutes pass. Hiding or showing the card is saved through the API before the local flag
 * changes, and Dispose stops the timer.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Shared;

/// <summary>
/// "Getting started" checklist: milestone progress, the embed snippet, and a test chat
/// opened in a new tab that is polled for until it arrives.
/// </summary>
public class GettingStartedCard : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;

    /// <summary>
    /// Stays null until a load succeeds. A later failed load leaves the previous value in place,
    /// because the exception is thrown before the assignment.
    /// </summary>
    private OnboardingInfo? _info;
    /// <summary>
    /// Null until a test chat is sent. It is passed to GetOnboardingAsync on every load, and once
    /// it is set the test-chat status line appears.
    /// </summary>
    private string? _testName;
    /// <summary>
    /// Set only by a successful copy and cleared only by a failed one, so the button keeps reading
    /// "Copied" after the first success.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// Poll timer and its deadline. Both are written only by SendTestChatAsync, and the timer is
    /// cleared by PollAsync.
    /// </summary>
    private System.Threading.Timer? _poll;
    private DateTime _pollUntil;

    /// <summary>
    /// Both properties are recomputed on each access from the navigation base URI.
    /// </summary>
    private string ServerOrigin => Services.EmbedSnippet.ServerOrigin(Nav.BaseUri);
    private string Snippet => Services.EmbedSnippet.Init(ServerOrigin, "demo");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered before the first successful load.
        if (_info == null) return;

        // When dismissed, only a link to restore the checklist is drawn, and the full card is
        // skipped.
        if (_info.Dismissed)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mb-3 text-end");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-link btn-sm p-0");
            builder.AddAttribute(4, "data-show-checklist");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDismissedAsync(false)));
            builder.AddContent(6, "Show the getting started checklist");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Optional items are listed below but excluded from the count. For example, 2 of 3
        // required done gives 200 / 3 = 66 by integer division. With zero required items the
        // percent is forced to 0 to avoid dividing by zero.
        var required = _info.Items.Where(i => !i.Optional).ToList();
        var doneCount = required.Count(i => i.Done);
        var percent = required.Count == 0 ? 0 : doneCount * 100 / required.Count;

        // Sequence numbers are fixed literals tied to each source position, which Blazor's diffing
        // compares between renders. The same numbers are reused on each loop pass.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card mb-4");
        builder.AddAttribute(9, "data-section", "getting-started");

        // Header: title, progress and hide button
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-header d-flex align-items-center gap-2");
        builder.AddMarkupContent(12, "<strong>Getting started</strong> ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "text-muted");
        builder.AddAttribute(15, "style", "font-size: .85rem;");
        builder.AddAttribute(16, "data-progress");
        builder.AddContent(17, doneCount);
        builder.AddContent(18, " of ");
        builder.AddContent(19, required.Count);
        builder.AddContent(20, " done");
        builder.CloseElement();
        builder.AddMarkupContent(21, " ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "progress flex-grow-1 mx-2");
        builder.AddAttribute(24, "style", "height: 6px; max-width: 220px;");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "progress-bar bg-success");
        builder.AddAttribute(27, "style", "width: " + percent + "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, " ");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "btn btn-sm btn-outline-secondary ms-auto");
        builder.AddAttribute(31, "data-dismiss-checklist");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDismissedAsync(true)));
        builder.AddContent(33, "Hide");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, " ");

        // Body: the checklist
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "card-body py-2");
        // This is also true when there are no required items (0 == 0), so the all-set message
        // shows then too.
        if (doneCount == required.Count)
        {
            builder.AddMarkupContent(37, "<div class=\"alert alert-success py-2 mb-2\" style=\"font-size: .85rem;\">You're all set. The optional steps below add more channels and automation whenever you want them.</div>");
        }
        builder.OpenElement(38, "ul");
        builder.AddAttribute(39, "class", "list-unstyled mb-0");
        foreach (var item in _info.Items)
        {
            builder.OpenElement(40, "li");
            builder.AddAttribute(41, "class", "d-flex align-items-start gap-2 py-2 border-bottom");
            builder.AddAttribute(42, "data-item", item.Key);
            builder.AddAttribute(43, "data-done", item.Done ? "true" : "false");

            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "style", "font-size: 1.1rem; width: 1.4rem; color: " + (item.Done ? "#16a34a" : "#94a3b8") + ";");
            builder.AddAttribute(46, "aria-label", item.Done ? "done" : "to do");
            builder.AddContent(47, item.Done ? "✔" : "○");
            builder.CloseElement();
            builder.AddMarkupContent(48, " ");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "flex-grow-1");
            builder.AddAttribute(51, "style", "font-size: .88rem;");
            builder.OpenElement(52, "div");
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "style", item.Done ? "text-decoration: line-through; color: #64748b;" : "font-weight: 600;");
            builder.AddContent(55, item.Title);
            builder.CloseElement();
            if (item.Optional)
            {
                builder.AddMarkupContent(56, "<span class=\"badge bg-light text-dark border ms-1\" style=\"font-size: .65rem;\">optional</span>");
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(item.Detail))
            {
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "text-muted");
                builder.AddAttribute(59, "style", "font-size: .78rem;");
                builder.AddContent(60, item.Detail);
                builder.CloseElement();
            }

            // The embed snippet and copy button appear only while the install step is unfinished.
            if (item.Key == "widget_install" && !item.Done)
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "mt-1 d-flex flex-wrap align-items-start gap-2");
                builder.OpenElement(63, "pre");
                builder.AddAttribute(64, "class", "mb-0 p-2");
                builder.AddAttribute(65, "style", "background: #171717; color: #ededed; font-size: .72rem; border-radius: 8px; white-space: pre-wrap; overflow-wrap: anywhere; min-width: 0; max-width: 560px;");
                builder.AddAttribute(66, "data-snippet");
                builder.AddContent(67, Snippet);
                builder.CloseElement();
                builder.AddMarkupContent(68, " ");
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "class", "btn btn-sm btn-outline-secondary");
                builder.AddAttribute(71, "data-copy-snippet");
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySnippetAsync));
                builder.AddContent(73, _copied ? "Copied" : "Copy");
                builder.CloseElement();
                builder.CloseElement();
            }

            // The send button is always offered on this item, even after it is done, so a new test
            // can be started.
            if (item.Key == "test_chat")
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "mt-1 d-flex align-items-center gap-2 flex-wrap");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn btn-sm btn-outline-success");
                builder.AddAttribute(78, "data-send-test-chat");
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendTestChatAsync));
                builder.AddContent(80, "Send a test chat");
                builder.CloseElement();

                // Status appears only after a test chat was sent from this component instance,
                // since _testName starts null.
                if (_testName != null)
                {
                    var test = _info.TestChat;
                    if (test?.Arrived == true)
                    {
                        // Any How value other than "waiting" or "offline", including null, is
                        // treated as a normal conversation identified by SessionId.
                        var how = test.How switch
                        {
                            "waiting" => "- waiting in Live Chat.",
                            "offline" => "- as an offline message (nobody was online); see Missed Chats.",
                            _ => $"- conversation #{test.SessionId}."
                        };
                        // Relative hrefs resolve against the page base URI. For example, How
                        // "live" with SessionId 42 links to "sessions?open=42".
                        var link = test.How == "offline" ? "missed-chats"
                            : test.How == "waiting" ? "live-chat"
                            : $"sessions?open={test.SessionId}";

                        builder.OpenElement(81, "span");
                        builder.AddAttribute(82, "class", "text-success");
                        builder.AddAttribute(83, "style", "font-size: .8rem;");
                        builder.AddAttribute(84, "data-test-arrived");
                        builder.AddContent(85, _testName);
                        builder.AddMarkupContent(86, " arrived ");
                        builder.AddContent(87, how);
                        builder.AddMarkupContent(88, " ");
                        builder.OpenElement(89, "a");
                        builder.AddAttribute(90, "href", link);
                        builder.AddContent(91, "Open");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(92, "span");
                        builder.AddAttribute(93, "class", "text-muted");
                        builder.AddAttribute(94, "style", "font-size: .8rem;");
                        builder.AddAttribute(95, "data-test-waiting");
                        builder.AddMarkupContent(96, "<span class=\"spinner-border spinner-border-sm me-1\"></span>Waiting for ");
                        builder.AddContent(97, _testName);
                        builder.AddMarkupContent(98, " - start a chat in the tab that opened. ");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The item's own action link is shown only while it is unfinished and has a target.
            if (!item.Done && item.Href != null)
            {
                builder.OpenElement(99, "a");
                builder.AddAttribute(100, "class", "btn btn-sm btn-link");
                builder.AddAttribute(101, "href", item.Href);
                builder.AddContent(102, item.LinkText);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // All exceptions are swallowed. On the first load this leaves the card hidden, and on
        // later loads the stale info stays shown.
        try { _info = await Api.GetOnboardingAsync(_testName); } catch { /* card just hides */ }
    }

    private async Task SetDismissedAsync(bool dismissed)
    {
        try
        {
            await Api.SetOnboardingDismissedAsync(dismissed);
            // The local flag flips only after the API call succeeds, so a failed save leaves the
            // card as it was. The event callback re-renders afterwards.
            if (_info != null) _info.Dismissed = dismissed;
        }
        catch { }
    }

    private async Task CopySnippetAsync()
    {
        try
        {
            // Copies through the browser clipboard API by JS interop. A failure such as a denied
            // permission resets the button to "Copy".
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Snippet);
            _copied = true;
        }
        catch { _copied = false; }
    }

    private async Task SendTestChatAsync()
    {
        var prefix = _info?.TestVisitorPrefix ?? "Test visitor";
        // Random.Shared.Next excludes its upper bound, so the suffix is 1000–9998, giving names
        // such as "Test visitor 4821".
        _testName = $"{prefix} {Random.Shared.Next(1000, 9999)}";

        // The name is escaped so spaces and other characters survive in the query string. For
        // example, "Test visitor 4821" becomes "Test%20visitor%204821".
        var url = ServerOrigin + "/widget-test.html?visitorName=" + Uri.EscapeDataString(_testName);
        // Calls window.open with a "noopener" feature string.
        try { await JS.InvokeVoidAsync("open", url, "_blank", "noopener"); }
        catch { /* popup blocked; the Waiting state still shows */ }

        // Each click resets the deadline and disposes any earlier timer, so repeated clicks never
        // leave two timers polling.
        _pollUntil = DateTime.UtcNow.AddMinutes(10);
        _poll?.Dispose();
        // Timer callbacks run off the renderer's context, so InvokeAsync marshals PollAsync back
        // onto it. The returned task is not awaited.
        _poll = new System.Threading.Timer(_ => InvokeAsync(PollAsync), null,
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        // Loads immediately so the waiting state and any status appear without waiting three
        // seconds for the first tick.
        await LoadAsync();
    }

    private async Task PollAsync()
    {
        await LoadAsync();
        // Polling stops once arrival is reported or the ten-minute deadline has passed. The latest
        // load is still rendered below.
        if (_info?.TestChat?.Arrived == true || DateTime.UtcNow > _pollUntil)
        {
            _poll?.Dispose();
            _poll = null;
        }
        // A timer tick is not a Blazor event, so the re-render must be requested explicitly.
        StateHasChanged();
    }

    /// <summary>
    /// Stops polling when the component is removed, so the timer no longer calls into a disposed
    /// component.
    /// </summary>
    public void Dispose() => _poll?.Dispose();
}
