/*
 * Serves the widget site records over HTTP: a slim name list for any signed-in user, and a full
 * list, single read, create, update and delete for the Admin role. Every read loads all sites from
 * the repository and shapes each one through Dto, which needs both the whole list and the global
 * widget settings gathered by GlobalAsync. Create and Update share ValidateAsync, which returns
 * either a cleaned site or the ready failure response. After saving, they write an audit entry and
 * finish in SavedAsync, which invalidates the site directory and answers with the reloaded row.
 * Delete also invalidates the directory before it writes its audit entry.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Widget sites — each one is a &lt;script&gt; snippet on some other site: its own allowed domains,
/// department, team, welcome and look. Reading the site names is open to every agent; the full list and
/// changes are an <b>admin</b> job, and changes are denied an API-key token
/// (<see cref="DenyAccessTokensAttribute"/>).
///
/// <para>Per-site looks apply only when <see cref="PaidFeature.MultiBrandWidget">MultiBrandWidget</see> is enabled.</para></summary>
[ApiController]
[Route("api/v1/sites")]
[Authorize]
public class SitesController : ControllerBase
{
    private readonly IWidgetSiteRepository _sites;
    private readonly ISettingsRepository _settings;
    private readonly IDepartmentRepository _departments;
    private readonly ITeamRepository _teams;
    /// <summary>
    /// Invalidate is called after each save and delete made through this controller.
    /// </summary>
    private readonly WidgetSiteDirectory _directory;
    private readonly IFeatureGate _gate;
    private readonly AuditLogService _audit;

    public SitesController(IWidgetSiteRepository sites, ISettingsRepository settings, IDepartmentRepository departments,
        ITeamRepository teams, WidgetSiteDirectory directory, IFeatureGate gate, AuditLogService audit)
    {
        _sites = sites; _settings = settings; _departments = departments; _teams = teams;
        _directory = directory; _gate = gate; _audit = audit;
    }

    /// <summary>Whether per-site looks apply on this install's licence.</summary>
    private bool MultiBrand => _gate.IsEnabled(PaidFeature.MultiBrandWidget);

    private async Task<WidgetSites.GlobalLook> GlobalAsync(CancellationToken ct)
    {
        // Six global keys are loaded one by one. A key whose setting loads as null still gets an
        // entry, holding null.
        var values = new Dictionary<string, string?>();
        foreach (var key in new[]
        {
            "Widget.PrimaryColor", "Widget.Position", "Widget.Greeting", "Widget.OfflineMessage",
            "Widget.RequireEmail", "Widget.ShowDepartment",
        })
        {
            values[key] = await _settings.LoadSettingAsync(key, ct);
        }
        // Any key outside the six also yields null, so ReadGlobal sees the same value for an
        // unknown key and an unset one.
        return WidgetSites.ReadGlobal(key => values.TryGetValue(key, out var v) ? v : null);
    }

    private object Dto(WidgetSite s, IReadOnlyList<WidgetSite> all, WidgetSites.GlobalLook global)
    {
        // HasOwnLook receives the full list and the licence flag, so the answer for one site can
        // depend on the other sites and on the licence.
        var hasOwnLook = WidgetSites.HasOwnLook(s, all, MultiBrand);
        return new
        {
            s.SiteId,
            s.SiteKey,
            s.Name,
            AllowedDomains = WidgetSites.Origins(s).Select(e => e.ToString()).ToList(),
            s.DepartmentId,
            s.TeamId,
            s.PrimaryColor,
            s.Title,
            s.Greeting,
            s.OfflineMessage,
            s.Position,
            s.Locale,
            s.RequireEmail,
            s.ShowDepartment,
            s.PreChatFields,
            s.ShowPoweredBy,
            s.BotFlow,
            s.CreatedAt,
            s.UpdatedAt,
            HasOwnLook = hasOwnLook,
            HasLookOverrides = WidgetSites.HasLookOverrides(s),
            // what the widget on THIS site actually uses
            Effective = WidgetSites.Effective(global, s, hasOwnLook),
        };
    }

    /// <summary>Slim list for pickers — every agent needs it, unlike the full list.</summary>
    [HttpGet("names")]
    public async Task<IActionResult> Names(CancellationToken ct)
    {
        var all = await _sites.GetAllAsync(ct);
        return Ok(all.Select(s => new { s.SiteId, s.Name, s.SiteKey }));
    }

    [HttpGet]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var all = await _sites.GetAllAsync(ct);
        var global = await GlobalAsync(ct);
        // The top-level flag is read once here, but Dto reads the gate again for each site, so the
        // two come from separate calls.
        var multi = MultiBrand;
        return Ok(new
        {
            Items = all.Select(s => Dto(s, all, global)).ToList(),
            MultiBrand = multi,
            Page = 1,
            PageSize = 200,
            Global = global,
        });
    }

    // one site — the editor opens with the row it already has, not by scanning the whole list from page one
    [HttpGet("{id:int}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        // All sites are loaded rather than one by id because Dto needs the whole list to work out
        // HasOwnLook.
        var all = await _sites.GetAllAsync(ct);
        var site = all.FirstOrDefault(s => s.SiteId == id);
        if (site is null) return NotFound();
        return Ok(Dto(site, all, await GlobalAsync(ct)));
    }

    private async Task<(WidgetSite? Site, IActionResult? Fail)> ValidateAsync(WidgetSites.SiteRequest request, int? selfId, CancellationToken ct)
    {
        // Validate returns an error message, or null together with the cleaned site in clean.
        var error = WidgetSites.Validate(request, out var clean);
        if (error is not null) return (null, BadRequest(new { Error = error }));

        var all = await _sites.GetAllAsync(ct);
        // Keys are compared ordinally, so case matters. On create selfId is null, so no site is
        // skipped; on update the edited site is skipped, letting it keep its own key.
        if (all.Any(s => s.SiteId != selfId && string.Equals(s.SiteKey, clean.SiteKey, StringComparison.Ordinal)))
            return (null, Conflict(new { Error = "Another site already uses the id '" + clean.SiteKey + "'." }));

        // The cap applies only to create. When MaxSites sites already exist, a new one is refused,
        // but existing sites can still be updated.
        if (!selfId.HasValue && all.Count >= WidgetSites.MaxSites)
            return (null, BadRequest(new { Error = $"Up to {WidgetSites.MaxSites} sites." }));

        // Departments are checked by scanning the full list, while a team is looked up directly by
        // id.
        if (clean.DepartmentId is { } dept)
        {
            var departments = await _departments.GetAllAsync(ct);
            if (departments.All(d => d.DepartmentId != dept)) return (null, BadRequest(new { Error = "No department has that id." }));
        }
        if (clean.TeamId is { } team)
        {
            if (await _teams.GetAsync(team, ct) is null) return (null, BadRequest(new { Error = "No team has that id." }));
        }

        // Whatever SiteId the cleaned site held is replaced: 0 on create, the route id on update.
        clean.SiteId = selfId ?? 0;
        return (clean, null);
    }

    private async Task<IActionResult> SavedAsync(WidgetSite saved, CancellationToken ct)
    {
        _directory.Invalidate();
        var all = await _sites.GetAllAsync(ct);
        // First, not FirstOrDefault, throws if the saved id is absent from the reloaded list.
        var site = all.First(s => s.SiteId == saved.SiteId);
        return Ok(Dto(site, all, await GlobalAsync(ct)));
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Create([FromBody] WidgetSites.SiteRequest request, CancellationToken ct)
    {
        var (site, fail) = await ValidateAsync(request, null, ct);
        if (fail is not null) return fail;
        // The null-forgiving operator holds because ValidateAsync returns a site whenever it
        // returns no failure.
        var saved = await _sites.SaveAsync(site!, ct);
        // The audit detail records only how many allowed domains the saved site has.
        await _audit.RecordAsync(HttpContext, "site.create", saved.SiteKey, $"{WidgetSites.Origins(saved).Count} allowed domain(s)", ct);
        return await SavedAsync(saved, ct);
    }

    [HttpPut("{id:int}")]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Update(int id, [FromBody] WidgetSites.SiteRequest request, CancellationToken ct)
    {
        // An unknown id gets 404 here, before validation, because ValidateAsync never checks that
        // the row exists.
        var existing = await _sites.GetAsync(id, ct);
        if (existing is null) return NotFound();
        var (site, fail) = await ValidateAsync(request, id, ct);
        if (fail is not null) return fail;
        var saved = await _sites.SaveAsync(site!, ct);
        await _audit.RecordAsync(HttpContext, "site.update", saved.SiteKey, $"{WidgetSites.Origins(saved).Count} allowed domain(s)", ct);
        return await SavedAsync(saved, ct);
    }

    [HttpDelete("{id:int}")]
    [Authorize(Roles = "Admin")]
    [DenyAccessTokens]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var existing = await _sites.GetAsync(id, ct);
        if (existing is null) return NotFound();
        // The key for the audit entry comes from the row loaded before the delete, since the row
        // is gone afterwards.
        await _sites.DeleteAsync(id, ct);
        _directory.Invalidate();
        await _audit.RecordAsync(HttpContext, "site.delete", existing.SiteKey, null, ct);
        return Ok(new { Deleted = true });
    }
}
