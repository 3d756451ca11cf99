/*
 * Writes audit entries and reads them back through the application's database context. Each method
 * opens its own service scope and resolves a fresh context from it, so no context or tracked state
 * is shared between calls. Writes can take the actor and IP from an HTTP request, or take them
 * directly. Writes and the latest-per-target lookup catch failures and log them as warnings, while
 * the listing and paged query let exceptions reach the caller.
 */
using SelriTo.Core.Domain;
using SelriTo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Web.Services;

public class AuditLogService
{
    /// <summary>The actor recorded for what the system does on its own.</summary>
    public const string SystemActor = "system";

    private readonly IServiceProvider _services;
    private readonly ILogger<AuditLogService> _logger;

    public AuditLogService(IServiceProvider services, ILogger<AuditLogService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public Task RecordAsync(HttpContext http, string action, string? target = null,
                            string? details = null, CancellationToken ct = default)
    {
        // The actor is taken from the name-identifier claim, then the "sub" claim, and otherwise
        // the empty string; a null context also gives an empty actor.
        var actor = http?.User?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
                 ?? http?.User?.FindFirst("sub")?.Value
                 ?? "";

        var ip = GetClientIp(http);
        return RecordAsync(actor, action, target, details, ip, ct);
    }

    public async Task RecordAsync(string actor, string action, string? target, string? details,
                                  string? ip, CancellationToken ct = default)
    {
        // A blank action writes nothing and logs nothing.
        if (string.IsNullOrWhiteSpace(action)) return;

        try
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
            // Over-long values are cut at a fixed length, so a 75-character actor keeps its first
            // 50 characters. Empty optional fields are stored as null, while an empty actor stays
            // an empty string.
            var log = new AuditLog
            {
                At = DateTime.UtcNow,
                Actor = Clamp(actor, 50),
                Action = Clamp(action, 60),
                Target = ClampOpt(target, 120),
                Details = ClampOpt(details, 2000),
                IpAddress = ClampOpt(ip, 64)
            };
            db.AuditLogs.Add(log);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged here rather than rethrown, so an
            // audit failure never breaks the caller.
            _logger.LogWarning(ex, "Audit log write failed for {Action} on {Target}", action, target);
        }
    }

    public async Task<List<AuditLog>> RecentAsync(int top = 200, CancellationToken ct = default)
    {
        // A top of 0 becomes 1 and a top of 5000 becomes 1000.
        top = Math.Clamp(top, 1, 1000);
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
        // Newest means highest id, not latest timestamp.
        return await db.AuditLogs.AsNoTracking()
                       .OrderByDescending(x => x.AuditLogId).Take(top)
                       .ToListAsync(ct);
    }

    public async Task<Dictionary<string, AuditLog>> LatestByTargetsAsync(
        string action, IReadOnlyCollection<string> targets, CancellationToken ct = default)
    {
        var result = new Dictionary<string, AuditLog>(StringComparer.Ordinal);
        // An empty target set returns an empty dictionary without querying.
        if (targets.Count == 0) return result;

        try
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
            var wanted = targets.ToList();

            var rows = await db.AuditLogs.AsNoTracking()
                .Where(r => r.Action == action && r.Target != null && wanted.Contains(r.Target!))
                .OrderByDescending(r => r.AuditLogId)
                .ToListAsync(ct);

            // Rows arrive newest first, so TryAdd keeps only the first row per target, which is
            // its latest entry. Targets with no matching row are absent from the result.
            foreach (var r in rows)
                result.TryAdd(r.Target!, r);
        }
        catch (Exception ex)
        {
            // On failure the caller gets whatever the dictionary holds, possibly nothing.
            _logger.LogWarning(ex, "Audit lookup failed for {Action}", action);
        }

        return result;
    }

    public sealed record AuditPage(List<AuditLog> Rows, int Total);

    public async Task<AuditPage> QueryAsync(
        string? actor, string? action,
        DateTime? fromUtc, DateTime? toUtc,
        int offset, int limit, CancellationToken ct = default)
    {
        // A negative offset becomes 0, and the limit is held between 1 and 1000.
        offset = Math.Max(0, offset);
        limit = Math.Clamp(limit, 1, 1000);

        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
        IQueryable<AuditLog> q = db.AuditLogs.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(actor))
        {
            // The trimmed text is wrapped in percent signs, so it matches anywhere in the actor.
            var needle = $"%{actor.Trim()}%";
            q = q.Where(r => EF.Functions.Like(r.Actor, needle));
        }
        if (!string.IsNullOrWhiteSpace(action))
        {
            var needle = $"%{action.Trim()}%";
            q = q.Where(r => EF.Functions.Like(r.Action, needle));
        }
        // Both date bounds are inclusive.
        if (fromUtc.HasValue) q = q.Where(r => r.At >= fromUtc.Value);
        if (toUtc.HasValue)   q = q.Where(r => r.At <= toUtc.Value);

        // The total counts every filtered row before paging, so callers can size the full result.
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(x => x.AuditLogId)
                          .Skip(offset)
                          .Take(limit)
                          .ToListAsync(ct);
        return new AuditPage(rows, total);
    }

    /// <summary>
    /// A null or empty value comes back as an empty string, whereas ClampOpt below returns null in
    /// that case.
    /// </summary>
    private static string Clamp(string value, int max)
        => string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= max ? value : value[..max]);

    private static string? ClampOpt(string? value, int max)
        => string.IsNullOrEmpty(value) ? null : (value.Length <= max ? value : value[..max]);

    private static string? GetClientIp(HttpContext? http)
        => SelriTo.Web.Util.ClientIp.GetOrNull(http);
}
