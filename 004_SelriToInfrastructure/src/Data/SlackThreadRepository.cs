using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class SlackThreadRepository : ISlackThreadRepository
{
    private readonly SelriToDbContext _db;

    public SlackThreadRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public Task<SlackThread?> GetBySessionAsync(int sessionId, CancellationToken ct = default)
        => _db.SlackThreads.AsNoTracking()
            .FirstOrDefaultAsync(t => t.SessionId == sessionId, ct);

    /// <summary>
    /// Both channel and thread timestamp must match, since a timestamp alone is only compared
    /// within one channel here.
    /// </summary>
    public Task<SlackThread?> GetByThreadAsync(string channelId, string threadTs, CancellationToken ct = default)
        => _db.SlackThreads.AsNoTracking()
            .FirstOrDefaultAsync(t => t.ChannelId == channelId && t.ThreadTs == threadTs, ct);

    public async Task<bool> TryAddAsync(SlackThread thread, CancellationToken ct = default)
    {
        // One entry per session. The lookup short-circuits the common case
        // and the catch below covers a concurrent insert.
        if (await _db.SlackThreads.AnyAsync(t => t.SessionId == thread.SessionId, ct))
        {
            return false;
        }

        _db.SlackThreads.Add(thread);
        try
        {
            await _db.SaveChangesAsync(ct);
            // Detach so a future operation on this instance doesn't conflict
            // with the tracker.
            _db.Entry(thread).State = EntityState.Detached;
            return true;
        }
        catch (DbUpdateException)
        {
            // Another writer won — ensure we don't leave the failed entity in
            // the tracker and swallow.
            _db.ChangeTracker.Clear();
            return false;
        }
    }

    // Sessions that began inside the lookback window and have no SlackThread
    // row yet. Excludes imported sessions (Platform = "Imported").
    public async Task<IReadOnlyList<SupportSession>> GetUnthreadedSessionsAsync(DateTime sinceUtc, int max, CancellationToken ct = default)
    {
        var q = _db.SupportSessions.AsNoTracking()
            .Where(s => s.BeginTime >= sinceUtc && s.Platform != "Imported")
            .Where(s => !_db.SlackThreads.Any(t => t.SessionId == s.SessionId))
            .OrderBy(s => s.SessionId);

        // Math.Max clamps max to at least 1, so zero or a negative max still returns one row
        // rather than none. Ordering by SessionId keeps each batch stable between calls.
        return await q.Take(Math.Max(1, max)).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<SlackThread>> GetActiveThreadsAsync(DateTime activeSinceUtc, int max, CancellationToken ct = default)
    {
        var q = _db.SlackThreads.AsNoTracking()
            .Where(t => _db.SupportSessions.Any(s => s.SessionId == t.SessionId && s.ActiveTime >= activeSinceUtc))
            .OrderBy(t => t.SessionId);

        return await q.Take(Math.Max(1, max)).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<SupportMessage>> GetMessagesAfterAsync(int sessionId, int afterMessageId, int max, CancellationToken ct = default)
    {
        return await _db.SupportMessages.AsNoTracking()
            .Where(m => m.SessionId == sessionId && m.MessageId > afterMessageId)
            .OrderBy(m => m.MessageId)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);
    }

    public Task UpdateLastMessageAsync(int sessionId, int lastMessageId, CancellationToken ct = default)
        => _db.SlackThreads.Where(t => t.SessionId == sessionId && t.LastMessageId < lastMessageId)
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.LastMessageId, lastMessageId), ct);
}
