using System.Collections.Concurrent;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Web.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace SelriTo.Web.Services;

/// <summary>
/// Live updates for the conversations queue: activity pushes to managers and to the users involved in
/// a conversation, and presence pushes to those viewing it.
/// <list type="bullet">
///   <item>which conversation is being viewed right now (<see cref="Presence"/>);</item>
///   <item>who is told personally about a conversation (<see cref="InvolvedUsers"/>);</item>
///   <item>the wire shape of a change (<see cref="BuildActivity"/>), which carries only a shortened
///   preview of the text.</item>
/// </list>
/// </summary>
public sealed class ConversationRealtime
{
    public const string ManagersGroup = "conversations:all";

    /// <summary>
    /// For example, session 42 maps to the group "conversation:42"; presence is broadcast only to
    /// this group.
    /// </summary>
    public static string ViewersGroup(int sessionId) =>
        $"conversation:{sessionId}";

    public ConversationPresence Presence { get; } = new();

    public ConversationRealtime(IHubContext<ChatHub> hub, ILogger<ConversationRealtime> logger)
    {
        _hub = hub;
        _logger = logger;
    }

    /// <summary>
    /// Everyone who should be told about one conversation personally: its agent and its effective
    /// assignee, without blanks or duplicates.
    /// </summary>
    public static IReadOnlyList<string> InvolvedUsers(SupportSession session) =>
        new[] { session.AgentUserId, ConversationState.EffectiveAssignee(session) }
        .Where(u => !string.IsNullOrWhiteSpace(u))
        .Select(u => u!.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// The wire shape of a change.
    /// </summary>
    public static object BuildActivity(SupportSession session, string kind, string? preview, string? by,
        int? inboxId = null) => new
        {
            eventId = Guid.NewGuid().ToString("N"),
            sessionId = session.SessionId,
            kind,
            preview = Preview(preview),
            by,
            inboxId,
            subject = session.DisplayName,
            at = DateTime.UtcNow
        };

    public const int PreviewLength = 140;

    public static string Preview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Splitting with a null separator and removing empties turns every run of whitespace,
        // including newlines and tabs, into one space.
        var collapsed = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The cut comes after collapsing, so a 200-character text becomes its first 140 characters
        // plus "...", 143 in all.
        return collapsed.Length <= PreviewLength ? collapsed : collapsed[..PreviewLength] + "...";
    }

    public async Task PublishActivityAsync(SupportSession session, string kind, string? preview, string? by,
        int? inboxId = null)
    {
        try
        {
            var payload = BuildActivity(session, kind, preview, by, inboxId);
            // Managers receive every activity; the same payload, including its fresh id, then goes
            // to the involved users one by one.
            await _hub.Clients.Group(ManagersGroup).SendAsync("ConversationActivity", payload);
            // The agent and the effective assignee are trimmed and compared ignoring case, so one
            // person holding both roles is sent the activity only once.
            var involved = InvolvedUsers(session);
            // Nothing is sent to individual users when neither an agent nor an assignee is set.
            if (involved.Count > 0)
                await _hub.Clients.Users(involved).SendAsync("ConversationActivity", payload);
        }
        catch (Exception ex)
        {
            // Push failures are logged at debug level and never reach the caller, so a realtime
            // problem cannot fail the operation that triggered it.
            _logger.LogDebug(ex, "ConversationActivity push for {SessionId} failed", session.SessionId);
        }
    }

    /// <summary>
    /// Sends the current viewers of a conversation to everyone viewing it.
    /// </summary>
    public async Task BroadcastPresenceAsync(int sessionId)
    {
        try
        {
            var now = DateTime.UtcNow;
            // The snapshot is taken at the current time and projected into named fields for the
            // clients.
            var viewers = Presence.Snapshot(sessionId, now)
                .Select(v => new { userId = v.Item1, displayName = v.Item2, typing = v.Item3, surface = v.Item4 })
                .ToList();
            await _hub.Clients.Group(ViewersGroup(sessionId)).SendAsync("ConversationPresence",
                new { sessionId, viewers });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ConversationPresence push for {SessionId} failed", sessionId);
        }
    }

    private readonly IHubContext<ChatHub> _hub;
    private readonly ILogger<ConversationRealtime> _logger;

} // class ConversationRealtime
