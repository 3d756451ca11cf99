using System.Net.Http.Headers;
using SelriTo.Core.Branding;

namespace SelriTo.Web.Util;

/// <summary>
/// Helpers for the product rename during the backward-compatibility window:
/// every header we send is written under both names, and every header we read
/// accepts either.
/// </summary>
public static class BrandHeaders
{
    /// <summary>Adds <paramref name="value"/> under both spellings of <paramref name="currentName"/>.</summary>
    public static void AddBoth(HttpRequestHeaders headers, string currentName, string value)
    {
        foreach (var name in ProductNames.Both(currentName))
        {
            // TryAddWithoutValidation skips header-value validation, and a failed add is ignored
            // without an error.
            headers.TryAddWithoutValidation(name, value);
        }
    }

    /// <summary>Reads the first non-empty value across both spellings of <paramref name="currentName"/>, or null.</summary>
    public static string? Read(Func<string, string?> header, string currentName)
    {
        foreach (var name in ProductNames.Both(currentName))
        {
            // The order from ProductNames.Both decides which name wins when both headers carry a
            // value. An empty value falls through to the other name.
            var value = header(name);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
}
