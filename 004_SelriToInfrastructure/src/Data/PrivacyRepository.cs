/*
 * Collects and removes a subject's personal data through EF Core, and deletes whole conversations.
 * Lists turns the scope into cleaned id lists once. ExportAsync then reads each known table
 * without tracking and projects chosen columns into named sections. EraseAsync runs set-based
 * deletes or redacting updates with the same filters. PurgeConversationsAsync removes sessions in
 * dependency order: receipts, then rows in other table-mapped entities with a SessionId property,
 * then messages and sessions. All methods share the injected context, and the reflected method
 * handles let the purge reach entity types that are known only at runtime.
 */
using System.Reflection;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// EF implementation of <see cref="IPrivacyRepository"/> — exports a subject's data across the known tables
/// and purges whole conversations. See the interface for the scope contract.
/// </summary>
public sealed partial class PrivacyRepository : IPrivacyRepository
{
    /// <summary>Sentinel that replaces text fields when anonymising.</summary>
    public const string Redacted = "[redacted]";

    /// <summary>
    /// Context used by every query here; the erase and purge paths also open their transactions on
    /// it.
    /// </summary>
    private readonly SelriToDbContext _db;

    /// <summary>
    /// Property name looked up on each entity type during a purge; entity types with no property of
    /// this name are skipped.
    /// </summary>
    private const string SessionIdColumn = "SessionId";

    public PrivacyRepository(SelriToDbContext db) => _db = db;

    /// <summary>
    /// Each section is queried with AsNoTracking, loaded, then projected into anonymous objects so
    /// only the listed columns reach the caller. The queries run one after another because a single
    /// context does not support concurrent operations.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<object>>> ExportAsync(PrivacyScope scope, CancellationToken ct = default)
    {
        // Lists are deduplicated and blank entries dropped, so an empty list makes its filters
        // match no rows.
        var (sessions, visitors, contacts, keys, needles) = Lists(scope);
        var result = new Dictionary<string, IReadOnlyList<object>>();

        var attrs = await _db.ConversationAttributes.AsNoTracking().Where(a => sessions.Contains(a.SessionId)).ToListAsync(ct);
        result["conversation-attributes"] = attrs.Select(a => (object)new { a.SessionId, a.AttrKey, a.Value }).ToList();

        // SessionId is nullable here, so rows without a session are excluded before their value is
        // matched.
        var calls = await _db.VoiceCalls.AsNoTracking().Where(c => c.SessionId != null && sessions.Contains(c.SessionId!.Value)).ToListAsync(ct);
        result["voice-calls"] = calls.Select(c => (object)new
        {
            c.VoiceCallId, c.SessionId, c.Direction, c.FromNumber, c.ToNumber, c.Status,
            c.StartedAt, c.EndedAt, c.DurationSeconds, c.RecordingUrl, c.RecordingSeconds, c.TranscriptionText
        }).ToList();

        var translations = await _db.MessageTranslations.AsNoTracking().Where(t => sessions.Contains(t.SessionId)).ToListAsync(ct);
        result["translations"] = translations.Select(t => (object)new
        {
            t.SessionId, t.MessageId, t.Direction, t.SourceLanguage, t.TargetLanguage, t.SourceText, t.TranslatedText, t.CreatedAt
        }).ToList();

        // Matched by visitor id or, when a contact is linked, by contact id; ordered by time and
        // capped at the 5000 earliest events.
        var events = await _db.VisitorEvents.AsNoTracking()
            .Where(v => visitors.Contains(v.VisitorId) || (v.ContactId != null && contacts.Contains(v.ContactId!.Value)))
            .OrderBy(v => v.OccurredAt).Take(5000).ToListAsync(ct);
        result["visitor-events"] = events.Select(v => (object)new { v.Name, v.PropertiesJson, v.PageUrl, v.OccurredAt }).ToList();

        var deliveries = await _db.CampaignDeliveries.AsNoTracking()
            .Where(d => visitors.Contains(d.VisitorId) || (d.ContactId != null && contacts.Contains(d.ContactId!.Value))).ToListAsync(ct);
        result["campaign-deliveries"] = deliveries.Select(d => (object)new { d.CampaignId, d.VisitorId, d.ContactId, d.ShownAt, d.OpenedAt, d.RepliedAt }).ToList();

        var linear = await _db.LinearIssueLinks.AsNoTracking().Where(l => sessions.Contains(l.SessionId)).ToListAsync(ct);
        result["linear-issues"] = linear.Select(l => (object)new { l.SessionId, l.Identifier, l.Title, l.Url, l.StateName, l.CreatedAt }).ToList();

        // A recipient row qualifies by its contact id or, when set, by its own SessionId.
        var smsMessages = await _db.ChannelCampaignRecipients.AsNoTracking()
            .Where(r => contacts.Contains(r.ContactId) || (r.SessionId != null && sessions.Contains(r.SessionId!.Value))).ToListAsync(ct);
        result["sms-campaign-messages"] = smsMessages.Select(r => (object)new { r.CampaignId, r.ContactId, r.Phone, r.Status, r.Error, r.SessionId, r.SentAt }).ToList();

        var emails = await _db.EmailThreadMessages.AsNoTracking().Where(m => sessions.Contains(m.SessionId)).ToListAsync(ct);
        result["email-thread-messages"] = emails.Select(m => (object)new
        {
            m.SessionId, m.HeaderMessageId, m.Direction, m.FromAddress, m.Participants, m.CreatedAt
        }).ToList();

        var surveys = await _db.ChannelSurveys.AsNoTracking().Where(s => sessions.Contains(s.SessionId)).ToListAsync(ct);
        result["channel-surveys"] = surveys.Select(s => (object)new
        {
            s.SessionId, s.ChannelType, s.Kind, s.SentAt, s.Score, s.RespondedAt, s.Source, s.Comment, s.CommentAt
        }).ToList();

        var bots = await _db.BotConversations.AsNoTracking().Where(b => visitors.Contains(b.VisitorId)).ToListAsync(ct);
        result["bot-conversations"] = bots.Select(b => (object)new { b.VisitorId, b.StartedAt, b.LastTurnAt, b.Turns, b.HandedOffAt, b.HandoffReason }).ToList();

        // The needles are matched against the stated email, so feedback with no customer id can
        // still be found.
        var feedback = await FeedbackQuery(visitors, needles).AsNoTracking().ToListAsync(ct);
        result["feedback"] = feedback.Select(f => (object)new
        {
            f.FeedbackId, f.FbTime, f.CustomerId, f.DisplayName, f.Name, f.Email, f.Title, f.Content, f.IPAddress, f.PageUrl, f.Referrer, f.CustomData, f.OAuthInfo
        }).ToList();

        var misses = await _db.SupportMissChats.AsNoTracking().Where(m => visitors.Contains(m.CustomerId)).ToListAsync(ct);
        result["missed-chats-by-visitor"] = misses.Select(m => (object)new
        {
            m.MissChatId, m.BeginTime, m.DisplayName, m.Email, m.Question, m.IPAddress, m.PageUrl, m.Referrer, m.CustomData
        }).ToList();

        var records = await _db.SupportCustomers.AsNoTracking().Where(c => visitors.Contains(c.CustomerId)).ToListAsync(ct);
        result["visitor-records"] = records.Select(c => (object)new { c.CustomerId, c.CustomerData }).ToList();

        // Tool logs without a conversation key never match a scope.
        var toolCalls = await _db.AiToolCallLogs.AsNoTracking().Where(l => l.ConversationKey != null && keys.Contains(l.ConversationKey)).ToListAsync(ct);
        result["ai-tool-calls"] = toolCalls.Select(l => (object)new { l.ToolName, l.Arguments, l.CalledAt, l.Success }).ToList();

        // Action runs are matched on VisitorKey against the same key list as the tool logs.
        var actionRuns = await _db.AiActionRuns.AsNoTracking().Where(r => keys.Contains(r.VisitorKey)).ToListAsync(ct);
        result["ai-action-runs"] = actionRuns.Select(r => (object)new
        {
            r.ToolName, r.VisitorName, r.Status, r.ArgumentsRedacted, r.ResultText, r.CreatedAt, r.DecidedAt, r.DecidedBy
        }).ToList();

        // Every section key is assigned even when its list is empty, so callers can rely on the
        // full key set.
        return result;
    }

    /// <summary>
    /// Erases what <see cref="ExportAsync"/> finds but the Linear links (the workspace's own
    /// issues): rows that only describe the subject are
    /// deleted; rows that reports count (calls, surveys, broadcast recipients, e-mail threading,
    /// missed chats) keep their figures and lose every personal value. One transaction on
    /// relational providers; the count per export section.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> EraseAsync(PrivacyScope scope, CancellationToken ct = default)
    {
        // Uses the same cleaned lists as the export, so both methods address the same rows.
        var (sessions, visitors, contacts, keys, needles) = Lists(scope);
        var result = new Dictionary<string, int>();
        // Non-relational providers get no transaction and run the statements unwrapped. With await
        // using, the transaction is disposed at the end, which rolls it back if a step throws
        // before the commit.
        await using var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;

        // Each ExecuteDeleteAsync or ExecuteUpdateAsync call is one set-based statement that
        // returns the affected row count and loads no entities.
        result["conversation-attributes"] = await _db.ConversationAttributes.Where(a => sessions.Contains(a.SessionId)).ExecuteDeleteAsync(ct);
        // Calls keep their direction, status and durations. The numbers become the Redacted
        // sentinel, and the recording and transcription links and the transcription text are
        // nulled.
        result["voice-calls"] = await _db.VoiceCalls.Where(c => c.SessionId != null && sessions.Contains(c.SessionId!.Value))
            .ExecuteUpdateAsync(c => c.SetProperty(x => x.FromNumber, Redacted).SetProperty(x => x.ToNumber, Redacted)
                .SetProperty(x => x.RecordingUrl, (string?)null).SetProperty(x => x.TranscriptionUrl, (string?)null)
                .SetProperty(x => x.TranscriptionText, (string?)null), ct);
        result["translations"] = await _db.MessageTranslations.Where(t => sessions.Contains(t.SessionId)).ExecuteDeleteAsync(ct);
        result["visitor-events"] = await _db.VisitorEvents
            .Where(v => visitors.Contains(v.VisitorId) || (v.ContactId != null && contacts.Contains(v.ContactId!.Value))).ExecuteDeleteAsync(ct);
        result["campaign-deliveries"] = await _db.CampaignDeliveries
            .Where(d => visitors.Contains(d.VisitorId) || (d.ContactId != null && contacts.Contains(d.ContactId!.Value))).ExecuteDeleteAsync(ct);
        // Recipient rows keep their status and campaign link; only the phone is replaced and the
        // error text cleared.
        result["sms-campaign-messages"] = await _db.ChannelCampaignRecipients
            .Where(r => contacts.Contains(r.ContactId) || (r.SessionId != null && sessions.Contains(r.SessionId!.Value)))
            .ExecuteUpdateAsync(r => r.SetProperty(x => x.Phone, Redacted).SetProperty(x => x.Error, (string?)null), ct);
        result["email-thread-messages"] = await _db.EmailThreadMessages.Where(m => sessions.Contains(m.SessionId))
            .ExecuteUpdateAsync(m => m.SetProperty(x => x.FromAddress, (string?)null).SetProperty(x => x.Participants, (string?)null), ct);
        // The survey score and timestamps stay; the comment and ContactKeyHash are nulled.
        result["channel-surveys"] = await _db.ChannelSurveys.Where(v => sessions.Contains(v.SessionId))
            .ExecuteUpdateAsync(v => v.SetProperty(x => x.Comment, (string?)null).SetProperty(x => x.ContactKeyHash, (string?)null), ct);
        result["bot-conversations"] = await _db.BotConversations.Where(b => visitors.Contains(b.VisitorId)).ExecuteDeleteAsync(ct);
        // Shares FeedbackQuery with the export, so the email needle match also decides deletion.
        result["feedback"] = await FeedbackQuery(visitors, needles).ExecuteDeleteAsync(ct);
        // Missed chats stay countable, but each identifying field gets a fixed placeholder or
        // null. The CustomerId itself becomes "erased", so a later erase with the same visitor id
        // no longer matches these rows.
        result["missed-chats-by-visitor"] = await _db.SupportMissChats.Where(m => visitors.Contains(m.CustomerId!))
            .ExecuteUpdateAsync(m => m.SetProperty(x => x.CustomerId, "erased").SetProperty(x => x.DisplayName, "REDACTED")
                .SetProperty(x => x.Email, (string?)null).SetProperty(x => x.IPAddress, "0.0.0.0").SetProperty(x => x.Question, Redacted)
                .SetProperty(x => x.PageUrl, (string?)null).SetProperty(x => x.Referrer, (string?)null)
                .SetProperty(x => x.CustomData, (string?)null), ct);
        result["visitor-records"] = await _db.SupportCustomers.Where(c => visitors.Contains(c.CustomerId)).ExecuteDeleteAsync(ct);
        result["ai-tool-calls"] = await _db.AiToolCallLogs.Where(l => l.ConversationKey != null && keys.Contains(l.ConversationKey)).ExecuteDeleteAsync(ct);
        result["ai-action-runs"] = await _db.AiActionRuns.Where(r => keys.Contains(r.VisitorKey)).ExecuteDeleteAsync(ct);

        // The commit happens only after every section has run; an earlier exception leaves the
        // transaction to roll back on disposal.
        if (tx != null) await tx.CommitAsync(ct);
        // Bulk statements bypass the change tracker, so any entities it still holds would show
        // pre-erase values; clearing drops them.
        _db.ChangeTracker.Clear();
        return result;
    }

    /// <summary>
    /// Deletes the given chat sessions and their messages, plus the rows of every other mapped table that
    /// carries a <c>SessionId</c> column for those sessions. Runs inside a transaction on relational providers:
    /// message receipts go first, then the session-linked rows, then the messages and the sessions themselves.
    /// </summary>
    public async Task<ConversationPurgeCounts> PurgeConversationsAsync(IReadOnlyCollection<int> sessionIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed, e.g. [4, 4, 9] becomes [4, 9]. An empty input returns zero
        // counts without opening a transaction.
        var sessions = sessionIds.Distinct().ToList();
        if (sessions.Count == 0) return new ConversationPurgeCounts(0, 0, 0);

        // Null on non-relational providers; this transaction is disposed by hand in finally rather
        // than with await using.
        var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            var related = 0;

            // Receipts reference the messages, so they are deleted first, in chunks of message ids.
            var messageIds = await _db.SupportMessages.Where(m => sessions.Contains(m.SessionId)).Select(m => m.MessageId).ToListAsync(ct);
            // Chunks of 1000 keep each IN list bounded. For example, 2500 message ids become three
            // deletes of 1000, 1000 and 500, and their counts are summed into related.
            foreach (var ids in messageIds.Chunk(1000).ToList())
            {
                var b = related;
                var a = await _db.ChannelMessageReceipts.Where(r => ids.Contains(r.MessageId)).ExecuteDeleteAsync(ct);
                related = b + a;
            }

            // Every other mapped table with an int or nullable int SessionId column is discovered from the model;
            // its rows for these sessions are reported as related records.
            foreach (var entity in _db.Model.GetEntityTypes())
            {
                var clrType = entity.ClrType;
                // Sessions and messages are deleted explicitly at the end, and owned or
                // shared-type entities have no standalone table to delete from.
                if (clrType == typeof(SupportSession) || clrType == typeof(SupportMessage)
                    || entity.IsOwned() || entity.HasSharedClrType) continue;
                // Only entities mapped to a table are deleted from; view-mapped types are skipped.
                if (entity.GetTableName() == null || entity.GetViewName() != null) continue;
                var sessionColumn = entity.FindProperty(SessionIdColumn);
                if (sessionColumn == null) continue;
                int n;
                // The property type picks the generic helper, since the id list must match the
                // column type for the filter to translate. Any other type, e.g. string, is
                // skipped.
                if (sessionColumn.ClrType == typeof(int))
                {
                    var a = related;
                    // The MethodInfo is closed over the runtime entity type and invoked on this
                    // instance; its Task<int> is awaited and the count is added to related.
                    n = await (Task<int>)DeleteByIntSession.MakeGenericMethod(clrType).Invoke(this, [sessions, ct])!;
                    related = a + n;
                }
                else if (sessionColumn.ClrType == typeof(int?))
                {
                    // Re-types the ids as int? so they compare against the nullable column.
                    var nullableIds = sessions.Select(s => (int?)s).ToList();
                    var a = related;
                    n = await (Task<int>)DeleteByNullableSession.MakeGenericMethod(clrType).Invoke(this, [nullableIds, ct])!;
                    related = a + n;
                }
            }

            // Then the messages, then the sessions.
            var messages = await _db.SupportMessages.Where(m => sessions.Contains(m.SessionId)).ExecuteDeleteAsync(ct);
            var sessionsDeleted = await _db.SupportSessions.Where(s => sessions.Contains(s.SessionId)).ExecuteDeleteAsync(ct);

            // Without this commit, disposing in finally rolls back every delete above.
            if (tx != null) await tx.CommitAsync(ct);
            return new ConversationPurgeCounts(sessionsDeleted, messages, related);
        }
        finally
        {
            // Runs on both success and failure, ending the transaction either way.
            if (tx != null) await tx.DisposeAsync();
        }
    }

    /// <summary>The visitor's support feedback: by customer id, or by a literal email the customer stated.</summary>
    private IQueryable<SupportFeedback> FeedbackQuery(List<string> visitors, List<string> needles)
        => _db.SupportFeedbacks.Where(f => (f.CustomerId != null && visitors.Contains(f.CustomerId)) || needles.Contains(f.Email!));

    private static (List<int> Sessions, List<string> Visitors, List<int> Contacts, List<string> Keys, List<string> Needles) Lists(PrivacyScope scope)
        => (
            scope.SessionIds.Distinct().ToList(),
            scope.VisitorIds.Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList(),
            scope.ContactIds.Distinct().ToList(),
            scope.ToolLogKeys.Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList(),
            scope.Needles.Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Length >= 5).Select(n => n.Trim()).Distinct().ToList());

    /// <summary>
    /// Resolved once per type by name among non-public instance methods; the purge closes it over
    /// each entity type whose SessionId is int.
    /// </summary>
    private static readonly MethodInfo DeleteByIntSession =
        typeof(PrivacyRepository).GetMethod("DeleteWhereSessionAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Same lookup for entity types whose SessionId is int?, invoked with the nullable id list.
    /// </summary>
    private static readonly MethodInfo DeleteByNullableSession =
        typeof(PrivacyRepository).GetMethod("DeleteWhereNullableSessionAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
}
