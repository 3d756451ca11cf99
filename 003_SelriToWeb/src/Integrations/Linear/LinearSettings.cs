using System.Text.Json;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Integrations.Linear;

/// <summary>
/// The Linear connection's stored settings. The API key is its own row and never part of
/// this object, so the JSON returned to the browser cannot carry it.
/// </summary>
public sealed class LinearSettings
{
    /// <summary>The key the settings are saved under, inside the integration namespace.</summary>
    public const string SettingName = "Linear.Config";
    /// <summary>Where the API key is saved, separately and encrypted.</summary>
    public const string ApiKeySetting = "Linear.ApiKey";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Whether the integration is switched on.</summary>
    public bool Enabled { get; set; }

    /// <summary>The team_id issues are created in unless the agent names another.</summary>
    public string? DefaultTeamId { get; set; }

    public static LinearSettings Parse(string? raw)
    {
        // Missing, blank or unreadable settings all yield the defaults: switched off, no team.
        if (string.IsNullOrWhiteSpace(raw)) return new();
        // Web defaults mean camelCase names and case-insensitive reading, matching what Serialize
        // writes.
        try { return JsonSerializer.Deserialize<LinearSettings>(raw, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>Both rows, decoded, and whether the integration can run at all.</summary>
    public sealed record Loaded(LinearSettings Settings, string? ApiKey)
    {
        /// <summary>Switched on AND holding a key; the two are configured in one place and
        /// neither is useful without the other.</summary>
        public bool IsComplete => Settings.Enabled && !string.IsNullOrEmpty(ApiKey);
    }

    public static async Task<Loaded> LoadAsync(
        ISettingsRepository settings, ChannelSecretProtector protector, CancellationToken ct)
    {
        var raw = await settings.LoadSettingAsync(SettingName, ct);
        // The key is read and decrypted separately, so the settings JSON never holds it.
        return new(Parse(raw), protector.Unprotect(await settings.LoadSettingAsync(ApiKeySetting, ct)));
    }
}
