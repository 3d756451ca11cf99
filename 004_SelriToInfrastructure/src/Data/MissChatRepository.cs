using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class MissChatRepository : IMissChatRepository
{
	private readonly SelriToDbContext _db;

	public MissChatRepository(SelriToDbContext db)
	{
		_db = db;
	}

	public async Task<SupportMissChat?> GetByIdAsync(int missChatId, CancellationToken ct = default)
	{
		// FindAsync returns a tracked entity, ready for UpdateAsync, unlike the other reads here.
		return await _db.SupportMissChats.FindAsync(new object[] { missChatId }, ct);
	}

	public async Task<IReadOnlyList<SupportMissChat>> GetRecentAsync(int top = 100, CancellationToken ct = default)
	{
		return await _db.SupportMissChats
			.AsNoTracking()
			.OrderByDescending(m => m.BeginTime)
			.Take(top)
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<SupportMissChat>> GetByEmailAsync(string email, CancellationToken ct = default)
	{
		// The input is trimmed but the stored column is only lowercased, so stored values with
		// surrounding spaces never match.
		var normalized = email.Trim().ToLower();
		// EF translates ToLower() to SQL LOWER(), so the comparison is
		// case-insensitive without relying on the column collation.
		return await _db.SupportMissChats
			.AsNoTracking()
			.Where(m => m.Email != null && m.Email.ToLower() == normalized)
			.OrderByDescending(m => m.BeginTime)
			.ToListAsync(ct);
	}

	/// <summary>
	/// Finds the most recently recorded miss that references any of the given
	/// email <paramref name="messageIds"/> (Message-ID / In-Reply-To / References),
	/// used to thread a returning email onto its original miss regardless of the
	/// visitor's current mailbox or agent reassignment.
	/// </summary>
	public async Task<SupportMissChat?> FindByEmailMessageIdAsync(IReadOnlyList<string> messageIds, CancellationToken ct = default)
	{
		// Null or empty input returns null without a query.
		if (messageIds == null || messageIds.Count == 0)
		{
			return null;
		}

		// EmailMessageId holds the id of the email that CREATED this miss (the
		// visitor's start email), not the agent reply we send. So a returning
		// visitor reply carries that id in its In-Reply-To/References and matches
		// here regardless of which untracked agent address it originates from.
		var candidates = await _db.SupportMissChats
			.Where(m => m.EmailMessageId != null && messageIds.Contains(m.EmailMessageId))
			.ToListAsync(ct);

		if (candidates.Count == 0)
		{
			return null;
		}

		// messageIds is ordered by threading priority (In-Reply-To → References →
		// Message-ID), so the first id yielding a match is the closest thread root.
		// Within one id, several misses can share it (the original end email reuses
		// the start email's id); the newest is the most relevant.
		foreach (var id in messageIds)
		{
			var match = candidates
				.Where(m => m.EmailMessageId == id)
				.OrderByDescending(m => m.BeginTime)
				.FirstOrDefault();

			if (match != null)
			{
				return match;
			}
		}

		return null;
	}

	public async Task UpdateAsync(SupportMissChat miss, CancellationToken ct = default)
	{
		_db.SupportMissChats.Update(miss);
		await _db.SaveChangesAsync(ct);
	}

	public async Task AddAsync(SupportMissChat miss, CancellationToken ct = default)
	{
		_db.SupportMissChats.Add(miss);
		await _db.SaveChangesAsync(ct);
	}

	public async Task UpdateRangeAsync(IEnumerable<SupportMissChat> missChats, CancellationToken ct = default)
	{
		_db.SupportMissChats.UpdateRange(missChats);
		await _db.SaveChangesAsync(ct);
	}

	/// <summary>
	/// Deleting an id that does not exist completes without error.
	/// </summary>
	public async Task DeleteAsync(int missChatId, CancellationToken ct = default)
	{
		await _db.SupportMissChats
			.Where(m => m.MissChatId == missChatId)
			.ExecuteDeleteAsync(ct);
	}
}
