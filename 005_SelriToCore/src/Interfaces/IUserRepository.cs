/*
 * Declares user storage for two kinds of user: User, looked up by a string id, and SampleUser,
 * looked up by an int id or a login name.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IUserRepository
{
    Task<User?> GetByIdAsync(string userId, CancellationToken ct = default);
    Task<SampleUser?> GetSampleUserByLoginAsync(string loginName, CancellationToken ct = default);
    Task<SampleUser?> GetSampleUserByIdAsync(int userId, CancellationToken ct = default);
    Task<IReadOnlyList<SampleUser>> GetAllSampleUsersAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the created SampleUser, so a caller should use that instance afterwards.
    /// </summary>
    Task<SampleUser> CreateSampleUserAsync(SampleUser user, CancellationToken ct = default);
    Task UpdateSampleUserAsync(SampleUser user, CancellationToken ct = default);
    Task DeleteSampleUserAsync(int userId, CancellationToken ct = default);
    /// <summary>
    /// Only updates Users; this contract has no create or delete for them.
    /// </summary>
    Task UpdateUserAsync(User user, CancellationToken ct = default);
}
