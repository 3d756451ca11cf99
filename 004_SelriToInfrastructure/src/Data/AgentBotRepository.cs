/*
 * Reads and writes agent bot rows and per-session bot conversation rows through the EF Core
 * context. Reads use AsNoTracking, and each write saves and then detaches its entity, so the
 * context never keeps it after the call. A conversation is keyed by its session id.
 * TryStartConversationAsync reports whether this call created one, UpdateConversationAsync saves
 * later changes to it, and GetOverdueAsync finds active conversations that have been waiting on
 * the bot for too long.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class AgentBotRepository : IAgentBotRepository
{
    private readonly SelriToDbContext _db;

    public AgentBotRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<AgentBot>> GetAllAsync(CancellationToken ct = default)
    {
        return await _db.AgentBots.AsNoTracking().OrderBy(b => b.Name).ToListAsync(ct);
    }

    public async Task<AgentBot?> GetAsync(int botId, CancellationToken ct = default)
    {
        return await _db.AgentBots.AsNoTracking().FirstOrDefaultAsync(b => b.AgentBotId == botId, ct);
    }

    public async Task<AgentBot?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        return await _db.AgentBots.AsNoTracking().FirstOrDefaultAsync(b => b.TokenHash == tokenHash, ct);
    }

    public async Task<AgentBot> AddAsync(AgentBot bot, CancellationToken ct = default)
    {
        _db.AgentBots.Add(bot);
        await _db.SaveChangesAsync(ct);
        // Detaching after the save means a later UpdateAsync with this instance, or with another
        // copy that has the same key, does not clash with an entity the context is still tracking.
        _db.Entry(bot).State = EntityState.Detached;
        return bot;
    }

    public async Task UpdateAsync(AgentBot bot, CancellationToken ct = default)
    {
        _db.AgentBots.Update(bot);
        await _db.SaveChangesAsync(ct);
        _db.Entry(bot).State = EntityState.Detached;
    }

    public async Task DeleteAsync(int botId, CancellationToken ct = default)
    {
        // This query is tracked, unlike the reads, because Remove needs an attached entity; an
        // unknown id returns without saving.
        var entity = await _db.AgentBots.FirstOrDefaultAsync(b => b.AgentBotId == botId, ct);
        if (entity == null) return;
        _db.AgentBots.Remove(entity);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<AgentBotConversation?> GetConversationAsync(int sessionId, CancellationToken ct = default)
    {
        return await _db.AgentBotConversations.AsNoTracking()
            .FirstOrDefaultAsync(c => c.SessionId == sessionId, ct);
    }

    public async Task<bool> TryStartConversationAsync(AgentBotConversation row, CancellationToken ct = default)
    {
        // The check skips the insert when the session already has a conversation; the catch below
        // returns false when a save fails, such as a competing insert made between this check and
        // the save.
        var exists = await _db.AgentBotConversations.AnyAsync(c => c.SessionId == row.SessionId, ct);
        if (exists) return false;

        _db.AgentBotConversations.Add(row);
        try
        {
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            return false;
        }
        finally
        {
            // Detaching in finally also drops a row whose save failed, so it is not left in the
            // Added state for a later SaveChangesAsync to insert again.
            _db.Entry(row).State = EntityState.Detached;
        }
    }

    public async Task UpdateConversationAsync(AgentBotConversation row, CancellationToken ct = default)
    {
        _db.AgentBotConversations.Update(row);
        await _db.SaveChangesAsync(ct);
        _db.Entry(row).State = EntityState.Detached;
    }

    public async Task<IReadOnlyList<int>> GetActiveSessionIdsAsync(int botId, CancellationToken ct = default)
    {
        return await _db.AgentBotConversations.AsNoTracking()
            .Where(c => c.AgentBotId == botId && c.State == "active")
            .Select(c => c.SessionId)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<AgentBotConversation>> GetOverdueAsync(DateTime nowUtc, int max, CancellationToken ct = default)
    {
        // Ten-second grace period: with nowUtc at t=100s, only rows awaiting the bot since before
        // t=90s qualify. They come oldest first, at most max of them.
        var earliest = nowUtc.AddSeconds(-10d);
        return await _db.AgentBotConversations.AsNoTracking()
            .Where(c => c.State == "active"
                        && c.AwaitingBotSince != null
                        && c.AwaitingBotSince < earliest)
            .OrderBy(c => c.AwaitingBotSince)
            .Take(max)
            .ToListAsync(ct);
    }
}
