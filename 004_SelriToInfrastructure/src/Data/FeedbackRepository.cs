/*
 * Persists and reads support feedback through the EF Core context. FindAsync can return an entity
 * the context already tracks without querying; the full list is untracked and newest first by
 * FbTime. Adds and updates save through the change tracker, while delete runs as an immediate
 * statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class FeedbackRepository : IFeedbackRepository
{
    private readonly SelriToDbContext _db;

    public FeedbackRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public async Task<SupportFeedback?> GetByIdAsync(int feedbackId, CancellationToken ct = default)
    {
        return await _db.SupportFeedbacks.FindAsync(new object[] { feedbackId }, ct);
    }

    public async Task<IReadOnlyList<SupportFeedback>> GetAllAsync(bool history, CancellationToken ct = default)
    {
        return await _db.SupportFeedbacks
            .AsNoTracking()
            .OrderByDescending(f => f.FbTime)
            .ToListAsync(ct);
    }

    public async Task AddAsync(SupportFeedback feedback, CancellationToken ct = default)
    {
        _db.SupportFeedbacks.Add(feedback);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(SupportFeedback feedback, CancellationToken ct = default)
    {
        // Update marks every property modified, so all columns are written, including ones the
        // caller left unchanged.
        _db.SupportFeedbacks.Update(feedback);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int feedbackId, CancellationToken ct = default)
    {
        await _db.SupportFeedbacks
            .Where(f => f.FeedbackId == feedbackId)
            .ExecuteDeleteAsync(ct);
    }
}
