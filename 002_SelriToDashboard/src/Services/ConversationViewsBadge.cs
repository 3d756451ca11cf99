namespace SelriTo.Dashboard.Services;

/// <summary>
/// Shared signal so any Conversation Views page can trigger a sidebar-badge
/// refresh after a state change (e.g. claiming a chat).
/// </summary>
public static class ConversationViewsBadge
{
    /// <summary>
    /// Static, so subscribers stay referenced until they unsubscribe.
    /// </summary>
    public static event Action? Changed;
    /// <summary>
    /// Does nothing when there are no subscribers.
    /// </summary>
    public static void Refresh() => Changed?.Invoke();
}
