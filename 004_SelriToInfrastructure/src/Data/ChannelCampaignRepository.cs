/*
 * Stores bulk messaging campaigns and their recipients through an Entity Framework context, and
 * keeps a global opt-out list of hashed phone numbers. A worker-style flow picks due campaigns,
 * queues recipients, reads queued batches, updates each recipient, and can skip the rest. Methods
 * that save through the change tracker detach or clear what they saved, so the shared context
 * holds no tracked entities between calls. Set-based deletes and updates run directly in the
 * database and bypass the tracker. Opt-out checks compare hashes, not stored numbers.
 */
using System.Security.Cryptography;
using System.Text;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class ChannelCampaignRepository : IChannelCampaignRepository
{
    private readonly SelriToDbContext _db;

    public ChannelCampaignRepository(SelriToDbContext db) => _db = db;

    // ── campaigns ──

    public async Task<IReadOnlyList<ChannelCampaign>> GetAllAsync(CancellationToken ct = default)
        => await _db.ChannelCampaigns.AsNoTracking()
            .OrderByDescending(c => c.CampaignId).ToListAsync(ct);

    public Task<ChannelCampaign?> GetAsync(int campaignId, CancellationToken ct = default)
        => _db.ChannelCampaigns.AsNoTracking()
            .FirstOrDefaultAsync(c => c.CampaignId == campaignId, ct);

    /// <summary>Inserta la campaña y la deja detached: tras guardar no debe
    /// quedar rastreada.</summary>
    public async Task<ChannelCampaign> AddAsync(ChannelCampaign campaign, CancellationToken ct = default)
    {
        // Add, save, then detach: the key generated on save is kept on the returned object, and a
        // later Update of another instance with the same key will not collide with a tracked copy.
        _db.ChannelCampaigns.Add(campaign);
        await _db.SaveChangesAsync(ct);
        _db.Entry(campaign).State = EntityState.Detached;
        return campaign;
    }

    public async Task UpdateAsync(ChannelCampaign campaign, CancellationToken ct = default)
    {
        _db.ChannelCampaigns.Update(campaign);
        await _db.SaveChangesAsync(ct);
        _db.Entry(campaign).State = EntityState.Detached;
    }

    public async Task<bool> DeleteAsync(int campaignId, CancellationToken ct = default)
    {
        // Recipient rows are deleted before the campaign row. The result is true only when the
        // campaign row itself was removed.
        await _db.ChannelCampaignRecipients.Where(r => r.CampaignId == campaignId).ExecuteDeleteAsync(ct);
        return await _db.ChannelCampaigns.Where(c => c.CampaignId == campaignId).ExecuteDeleteAsync(ct) > 0;
    }

    // ── worker ──

    public async Task<IReadOnlyList<ChannelCampaign>> GetDueAsync(DateTime nowUtc, CancellationToken ct = default)
        => await _db.ChannelCampaigns.AsNoTracking()
            .Where(c => c.Status == "sending" ||
                   (c.Status == "scheduled" && (c.ScheduledAt == null || c.ScheduledAt <= nowUtc)))
            .OrderBy(c => c.CampaignId).ToListAsync(ct);

    public async Task AddRecipientsAsync(int campaignId, IReadOnlyCollection<(int ContactId, string Phone)> recipients, CancellationToken ct = default)
    {
        // Every row in the batch gets the same timestamp and starts as "queued". An empty
        // collection saves nothing.
        var now = DateTime.UtcNow;
        foreach (var (contactId, phone) in recipients)
            _db.ChannelCampaignRecipients.Add(new ChannelCampaignRecipient
            {
                CampaignId = campaignId, ContactId = contactId, Phone = phone,
                Status = "queued", UpdatedAt = now
            });
        await _db.SaveChangesAsync(ct);
        // Clearing detaches every inserted row, so a large batch does not stay tracked by the
        // shared context.
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Ordering by RecipientId gives stable batches. A max of 0 or below still takes 1 row.
    /// </summary>
    public async Task<IReadOnlyList<ChannelCampaignRecipient>> NextQueuedAsync(int campaignId, int max, CancellationToken ct = default)
        => await _db.ChannelCampaignRecipients.AsNoTracking()
            .Where(r => r.CampaignId == campaignId && r.Status == "queued")
            .OrderBy(r => r.RecipientId)
            .Take(Math.Max(1, max)).ToListAsync(ct);

    public async Task UpdateRecipientAsync(ChannelCampaignRecipient recipient, CancellationToken ct = default)
    {
        _db.ChannelCampaignRecipients.Update(recipient);
        await _db.SaveChangesAsync(ct);
        _db.Entry(recipient).State = EntityState.Detached;
    }

    /// <summary>Marks the campaign's still-queued recipients skipped; rows already sent keep their result.</summary>
    public Task<int> SkipQueuedAsync(int campaignId, string reason, CancellationToken ct = default)
    {
        // A 450-character reason is stored as its first 300 characters.
        var error = reason.Length > 300 ? reason[..300] : reason;
        var now = DateTime.UtcNow;
        return _db.ChannelCampaignRecipients
            .Where(r => r.CampaignId == campaignId && r.Status == RecipientStatus.Queued)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, RecipientStatus.Skipped)
                .SetProperty(r => r.Error, error).SetProperty(r => r.UpdatedAt, now), ct);
    }

    public async Task<IReadOnlyDictionary<string, int>> CountsAsync(int campaignId, CancellationToken ct = default)
    {
        var counts = await _db.ChannelCampaignRecipients.AsNoTracking()
            .Where(r => r.CampaignId == campaignId)
            .GroupBy(r => r.Status).Select(g => new { Key = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // Every status in RecipientStatus.All appears in the result. For example, if only 3 queued
        // rows exist, queued maps to 3 and each other status maps to 0.
        return RecipientStatus.All.ToDictionary(s => s, s => counts.FirstOrDefault(g => g.Key == s)?.Count ?? 0);
    }

    public async Task<IReadOnlyList<ChannelCampaignRecipient>> GetRecipientsAsync(int campaignId, int max, CancellationToken ct = default)
        => await _db.ChannelCampaignRecipients.AsNoTracking()
            .Where(r => r.CampaignId == campaignId)
            .OrderBy(r => r.RecipientId)
            .Take(Math.Max(1, max)).ToListAsync(ct);

    /// <summary>El identificador de teléfono más reciente de cada contacto.</summary>
    public async Task<IReadOnlyDictionary<int, string>> PhoneIdentitiesAsync(IReadOnlyCollection<int> contactIds, CancellationToken ct = default)
    {
        var map = new Dictionary<int, string>();
        // Ids are queried 500 at a time to keep the IN list bounded. For example, 1200 distinct
        // ids make three queries of 500, 500 and 200. Contacts with no phone identity are absent
        // from the map.
        foreach (var chunk in contactIds.Distinct().Chunk(500))
        {
            var rows = await _db.ContactChannelIdentities.AsNoTracking()
                .Where(i => i.Kind == "phone" && chunk.Contains(i.ContactId))
                .Select(i => new { i.ContactId, i.Identifier, i.LastSeenAt, i.IdentityId })
                .ToListAsync(ct);
            foreach (var g in rows.GroupBy(r => r.ContactId))
                map[g.Key] = g.OrderByDescending(r => r.LastSeenAt).ThenByDescending(r => r.IdentityId).First().Identifier;
        }
        return map;
    }

    // ── opt-out (blacklist global) ──

    public static string Normalize(string phone)
    {
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // The '+' is kept only when it leads after whitespace. For example, " +34 600-11" becomes
        // "+3460011".
        return phone.TrimStart().StartsWith('+') ? "+" + digits : digits;
    }

    public static string Hash(string phone)
    {
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // Only ASCII digits are hashed, after a fixed prefix. As a result "+34600" and "34 600"
        // share one hash, while Normalize keeps them distinct.
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("zchat-optout:" + digits))).ToLowerInvariant();
    }

    public async Task OptOutAsync(string phone, string source, int? inboxId, CancellationToken ct = default)
    {
        var hash = Hash(phone);
        // An existing hash makes the call a no-op, so repeated opt-outs do not duplicate.
        if (await _db.ChannelOptOuts.AnyAsync(o => o.PhoneHash == hash, ct)) return;

        _db.ChannelOptOuts.Add(new ChannelOptOut
        {
            PhoneHash = hash, Source = source.Length > 30 ? source[..30] : source,
            InboxId = inboxId, CreatedAt = DateTime.UtcNow
        });
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        {
            // Clearing drops the failed insert so it is not retried on the next save. The row is
            // then looked up again: if another writer inserted it, the error is swallowed;
            // otherwise it is rethrown.
            _db.ChangeTracker.Clear();
            /* hash duplicado por carrera */
            if (!await _db.ChannelOptOuts.AsNoTracking().AnyAsync(o => o.PhoneHash == hash, ct)) throw;
        }
        // Detaches the inserted opt-out after a successful save.
        _db.ChangeTracker.Clear();
    }

    public async Task<bool> OptInAsync(string phone, CancellationToken ct = default)
    {
        var hash = Hash(phone);
        // Returns true only if a row for this hash was deleted.
        return await _db.ChannelOptOuts.Where(o => o.PhoneHash == hash).ExecuteDeleteAsync(ct) > 0;
    }

    public Task<bool> IsOptedOutAsync(string phone, CancellationToken ct = default)
    {
        var hash = Hash(phone);
        return _db.ChannelOptOuts.AsNoTracking().AnyAsync(o => o.PhoneHash == hash, ct);
    }

    /// <summary>Los de la lista —en hash, normalizados igual que OptOutAsync— que
    /// estén en la blacklist.</summary>
    public async Task<IReadOnlySet<string>> OptedOutAmongAsync(IReadOnlyCollection<string> phones, CancellationToken ct = default)
    {
        // Several input strings can share a hash, for example "+34600" and "34600". Each is kept
        // under that hash, so all of them are reported when the hash is opted out.
        var byHash = phones.Distinct().GroupBy(Hash).ToDictionary(g => g.Key, g => g.ToList());
        var found = new HashSet<string>();

        foreach (var chunk in byHash.Keys.Chunk(500))
        {
            foreach (var hashFound in await _db.ChannelOptOuts.AsNoTracking()
                         .Where(o => chunk.Contains(o.PhoneHash)).Select(o => o.PhoneHash).ToListAsync(ct))
                foreach (var phone in byHash[hashFound])
                    found.Add(phone);
        }

        // The set holds the caller's original strings as given, not their hashes.
        return found;
    }
}
