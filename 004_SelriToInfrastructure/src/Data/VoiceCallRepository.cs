/*
 * Stores and reads voice call rows, one per CallSid, through the EF Core context. Reads are
 * untracked, and each write clears the change tracker after saving, so no entity stays tracked
 * between calls. AddOrGetAsync returns a row already stored under the sid, and when the insert
 * fails it reads back by sid. PatchAsync loads a tracked row so that the caller's changes are
 * saved.
 */
using Microsoft.EntityFrameworkCore;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Infrastructure.Data;

/// <summary>Voice calls, one row per CallSid.</summary>
public class VoiceCallRepository : IVoiceCallRepository
{
    private readonly SelriToDbContext _db;

    public VoiceCallRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public async Task<VoiceCall> AddOrGetAsync(VoiceCall call, CancellationToken ct = default)
    {
        // The check skips the insert when the sid is already stored; the catch below covers a save
        // that still fails.
        if (await GetBySidAsync(call.CallSid, ct) is { } existing) return existing;
        _db.VoiceCalls.Add(call);
        try
        {
            await _db.SaveChangesAsync(ct);
            return call;
        }
        catch (DbUpdateException)
        {
            // A retried webhook stored the same CallSid first; the unique index keeps one row.
            _db.ChangeTracker.Clear();
            // The cleared tracker drops the failed entity so the re-read sees only the stored row;
            // if none is found, this exception replaces the DbUpdateException.
            return await GetBySidAsync(call.CallSid, ct) ?? throw new InvalidOperationException("The call could not be stored.");
        }
        finally { _db.ChangeTracker.Clear(); }
    }

    public async Task<VoiceCall?> GetBySidAsync(string callSid, CancellationToken ct = default)
        => await _db.VoiceCalls.AsNoTracking().FirstOrDefaultAsync(c => c.CallSid == callSid, ct);

    public async Task<VoiceCall?> GetAsync(int voiceCallId, CancellationToken ct = default)
        => await _db.VoiceCalls.AsNoTracking().FirstOrDefaultAsync(c => c.VoiceCallId == voiceCallId, ct);

    /// <summary>
    /// Newest first; VoiceCallId orders calls with equal StartedAt.
    /// </summary>
    public async Task<IReadOnlyList<VoiceCall>> ListSinceAsync(DateTime sinceUtc, int max, CancellationToken ct = default)
        => await _db.VoiceCalls.AsNoTracking().Where(c => c.StartedAt >= sinceUtc)
            .OrderByDescending(c => c.StartedAt).ThenByDescending(c => c.VoiceCallId).Take(max).ToListAsync(ct);

    public async Task<VoiceCall?> PatchAsync(string callSid, Action<VoiceCall> mutate, CancellationToken ct = default)
    {
        // Tracked on purpose: SaveChangesAsync only sees the changes that mutate makes to a
        // tracked entity. An unknown sid returns null without calling mutate.
        var call = await _db.VoiceCalls.FirstOrDefaultAsync(c => c.CallSid == callSid, ct);
        if (call is null) return null;
        mutate(call);
        await _db.SaveChangesAsync(ct);
        _db.ChangeTracker.Clear();
        return call;
    }
}
