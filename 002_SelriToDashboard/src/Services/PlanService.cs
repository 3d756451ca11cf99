using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// The plan (GET plan) loaded once per app and shared: which paid features this install
/// includes, and the seat figures the layout's banner shows.
/// </summary>
public sealed class PlanService(ApiClient api)
{
    private Task<PlanInfo?>? _loading;

    /// <summary>The last plan read, or null before the first load or when it failed.</summary>
    public PlanInfo? Current { get; private set; }

    /// <summary>Raised when a new plan has been read.</summary>
    public event Action? Changed;

    /// <summary>Returns the cached plan, reading it from the server the first time or when forced.</summary>
    public Task<PlanInfo?> GetAsync(bool force = false)
    {
        if (force || _loading is null || (_loading.IsCompleted && Current is null))
            _loading = LoadAsync();
        return _loading;
    }

    /// <summary>True when the plan includes the feature; false while the plan is unknown.</summary>
    public bool IsIncluded(string feature) =>
        Current?.Features.Any(f => string.Equals(f.Key, feature, StringComparison.OrdinalIgnoreCase) && f.Included) == true;

    private async Task<PlanInfo?> LoadAsync()
    {
        try
        {
            Current = await api.GetPlanAsync();
        }
        catch
        {
            Current = null;
        }
        Changed?.Invoke();
        return Current;
    }
}
