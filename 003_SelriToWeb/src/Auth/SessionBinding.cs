using System.Collections.Concurrent;
using System.Security.Claims;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Auth;

/// <summary>
/// What the live database says about an account (and its effective permissions) at
/// the moment someone signs in — used to mint the session token (<c>TokenService</c>)
/// and to decide whether that token is still honoured.
///
/// <para>It exists because a valid token otherwise outlives everything around it: an
/// administrator's permission change was applied to the next <i>sign-in</i>, not to
/// tokens already out, and removing someone's <c>isAdmin</c> flag left a token that
/// still carried the administrator role.</para>
///
/// <para>The comparison has to be against something the user cannot take with them at
/// sign-out: the password hash, and therefore also its fingerprint (the <c>pv</c>
/// claim).</para>
///
/// <para>A short cache keeps this off the database on every authorised request; the
/// consequence is that a revocation takes effect within <see cref="CacheFor"/>.</para>
/// </summary>
public static class SessionBinding
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Keys are compared case-insensitively, so "Alice" and "alice" share one cached state and one
    /// database read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (SessionState State, DateTime Expires)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    // Bound the cache: authenticated traffic is otherwise attacker-influenced.
    private const int MaxEntries = 5_000;

    public sealed record SessionState(string? PasswordHash, bool IsAdmin, IReadOnlyList<string> Permissions,
        bool TotpEnabled = false);

    /// <summary>
    /// Opens a DI scope and reads the database on every uncached call, i.e. whenever
    /// the cached entry for the login has expired.
    /// </summary>
    public static async Task<SessionState> GetStateAsync(IServiceProvider services, string login, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // Expired entries are not removed here. They stay until this login is read again, is
        // forgotten, or the whole cache is cleared.
        if (Cache.TryGetValue(login, out var cached) && cached.Expires > now) return cached.State;

        using var scope = services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<IUserRepository>();
        var account = await users.GetSampleUserByLoginAsync(login, ct);

        IReadOnlyList<string> roles = Array.Empty<string>();
        // Only exactly 1 counts as administrator. An unknown login (null account) is never an
        // administrator.
        var isAdmin = account?.IsAdmin == 1;
        var customRoles = scope.ServiceProvider.GetService<SelriTo.Core.Licensing.IFeatureGate>()?
            .IsEnabled(SelriTo.Core.Licensing.PaidFeature.RbacCustomRoles) ?? false;
        // Custom-role permissions are resolved only for existing non-admin accounts, and only when
        // the feature gate is present and enabled. Administrators always get an empty permission
        // list.
        if (account != null && !isAdmin && customRoles)
        {
            var settings = scope.ServiceProvider.GetService<ISettingsRepository>();
            if (settings != null)
            {
                var definitions = await settings.LoadSettingAsync("Roles.Definitions", ct);
                var assignments = await settings.LoadSettingAsync("Roles.Assignments", ct);
                roles = Permissions.Resolve(login, definitions, assignments);
            }
        }

        // TOTP counts as enabled only when the flag is set and a non-blank secret is stored. An
        // unknown login yields a null hash, and that result is cached like any other.
        var state = new SessionState(account?.Password, isAdmin, roles,
            account != null && account.TotpEnabled && !string.IsNullOrWhiteSpace(account.TotpSecret));
        // Reaching the cap empties the whole cache rather than evicting one entry, so every
        // login's next request reads the database again. The count includes expired entries.
        if (Cache.Count >= MaxEntries) Cache.Clear();
        Cache[login] = (state, now.Add(CacheFor));
        return state;
    }

    public static async Task<string?> GetPasswordHashAsync(IServiceProvider services, string login, CancellationToken ct)
    {
        var state = await GetStateAsync(services, login, ct);
        return state.PasswordHash;
    }

    /// <summary>
    /// Replace the identity's administrator / permission claims with the ones the
    /// user database holds now. Authorisation is decided from claims, which are
    /// frozen into the token at sign-in — so without this, a promotion, demotion or
    /// changed permission would only take effect at the next sign-in.
    /// <see cref="GetStateAsync"/> is cached for <c>CacheFor</c> (30s), which is the
    /// bound on how stale this can be.
    /// </summary>
    public static void ApplyCurrentRights(ClaimsIdentity identity, SessionState state)
    {
        // The matching claims are copied with ToList before removal, because removing from the
        // identity while enumerating its claims would fail. Every role-like claim type is removed,
        // so a stale admin role from the token cannot survive alongside the fresh one.
        foreach (var claim in identity.Claims.Where(c => c.Type == identity.RoleClaimType
            || c.Type == ClaimTypes.Role || c.Type == "role" || c.Type == "isAdmin" || c.Type == "perm").ToList())
        {
            identity.RemoveClaim(claim);
        }
        identity.AddClaim(new Claim("isAdmin", state.IsAdmin ? "True" : "False"));
        // The role is added under the identity's own RoleClaimType, so IsInRole("Admin") sees it
        // whatever that type is.
        if (state.IsAdmin) identity.AddClaim(new Claim(identity.RoleClaimType, "Admin"));
        foreach (var permission in state.Permissions) identity.AddClaim(new Claim("perm", permission));
    }

    /// <summary>Drop the cached state for a login (after a password change etc.).</summary>
    public static void Forget(string login) => Cache.TryRemove(login, out _);

    /// <summary>
    /// Every login's next request goes to the database.
    /// </summary>
    public static void ForgetAll() => Cache.Clear();
}
