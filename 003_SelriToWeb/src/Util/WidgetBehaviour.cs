using System.Text.Json;

namespace SelriTo.Web.Util;

/// <summary>
/// How the public web widget looks and behaves. The row/JSON parsing is pure
/// static code so the Settings page and the runtime agree exactly on what a
/// stored value means.
/// </summary>
public static class WidgetBehaviour
{
    /// <summary>Admin setting keys (mirrored on the Settings page).</summary>
    public const string ThemeSetting = "Widget.Theme";
    /// <summary>
    /// Stored as a JSON object with "enabled" and "askAfterMinutes"; see ParseContinuity for how
    /// each field is read.
    /// </summary>
    public const string ContinuitySetting = "Widget.EmailContinuity";

    /// <summary>Theme values: <c>auto</c> follows the visitor's prefers-color-scheme.</summary>
    public const string ThemeAuto = "auto";
    public const string ThemeLight = "light";
    public const string ThemeDark = "dark";

    /// <summary>Continuity prompts ask for an email, so they are sparing by default.</summary>
    public const int DefaultAskAfterMinutes = 3;
    public const int MaxAskAfterMinutes = 60;

    /// <summary>Used whenever no usable continuity value is stored.</summary>
    public static readonly Continuity ContinuityOff = new(false, DefaultAskAfterMinutes);

    public sealed record Continuity(bool Enabled, int AskAfterMinutes);

    /// <summary>Normalise a stored theme value; anything unknown means <c>auto</c>.</summary>
    public static string Theme(string? raw)
    {
        // Trim and lower-case first so " Dark " and "DARK" both resolve to "dark"; null becomes
        // empty and so falls through to auto.
        var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return value is ThemeLight or ThemeDark ? value : ThemeAuto;
    }

    /// <summary>
    /// Stricter than Theme: an unknown value is reported invalid here instead of being silently
    /// mapped to auto.
    /// </summary>
    public static bool IsValidTheme(string? raw)
    {
        var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return value is ThemeAuto or ThemeLight or ThemeDark;
    }

    public static Continuity ParseContinuity(string? json)
    {
        // Null, empty or whitespace-only input yields the off value without attempting a parse.
        if (string.IsNullOrWhiteSpace(json)) return ContinuityOff;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A JSON array or scalar is valid JSON but not a setting, so it is treated as off
            // rather than thrown.
            if (root.ValueKind != JsonValueKind.Object) return ContinuityOff;

            // Only a literal JSON true enables; the string "true" or the number 1 leaves it
            // disabled.
            var enabled = root.TryGetProperty("enabled", out var e) &&
                          e.ValueKind == JsonValueKind.True;
            // A fractional or out-of-Int32 number fails TryGetInt32 and falls back to the default
            // of 3 minutes.
            var minutes = root.TryGetProperty("askAfterMinutes", out var m) &&
                          m.ValueKind == JsonValueKind.Number && m.TryGetInt32(out var parsed)
                ? parsed
                : DefaultAskAfterMinutes;

            // Clamped to 1..60, so 0 becomes 1 and 90 becomes 60; a stored value can never produce
            // an immediate or unbounded prompt.
            return new Continuity(enabled, Math.Clamp(minutes, 1, MaxAskAfterMinutes));
        }
        catch (JsonException)
        {
            return ContinuityOff;
        }
    }

    /// <summary>
    /// Clamps on write as well as on read, so a round trip through Serialize and Parse yields the
    /// same minutes.
    /// </summary>
    public static string SerializeContinuity(Continuity c)
        => JsonSerializer.Serialize(new
        {
            enabled = c.Enabled,
            askAfterMinutes = Math.Clamp(c.AskAfterMinutes, 1, MaxAskAfterMinutes)
        });
}
