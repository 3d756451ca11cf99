using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public sealed partial class PrivacyRepository
{
    // Found by name through reflection (DeleteByIntSession / DeleteByNullableSession): deletes the
    // rows of entity T whose SessionId column holds one of the ids, and returns how many went.
    private Task<int> DeleteWhereSessionAsync<T>(List<int> ids, CancellationToken ct) where T : class
        => _db.Set<T>().Where(e => ids.Contains(EF.Property<int>(e, SessionIdColumn))).ExecuteDeleteAsync(ct);

    private Task<int> DeleteWhereNullableSessionAsync<T>(List<int?> ids, CancellationToken ct) where T : class
        => _db.Set<T>().Where(e => ids.Contains(EF.Property<int?>(e, SessionIdColumn))).ExecuteDeleteAsync(ct);
}
