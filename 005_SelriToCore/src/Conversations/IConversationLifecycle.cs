namespace SelriTo.Core.Conversations;

/// <summary>
/// What the host runs when a conversation starts, hears from the visitor, or has its live chat
/// ended (rules, reopening, away replies, resolving).
/// </summary>
public interface IConversationLifecycle
{
    Task OnConversationCreatedAsync(int sessionId, CancellationToken ct = default);

    Task OnVisitorMessageAsync(int sessionId, CancellationToken ct = default, string? text = null);

    /// <summary><paramref name="endedBy"/> is "agent" or "visitor".</summary>
    Task OnChatEndedAsync(int sessionId, string endedBy, CancellationToken ct = default);
}
