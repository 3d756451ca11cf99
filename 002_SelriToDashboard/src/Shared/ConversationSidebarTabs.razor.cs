using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Shared;

/// <summary>
/// The Conversation Page's sidebar tab bar: "Contact" (the existing
/// sidebar markup, passed in as <see cref="ChildContent"/>) is always first,
/// followed by a Linear tab when Linear is configured and one tab for every
/// valid dashboard app. Renders the ChildContent unchanged when there are
/// neither.
/// </summary>
public partial class ConversationSidebarTabs : ComponentBase, IAsyncDisposable
{
    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private IntegrationsApi Integrations { get; set; } = null!;

    [Parameter]
    public int SessionId { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Whether the agent may act on this conversation - forwarded to the
    /// Linear tab.
    /// </summary>
    [Parameter]
    public bool CanEdit { get; set; } = true;

    private string Origin => new Uri(Nav.BaseUri).GetLeftPart(UriPartial.Authority);

    private List<DashboardAppInfo> _apps = new();

    private string _tab = "contact";
    private bool _linear;
    private int _renderedFor;
    private string? _attachPending;
    private string? _attached;
    private string? _contextError;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var all = await Integrations.GetDashboardAppsAsync(Origin);
            // Only valid apps with an origin get a tab, since attaching posts the context to that
            // origin.
            _apps = all.Where(a => a.Valid && a.Origin != null).ToList();
        }
        catch
        {
            // A failed lookup leaves no app tabs instead of breaking the sidebar.
            _apps = new();
        }

        try
        {
            _linear = (await Integrations.GetLinearStatusAsync()).Configured;
        }
        catch
        {
            _linear = false;
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (SessionId == _renderedFor)
        {
            return;
        }

        // Remember the session so only a real change reattaches.
        _renderedFor = SessionId;

        // An open app tab is reattached with the new session's context; force is needed because
        // the tab itself does not change.
        if (_apps.Any(a => a.Id == _tab))
        {
            await SelectAsync(_tab, force: true);
        }
    }

    private async Task SelectAsync(string tab, bool force = false)
    {
        if (tab == _tab && !force)
        {
            return;
        }

        // Detach before switching so the old frame stops receiving context.
        await DetachAsync();

        _tab = tab;
        _contextError = null;

        if (_apps.Any(a => a.Id == tab))
        {
            // Attaching waits until after render, when the iframe for this tab exists.
            _attachPending = tab;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_attachPending is null)
        {
            return;
        }

        var app = _apps.FirstOrDefault(a => a.Id == _attachPending);
        // Clear the request first so later renders do not attach again.
        _attachPending = null;

        if (app is null)
        {
            return;
        }

        string context;

        try
        {
            context = await Integrations.GetDashboardAppContextAsync(SessionId);
        }
        catch (Exception ex)
        {
            _contextError = "Could not load this conversation's details for the app: " + ex.Message;
            StateHasChanged();
            return;
        }

        // The frame id includes the session, so each conversation's frame is distinct.
        _attached = FrameId(app);
        await JS.InvokeVoidAsync("selritoDashboardApps.attach", _attached, app.Origin, context);
    }

    private async Task DetachAsync()
    {
        if (_attached is null)
        {
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("selritoDashboardApps.detach", _attached);
        }
        catch (JSDisconnectedException)
        {
            // The JS runtime is already gone - nothing left to detach.
        }

        _attached = null;
    }

    public async ValueTask DisposeAsync()
    {
        await DetachAsync();
    }

    private string FrameId(DashboardAppInfo app) => $"dashboard-app-{app.Id}-{SessionId}";
}
