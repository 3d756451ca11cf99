using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// The agent's zone — which is what makes "until ..." readable. A break ends
/// <i>locally</i>; an agent who runs past their return should see it in their own
/// time, not UTC. The saved preference wins; failing that the browser's reports it.
///
/// Cached for the session.
/// </summary>
public sealed class AgentTimeZoneService
{
    private readonly ApiClient _api;
    private readonly IJSRuntime _js;

    private (string Zone, bool Explicit)? _cached;

    public AgentTimeZoneService(ApiClient api, IJSRuntime js) { _api = api; _js = js; }

    public async Task<(string Zone, bool Explicit)> GetAsync()
    {
        if (_cached is not null) return _cached.Value;

        string? saved = null;
        // Any failure fetching preferences is swallowed, so the lookup falls through to the
        // browser's zone instead of throwing.
        try { saved = (await _api.GetMyPreferencesAsync()).TimeZone; } catch { }
        // A blank or whitespace-only saved zone counts as no preference. The assignment caches and
        // returns the result in one step.
        if (!string.IsNullOrWhiteSpace(saved)) return (_cached = (saved, true)).Value;

        string? browser = null;
        // The browser's answer is cached with Explicit false, so no further lookup happens until
        // Invalidate.
        try { browser = await _js.InvokeAsync<string?>("SelriToKeys.browserTimeZone"); } catch { }
        return (_cached = (browser!, false)).Value;
    }

    /// <summary>For the settings page, which offers the browser's zone as a one-click default.</summary>
    public Task<string?> BrowserZoneAsync() => _js.InvokeAsync<string?>("SelriToKeys.browserTimeZone").AsTask();

    /// <summary>
    /// The next GetAsync repeats both lookups, picking up a newly saved preference.
    /// </summary>
    public void Invalidate() => _cached = null;

    /// <summary>A local, <i>wall-clock</i> string → "Mon 4 Aug 2025, 14:30".</summary>
    public static string FormatLocal(string? untilLocal)
        => DateTime.TryParse(untilLocal, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var dt)
            ? dt.ToString("ddd d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : untilLocal ?? "";
}
