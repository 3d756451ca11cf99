/*
 * Stores the AI assistant's records through one shared EF Core context: daily usage counters, each
 * session's conversation language, message translations, FAQ suggestions, content gaps, tool
 * definitions and their call logs, and action runs that wait for confirmation. Writes that race
 * with each other are sent as single set-based statements: the usage upsert, action-run status
 * changes and delivery marking. Other writes attach an entity, save it and detach it again. Reads
 * use AsNoTracking, and list methods clamp the requested count to a fixed ceiling.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// EF Core implementation of <see cref="IAiCopilotRepository"/>.
/// </summary>
public class AiCopilotRepository : IAiCopilotRepository
{
    /// <summary>
    /// Each method that attaches an entity detaches it after a successful save, so tracked entities
    /// do not normally carry over from one call to the next.
    /// </summary>
    private readonly SelriToDbContext _db;

    public AiCopilotRepository(SelriToDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Sends one statement per delta and opens no transaction, so a failure part way leaves the
    /// earlier deltas committed. An empty collection sends nothing. Two deltas with the same key
    /// both add to the row: a row with Calls 3 plus deltas of 2 and 1 ends at 6.
    /// </summary>
    public async Task AddUsageAsync(IReadOnlyCollection<AiUsageDelta> deltas, CancellationToken ct = default)
    {
        // Upsert via SQL MERGE — atomic under concurrency, where a read-then-update
        // would lose increments when two usages hit at once.
        foreach (var d in deltas)
        {
            // The same upsert in PostgreSQL's form, on the (Day, Feature, Provider) unique index.
            if (!_db.Database.IsSqlServer())
            {
                // Any provider other than SQL Server takes this branch. The interpolated values
                // become parameters. Day.Date drops the time of day, so every delta on the same
                // calendar day adds to one row. EXCLUDED holds the values of the row that failed
                // to insert.
                await _db.Database.ExecuteSqlInterpolatedAsync($"""
                    INSERT INTO "AiUsageDaily" ("Day", "Feature", "Provider", "Calls", "Failures", "InputTokens", "OutputTokens")
                    VALUES ({d.Day.Date}, {d.Feature}, {d.Provider}, {d.Calls}, {d.Failures}, {d.InputTokens}, {d.OutputTokens})
                    ON CONFLICT ("Day", "Feature", "Provider") DO UPDATE SET
                        "Calls" = "AiUsageDaily"."Calls" + EXCLUDED."Calls", "Failures" = "AiUsageDaily"."Failures" + EXCLUDED."Failures",
                        "InputTokens" = "AiUsageDaily"."InputTokens" + EXCLUDED."InputTokens",
                        "OutputTokens" = "AiUsageDaily"."OutputTokens" + EXCLUDED."OutputTokens"
                    """, ct);
                // Skips the SQL Server MERGE below, so each delta is applied exactly once.
                continue;
            }
            // HOLDLOCK holds a range lock from the match check to the insert, so two concurrent
            // MERGEs for a new key cannot both take the NOT MATCHED branch and insert duplicates.
            await _db.Database.ExecuteSqlInterpolatedAsync(
                @$"
MERGE [AiUsageDaily] WITH (HOLDLOCK) AS t
USING (SELECT {d.Day.Date} AS [Day], {d.Feature} AS [Feature], {d.Provider} AS [Provider]) AS s
ON t.[Day] = s.[Day] AND t.[Feature] = s.[Feature] AND t.[Provider] = s.[Provider]
WHEN MATCHED THEN UPDATE SET
    [Calls] = t.[Calls] + {d.Calls}, [Failures] = t.[Failures] + {d.Failures},
    [InputTokens] = t.[InputTokens] + {d.InputTokens}, [OutputTokens] = t.[OutputTokens] + {d.OutputTokens}
WHEN NOT MATCHED THEN INSERT ([Day], [Feature], [Provider], [Calls], [Failures], [InputTokens], [OutputTokens])
    VALUES (s.[Day], s.[Feature], s.[Provider], {d.Calls}, {d.Failures}, {d.InputTokens}, {d.OutputTokens});",
                ct);
        }
    }

    /// <summary>
    /// Both bounds are cut to whole days and are inclusive: a fromDay at 15:30 still returns that
    /// day's row. If fromDay is later than toDay, the list is empty. Rows with the same Day and
    /// Feature have no fixed order between providers.
    /// </summary>
    public async Task<IReadOnlyList<AiUsageDaily>> GetUsageAsync(DateTime fromDay, DateTime toDay, CancellationToken ct = default)
    {
        var from = fromDay.Date;
        var to = toDay.Date;
        return await _db.AiUsageDaily
            .AsNoTracking()
            .Where(u => u.Day >= from && u.Day <= to)
            .OrderBy(u => u.Day)
            .ThenBy(u => u.Feature)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns null when the session has no stored language.
    /// </summary>
    public Task<ConversationLanguage?> GetLanguageAsync(int sessionId, CancellationToken ct = default)
        => _db.ConversationLanguages.AsNoTracking()
            .FirstOrDefaultAsync(l => l.SessionId == sessionId, ct);

    public async Task SetLanguageAsync(int sessionId, string language, string source, CancellationToken ct = default)
    {
        // Read with tracking because the entity is changed and saved below.
        var existing = await _db.ConversationLanguages.FirstOrDefaultAsync(l => l.SessionId == sessionId, ct);
        if (existing is null)
        {
            existing = new ConversationLanguage { SessionId = sessionId };
            _db.ConversationLanguages.Add(existing);
        }
        existing.Language = language;
        existing.Source = source;
        existing.UpdatedAt = DateTime.UtcNow;
        // A DbUpdateException is swallowed, so the caller cannot tell whether its value or another
        // writer's value was kept.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { /* another mode raced this session; fine */ }
        // Detach the tracked entry either way. Left attached, a later unrelated
        // SaveChangesAsync would re-UPDATE this row from the now-stale in-memory
        // values, clobbering anything the other mode wrote in between.
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Ordered by ascending id, so once a session passes 2000 rows the highest-id translations are
    /// the ones left out.
    /// </summary>
    public async Task<IReadOnlyList<MessageTranslation>> GetTranslationsAsync(int sessionId, CancellationToken ct = default)
    {
        // Capped: a long-lived session can hold a translation per message.
        return await _db.MessageTranslations.AsNoTracking()
            .Where(t => t.SessionId == sessionId)
            .OrderBy(t => t.MessageTranslationId)
            .Take(2000)
            .ToListAsync(ct);
    }

    public async Task AddTranslationAsync(MessageTranslation translation, CancellationToken ct = default)
    {
        _db.MessageTranslations.Add(translation);
        // After the save the generated key is set on the caller's instance, which then stays
        // usable after it is detached.
        await _db.SaveChangesAsync(ct);
        _db.Entry(translation).State = EntityState.Detached;
    }

    public async Task SetTranslationMessageIdsAsync(IReadOnlyDictionary<int, int> translationToMessage, CancellationToken ct = default)
    {
        // Issues one UPDATE per pair and opens no transaction. A translation id that matches no
        // row updates nothing and raises no error.
        foreach (var (translationId, messageId) in translationToMessage)
        {
            await _db.MessageTranslations
                .Where(t => t.MessageTranslationId == translationId)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.MessageId, messageId), ct);
        }
    }

    // ----- FAQ suggestions --------------------------------------------------

    public async Task<IReadOnlyList<FaqSuggestion>> ListFaqAsync(string? status, int max, CancellationToken ct = default)
    {
        // A null or empty status means no filter. The max is clamped so that 0 becomes 1 and 5000
        // becomes 1000, with the newest ids first.
        var query = _db.FaqSuggestions.AsNoTracking();
        if (!string.IsNullOrEmpty(status))
            query = query.Where(f => f.Status == status);
        return await query.OrderByDescending(f => f.FaqSuggestionId).Take(Math.Clamp(max, 1, 1000)).ToListAsync(ct);
    }

    /// <summary>
    /// Returns null when no suggestion has this id.
    /// </summary>
    public Task<FaqSuggestion?> GetFaqAsync(int id, CancellationToken ct = default)
        => _db.FaqSuggestions.AsNoTracking().FirstOrDefaultAsync(f => f.FaqSuggestionId == id, ct);

    public async Task<FaqSuggestion> AddFaqAsync(FaqSuggestion suggestion, CancellationToken ct = default)
    {
        _db.FaqSuggestions.Add(suggestion);
        await _db.SaveChangesAsync(ct);
        _db.Entry(suggestion).State = EntityState.Detached;
        return suggestion;
    }

    public async Task UpdateFaqAsync(FaqSuggestion suggestion, CancellationToken ct = default)
    {
        // Update marks every property modified, so the whole row is overwritten with the caller's
        // values. If no row has the key, the save affects nothing and EF Core throws a
        // DbUpdateConcurrencyException.
        _db.FaqSuggestions.Update(suggestion);
        await _db.SaveChangesAsync(ct);
        _db.Entry(suggestion).State = EntityState.Detached;
    }

    public async Task<bool> DeleteFaqAsync(int id, CancellationToken ct = default)
    {
        // AiContentGap.FaqSuggestionId has no cascade rule, so detach any gaps
        // that were flagged from this suggestion before deleting it.
        await _db.AiContentGaps
            .Where(g => g.FaqSuggestionId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(g => g.FaqSuggestionId, (int?)null), ct);

        // The unlink above and this delete are separate statements. Gaps are unlinked even when no
        // suggestion with this id exists, and then the method returns false.
        var deleted = await _db.FaqSuggestions.Where(f => f.FaqSuggestionId == id).ExecuteDeleteAsync(ct);
        return deleted > 0;
    }

    // ----- Content gaps -----------------------------------------------------

    public async Task AddContentGapAsync(AiContentGap gap, CancellationToken ct = default)
    {
        _db.AiContentGaps.Add(gap);
        await _db.SaveChangesAsync(ct);
        _db.Entry(gap).State = EntityState.Detached;
    }

    public async Task<IReadOnlyList<AiContentGap>> GetContentGapsAsync(DateTime fromUtc, DateTime toUtc, bool includeHandled, int max, CancellationToken ct = default)
    {
        // The window is half-open and its bounds are not truncated. A gap asked at exactly toUtc
        // is excluded, unlike the inclusive whole days in GetUsageAsync.
        var query = _db.AiContentGaps.AsNoTracking().Where(g => g.AskedAt >= fromUtc && g.AskedAt < toUtc);
        if (!includeHandled)
            query = query.Where(g => !g.Dismissed && g.FaqSuggestionId == null);
        return await query.OrderByDescending(g => g.AskedAt).Take(Math.Clamp(max, 1, 10000)).ToListAsync(ct);
    }

    /// <summary>
    /// An empty ids collection gives an empty list. Ids with no matching row are skipped.
    /// </summary>
    public async Task<IReadOnlyList<AiContentGap>> GetContentGapsByIdAsync(IReadOnlyCollection<int> ids, CancellationToken ct = default)
        => await _db.AiContentGaps.AsNoTracking().Where(g => ids.Contains(g.AiContentGapId)).ToListAsync(ct);

    public Task<int> MarkContentGapsAsync(IReadOnlyCollection<int> ids, int? faqSuggestionId, bool dismissed, CancellationToken ct = default)
    {
        // Four cases. With a suggestion and dismissed, both are set. With a suggestion only, the
        // gap is linked. With dismissed only, the gap is dismissed. With neither, nothing is
        // written and the count of matching gaps is returned. No case clears Dismissed or unlinks
        // a suggestion.
        var gaps = _db.AiContentGaps.Where(g => ids.Contains(g.AiContentGapId));
        if (faqSuggestionId is int faq)
            return dismissed
                ? gaps.ExecuteUpdateAsync(s => s.SetProperty(g => g.FaqSuggestionId, (int?)faq).SetProperty(g => g.Dismissed, true), ct)
                : gaps.ExecuteUpdateAsync(s => s.SetProperty(g => g.FaqSuggestionId, (int?)faq), ct);
        return dismissed ? gaps.ExecuteUpdateAsync(s => s.SetProperty(g => g.Dismissed, true), ct) : gaps.CountAsync(ct);
    }

    // ----- Tools (actions) --------------------------------------------------

    public async Task<IReadOnlyList<AiTool>> GetToolsAsync(CancellationToken ct = default)
        => await _db.AiTools.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct);

    public Task<AiTool?> GetToolAsync(int id, CancellationToken ct = default)
        => _db.AiTools.AsNoTracking().FirstOrDefaultAsync(t => t.AiToolId == id, ct);

    /// <summary>
    /// exceptId leaves out the tool being edited, so renaming a tool to its own current name is not
    /// reported as taken. Equality follows the database collation.
    /// </summary>
    public Task<bool> ToolNameTakenAsync(string name, int? exceptId, CancellationToken ct = default)
        => _db.AiTools.AnyAsync(t => t.Name == name && (exceptId == null || t.AiToolId != exceptId), ct);

    public async Task<AiTool> AddToolAsync(AiTool tool, CancellationToken ct = default)
    {
        _db.AiTools.Add(tool);
        await _db.SaveChangesAsync(ct);
        _db.Entry(tool).State = EntityState.Detached;
        return tool;
    }

    public async Task UpdateToolAsync(AiTool tool, CancellationToken ct = default)
    {
        _db.AiTools.Update(tool);
        await _db.SaveChangesAsync(ct);
        _db.Entry(tool).State = EntityState.Detached;
    }

    public async Task<bool> DeleteToolAsync(int id, CancellationToken ct = default)
    {
        // Returns false when no tool has this id.
        var deleted = await _db.AiTools.Where(t => t.AiToolId == id).ExecuteDeleteAsync(ct);
        return deleted > 0;
    }

    public async Task AddToolCallAsync(AiToolCallLog entry, CancellationToken ct = default)
    {
        _db.AiToolCallLogs.Add(entry);
        await _db.SaveChangesAsync(ct);
        _db.Entry(entry).State = EntityState.Detached;
    }

    public async Task<IReadOnlyList<AiToolCallLog>> GetToolCallsAsync(int? toolId, int max, CancellationToken ct = default)
    {
        var query = _db.AiToolCallLogs.AsNoTracking();
        // A null toolId returns logs for every tool. The max is clamped to 1..500, with the newest
        // first.
        if (toolId.HasValue) query = query.Where(l => l.AiToolId == toolId);
        return await query.OrderByDescending(l => l.AiToolCallLogId).Take(Math.Clamp(max, 1, 500)).ToListAsync(ct);
    }

    /// <summary>
    /// Counts the tool's calls since sinceUtc. It leaves out calls with ConversationKey "test" and
    /// calls whose Error is exactly DailyLimitError, so rejected attempts do not push the count
    /// higher. The explicit null checks keep rows with a null key or null error in the count.
    /// </summary>
    public Task<int> CountToolCallsSinceAsync(int toolId, DateTime sinceUtc, CancellationToken ct = default)
        => _db.AiToolCallLogs.CountAsync(l =>
            l.AiToolId == toolId && l.CalledAt >= sinceUtc
            && (l.ConversationKey == null || l.ConversationKey != "test")
            && (l.Error == null || l.Error != DailyLimitError), ct);

    /// <summary>
    /// The exact Error text that CountToolCallsSinceAsync leaves out of a tool's call count.
    /// </summary>
    public const string DailyLimitError = "daily limit reached";

    // ----- Action runs (confirmation gate) ----------------------------------

    public async Task<AiActionRun> AddActionRunAsync(AiActionRun run, CancellationToken ct = default)
    {
        _db.AiActionRuns.Add(run);
        await _db.SaveChangesAsync(ct);
        _db.Entry(run).State = EntityState.Detached;
        return run;
    }

    public Task<AiActionRun?> GetActionRunAsync(int id, CancellationToken ct = default)
        => _db.AiActionRuns.AsNoTracking().FirstOrDefaultAsync(r => r.AiActionRunId == id, ct);

    /// <summary>
    /// When several runs are pending for the same visitor and tool, the one with the highest id is
    /// returned.
    /// </summary>
    public Task<AiActionRun?> FindPendingActionRunAsync(string visitorKey, int toolId, CancellationToken ct = default)
        => _db.AiActionRuns.AsNoTracking()
            .Where(r => r.VisitorKey == visitorKey && r.AiToolId == toolId && r.Status == "pending")
            .OrderByDescending(r => r.AiActionRunId)
            .FirstOrDefaultAsync(ct);

    public async Task<IReadOnlyList<AiActionRun>> ListActionRunsAsync(string? status, int max, CancellationToken ct = default)
    {
        var query = _db.AiActionRuns.AsNoTracking();
        // A null or empty status lists runs in every status, clamped to 1..500 and newest first.
        if (!string.IsNullOrEmpty(status))
            query = query.Where(r => r.Status == status);
        return await query.OrderByDescending(r => r.AiActionRunId).Take(Math.Clamp(max, 1, 500)).ToListAsync(ct);
    }

    /// <summary>
    /// Returns true only when the row still had fromStatus. Delivered is reset so the new outcome
    /// can be claimed once through MarkActionRunDeliveredAsync. For example, a pending run sent to
    /// approved and to rejected at the same time: one call matches and returns true, and the other
    /// matches no row and returns false.
    /// </summary>
    public async Task<bool> TransitionActionRunAsync(int id, string fromStatus, string toStatus, string? decidedBy, DateTime at, CancellationToken ct = default)
    {
        // Compare-and-swap, not LastWriteWins: two admins both acting on the
        // same pending card must not both succeed — only the one that matches
        // the expected current status does anything.
        var updated = await _db.AiActionRuns
            .Where(r => r.AiActionRunId == id && r.Status == fromStatus)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Status, toStatus)
                .SetProperty(r => r.DecidedBy, decidedBy)
                .SetProperty(r => r.DecidedAt, at)
                .SetProperty(r => r.Delivered, false),
                ct);
        return updated > 0;
    }

    public async Task UpdateActionRunAsync(AiActionRun run, CancellationToken ct = default)
    {
        // Has no status condition, unlike TransitionActionRunAsync. Every column is written from
        // the passed object, including Status and Delivered.
        _db.AiActionRuns.Update(run);
        await _db.SaveChangesAsync(ct);
        _db.Entry(run).State = EntityState.Detached;
    }

    /// <summary>
    /// Only a decided run that is not yet delivered can be marked. A run still pending or running
    /// returns false.
    /// </summary>
    public async Task<bool> MarkActionRunDeliveredAsync(int id, CancellationToken ct = default)
    {
        // Compare-and-swap: only one concurrent poller wins the delivery.
        var updated = await _db.AiActionRuns
            .Where(r => r.AiActionRunId == id && ActionRunStatus.Decided.Contains(r.Status) && !r.Delivered)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Delivered, true), ct);
        // False when the id is missing, the status is not in ActionRunStatus.Decided, or the run
        // was already delivered.
        return updated > 0;
    }

    /// <summary>
    /// Expires every pending run with ExpiresAt at or before nowUtc, so a run expiring exactly at
    /// nowUtc is included. The sweep stamps DecidedAt, clears ArgumentsProtected and resets
    /// Delivered so the expiry can be delivered. DecidedBy is left as it was. Returns the number of
    /// runs expired.
    /// </summary>
    public Task<int> ExpireActionRunsAsync(DateTime nowUtc, CancellationToken ct = default)
        => _db.AiActionRuns
            .Where(r => r.Status == ActionRunStatus.Pending && r.ExpiresAt <= nowUtc)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Status, ActionRunStatus.Expired)
                .SetProperty(r => r.DecidedAt, (DateTime?)nowUtc)
                .SetProperty(r => r.ArgumentsProtected, (string?)null)
                .SetProperty(r => r.Delivered, false), ct);
}
