using System.Text.Json;
using System.Text.Json.Serialization;
using SelriTo.Core.Interfaces;

namespace SelriTo.Web.Auth;

/// <summary>Which accounts the server requires to hold a second factor.</summary>
public enum TwoFactorRequirement
{
    /// <summary>No one is required to (the default).</summary>
    Off,

    /// <summary>Administrators only.</summary>
    Admins,

    /// <summary>Every account.</summary>
    Everyone
}

/// <summary>
/// The deployment's second-factor policy, and how it treats sign-ins that were made
/// through single sign-on.
///
/// <para>Single sign-on sessions are exempt from the requirement — the identity provider
/// decides whether a second factor is asked for — while every other way to sign in is
/// covered (see <see cref="MustEnrol"/> and <see cref="TwoFactorEnrolmentGate"/>).</para>
///
/// <para>Stored as JSON under <c>Security.TwoFactor</c>.</para>
/// </summary>
public static class TwoFactorPolicy
{
    public const string SettingName = "Security.TwoFactor";

    /// <summary>
    /// How a session began. Set into the token's claims and read back by
    /// <see cref="IsSsoSession"/>, so an sso session is never asked for a second factor.
    /// </summary>
    public const string SignInClaim = "selrito_signin";
    /// <summary>
    /// IsSsoSession compares this ordinally, so "SSO" or "Sso" is not an sso session.
    /// </summary>
    public const string SsoSignIn = "sso";

    /// <summary>Shown beside the policy.</summary>
    public const string SsoNote =
        "Single sign-on sign-ins are exempt: your identity provider decides whether a second " +
        "factor is asked for, so enforce MFA there. Password sign-ins (including administrators' " +
        "break-glass password sign-in) are covered. Personal access tokens are not affected.";

    /// <summary>
    /// Every value other than Admins and Everyone, including an out-of-range cast, is written as
    /// "off".
    /// </summary>
    public static string ToName(TwoFactorRequirement requirement) => requirement switch
    {
        TwoFactorRequirement.Admins => "admins",
        TwoFactorRequirement.Everyone => "everyone",
        _ => "off"
    };

    public static bool TryParseName(string? name, out TwoFactorRequirement requirement)
    {
        // Set before the switch, so a failed parse always leaves requirement as Off.
        requirement = TwoFactorRequirement.Off;
        // Input is trimmed and lowercased first, so " Admins " is accepted. Null falls to default
        // and returns false.
        switch (name?.Trim().ToLowerInvariant())
        {
            case "off":
                requirement = TwoFactorRequirement.Off;
                return true;
            case "admins":
            // Aliases are accepted on input, but ToName only ever writes the short names.
            case "administrators":
                requirement = TwoFactorRequirement.Admins;
                return true;
            case "everyone":
            case "all":
                requirement = TwoFactorRequirement.Everyone;
                return true;
            default:
                return false;
        }
    }

    public static TwoFactorRequirement Parse(string? json)
    {
        // A null or blank setting is Off without attempting to parse.
        if (string.IsNullOrWhiteSpace(json)) return TwoFactorRequirement.Off;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Only an object with a string "require" counts. For example, {"require":"all"} gives
            // Everyone, while {"require":1}, a bare string or an unknown name gives Off.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("require", out var value) &&
                value.ValueKind == JsonValueKind.String &&
                TryParseName(value.GetString(), out var parsed))
                return parsed;
        }
        catch (JsonException)
        {
            // A corrupted setting must not lock anyone out — fail open to "off".
        }
        return TwoFactorRequirement.Off;
    }

    /// <summary>
    /// Produces {"require":"admins"} and similar, which Parse reads back to the same value.
    /// </summary>
    public static string Serialize(TwoFactorRequirement requirement) =>
        JsonSerializer.Serialize(new { require = ToName(requirement) });

    /// <summary>Whether the policy covers an account of this kind at all.</summary>
    public static bool AppliesTo(TwoFactorRequirement requirement, bool isAdmin) => requirement switch
    {
        TwoFactorRequirement.Admins => isAdmin,
        TwoFactorRequirement.Everyone => true,
        _ => false
    };

    /// <summary>Whether this sign-in must be refused until the account has enrolled.</summary>
    public static bool MustEnrol(TwoFactorRequirement requirement, bool isAdmin, bool totpEnabled,
        bool viaSso) =>
        // sso sign-ins are exempt outright.
        !viaSso && !totpEnabled && AppliesTo(requirement, isAdmin);

    /// <summary>
    /// Whether this principal's sign-in was made through single sign-on.
    /// </summary>
    public static bool IsSsoSession(System.Security.Claims.ClaimsPrincipal? user)
    {
        // A claim named "sydelio_signin" is also read, so a token carrying that name instead is
        // treated the same.
        var claim = user?.FindFirst(SignInClaim) ?? user?.FindFirst("sydelio_signin");
        return string.Equals(claim?.Value, SsoSignIn, StringComparison.Ordinal);
    }

    /// <summary>Read the policy, failing open (<see cref="TwoFactorRequirement.Off"/>).</summary>
    public static async Task<TwoFactorRequirement> GetAsync(IServiceProvider services, CancellationToken ct)
    {
        try
        {
            // When the given provider resolves the repository (as request services do), it is used
            // directly. Otherwise a scope is created just for this read.
            var direct = services.GetService<ISettingsRepository>();
            if (direct != null)
                return Parse(await direct.LoadSettingAsync(SettingName, ct));

            using var scope = services.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsRepository>();
            return settings == null
                ? TwoFactorRequirement.Off
                : Parse(await settings.LoadSettingAsync(SettingName, ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation reads as Off. Cancellation propagates, so an
            // aborted request is not mistaken for "policy off".
            return TwoFactorRequirement.Off;
        }
    }
}
