/*
 * Declares storage for named string settings and for one string of customer data per user id. Both
 * single reads can return null.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ISettingsRepository
{
    /// <summary>
    /// Returns every setting at once as a mutable name-to-value dictionary.
    /// </summary>
    Task<Dictionary<string, string>> GetAllSettingsAsync(CancellationToken ct = default);
    Task<string?> LoadSettingAsync(string name, CancellationToken ct = default);
    Task SaveSettingAsync(string name, string data, CancellationToken ct = default);
    Task<string?> GetCustomerDataAsync(string userId, CancellationToken ct = default);
    Task SetCustomerDataAsync(string userId, string value, CancellationToken ct = default);
}
