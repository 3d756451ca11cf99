using SelriTo.Web.Channels;

namespace SelriTo.Web.Voice;

/// <summary>A voice inbox's call handling, read from its settings with the documented defaults.</summary>
public sealed record VoiceOptions(
    string PhoneNumber,
    string RingMode,
    string? ForwardTo,
    int RingSeconds,
    bool Voicemail,
    bool Transcribe,
    string? Greeting,
    IReadOnlyList<string> AllowedDialPrefixes)
{
    public static VoiceOptions From(InboxSettings settings) => new(
        (settings.Get("phoneNumber") ?? "").Trim(),
        settings.Get("ringMode") is "forward" or "browser_then_forward" ? settings.Get("ringMode")! : "browser",
        TwilioVoice.NormalizeE164(settings.Get("forwardTo")),
        int.TryParse(settings.Get("ringSeconds"), out var seconds) ? Math.Clamp(seconds, 5, 60) : 20,
        settings.Get("voicemail") != "off",
        settings.Get("transcribe") != "off",
        settings.Get("greeting")?.Trim(),
        (settings.Get("allowedDialPrefixes") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => "+" + new string(p.Where(char.IsAsciiDigit).ToArray())).Where(p => p.Length > 1).ToList());

    /// <summary>Whether agents may call this number from the inbox: an E.164 number under an allowed prefix (any when none are set).</summary>
    public bool IsDialAllowed(string? number) =>
        TwilioVoice.NormalizeE164(number) is { } n
        && (AllowedDialPrefixes.Count == 0 || AllowedDialPrefixes.Any(p => n.StartsWith(p, StringComparison.Ordinal)));
}
