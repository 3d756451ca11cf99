using System.Security.Cryptography;
using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;

namespace SelriTo.Web.Auth.Sso;

/// <summary>
/// Maps a verified identity to an agent account. Sign-in is by *email*: the login name is only a
/// label for a newly created account, never the way an existing one is found. Creation is off
/// unless the administrator turned just-in-time provisioning on, and creates a disabled-login
/// identity with a password nobody knows — a Microsoft or Google sign-in has no password to give.
/// </summary>
public sealed class SsoAccounts
{
    private readonly IUserRepository _users;
    private readonly ISettingsRepository _settings;
    // Serialises the read-modify-write of the role assignment map across concurrent sign-ins.
    private static readonly SemaphoreSlim AssignmentsLock = new(1, 1);
    public SsoAccounts(IUserRepository users, ISettingsRepository settings)
    {
        _users = users;
        _settings = settings;
    }

    /// <summary>
    /// Checks run in order: email present, not marked unverified, domain allowed, then lookup. Each
    /// refusal after the first carries the email so the caller can report it.
    /// </summary>
    public async Task<Outcome> ResolveAsync(SsoSettings settings, ClaimsIdentity identity, CancellationToken ct)
    {
        string? email = Claim(identity, settings.EmailClaim)?.Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            return new Outcome(null, false, $"The identity provider did not send an email address (claim '{settings.EmailClaim}').", null);
        }
        // Google marks its own accounts verified; an unverified Google account is common and an
        // email nobody owns. Treat an explicit 'false' as a refusal.
        if (string.Equals(Claim(identity, "email_verified"), "false", StringComparison.OrdinalIgnoreCase))
        {
            return new Outcome(null, false, "The identity provider says this email address is not verified.", email);
        }
        if (!settings.IsDomainAllowed(email))
        {
            return new Outcome(null, false, $"Accounts at {SsoSettings.DomainOf(email)} may not sign in here.", email);
        }
        IReadOnlyList<SampleUser> all = await _users.GetAllSampleUsersAsync(ct);
        // Matching is by trimmed email, ignoring case, over every account; login names play no
        // part in finding an existing account.
        List<SampleUser> matches = all.Where(u => string.Equals(u.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase)).ToList();
        // Two accounts sharing an email are refused rather than picking one, since either could be
        // the wrong person.
        if (matches.Count > 1)
        {
            return new Outcome(null, false, "More than one agent account uses this email address; an administrator must make it unique.", email);
        }
        if (matches.Count == 1)
        {
            return new Outcome(matches[0], false, null, email);
        }
        if (!settings.JitProvisioning)
        {
            return new Outcome(null, false, "There is no agent account for this email address. Ask an administrator to add you.", email);
        }
        // Checked only before creating an account; existing accounts with longer addresses still
        // resolve above.
        if (email.Length > 100)
        {
            return new Outcome(null, false, "This email address is too long for an agent account.", email);
        }
        // When the login claim cleans down to nothing, fall back to the email alone. The email
        // holds '@', which survives cleaning, so the second call cannot return null.
        string baseLogin = SsoSettings.LoginNameFrom(Claim(identity, settings.LoginClaim), email)
            ?? SsoSettings.LoginNameFrom(null, email)
            ?? throw new InvalidOperationException("unreachable: email is non-empty");
        // Checked against the same list read for matching; an account created between that read
        // and this save is not seen.
        string login = UniqueLogin(baseLogin, all);
        string nick = (Claim(identity, settings.NameClaim) ?? Claim(identity, "name") ?? login).Trim();
        if (nick.Length == 0) { nick = login; }
        // Nick names are capped at 50 characters, cut rather than refused.
        if (nick.Length > 50) { nick = nick.Substring(0, 50); }

        SampleUser user = await _users.CreateSampleUserAsync(new SampleUser
        {
            LoginName = login,
            NickName = nick,
            // A password hash nobody can reproduce: this account signs in through the IdP.
            Password = PasswordHashing.HashPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))),
            Email = email,
            IsAdmin = 0,
        }, ct);

        // The default role is what keeps just-in-time provisioning from handing out full access.
        if (!string.IsNullOrWhiteSpace(settings.DefaultRole))
        {
            IReadOnlyList<Permissions.RoleDefinition> roles = Permissions.ParseDefinitions(
                await _settings.LoadSettingAsync("Roles.Definitions", ct));
            // A default role naming no defined role is silently skipped, so the account is created
            // with no role assignment.
            Permissions.RoleDefinition? role = roles.FirstOrDefault(r => string.Equals(r.Name, settings.DefaultRole, StringComparison.OrdinalIgnoreCase));
            if (role is not null)
            {
                await AssignmentsLock.WaitAsync(ct);
                try
                {
                    string? raw = await _settings.LoadSettingAsync("Roles.Assignments", ct);
                    // Rebuilt with a case-insensitive comparer so an assignment keyed by a login
                    // differing only in case is overwritten rather than duplicated.
                    Dictionary<string, string> map = new(Permissions.ParseAssignments(raw), StringComparer.OrdinalIgnoreCase)
                    {
                        [login] = role.Name,
                    };
                    await _settings.SaveSettingAsync("Roles.Assignments", Permissions.SerializeAssignments(map), ct);
                }
                finally
                {
                    AssignmentsLock.Release();
                }
                // Drops anything held for this login so the new role takes effect at once.
                SessionBinding.Forget(login);
            }
        }
        return new Outcome(user, true, null, email);
    }

    /// <summary>A login name not already taken (case-insensitively), by appending a number.</summary>
    public static string UniqueLogin(string baseLogin, IEnumerable<SampleUser> existing)
    {
        // A null login name counts as the empty string, so an empty base login would be seen as
        // taken.
        HashSet<string> taken = new(existing.Select(u => u.LoginName ?? ""), StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseLogin))
        {
            return baseLogin;
        }
        for (int i = 2; ; i++)
        {
            string suffix = "-" + i.ToString();
            // Cuts the base so base plus suffix stays within 50, e.g. a 50-character base with
            // "-2" keeps 48 characters. This is a loop with no upper bound; it ends once a free
            // candidate is found.
            string candidate = (baseLogin.Length + suffix.Length > 50 ? baseLogin.Substring(0, 50 - suffix.Length) : baseLogin) + suffix;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Only the first claim of the type is read; blank values count as absent so callers can chain
    /// with ??.
    /// </summary>
    private static string? Claim(ClaimsIdentity identity, string type)
    {
        string? value = identity.FindFirst(type)?.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public sealed record Outcome(SampleUser? User, bool Created, string? Error, string? Email);
}
