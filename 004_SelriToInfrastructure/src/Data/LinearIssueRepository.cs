/*
 * Stores, lists and removes links between a support session and an issue, with at most one link
 * per session and issue pair kept by the add path. Reads come back untracked, and the add path
 * detaches what it saves, so callers hold entities the context no longer tracks. Deletes and state
 * updates run as single statements in the database without loading rows.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class LinearIssueRepository : ILinearIssueRepository
{
	private readonly SelriToDbContext _db;

	public LinearIssueRepository(SelriToDbContext db)
	{
		_db = db;
	}

	public async Task<IReadOnlyList<LinearIssueLink>> GetBySessionAsync(int sessionId, CancellationToken ct = default)
	{
		return await _db.LinearIssueLinks
			.AsNoTracking()
			.Where(l => l.SessionId == sessionId)
			.OrderBy(l => l.LinkId)
			.ToListAsync(ct);
	}

	public async Task<LinearIssueLink> AddAsync(LinearIssueLink link, CancellationToken ct = default)
	{
		// If a link for the same session and issue already exists, it is returned instead of
		// adding a second one.
		var existing = await _db.LinearIssueLinks
			.AsNoTracking()
			.FirstOrDefaultAsync(l => l.SessionId == link.SessionId && l.IssueId == link.IssueId, ct);

		if (existing != null)
			return existing;

		_db.LinearIssueLinks.Add(link);

		try
		{
			await _db.SaveChangesAsync(ct);
			_db.Entry(link).State = EntityState.Detached;
			return link;
		}
		catch (DbUpdateException)
		{
			// If the save fails, the tracker is cleared so that a later save does not retry the
			// failed insert. The pair is then read again, and FirstAsync throws if no row exists,
			// so other failures still surface as exceptions.
			_db.ChangeTracker.Clear();
			return await _db.LinearIssueLinks
				.AsNoTracking()
				.FirstAsync(l => l.SessionId == link.SessionId && l.IssueId == link.IssueId, ct);
		}
	}

	public async Task<bool> DeleteAsync(int sessionId, int linkId, CancellationToken ct = default)
	{
		var rows = await _db.LinearIssueLinks
			.Where(l => l.LinkId == linkId && l.SessionId == sessionId)
			.ExecuteDeleteAsync(ct);
		// This is true only when a row matched both ids, so a link id that belongs to another
		// session deletes nothing.
		return rows > 0;
	}

	public async Task UpdateStateAsync(int linkId, string title, string? stateName, string? stateType, string? url, CancellationToken ct = default)
	{
		// The title is cut to its column as the controller cuts it when a link is added.
		var t = title.Length <= 300 ? title : title[..300];
		await _db.LinearIssueLinks
			.Where(l => l.LinkId == linkId)
			.ExecuteUpdateAsync(u => u
				.SetProperty(l => l.Title, t)
				.SetProperty(l => l.StateName, stateName)
				.SetProperty(l => l.StateType, stateType)
				.SetProperty(l => l.Url, url), ct);
	}
}
