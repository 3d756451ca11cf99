using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Controllers;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Auth;

/// <summary>
/// The dashboard sign-in address allowlist. An empty list (the default) allows every address, so a
/// fresh install is reachable; a saved list restricts sign-ins and authenticated API and hub use to
/// the listed addresses (see <see cref="AppliesTo"/>), and names the address in the refusal.
///
/// The list is stored in the setting "Security.IpAllowlist" as JSON <c>{"cidrs":[...]}</c>, and the
/// client address is taken from <see cref="ClientIp"/>. A submitted entry that does not parse is
/// refused rather than silently dropped, and the configuration switch
/// <c>Security:IpAllowlist:Disabled</c> turns the list off entirely.
/// </summary>
public static class IpAllowlist
{
    /// <summary>The setting row holding the JSON list ({ <c>cidrs</c>: [...] }).</summary>
    public const string SettingName = "Security.IpAllowlist";

    /// <summary>A blunt on/off from configuration, for the day the list itself is the problem (set
    /// in appsettings.json or the environment; not editable in the portal, to keep it trustworthy).</summary>
    public const string DisabledConfigKey = "Security:IpAllowlist:Disabled";

    /// <summary>Stable code the middleware's JSON responses carry.</summary>
    public const string Code = "ip_not_allowed";

    /// <summary>
    /// Upper bound for stored entries; Parse keeps the first 200 and Normalize refuses a longer
    /// submission.
    /// </summary>
    public const int MaxEntries = 200;

    /// <summary>Help text for the allowlist on the Security settings page.</summary>
    public const string Help = "Agents and administrators can sign in to the dashboard, the Windows "
        + "app and the agent API only from these addresses (IPv4 or IPv6, single addresses or CIDR "
        + "ranges such as 203.0.113.0/24). The chat widget and visitors are not affected. An empty "
        + "list allows every address. You cannot save a list that leaves out your own current "
        + "address. If SelriTo runs behind a reverse proxy, declare it in Network:TrustedProxies first, "
        + "or every request will appear to come from the proxy. Locked out anyway? Set "
        + "Security:IpAllowlist:Disabled = true in appsettings.json (or the environment variable "
        + "Security__IpAllowlist__Disabled=true) and restart: the list is then ignored until you "
        + "remove the setting.";

    /// <summary>The last list that loaded, used when the store is momentarily unreachable, so an
    /// outage does not switch a restricted deployment to wide open.</summary>
    private static IReadOnlyList<string>? _lastKnown;

    // Parsed by Parse() below: it recomputes whenever the settings JSON itself changes. Avoids JSON-parsing on every authenticated request.
    private static (string? Json, IReadOnlyList<string> Entries) _parsed = (null, System.Array.Empty<string>());

    /// <summary>Splits the setting JSON into well-formed entries (empty on blank or malformed input).</summary>
    public static IReadOnlyList<string> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<string>();
        // The cached pair is only replaced when the JSON itself changes, so a fresh list still takes
        // effect on the next request.
        var cached = _parsed;
        // Compared by string content; the tuple is swapped as a whole, so a concurrent reader sees
        // a matching JSON and entry pair.
        if (cached.Json == json)
            return cached.Entries;

        IReadOnlyList<string> entries = Array.Empty<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("cidrs", out var cidrs)
                && cidrs.ValueKind == JsonValueKind.Array)
            {
                // Non-string items and invalid entries are dropped and duplicates are removed
                // ignoring case before the cap is applied.
                entries = cidrs.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!.Trim())
                    .Where(IsValidEntry)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MaxEntries)
                    .ToList();
            }
        }
        catch (JsonException)
        {
            // A corrupt row must never lock administrators out: treat it as no list (fail open).
        }
        // Malformed JSON is cached too, as an empty list, so it is not parsed again until the row
        // changes.
        _parsed = (json, entries);
        return entries;
    }

    /// <summary>Canonical JSON for the store; cidrs in the given order.</summary>
    public static string Serialize(IEnumerable<string> entries)
        => JsonSerializer.Serialize(new { cidrs = entries.ToArray() });

    /// <summary>
    /// Validates a submitted CIDR list for the settings form: trims, de-duplicates, and refuses a whole
    /// submission that contains one malformed entry (naming it) rather than quietly dropping it, so
    /// the portal shows back exactly what would take effect.
    /// </summary>
    public static (IReadOnlyList<string> Entries, string? Error) Normalize(IEnumerable<string> input)
    {
        var entries = new List<string>();
        foreach (var raw in input)
        {
            string entry = raw?.Trim() ?? string.Empty;
            if (entry.Length == 0)
                continue;
            // Entries over 64 characters are refused, and only their first 64 characters are
            // echoed in the error.
            if (entry.Length > 64 || !IsValidEntry(entry))
                return (Array.Empty<string>(),
                    "'" + (entry.Length > 64 ? entry[..64] + "..." : entry) + "' is not an IP address or a CIDR range like 203.0.113.0/24 or 2001:db8::/32.");
            if (!entries.Contains(entry, StringComparer.OrdinalIgnoreCase))
                entries.Add(entry);
        }
        // The cap is checked after de-duplication, so repeated entries do not count toward it.
        if (entries.Count > MaxEntries)
            return (Array.Empty<string>(), $"At most {MaxEntries} entries; use wider CIDR ranges.");
        return (entries, null);
    }

    /// <summary>True for <c>a.b.c.d</c>, <c>a.b.c.d/n</c>, or the IPv6 equivalents. Reuses the
    /// widget IP-block wildcard parser's IPv4 validation for the plain and <c>/n</c> forms.</summary>
    public static bool IsValidEntry(string entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
            return false;
        entry = entry.Trim();
        // A colon marks an entry as IPv6; every other entry must have four dotted parts to count
        // as IPv4.
        if (entry.Contains(':'))
            return TryParseV6(entry, out _, out _);
        string host = entry.Split('/')[0];
        return host.Split('.').Length == 4 && IpBlockMatcher.IsValidPattern(entry);
    }

    /// <summary>Whether the client address is inside the given entry (IPv4 or IPv6, incl. <c>/n</c>).</summary>
    public static bool Matches(string entry, string clientIp)
    {
        if (!IPAddress.TryParse(clientIp, out var client))
            return false;
        if (client.IsIPv4MappedToIPv6)
            client = client.MapToIPv4();

        if (entry.Contains(':'))
        {
            // An IPv6 entry never matches an IPv4 client.
            if (client.AddressFamily != AddressFamily.InterNetworkV6 || !TryParseV6(entry, out var network, out int prefix))
                return false;
            return PrefixMatches(network.GetAddressBytes(), client.GetAddressBytes(), prefix);
        }
        return IpBlockMatcher.Matches(entry, client.ToString());
    }

    /// <summary>True when the client IP is in any entry; an empty list allows every address.</summary>
    public static bool Allows(IReadOnlyList<string> entries, string clientIp)
        => entries.Count == 0 || entries.Any(e => Matches(e, clientIp));

    /// <summary>Parses the parts of an IPv6 entry (<c>addr</c> or <c>addr/n</c>).</summary>
    private static bool TryParseV6(string entry, out IPAddress network, out int prefix)
    {
        network = IPAddress.IPv6None;
        prefix = 128;
        int slash = entry.IndexOf('/');
        string host = slash < 0 ? entry : entry[..slash];
        if (!IPAddress.TryParse(host, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
            return false;
        // A prefix outside 0 to 128 or a non-number is refused; with no slash the entry means one
        // address, that is /128.
        if (slash >= 0 && (!int.TryParse(entry.AsSpan(slash + 1), out prefix) || prefix < 0 || prefix > 128))
            return false;
        network = address;
        return true;
    }

    private static bool PrefixMatches(byte[] network, byte[] client, int prefix)
    {
        if (network.Length != client.Length) // cannot happen for the routed callers, kept for safety
            return false;
        // Worked example: for /52, bytes 0 to 5 must be equal and byte 6 is compared under mask
        // 0xF0.
        int wholeBytes = prefix / 8;
        for (int i = 0; i < wholeBytes; i++)
        {
            if (network[i] != client[i])
                return false;
        }
        int remainder = prefix % 8;
        if (remainder == 0)
            return true;
        // For remainder 4, 0xFF shifted left by 4 gives 0xF0 after the cast to byte.
        byte mask = (byte)(0xFF << (8 - remainder));
        return (network[wholeBytes] & mask) == (client[wholeBytes] & mask);
    }

    /// <summary>
    /// Which requests the allowlist governs: sign-in paths (<c>/api/v1/auth</c>, <c>/api/v1/sso</c>,
    /// except the public SSO reference and the SAML metadata document) and authenticated requests to
    /// <c>/api</c> and <c>/hubs</c>. Every other request passes through.
    /// </summary>
    public static bool AppliesTo(HttpContext context)
    {
        var path = context.Request.Path;
        // These two paths are checked first because they also start with /api/v1/sso and must stay
        // reachable from any address.
        if (path.StartsWithSegments("/api/v1/sso/public") || path.StartsWithSegments("/api/v1/sso/saml/metadata"))
            return false;
        if (path.StartsWithSegments("/api/v1/auth") || path.StartsWithSegments("/api/v1/sso"))
            return true;
        // Anonymous requests to /api and /hubs outside the sign-in paths are never checked.
        bool authenticated = context.User.Identity?.IsAuthenticated == true;
        return authenticated && (path.StartsWithSegments("/api") || path.StartsWithSegments("/hubs"));
    }

    /// <summary>The saved list, or null when the store is unreachable and nothing has been loaded
    /// successfully yet (fail closed). A blank or malformed row loads as an empty list: that is data
    /// we know, not an outage.</summary>
    public static async Task<IReadOnlyList<string>?> LoadAsync(IServiceProvider services, CancellationToken ct)
    {
        try
        {
            var settings = services.GetService<ISettingsRepository>();
            // With no settings repository registered, the list is empty and every address is
            // allowed.
            if (settings == null)
                return Array.Empty<string>();
            var entries = Parse(await settings.LoadSettingAsync(SettingName, ct));
            _lastKnown = entries;
            return entries;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Returns the last list that loaded successfully, or null if none has, which makes the
            // middleware answer 503.
            return _lastKnown;
        }
    }

    /// <summary>The break-glass switch from configuration (appsettings.json, an environment variable
    /// or a mounted secret): true disables the allowlist entirely.</summary>
    public static bool DisabledByConfiguration(IServiceProvider services)
    {
        var configuration = services.GetService<IConfiguration>();
        // A missing key, or a value that is not true, leaves the list enabled.
        return configuration?.GetValue<bool>(DisabledConfigKey) == true;
    }

    /// <summary>The refusal text shown to a client whose address is not on the list.</summary>
    public static string RefusalMessage(string ip) =>
        "Signing in to SelriTo as an agent is only allowed from your organisation's approved networks, "
        + "and this address (" + ip + ") is not one of them. Connect from an approved network (for "
        + "example through the company VPN), or ask an administrator to add it.";

    /// <summary>
    /// Middleware body: passes through requests the list does not govern or when it is disabled by
    /// configuration, answers 503 when the list cannot be loaded, and 403 when the client address
    /// is not on the list.
    /// </summary>
    public static async Task InvokeAsync(HttpContext context, Func<Task> next)
    {
        // The configuration switch overrides the stored list and is checked before the store is
        // touched.
        if (!AppliesTo(context) || DisabledByConfiguration(context.RequestServices))
        {
            await next();
            return;
        }

        var entries = await LoadAsync(context.RequestServices, context.RequestAborted);
        if (entries is null)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsJsonAsync(
                new
                {
                    message = "The sign-in address check could not be completed. Try again in a moment.",
                    code = Code,
                },
                context.RequestAborted);
            return;
        }

        // The refusal message and audit row use this address, so it depends on the trusted-proxy
        // setup.
        var ip = ClientIp.Get(context);
        if (Allows(entries, ip))
        {
            await next();
            return;
        }

        // At most one audit row per blocked address per window; the refusal itself is never suppressed.
        var throttle = context.RequestServices.GetService<IpAllowlistAuditThrottle>()
                       ?? IpAllowlistAuditThrottle.Shared;
        // Only the audit row is throttled; the 403 below is sent every time.
        if (throttle.ShouldRecord(ip, DateTime.UtcNow))
        {
            var audit = context.RequestServices.GetService<SelriTo.Web.Services.AuditLogService>();
            if (audit != null)
            {
                var subject = context.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)
                              ?? string.Empty;
                // The path is cut to 120 characters for the audit row.
                var path = context.Request.Path.Value ?? string.Empty;
                await audit.RecordAsync(subject, "security.ip_refused",
                    path.Length > 120 ? path[..120] : path,
                    $"address not on the dashboard IP allowlist (further refusals from it are not logged for {(int)IpAllowlistAuditThrottle.Window.TotalMinutes} minutes)",
                    ip, context.RequestAborted);
            }
        }

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        // no-store keeps the refusal, which includes the client address, out of caches.
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsJsonAsync(
            new { message = RefusalMessage(ip), code = Code, ipAddress = ip },
            context.RequestAborted);
    }
}

/// <summary>
/// Per-client throttle for the "sign-in address rejected" audit rows: without it a looping client from
/// a disallowed address could write thousands of rows an hour. The 403 itself is never suppressed,
/// only the row, and the cap bounds the table even against many source addresses.
/// </summary>
public sealed class IpAllowlistAuditThrottle
{
    /// <summary>
    /// Also quoted in the audit text as a whole number of minutes (10).
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private const int MaxEntries = 10000;

    /// <summary>The throttle used when none is registered as a service.</summary>
    public static readonly IpAllowlistAuditThrottle Shared = new();

    private readonly ConcurrentDictionary<string, DateTime> _last = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True at most once per address per window.</summary>
    public bool ShouldRecord(string ip, DateTime nowUtc)
    {
        if (_last.TryGetValue(ip, out var at) && nowUtc - at < Window)
            return false;
        // At 10000 addresses the whole map is cleared, so a burst of new addresses can cause
        // earlier ones to be recorded again sooner than the window.
        if (_last.Count >= MaxEntries)
            _last.Clear();
        // The check and the write are separate steps, so two concurrent requests from one address
        // may both be recorded.
        _last[ip] = nowUtc;
        return true;
    }
}
