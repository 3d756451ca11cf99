using System.Text.Json;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Integrations.Slack;

/// <summary>
/// The Slack connection's stored settings. The bot token and the signing secret are rows of their
/// own, kept encrypted, so the JSON sent to the browser never carries them.
/// </summary>
public sealed class SlackSettings
{
    public const string SettingName = "Slack.Config";
    public const string BotTokenSetting = "Slack.BotToken";
    public const string SigningSecretSetting = "Slack.SigningSecret";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public bool Enabled { get; set; }
    /// <summary>The channel the conversations are posted in (C0123ABCDEF).</summary>
    public string? ChannelId { get; set; }
    /// <summary>Where the links in the posts lead; blank for this server's public address.</summary>
    public string? DashboardBaseUrl { get; set; }
    /// <summary>When the relay was switched on: conversations begun before it are not posted.</summary>
    public DateTime? SinceUtc { get; set; }

    public static SlackSettings Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new();
        try { return JsonSerializer.Deserialize<SlackSettings>(raw, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>The settings with both secrets, decrypted.</summary>
    public sealed record Loaded(SlackSettings Settings, string? BotToken, string? SigningSecret)
    {
        /// <summary>Switched on, with a channel, a bot token and a signing secret.</summary>
        public bool IsComplete => Settings.Enabled && !string.IsNullOrWhiteSpace(Settings.ChannelId)
            && !string.IsNullOrEmpty(BotToken) && !string.IsNullOrEmpty(SigningSecret);
    }

    public static async Task<Loaded> LoadAsync(ISettingsRepository settings, ChannelSecretProtector protector, CancellationToken ct) =>
        new(Parse(await settings.LoadSettingAsync(SettingName, ct)),
            protector.Unprotect(await settings.LoadSettingAsync(BotTokenSetting, ct)),
            protector.Unprotect(await settings.LoadSettingAsync(SigningSecretSetting, ct)));
}
