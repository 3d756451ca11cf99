/*
 * Stores and reads support departments and their agent memberships through an EF Core context.
 * Reads include each department's agents; the list is untracked and sorted by name, while the
 * by-id read is tracked. Inserts go through the change tracker and SaveChangesAsync, but rename,
 * description and delete calls run as immediate ExecuteUpdate/ExecuteDelete statements that skip
 * tracked entities.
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

public class DepartmentRepository : IDepartmentRepository
{
    private readonly SelriToDbContext _db;

    public DepartmentRepository(SelriToDbContext db)
    {
        _db = db;
    }
    
    public async Task<IReadOnlyList<SupportDepartment>> GetAllAsync(CancellationToken ct = default)
    {
        return await _db.SupportDepartments
            .AsNoTracking()
            .Include(d => d.Agents)
            .OrderBy(d => d.DepartmentName)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Tracked, so edits to the result persist on a later SaveChangesAsync on this context; null
    /// when no row matches.
    /// </summary>
    public async Task<SupportDepartment?> GetByIdAsync(int departmentId, CancellationToken ct = default)
    {
        return await _db.SupportDepartments
            .Include(d => d.Agents)
            .FirstOrDefaultAsync(d => d.DepartmentId == departmentId, ct);
    }
    
    public async Task AddAsync(string name, CancellationToken ct = default)
    {
        var department = new SupportDepartment
        {
            DepartmentName = name
        };

        _db.SupportDepartments.Add(department);
        await _db.SaveChangesAsync(ct);
    }

    public async Task RenameAsync(
        int departmentId,
        string newName,
        CancellationToken ct = default)
    {
        // Runs at once as one UPDATE; an unknown id changes zero rows without error, and an entity
        // already loaded here keeps its old name.
        await _db.SupportDepartments
            .Where(d => d.DepartmentId == departmentId)
            .ExecuteUpdateAsync(
                s => s.SetProperty(
                    d => d.DepartmentName,
                    newName),
                ct);
    }

    public async Task UpdateDescriptionAsync(
        int departmentId,
        string? description,
        CancellationToken ct = default)
    {
        await _db.SupportDepartments
            .Where(d => d.DepartmentId == departmentId)
            .ExecuteUpdateAsync(
                s => s.SetProperty(
                    d => d.Description,
                    description),
                ct);
    }

    public async Task RemoveAsync(int departmentId, CancellationToken ct = default)
    {
        // Agents go first so no agent row still points at the department when it is deleted; the
        // two deletes are separate statements.
        await _db.SupportAgents
            .Where(a => a.DepartmentId == departmentId)
            .ExecuteDeleteAsync(ct);

        await _db.SupportDepartments
            .Where(d => d.DepartmentId == departmentId)
            .ExecuteDeleteAsync(ct);
    }

    public async Task AddAgentAsync(int departmentId, string userId, CancellationToken ct = default)
    {
        // This method does not check that the department exists or that the user is not already an
        // agent in it.
        var agent = new SupportAgent
        {
            DepartmentId = departmentId,
            AgentUserId = userId
        };

        _db.SupportAgents.Add(agent);
        await _db.SaveChangesAsync(ct);
    }

    public async Task RemoveAgentAsync(int departmentId, string userId, CancellationToken ct = default)
    {
        await _db.SupportAgents
            .Where(a => a.DepartmentId == departmentId && a.AgentUserId == userId)
            .ExecuteDeleteAsync(ct);
    }
}
