/*
 * Reads and writes support-session messages and channel log messages through the shared database
 * context. Counts and page sizes are bounded before querying. History reads take the newest rows
 * and return them oldest first, while log paging returns newest first with a total count. Old log
 * rows are removed by age in one statement.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class MessageRepository : IMessageRepository
{
	private const int MaxLogPageSize = 500;
	private const int MaxChannelHistoryCount = 1000;
	private readonly SelriToDbContext _db;

	public MessageRepository(SelriToDbContext db)
	{
		_db = db;
	}

	public async Task<IReadOnlyList<SupportMessage>> GetBySessionIdAsync(int sessionId, int? maxMessages = null, CancellationToken ct = default)
	{
		var query = _db.SupportMessages
			.AsNoTracking()
			.Where(m => m.SessionId == sessionId);

		if (maxMessages.HasValue)
		{
			// A negative limit counts as zero, which returns an empty list without querying.
			var limit = Math.Max(0, maxMessages.Value);
			if (limit == 0)
			{
				return Array.Empty<SupportMessage>();
			}

			// Select the newest N rows, then return them chronologically.
			return await query
				.OrderByDescending(m => m.MsgTime)
				.Take(limit)
				.OrderBy(m => m.MsgTime)
				.ToListAsync(ct);
		}

		return await query
			.OrderBy(m => m.MsgTime)
			.ToListAsync(ct);
	}

	public async Task<IReadOnlyList<LogMessage>> GetChannelHistoryAsync(string channelName, int maxCount, DateTime afterDate, CancellationToken ct = default)
	{
		// The count is clamped to 0..1000, so a request for 5000 reads 1000 rows, and a negative
		// count returns empty without querying.
		var boundedCount = Math.Clamp(maxCount, 0, MaxChannelHistoryCount);
		if (boundedCount == 0)
		{
			return Array.Empty<LogMessage>();
		}

		// Take the newest N rows, then return them oldest→newest for chat replay.
		return await _db.LogMessages
			.Where(m => m.Place == channelName && m.MsgTime > afterDate)
			.OrderByDescending(m => m.MsgTime)
			.Take(boundedCount)
			.OrderBy(m => m.MsgTime)
			.ToListAsync(ct);
	}

	public Task<bool> HasMessageFromSinceAsync(int sessionId, string senderId, DateTime sinceUtc, CancellationToken ct = default)
	{
		return _db.SupportMessages
			.AsNoTracking()
			.AnyAsync(m => m.SessionId == sessionId
				&& m.SenderId == senderId
				&& m.MsgTime >= sinceUtc, ct);
	}

	public async Task LogSupportMessageAsync(SupportMessage message, CancellationToken ct = default)
	{
		_db.SupportMessages.Add(message);
		await _db.SaveChangesAsync(ct);
	}

	public async Task UpdateRangeAsync(IEnumerable<SupportMessage> messages, CancellationToken ct = default)
	{
		// UpdateRange marks each message as modified, so the save writes every column of each one.
		_db.SupportMessages.UpdateRange(messages);
		await _db.SaveChangesAsync(ct);
	}

	public async Task LogMessageAsync(LogMessage message, CancellationToken ct = default)
	{
		_db.LogMessages.Add(message);
		await _db.SaveChangesAsync(ct);
	}

	public async Task DeleteBeforeDaysAsync(int days, CancellationToken ct = default)
	{
		if (days < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(days), "Retention days must be at least 1.");
		}

		// Only rows strictly older than the cutoff are deleted. With days at 30, a message from 31
		// days ago is removed and one from 29 days ago stays.
		var cutoff = DateTime.UtcNow.AddDays(-days);
		await _db.LogMessages
			.Where(m => m.MsgTime < cutoff)
			.ExecuteDeleteAsync(ct);
	}

	public async Task<(IReadOnlyList<LogMessage> items, int totalCount)> GetPagedAsync(
		string location, string placeName, int pageSize, int pageIndex, CancellationToken ct = default)
	{
		// The page size is clamped to 1..500 and a negative index becomes 0. With a size of 50 and
		// an index of 2, rows 101 to 150 of the newest-first order are returned, and the count
		// covers every matching row.
		var boundedPageSize = Math.Clamp(pageSize, 1, MaxLogPageSize);
		var boundedPageIndex = Math.Max(0, pageIndex);

		var query = _db.LogMessages
			.Where(m => m.Location == location && m.Place == placeName);

		var totalCount = await query.CountAsync(ct);

		var items = await query
			.OrderByDescending(m => m.MsgTime)
			.Skip(boundedPageIndex * boundedPageSize)
			.Take(boundedPageSize)
			.ToListAsync(ct);

		return (items, totalCount);
	}

	public async Task<IReadOnlyList<int>> FindSessionIdsByTextAsync(
		string query, IReadOnlyCollection<int> withinSessionIds, CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(query) || withinSessionIds.Count == 0)
		{
			return Array.Empty<int>();
		}

		// The trimmed query is wrapped in % on both sides, so a message matches when its text or
		// its HTML contains the query anywhere.
		var needle = "%" + query.Trim() + "%";

		var ids = await _db.SupportMessages
			.Where(m => withinSessionIds.Contains(m.SessionId)
				&& (EF.Functions.Like(m.Text, needle) || EF.Functions.Like(m.Html, needle)))
			.Select(m => m.SessionId)
			.Distinct()
			.ToListAsync(ct);

		return ids;
	}
}
