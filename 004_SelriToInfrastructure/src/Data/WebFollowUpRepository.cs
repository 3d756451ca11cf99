/*
 * Stores web chat email follow-up data: opted-out normalized addresses, email thread rows found by
 * message id, and support messages for each session. OptOutAsync can be called repeatedly for the
 * same address and inserts at most once. Entities are detached after each save, as in the other
 * repositories.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class WebFollowUpRepository : IWebFollowUpRepository
{
    private readonly SelriToDbContext _db;

    public WebFollowUpRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public async Task<bool> IsOptedOutAsync(string emailNormalized, CancellationToken ct = default)
    {
        return await _db.VisitorEmailOptOuts.AnyAsync(o => o.EmailNormalized == emailNormalized, ct);
    }

    public async Task OptOutAsync(string emailNormalized, CancellationToken ct = default)
    {
        // An address that is already listed returns early, so a repeat call makes no insert.
        if (await IsOptedOutAsync(emailNormalized, ct)) return;
        var entry = _db.VisitorEmailOptOuts.Add(new VisitorEmailOptOut
        {
            EmailNormalized = emailNormalized,
            CreatedAt = DateTime.UtcNow,
        });
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // raced another insert for the same address — already opted out.
            entry.State = EntityState.Detached;
            // The failed Added entry is detached first; the exception is rethrown only if the
            // address is still absent, because then the failure was not a duplicate insert.
            if (!await IsOptedOutAsync(emailNormalized, ct)) throw;
        }
    }

    public async Task AddThreadAsync(WebChatEmailThread row, CancellationToken ct = default)
    {
        _db.WebChatEmailThreads.Add(row);
        await _db.SaveChangesAsync(ct);
        _db.Entry(row).State = EntityState.Detached;
    }

    public async Task<WebChatEmailThread?> FindThreadAsync(IReadOnlyList<string> messageIds, CancellationToken ct = default)
    {
        if (messageIds.Count == 0) return null;
        // Only the first 50 ids go into the Contains filter; when several threads match, the one
        // created most recently is returned.
        var ids = messageIds.Take(50).ToList();
        return await _db.WebChatEmailThreads.AsNoTracking()
            .Where(t => ids.Contains(t.MessageId))
            .OrderByDescending(t => t.CreatedAt)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<SupportMessage>> GetMessagesAfterAsync(int sessionId, int afterMessageId, int max, CancellationToken ct = default)
    {
        // The query keeps the newest max messages after the cursor, and Reverse then returns them
        // oldest first. For example, with messages 11 to 20, afterMessageId 10 and max 3, it
        // fetches 20, 19, 18 and returns 18, 19, 20.
        var rows = await _db.SupportMessages.AsNoTracking()
            .Where(m => m.SessionId == sessionId && m.MessageId > afterMessageId)
            .OrderByDescending(m => m.MessageId)
            .Take(max)
            .ToListAsync(ct);
        rows.Reverse();
        return rows;
    }

    public async Task<SupportMessage> AddMessageAsync(SupportMessage message, CancellationToken ct = default)
    {
        _db.SupportMessages.Add(message);
        await _db.SaveChangesAsync(ct);
        // The returned message carries the key assigned by the save, but the context no longer
        // tracks it.
        _db.Entry(message).State = EntityState.Detached;
        return message;
    }
}
