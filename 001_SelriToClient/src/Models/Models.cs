/*
 * Plain data records for conversation presence, activity and mention events, plus lowercase
 * online-status string constants; they hold no logic.
 */
using System.Collections.Generic;

namespace SelriTo.Client.Models;

public static class OnlineStatuses
{
    public const string Online = "online";
    public const string Away = "away";
    public const string Busy = "busy";
    public const string Offline = "offline";
}

public record ConversationViewer
{
    /// <summary>
    /// Defaults to an empty string, so an unset UserId is non-null.
    /// </summary>
    public string UserId { get; init; } = "";
    public string? DisplayName { get; init; }
    public bool Typing { get; init; }
    public string? Surface { get; init; }
}

public record ConversationPresenceInfo
{
    public int SessionId { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check unless it is set
    /// to null.
    /// </summary>
    public List<ConversationViewer> Viewers { get; init; } = new();
}

public record ConversationActivityInfo
{
    public string? EventId { get; init; }
    public int SessionId { get; init; }
    public string? Kind { get; init; }
    public string? Preview { get; init; }
    public string? By { get; init; }
    /// <summary>
    /// Nullable, unlike SessionId, so an absent inbox is distinct from zero.
    /// </summary>
    public int? InboxId { get; init; }
    public string? DisplayName { get; init; }
}

public record MentionCreatedInfo
{
    public int SessionId { get; init; }
    public int NoteId { get; init; }
    public string? By { get; init; }
    public string? ByName { get; init; }
    public string? DisplayName { get; init; }
    public string? Preview { get; init; }
}
