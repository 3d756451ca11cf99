/*
 * Reads and writes users and sample users through an Entity Framework Core context. Each write
 * method saves immediately, so every call is its own unit of work.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class UserRepository : IUserRepository
{
    private readonly SelriToDbContext _db;

    public UserRepository(SelriToDbContext db)
    {
        _db = db;
    }

    public async Task<User?> GetByIdAsync(string userId, CancellationToken ct = default)
    {
        // FindAsync returns an entity the context already tracks without querying, and it queries
        // the database only otherwise.
        return await _db.Users.FindAsync([userId], ct);
    }

    public async Task<SampleUser?> GetSampleUserByLoginAsync(string loginName, CancellationToken ct = default)
    {
        return await _db.SampleUsers.FirstOrDefaultAsync(u => u.LoginName == loginName, ct);
    }

    public async Task<SampleUser?> GetSampleUserByIdAsync(int userId, CancellationToken ct = default)
    {
        return await _db.SampleUsers.FindAsync([userId], ct);
    }

    public async Task<IReadOnlyList<SampleUser>> GetAllSampleUsersAsync(CancellationToken ct = default)
    {
        // The list is not tracked, so changes to these objects are written only if a user is
        // passed to UpdateSampleUserAsync.
        return await _db.SampleUsers.AsNoTracking().ToListAsync(ct);
    }

    public async Task<SampleUser> CreateSampleUserAsync(SampleUser user, CancellationToken ct = default)
    {
        _db.SampleUsers.Add(user);
        await _db.SaveChangesAsync(ct);
        return user;
    }

    public async Task UpdateSampleUserAsync(SampleUser user, CancellationToken ct = default)
    {
        // Update marks every property as modified, so all columns are written from the passed
        // object.
        _db.SampleUsers.Update(user);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteSampleUserAsync(int userId, CancellationToken ct = default)
    {
        // An unknown id is ignored without saving anything.
        var user = await _db.SampleUsers.FindAsync([userId], ct);
        if (user != null)
        {
            _db.SampleUsers.Remove(user);
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task UpdateUserAsync(User user, CancellationToken ct = default)
    {
        _db.Users.Update(user);
        await _db.SaveChangesAsync(ct);
    }
}
