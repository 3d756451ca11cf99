/*
 * Stores conversation notes, agent mentions and labels, and merges one support session into
 * another, all through one shared Entity Framework context. Most writes go through
 * SaveChangesAsync. The merge instead moves messages, notes and mentions with set-based
 * ExecuteUpdateAsync statements that run straight in the database. Adding a note and merging open
 * a transaction only when the provider is relational, so elsewhere their steps are not grouped.
 * Mention reads and read-marking are always filtered by the agent user id.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SelriTo.Infrastructure.Data;

public class ConversationRepository : IConversationRepository
{
    private readonly SelriToDbContext _db;
    public ConversationRepository(SelriToDbContext db) { _db = db; }

    public async Task<ConversationNote> AddNoteAsync(
        ConversationNote note,
        IEnumerable<string> mentionedAgentIds,
        CancellationToken ct = default)
    {
        // tx is null on non-relational providers, and every later use checks for that. If anything
        // throws before the commit, the transaction is disposed uncommitted, so a note is not kept
        // without its mentions.
        var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            _db.ConversationNotes.Add(note);
            // This first save must come before the mentions are built, because each mention copies
            // note.NoteId.
            await _db.SaveChangesAsync(ct); // note id lands on the entity

            // Ids are de-duplicated ignoring case, so "a1" and "A1" give one mention, spelled as
            // whichever came first. An empty list still reaches the second save, which then writes
            // nothing.
            foreach (var agent in mentionedAgentIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _db.AgentMentions.Add(new AgentMention
                {
                    NoteId = note.NoteId,
                    SessionId = note.SessionId,
                    AgentUserId = agent,
                    MentionedBy = note.AuthorId,
                    CreatedAt = note.CreatedAt,
                });
            }
            await _db.SaveChangesAsync(ct);
            if (tx is not null) await tx.CommitAsync(ct);
            return note;
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
    }

    /// <summary>
    /// NoteId breaks ties between notes that share a CreatedAt, so the order stays stable.
    /// </summary>
    public async Task<IReadOnlyList<ConversationNote>> GetNotesAsync(int sessionId, CancellationToken ct = default)
        => await _db.ConversationNotes.AsNoTracking()
            .Where(n => n.SessionId == sessionId)
            .OrderBy(n => n.CreatedAt).ThenBy(n => n.NoteId)
            .ToListAsync(ct);

    public async Task<ConversationNote?> GetNoteAsync(int noteId, CancellationToken ct = default)
        => await _db.ConversationNotes.AsNoTracking()
            .FirstOrDefaultAsync(n => n.NoteId == noteId, ct);

    /// <summary>
    /// Mentions and note are removed in one save. If the note is missing, any mentions pointing at
    /// its id are still deleted and no error is raised.
    /// </summary>
    public async Task DeleteNoteAsync(int noteId, CancellationToken ct = default)
    {
        var mentions = await _db.AgentMentions.Where(m => m.NoteId == noteId).ToListAsync(ct);
        _db.AgentMentions.RemoveRange(mentions);

        var note = await _db.ConversationNotes.FirstOrDefaultAsync(n => n.NoteId == noteId, ct);
        if (note is not null) _db.ConversationNotes.Remove(note);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Replaces the body of every note in the given sessions with a fixed marker and returns how
    /// many notes changed. An empty collection returns 0 without querying.
    /// </summary>
    public async Task<int> RedactNotesAsync(IReadOnlyCollection<int> sessionIds, CancellationToken ct = default)
    {
        if (sessionIds.Count == 0) return 0;
        var notes = await _db.ConversationNotes.Where(n => sessionIds.Contains(n.SessionId)).ToListAsync(ct);
        foreach (var note in notes) note.Body = "[redacted]";
        await _db.SaveChangesAsync(ct);
        return notes.Count;
    }

    public async Task<IReadOnlyList<AgentMention>> GetMentionsAsync(
        string agentUserId, bool unreadOnly, int max, CancellationToken ct = default)
    {
        var q = _db.AgentMentions.AsNoTracking().Where(m => m.AgentUserId == agentUserId);
        if (unreadOnly) q = q.Where(m => m.ReadAt == null);
        // Results come newest first, with MentionId breaking ties. max is clamped to 1..200, so 0
        // returns at most one row and 500 returns at most 200.
        return await q.OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.MentionId)
                      .Take(Math.Clamp(max, 1, 200))
                      .ToListAsync(ct);
    }

    public async Task<int> CountUnreadMentionsAsync(string agentUserId, CancellationToken ct = default)
        => await _db.AgentMentions.CountAsync(m => m.AgentUserId == agentUserId && m.ReadAt == null, ct);

    /// <summary>
    /// The agent id is part of the lookup, so another agent's mention id returns false, just like a
    /// missing one. An already-read mention keeps its first ReadAt and still returns true, so
    /// repeat calls change nothing.
    /// </summary>
    public async Task<bool> MarkMentionReadAsync(int mentionId, string agentUserId, CancellationToken ct = default)
    {
        var mention = await _db.AgentMentions.FirstOrDefaultAsync(
            m => m.MentionId == mentionId && m.AgentUserId == agentUserId, ct);
        if (mention is null) return false;
        if (mention.ReadAt is null)
        {
            mention.ReadAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
        return true;
    }

    /// <summary>
    /// All unread rows get the same timestamp. The result is the number just marked, which is 0
    /// when none were unread.
    /// </summary>
    public async Task<int> MarkAllMentionsReadAsync(string agentUserId, CancellationToken ct = default)
    {
        var unread = await _db.AgentMentions
            .Where(m => m.AgentUserId == agentUserId && m.ReadAt == null).ToListAsync(ct);
        var now = DateTime.UtcNow;
        foreach (var m in unread) m.ReadAt = now;
        await _db.SaveChangesAsync(ct);
        return unread.Count;
    }

    /// <summary>
    /// True if the agent has any mention in the session, whether read or unread.
    /// </summary>
    public async Task<bool> IsMentionedInAsync(int sessionId, string agentUserId, CancellationToken ct = default)
        => await _db.AgentMentions.AnyAsync(
            m => m.SessionId == sessionId && m.AgentUserId == agentUserId, ct);

    public async Task<IReadOnlyList<ConversationLabel>> GetLabelsAsync(CancellationToken ct = default)
        => await _db.ConversationLabels.AsNoTracking()
            .OrderBy(l => l.Name)
            .ToListAsync(ct);

    public async Task<ConversationLabel?> GetLabelAsync(int labelId, CancellationToken ct = default)
        => await _db.ConversationLabels.AsNoTracking()
            .FirstOrDefaultAsync(l => l.LabelId == labelId, ct);

    public async Task<ConversationLabel> CreateLabelAsync(ConversationLabel label, CancellationToken ct = default)
    {
        _db.ConversationLabels.Add(label);
        await _db.SaveChangesAsync(ct);
        return label;
    }

    public async Task UpdateLabelAsync(ConversationLabel label, CancellationToken ct = default)
    {
        // Update attaches the label as modified, so every property is written, not only the
        // changed ones.
        _db.ConversationLabels.Update(label);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteLabelAsync(int labelId, CancellationToken ct = default)
    {
        var row = await _db.ConversationLabels.FirstOrDefaultAsync(l => l.LabelId == labelId, ct);
        // An unknown id is ignored without error.
        if (row is null) return;
        _db.ConversationLabels.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns null if either session is missing. apply gets both tracked sessions before anything
    /// moves. A non-null string from it refuses the merge and is returned with zero counts, while
    /// null lets the merge go on.
    /// </summary>
    public async Task<ConversationMergeOutcome?> MergeAsync(int targetId, int sourceId,
        Func<SupportSession, SupportSession, string?> apply, CancellationToken ct = default)
    {
        // await using disposes the transaction on every return, the early ones included, so
        // nothing is committed unless the end is reached.
        await using var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        var target = await _db.SupportSessions.FirstOrDefaultAsync(s => s.SessionId == targetId, ct);
        var source = await _db.SupportSessions.FirstOrDefaultAsync(s => s.SessionId == sourceId, ct);
        if (target is null || source is null) return null;
        if (apply(target, source) is { } refused) return new ConversationMergeOutcome(refused, 0, 0, 0);

        // These updates bypass the change tracker and return the number of rows moved. Mentions
        // are moved too, but their count is not reported.
        var messages = await _db.SupportMessages.Where(m => m.SessionId == sourceId)
            .ExecuteUpdateAsync(m => m.SetProperty(x => x.SessionId, targetId), ct);
        var notes = await _db.ConversationNotes.Where(n => n.SessionId == sourceId)
            .ExecuteUpdateAsync(n => n.SetProperty(x => x.SessionId, targetId), ct);
        await _db.AgentMentions.Where(m => m.SessionId == sourceId)
            .ExecuteUpdateAsync(m => m.SetProperty(x => x.SessionId, targetId), ct);
        // Keys the target already holds win. With target {tier} and source {tier, region}, only
        // region is copied. Source rows stay where they are. The final save also writes whatever
        // apply changed on the tracked sessions.
        var held = await _db.ConversationAttributes.Where(a => a.SessionId == targetId).Select(a => a.AttrKey).ToListAsync(ct);
        var copied = await _db.ConversationAttributes.AsNoTracking()
            .Where(a => a.SessionId == sourceId && !held.Contains(a.AttrKey)).ToListAsync(ct);
        foreach (var a in copied)
            _db.ConversationAttributes.Add(new ConversationAttribute { SessionId = targetId, AttrKey = a.AttrKey, Value = a.Value, NumValue = a.NumValue });
        await _db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);
        return new ConversationMergeOutcome(null, messages, notes, copied.Count);
    }
}
