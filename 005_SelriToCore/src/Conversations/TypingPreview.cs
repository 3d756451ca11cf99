namespace SelriTo.Core.Conversations;

/// <summary>The "Widget.TypingPreview" setting: agents see a visitor's draft before it is sent.</summary>
public static class TypingPreview
{
    public const string Setting = "Widget.TypingPreview";
    public const int MaxLength = 200;

    public static bool IsEnabled(string? raw) =>
        raw?.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "on";

    /// <summary>The draft as agents may see it: one line, at most <see cref="MaxLength"/> characters.</summary>
    public static string Clip(string draft)
    {
        var line = new string(draft.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return line.Length <= MaxLength ? line : line[..MaxLength];
    }
}

/// <summary>The current typing-preview switch, set when the setting is saved (unknown until first read).</summary>
public sealed class TypingPreviewGate
{
    private volatile int _state = -1;

    public bool? Enabled => _state < 0 ? null : _state == 1;

    public void Set(bool enabled) => _state = enabled ? 1 : 0;
}
