using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Util;

/// <summary>
/// Pure rules for the multi-brand chat widget: key shape, lookup, the
/// own-look entitlement, the effective look (site override → global setting →
/// built-in default), and department routing for a widget site.
///
/// Without multi-brand, the look overrides apply to the OLDEST
/// FreeOwnLooks site rows only; every other site falls back to the global
/// look. With multi-brand on, every site works as configured.
/// </summary>
public static class WidgetSites
{
    /// <summary>The number of sites (oldest first) that keep their own look
    /// without multi-brand.</summary>
    public const int FreeOwnLooks = 1;

    /// <summary>The most site keys allowed per deployment.</summary>
    public const int MaxSites = 200;

    /// <summary>Keys ARE ids: slug-shaped, up to <see cref="MaxKeyLength"/> chars.</summary>
    public const int MaxKeyLength = 50;

    /// <summary>Global widget look settings.</summary>
    public const string PrimaryColorSetting = "Widget.PrimaryColor";
    public const string PositionSetting = "Widget.Position";
    public const string GreetingSetting = "Widget.Greeting";
    public const string OfflineMessageSetting = "Widget.OfflineMessage";

    /// <summary>
    /// The value is trimmed, and a whitespace-only setting counts as unset.
    /// </summary>
    internal static string? NonBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Only "true" in any letter case gives true. Any other non-blank text, such as "yes" or "1",
    /// gives false, and blank gives null.
    /// </summary>
    internal static bool? ParseFlag(string? v)
        => string.IsNullOrWhiteSpace(v) ? null : string.Equals(v.Trim(), "true", System.StringComparison.OrdinalIgnoreCase);

    public const string RequireEmailSetting = "Widget.RequireEmail";
    public const string ShowDepartmentSetting = "Widget.ShowDepartment";

    public const string RefusalMessage = "This website is not allowed to use this chat widget site. The site owner can add it under Sites > Allowed domains.";

    /// <summary>The global widget look settings, null where unset.</summary>
    public sealed record GlobalLook(
        string? PrimaryColor,
        string? Position,
        string? Greeting,
        string? OfflineMessage,
        bool? RequireEmail,
        bool? ShowDepartment);

    /// <summary>The look a widget site ends up with.</summary>
    public sealed record Look(
        string? PrimaryColor,
        string? Title,
        string? Greeting,
        string? OfflineMessage,
        string? Position,
        string? Locale,
        bool? RequireEmail,
        bool? ShowDepartment,
        bool PreChatFields,
        bool? ShowPoweredBy,
        bool BotFlow,
        bool OwnLook);

    /// <summary>
    /// The regex objects are built once and shared; CultureInvariant keeps matching independent of
    /// the server culture.
    /// </summary>
    private static readonly Regex KeyShape = new(
        @"^[a-z0-9][a-z0-9_-]{0,49}$", RegexOptions.CultureInvariant);
    private static readonly Regex ColorShape = new(
        @"^#([0-9a-f]{3}|[0-9a-f]{6})$", RegexOptions.CultureInvariant);
    private static readonly Regex LocaleShape = new(
        @"^[a-z]{2,3}(-[a-z0-9]{2,8})?$", RegexOptions.CultureInvariant);

    /// <summary>Lower-cases/trims and validates a site key; null when unusable.</summary>
    public static string? NormalizeKey(string raw)
    {
        // A null argument is tolerated despite the non-nullable parameter and yields null.
        var key = (raw ?? string.Empty).Trim().ToLowerInvariant();
        // The pattern allows 1 + 49 = 50 characters, which equals MaxKeyLength. It also rejects a
        // leading '-' or '_'.
        return KeyShape.IsMatch(key) ? key : null;
    }

    /// <summary>Derive a key from a human label — lowercase slug, max 50.</summary>
    public static string SuggestKey(string name)
    {
        // Anything outside ASCII a-z and 0-9 becomes '-', including accented letters and '_'. For
        // example, "My Shop!" becomes "my-shop-" before cleanup.
        var slug = new string((name ?? string.Empty).Trim().ToLowerInvariant()
            .Select(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') ? c : '-').ToArray());
        slug = Regex.Replace(slug, "-{2,}", "-").Trim('-');
        // Cutting at 50 can leave a trailing '-', which is trimmed off. The result still starts
        // with a letter or digit, so it passes KeyShape.
        if (slug.Length > MaxKeyLength) slug = slug[..MaxKeyLength].TrimEnd('-');
        // A name with no ASCII letters or digits yields "site". Uniqueness against existing keys
        // is not checked here.
        return slug.Length == 0 ? "site" : slug;
    }

    /// <summary>The site a url, form or api-key key names, with no entitlement
    /// meaning — null when unknown or absent.</summary>
    public static WidgetSite? Find(IReadOnlyList<WidgetSite> sites, string? rawKey)
    {
        // Normalizing first lets " Shop " find "shop". The ordinal compare relies on stored keys
        // already being lower-case.
        var key = NormalizeKey(rawKey ?? string.Empty);
        return key is null ? null : sites.FirstOrDefault(s => string.Equals(s.SiteKey, key, System.StringComparison.Ordinal));
    }

    /// <summary>Whether a site's widget overrides take effect: always with
    /// multi-brand on, otherwise only for the oldest FreeOwnLooks sites.</summary>
    public static bool HasOwnLook(WidgetSite site, IReadOnlyList<WidgetSite> allSites, bool multiBrandEnabled)
        => multiBrandEnabled
           || allSites.OrderBy(s => s.SiteId).Take(FreeOwnLooks).Any(s => s.SiteId == site.SiteId);

    /// <summary>The known global look settings (defaults, null when unset).</summary>
    public static GlobalLook ReadGlobal(System.Func<string, string> setting)
        => new(
            PrimaryColor: NormalizeColor(setting(PrimaryColorSetting)),
            Position: NormalizePosition(setting(PositionSetting)),
            Greeting: NonBlank(setting(GreetingSetting)),
            OfflineMessage: NonBlank(setting(OfflineMessageSetting)),
            RequireEmail: ParseFlag(setting(RequireEmailSetting)),
            ShowDepartment: ParseFlag(setting(ShowDepartmentSetting)));

    /// <summary>A site's overrides over the global settings over the built-in
    /// defaults (null to the widget).</summary>
    public static WidgetSites.Look Effective(WidgetSites.GlobalLook @global, WidgetSite site, bool ownLook)
    {
        // Without the entitlement, every site override is ignored. Title, Locale and ShowPoweredBy
        // go null, while PreChatFields and BotFlow stay on, matching what an unset site would get.
        if (!ownLook)
            return new WidgetSites.Look(
                PrimaryColor: @global.PrimaryColor,
                Title: null,
                Greeting: @global.Greeting,
                OfflineMessage: @global.OfflineMessage,
                Position: @global.Position,
                Locale: null,
                RequireEmail: @global.RequireEmail,
                ShowDepartment: @global.ShowDepartment,
                PreChatFields: true,
                ShowPoweredBy: null,
                BotFlow: true,
                OwnLook: false);
        // Each field takes the site value first and the global value second. Title, Locale and
        // ShowPoweredBy have no global setting, so only the site can supply them.
        return new WidgetSites.Look(
            PrimaryColor: site.PrimaryColor ?? @global.PrimaryColor,
            Title: site.Title,
            Greeting: site.Greeting ?? @global.Greeting,
            OfflineMessage: site.OfflineMessage ?? @global.OfflineMessage,
            Position: site.Position ?? @global.Position,
            Locale: site.Locale,
            RequireEmail: site.RequireEmail ?? @global.RequireEmail,
            ShowDepartment: site.ShowDepartment ?? @global.ShowDepartment,
            PreChatFields: site.PreChatFields is not false, // each field defaults on when unset
            ShowPoweredBy: site.ShowPoweredBy,
            BotFlow: site.BotFlow is not false, // on unless the site turns it off
            OwnLook: true);
    }

    /// <summary>Whether a site sets anything the global look doesn't supply —
    /// what the form's "use global" detection and the authored-clears rule
    /// need.</summary>
    public static bool HasLookOverrides(WidgetSite s)
        => s.PrimaryColor is not null || s.Title is not null || s.Greeting is not null
           || s.OfflineMessage is not null || s.Position is not null || s.Locale is not null
           || s.RequireEmail is not null || s.ShowDepartment is not null || s.PreChatFields is not null
           || s.ShowPoweredBy is not null || s.BotFlow is not null;

    /// <summary>Department routing for a site: a live picked department always
    /// wins; otherwise the site's department resolved by id — null id or no
    /// match keeps the pick.</summary>
    public static string? RoutedDepartment(
        string? picked, WidgetSite? site, IEnumerable<SupportDepartment> departments)
    {
        // A whitespace-only pick counts as no pick and falls through to the site's department.
        if (!string.IsNullOrWhiteSpace(picked)) return picked;
        // This matches only a non-null DepartmentId. Here picked is blank, so it is passed back
        // unchanged, whether null or whitespace.
        if (site?.DepartmentId is not { } id) return picked;
        // A department id with no matching department falls back to the blank pick rather than
        // failing.
        return departments.FirstOrDefault(d => d.DepartmentId == id)?.DepartmentName ?? picked;
    }

    /// <summary>The site's parsed domain entries — the same parse the
    /// host allowlist uses, so one column feeds both enforcing rules.</summary>
    public static IReadOnlyList<WidgetOrigins.Entry> Origins(WidgetSite site)
        => WidgetOrigins.Parse(site.AllowedOrigins);

    /// <summary>The global allowlist widened by the sites' own domains: a
    /// host any current site serves is allowed regardless of entitlement.
    /// An empty global allowlist or no site domains changes nothing.</summary>
    public static IReadOnlyList<WidgetOrigins.Entry> WithSiteOrigins(
        IReadOnlyList<WidgetOrigins.Entry> global, IReadOnlyList<WidgetSite> sites)
    {
        // An empty global allowlist is returned as it is, so site domains never turn an empty list
        // into a non-empty one.
        if (global.Count == 0) return global;
        var siteEntries = sites.SelectMany(Origins).ToList();
        if (siteEntries.Count == 0) return global;
        // Entries are deduplicated by their string form with an ordinal compare. Global entries
        // keep their order, and each site entry not already present is appended, first occurrence
        // winning.
        var seen = new HashSet<string>(global.Select(e => e.ToString()), StringComparer.Ordinal);
        var merged = global.ToList();
        foreach (var entry in siteEntries)
            if (seen.Add(entry.ToString())) merged.Add(entry);
        return merged;
    }

    /// <summary>One request's verdict against the site's own domains; no
    /// site means allowed.</summary>
    public static WidgetOrigins.Verdict DecideForSite(
        WidgetSite? site, string? originHeader, string? refererHeader, string? selfOrigin)
        => site is null ? WidgetOrigins.Verdict.Allowed
            : WidgetOrigins.Decide(Origins(site), originHeader, refererHeader, selfOrigin);

    public sealed class SiteRequest
    {
        public string? Name { get; set; }
        public string? SiteKey { get; set; }
        /// <summary>Host entries — bare host, host:port, or an explicit origin.</summary>
        public List<string>? AllowedOrigins { get; set; }
        public int? DepartmentId { get; set; }
        public int? TeamId { get; set; }
        public string? PrimaryColor { get; set; }
        public string? Title { get; set; }
        public string? Greeting { get; set; }
        public string? OfflineMessage { get; set; }
        public string? Position { get; set; }
        public string? Locale { get; set; }
        public bool? RequireEmail { get; set; }
        public bool? ShowDepartment { get; set; }
        public bool? PreChatFields { get; set; }
        public bool? ShowPoweredBy { get; set; }
        public bool? BotFlow { get; set; }
    }

    /// <summary>Validates a site request into a clean entity. Empty overrides
    /// become null = "use the default"; colour and position must be in the
    /// widget's vocabulary.</summary>
    public static string? Validate(SiteRequest? request, out WidgetSite clean)
    {
        // The out value is assigned before any early return, so on error the caller gets an empty
        // entity, never an unassigned one.
        clean = new WidgetSite();
        if (request is null) return "Request body is required.";

        var name = request.Name?.Trim() ?? string.Empty;
        if (name.Length == 0) return "Give the site a name.";
        if (name.Length > 100) return "The name must be 100 characters or fewer.";

        string key;
        // A blank key is derived from the name. The name is non-empty by this point, so the
        // derived key is always usable.
        if (string.IsNullOrWhiteSpace(request.SiteKey))
            key = SuggestKey(name);
        else
        {
            var normalized = NormalizeKey(request.SiteKey);
            if (normalized is null)
                return $"The site id may use lower-case letters, digits, '-' and '_' (up to {MaxKeyLength}, starting with a letter or digit).";
            key = normalized;
        }

        string? origins = null;
        // Null entries are dropped, and the rest are joined with newlines so the normalizer sees
        // one entry per line.
        if (request.AllowedOrigins is { Count: > 0 })
        {
            // The site-level allowlist rides the same normalization as the
            // global one — a malformed entry names itself, never a silent drop.
            var (entries, rejected) = WidgetOrigins.Normalize(string.Join("\n", request.AllowedOrigins.Where(o => o is not null)));
            if (rejected.Count > 0) return "Some allowed domains could not be used: " + string.Join("; ", rejected);
            // If every entry normalizes away, the column is stored as null rather than as an empty
            // serialized list.
            origins = entries.Count == 0 ? null : WidgetOrigins.Serialize(entries);
        }

        string? color = null;
        if (!string.IsNullOrWhiteSpace(request.PrimaryColor))
        {
            color = NormalizeColor(request.PrimaryColor);
            if (color is null) return "The colour must be #rgb or #rrggbb.";
        }

        string? position = null;
        if (!string.IsNullOrWhiteSpace(request.Position))
        {
            position = NormalizePosition(request.Position);
            if (position is null) return "Position must be bottom-right or bottom-left.";
        }

        string? locale = null;
        if (!string.IsNullOrWhiteSpace(request.Locale))
        {
            // Underscores are accepted as separators, so "pt_BR" is stored as "pt-br".
            var tag = request.Locale.Trim().ToLowerInvariant().Replace('_', '-');
            if (!LocaleShape.IsMatch(tag)) return "The language must be a code like fr or pt-br.";
            locale = tag;
        }

        var title = Trimmed(request.Title, 60, "title", out var titleError);
        if (titleError is not null) return titleError;

        var greeting = Trimmed(request.Greeting, MaxSites, "greeting", out var greetingError);
        if (greetingError is not null) return greetingError;

        var offline = Trimmed(request.OfflineMessage, 500, "offline message", out var offlineError);
        if (offlineError is not null) return offlineError;

        // A null id passes as "none"; zero or a negative id is rejected.
        if (request.DepartmentId is <= 0) return "Pick a department or none.";
        if (request.TeamId is <= 0) return "Pick a team or none.";

        // The boolean flags pass through as given, where null means the default applies later in
        // Effective.
        clean = new WidgetSite
        {
            Name = name, SiteKey = key,
            AllowedOrigins = origins,
            DepartmentId = request.DepartmentId, TeamId = request.TeamId,
            PrimaryColor = color, Title = title, Greeting = greeting,
            OfflineMessage = offline, Position = position, Locale = locale,
            RequireEmail = request.RequireEmail, ShowDepartment = request.ShowDepartment,
            PreChatFields = request.PreChatFields, ShowPoweredBy = request.ShowPoweredBy,
            BotFlow = request.BotFlow,
        };
        return null;
    }

    public static string? NormalizeColor(string? raw)
    {
        // Lower-casing stores "#ABC" as "#abc". The three-digit form is kept, not expanded.
        var color = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return ColorShape.IsMatch(color) ? color : null;
    }

    /// <summary>
    /// The bare aliases "left" and "right" map to the full position names; anything else is null.
    /// </summary>
    public static string? NormalizePosition(string? raw)
        => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "bottom-right" or "right" => "bottom-right",
            "bottom-left" or "left" => "bottom-left",
            _ => null,
        };

    internal static string? Trimmed(string? value, int max, string what, out string? error)
    {
        error = null;
        // Blank or whitespace-only input becomes null with no error, which means "use the
        // default".
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        // When the error is set, the value returned is null, so callers must check the error
        // before using the value.
        if (t.Length > max) { error = $"The {what} must be {max} characters or fewer."; return null; }
        return t;
    }
}
