/*
 * Stores support departments, including their names, descriptions and agent membership.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IDepartmentRepository
{
    Task<IReadOnlyList<SupportDepartment>> GetAllAsync(CancellationToken ct = default);
    Task<SupportDepartment?> GetByIdAsync(int departmentId, CancellationToken ct = default);
    /// <summary>
    /// Adds a department by name only and returns no id or entity.
    /// </summary>
    Task AddAsync(string name, CancellationToken ct = default);
    Task RenameAsync( int departmentId, string newName, CancellationToken ct = default);
    /// <summary>
    /// The description is nullable.
    /// </summary>
    Task UpdateDescriptionAsync( int departmentId, string? description, CancellationToken ct = default);
    Task RemoveAsync(int departmentId, CancellationToken ct = default);
    /// <summary>
    /// Agents are linked to departments by user id.
    /// </summary>
    Task AddAgentAsync(int departmentId, string userId, CancellationToken ct = default);
    Task RemoveAgentAsync(int departmentId, string userId, CancellationToken ct = default);
}
