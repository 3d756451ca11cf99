using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Integrations.DashboardApps;

/// <summary>Pure rules for dashboard apps: URL validation, sandbox flags, and app CSP entries.</summary>
public static partial class DashboardAppRules
{
    public const string SettingName = "DashboardApps.Config";
    public const int MaxApps = 20;
    public const int MaxNameLength = 60;
    public const int MaxUrlLength = 1000;

    // Omitted on purpose: `allow-top-navigation` (the app could send the agent away) and
    // `allow-modals` (an app could put a fake dialog box above the panel). Forms stay allowed so a
    // page with a search box keeps working inside the frame.
    public const string BaseSandbox = "allow-scripts allow-forms allow-popups";

    /// <summary>
    /// Both bracketed and bare IPv6 loopback forms are accepted, since the host can arrive in
    /// either.
    /// </summary>
    public static bool IsLocalHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || host == "[::1]" || host == "::1";

    /// <summary>Validate an app before it is saved. Returns a message to show the agent, or null.</summary>
    public static string Validate(string name, string url, out string cleanName, out Uri uri)
    {
        cleanName = (name ?? "").Trim();
        uri = null;

        if (cleanName.Length == 0)
            return "Give the app a name (it is the tab's title).";
        if (cleanName.Length > MaxNameLength)
            return $"The name must be {MaxNameLength} characters or fewer.";
        if (cleanName.Any(char.IsControl))
            return "The name cannot contain control characters.";

        var address = (url ?? "").Trim();
        if (address.Length == 0)
            return "Enter the app's address.";
        if (address.Length > MaxUrlLength)
            return $"The address must be {MaxUrlLength} characters or fewer.";
        // A relative path or a host-less URI such as mailto: is rejected here.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var parsed) || string.IsNullOrEmpty(parsed.Host))
            return "Enter a full address, like https://apps.example.com/panel.";
        // Plain http passes only for loopback hosts, which matches the origin filter in
        // WithFrameSources.
        if (parsed.Scheme != Uri.UriSchemeHttps && !(parsed.Scheme == Uri.UriSchemeHttp && IsLocalHost(parsed.Host)))
            return "The app's address must use HTTPS (plain http is allowed only for localhost while you build it).";
        if (!string.IsNullOrEmpty(parsed.UserInfo))
            return "Leave the user name and password out of the address: it is loaded in every agent's browser.";

        uri = parsed;
        return null;
    }

    /// <summary>scheme://host[:port], lower-cased: the comparison unit for "same app".</summary>
    public static string Origin(Uri uri) => uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();

    /// <summary>
    /// Blank or unparseable origins become null, and Sandbox then falls back to the base flags
    /// without allow-same-origin.
    /// </summary>
    private static string NormalizeOrigin(string origin)
        => string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var u)
            ? null : Origin(u);

    /// <summary>
    /// The flags for one app's frame. An app on another host also gets <c>allow-same-origin</c>: its
    /// own origin still keeps it apart from the panel. An app on the dashboard's own host runs
    /// without it, since scripts plus the panel's origin would let it lift its own sandbox.
    /// </summary>
    public static string Sandbox(string appOrigin, string dashboardOrigin)
    {
        var app = NormalizeOrigin(appOrigin);
        var dash = NormalizeOrigin(dashboardOrigin);
        if (app is null || dash is null)
            return BaseSandbox;

        // Only the hosts are compared, so the same host on another port or scheme still counts as
        // the dashboard's own and gets no allow-same-origin.
        return !new Uri(app).Host.Equals(new Uri(dash).Host, StringComparison.OrdinalIgnoreCase)
            ? BaseSandbox + " allow-same-origin"
            : BaseSandbox;
    }

    /// <summary>
    /// Must be matched against lower-cased input: the character classes have no upper-case letters,
    /// and a path, query or userinfo fails the match.
    /// </summary>
    [GeneratedRegex(@"^https?://(\[[0-9a-f:]+\]|[a-z0-9.\-]+)(:\d{1,5})?$")]
    private static partial Regex OriginPattern();

    /// <summary>
    /// Adds a frame-src for the apps' origins to a CSP. Anything that is not a bare https (or
    /// localhost http) origin stays out of the header.
    /// </summary>
    public static string WithFrameSources(string csp, IEnumerable<string> origins)
    {
        var unique = origins.Select(o => (o ?? "").Trim().ToLowerInvariant())
            .Where(o => OriginPattern().IsMatch(o))
            .Where(o => o.StartsWith("https://", StringComparison.Ordinal) ||
                        Uri.TryCreate(o, UriKind.Absolute, out var u) && IsLocalHost(u.Host))
            .Distinct()
            .ToList();
        if (unique.Count == 0)
            return csp;
        // Any trailing semicolon on the existing policy is removed first, so no empty directive is
        // left before frame-src.
        return csp.TrimEnd().TrimEnd(';') + "; frame-src 'self' " + string.Join(' ', unique);
    }

    // ------------------------------------------------------------------------
    // Persistence (one JSON blob in the Setting table)
    // ------------------------------------------------------------------------

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static List<DashboardApp> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        // Malformed JSON yields an empty registry rather than an exception, and null array items
        // are filtered out.
        try { return JsonSerializer.Deserialize<List<DashboardApp>>(json, Json)?.Where(a => a is not null).ToList() ?? []; }
        catch (JsonException) { return []; }
    }

    public static string Serialize(IEnumerable<DashboardApp> apps) => JsonSerializer.Serialize(apps, Json);

    /// <summary>Distinct origins across the registry: what the CSP middleware lets the dashboard frame.</summary>
    public static IReadOnlyList<string> Origins(IEnumerable<DashboardApp> apps)
        => apps.Select(a => Validate(a.Name, a.Url, out _, out var u) is null ? Origin(u) : null)
               .Where(o => o is not null).Distinct().ToList();
}
