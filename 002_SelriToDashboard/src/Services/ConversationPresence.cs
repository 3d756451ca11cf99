namespace SelriTo.Dashboard.Services;

/// <summary>Another agent looking at a conversation, as the hub's ConversationPresence reports it.</summary>
public sealed record ConversationViewerInfo(string UserId, string DisplayName, bool Typing, string Surface);

/// <summary>Something happened in a conversation (the hub's ConversationActivity).</summary>
public sealed record ConversationActivityEvent(int SessionId, string Kind, string? Preview, string? By);
