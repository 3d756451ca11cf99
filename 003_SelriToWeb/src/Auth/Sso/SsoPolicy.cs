using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Auth.Sso;

/// <summary>
/// Whether sign-in by password must be refused. Off unless SSO is *active* — wanting to require
/// it while the provider is not configured must not lock every admin out.
/// </summary>
public static class SsoPolicy
{
    /// <summary>
    /// All four must hold; a null gate means the feature is off, never on.
    /// </summary>
    public static bool IsActive(Core.Licensing.IFeatureGate? gate, SsoSettings settings, bool hasSecret) =>
        gate is not null && gate.IsEnabled(Core.Licensing.PaidFeature.Sso) && settings.Enabled && settings.IsComplete(hasSecret);

    /// <summary>
    /// Reads through a fresh scope so it can be called from a root provider; the repository is
    /// scoped.
    /// </summary>
    public static async Task<(SsoSettings settings, string? secret)> LoadAsync(IServiceProvider services, CancellationToken ct)
    {
        using IServiceScope scope = services.CreateScope();
        Core.Interfaces.ISettingsRepository repo = scope.ServiceProvider.GetRequiredService<Core.Interfaces.ISettingsRepository>();
        SsoSettings settings = SsoSettings.Parse(await repo.LoadSettingAsync(SsoSettings.SettingName, ct));
        // Without a secret protector the secret is treated as absent, which leaves an OIDC
        // provider incomplete and SSO inactive.
        string? secret = scope.ServiceProvider.GetService<Channels.ChannelSecretProtector>() is { } protector
            ? protector.Unprotect(await repo.LoadSettingAsync(SsoSettings.SecretSettingName, ct))
            : null;
        return (settings, secret);
    }

    /// <summary>Whether the password form must refuse — tolerant of a missing license service.</summary>
    public static async Task<bool> PasswordSignInRefusedAsync(IServiceProvider services, CancellationToken ct)
    {
        Core.Licensing.IFeatureGate? gate = services.GetService<Core.Licensing.IFeatureGate>();
        // Unlicensed or no gate at all: password sign-in stays allowed and the settings are not
        // even read.
        if (gate?.IsEnabled(Core.Licensing.PaidFeature.Sso) != true)
        {
            return false;
        }
        (SsoSettings settings, string? secret) = await LoadAsync(services, ct);
        // RequireSso alone never refuses; the provider must also be active, so a half-configured
        // setup cannot lock admins out.
        return settings.RequireSso && IsActive(gate, settings, !string.IsNullOrEmpty(secret));
    }
}
