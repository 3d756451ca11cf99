namespace SelriTo.Web.Util;

/// <summary>
/// Widget branding policy. "Powered by SelriTo" is part of the shipped product
/// and stays on by default; an installation whose licence allows removal
/// may switch it off. Centralised here so the toggle and its licence rule are
/// one testable decision rather than an inline literal.
/// </summary>
public static class WidgetBranding
{
    /// <summary>Admin setting key that controls the badge.</summary>
    public const string ShowPoweredBySetting = "Widget.ShowPoweredBy";

    /// <summary>
    /// True when the widget should show its "Powered by SelriTo" badge. The badge
    /// stays on unless the operator has explicitly turned it off <b>and</b> the
    /// active licence permits removal. A missing or unrecognised value is treated
    /// as "keep it", which is the product default.
    /// </summary>
    public static bool ShowPoweredBy(string? raw, bool removalAllowed)
        => !removalAllowed || ShowPoweredBy(raw);

    /// <summary>Parses the stored setting independently of licence policy.</summary>
    public static bool ShowPoweredBy(string? raw)
    {
        // An unset value keeps the badge, matching the product default.
        if (string.IsNullOrWhiteSpace(raw)) return true;

        // Only the four listed words count as off, with case ignored except for "0"; any other
        // value, such as "disable", keeps the badge.
        var v = raw.Trim();
        return !(v.Equals("false", StringComparison.OrdinalIgnoreCase)
               || v.Equals("0", StringComparison.Ordinal)
               || v.Equals("no", StringComparison.OrdinalIgnoreCase)
               || v.Equals("off", StringComparison.OrdinalIgnoreCase));
    }
}
