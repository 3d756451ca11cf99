/*
 * Shows which other agents are viewing the same conversation as this one. When SessionId changes,
 * the component closes presence on the previous session, opens it on the new one and takes a
 * snapshot of its viewers. Presence events for the open session refresh that list and re-render
 * it. Disposal unsubscribes and closes whatever session is still open.
 */
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Shared;

public partial class ConversationCollision : ComponentBase, IAsyncDisposable
{
    [Inject]
    private AgentPresenceService Presence { get; set; } = null!;

    [Parameter]
    public int? SessionId { get; set; }

    /// <summary>
    /// The surface this agent views the conversation from, as reported to
    /// the other viewers.
    /// </summary>
    [Parameter]
    public string? Surface { get; set; } = "conversations";

    private int? _open;
    private List<ConversationViewerInfo> _viewers = new();
    private Timer? _recheck;

    protected override void OnInitialized()
    {
        Presence.ConversationPresenceChanged += OnPresenceChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Null, zero or negative ids all mean no conversation, so 0 becomes null.
        var wanted = SessionId > 0 ? SessionId : null;

        // Skips re-parameterisation for the same session so presence isn't closed and reopened.
        if (wanted == _open)
        {
            return;
        }

        if (_open is { } previous)
        {
            await Presence.CloseConversationAsync(previous);
        }

        _open = wanted;
        _viewers = new List<ConversationViewerInfo>();

        if (_open is { } id)
        {
            await Presence.OpenConversationAsync(id, Surface);
            _viewers = Presence.ViewersOf(id).ToList();
        }
    }

    private static string Label(ConversationViewerInfo v) => v.Surface == "live-chat" ? $"{v.DisplayName} (Live Chat)" : v.DisplayName;

    private void OnPresenceChanged(int sessionId)
    {
        if (sessionId != _open)
        {
            return;
        }

        _viewers = Presence.ViewersOf(sessionId).ToList();

        // Recheck the viewers once the typing state should have expired.
        if (_viewers.Any(v => v.Typing))
        {
            // One timer is reused; each typing update pushes its single firing back to 9000 ms
            // later.
            _recheck ??= new Timer(
                _ => OnPresenceChanged(_open.GetValueOrDefault()),
                null,
                Timeout.Infinite,
                Timeout.Infinite);

            _recheck.Change(9000, Timeout.Infinite);
        }

        // The timer callback runs off the render context, so rendering is marshalled through
        // InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        _recheck?.Dispose();

        Presence.ConversationPresenceChanged -= OnPresenceChanged;

        if (_open is { } id)
        {
            await Presence.CloseConversationAsync(id);
        }
    }
}
