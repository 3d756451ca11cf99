/*
 * Exposes the dashboard's JSON API for building help-center portals, their per-locale categories
 * and articles, a knowledge-base import, and the setting that picks which portal the widget search
 * uses. Every write follows one pattern: load the row, run a private Apply method that validates
 * the request and copies it onto the entity, save through the repository, call NotifyChanged on
 * the shared HelpCenterState, then write an audit entry. Apply methods return an error result on
 * the first bad field and null on success, and callers save only after null. Anonymous DTO helpers
 * shape portal and article responses.
 */
using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.HelpCenter;
using SelriTo.Core.Interfaces;
using SelriTo.Web.HelpCenter;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>The help-center builder: portals, categories, articles and the widget search setting.
/// Same permission and audit pattern as the knowledge-base and aiagent controllers.</summary>
[ApiController]
[Route("api/v1/helpcenter")]
[Authorize(Policy = "perm:kb.manage")]
public class HelpCenterController : ControllerBase
{
    /// <summary>Fixed upper limits — a server hosts a handful of portals, not thousands (spec 20.8).</summary>
    private const int MaxPortals = 50;
    /// <summary>
    /// Checked only when a category is created, by counting every category in the portal across all
    /// locales.
    /// </summary>
    private const int MaxCategoriesPerPortal = 500;
    /// <summary>
    /// Caps the id list of one bulk request; duplicates count toward the limit because the check
    /// runs before any de-duplication.
    /// </summary>
    private const int MaxBulkIds = 500;
    /// <summary>
    /// Only the first this many files of the import folder, in case-insensitive name order, are
    /// considered; later files are never read.
    /// </summary>
    private const int MaxImportFiles = 500;

    /// <summary>
    /// Storage for portals, categories and articles; every lookup, slug check and bulk change goes
    /// through it.
    /// </summary>
    private readonly IHelpCenterRepository _repo;
    /// <summary>
    /// Key-value settings store, used here only for the "HelpCenter.WidgetPortalId" key.
    /// </summary>
    private readonly ISettingsRepository _settings;
    /// <summary>
    /// Shared change signal; each successful write calls NotifyChanged after the repository call
    /// returns.
    /// </summary>
    private readonly HelpCenterState _state;
    private readonly AuditLogService _audit;
    /// <summary>
    /// Supplies ContentRootPath, the base of the knowledge-base folder read by ImportKb.
    /// </summary>
    private readonly IWebHostEnvironment _env;

    /// <summary>
    /// All five dependencies come from dependency injection; none is checked for null here.
    /// </summary>
    public HelpCenterController(IHelpCenterRepository repo, ISettingsRepository settings,
        HelpCenterState state, AuditLogService audit, IWebHostEnvironment env)
    {
        _repo = repo;
        _settings = settings;
        _state = state;
        _audit = audit;
        _env = env;
    }

    /// <summary>
    /// Every validation failure returns 400 with a body of the form { "error": "..." }, so the
    /// dashboard reads one field.
    /// </summary>
    private static IActionResult Bad(string error) => new BadRequestObjectResult(new { error });

    /// <summary>
    /// Returns 409 with the same { error } body shape as Bad; used where a slug, domain or
    /// translation locale is already taken.
    /// </summary>
    private static IActionResult Conflict(string error) => new ConflictObjectResult(new { error });

    /// <summary>
    /// Shapes a portal for the dashboard: links are parsed back out of LinksJson, locales are
    /// expanded from the stored comma list with the default locale, and publicUrl is built from
    /// slug and default locale, so slug "help" with default "en" gives "/hc/help/en". Both counts
    /// default to 0, so only ListPortals fills them in.
    /// </summary>
    private static object PortalDto(HelpCenterPortal p, int articleCount = 0, int publishedCount = 0) => new
    {
        portalId = p.PortalId,
        name = p.Name,
        slug = p.Slug,
        customDomain = p.CustomDomain,
        logoText = p.LogoText,
        brandColor = p.BrandColor,
        headerText = p.HeaderText,
        homepageUrl = p.HomepageUrl,
        links = HelpCenterLinks.Parse(p.LinksJson).Select(l => new { label = l.Label, url = l.Url }),
        defaultLocale = p.DefaultLocale,
        locales = HelpCenterRules.ParseLocales(p.Locales, p.DefaultLocale),
        published = p.Published,
        createdAt = p.CreatedAt,
        updatedAt = p.UpdatedAt,
        publicUrl = "/hc/" + p.Slug + "/" + p.DefaultLocale,
        articleCount,
        publishedCount,
    };

    // ---- Portals -------------------------------------------------------------------

    [HttpGet("portals")]
    public async Task<IActionResult> ListPortals(CancellationToken ct)
    {
        // One query for the portal rows, then one article listing per portal in the loop below.
        var portals = await _repo.GetPortalsAsync(ct);
        var result = new List<object>();
        // Article counts are small per portal; loading them per row keeps the query simple.
        foreach (var p in portals)
        {
            // The counts come from the rows this call returns with a limit of 1000; the published
            // count is the subset whose Status is "published".
            var articles = await _repo.ListArticlesAsync(new HelpCenterArticleFilter(p.PortalId, Limit: 1000), ct);
            result.Add(PortalDto(p, articles.Count, articles.Count(a => a.Status == "published")));
        }
        return Ok(result);
    }

    [HttpGet("portals/{id:int}")]
    public async Task<IActionResult> GetPortal(int id, CancellationToken ct)
    {
        var p = await _repo.GetPortalAsync(id, ct);
        // Returns the portal without article counts, so both counts read 0 here.
        return p == null ? NotFound() : Ok(PortalDto(p));
    }

    [HttpPost("portals")]
    public async Task<IActionResult> CreatePortal([FromBody] PortalRequest? req, CancellationToken ct)
    {
        // A missing or unparseable JSON body binds as null and is rejected before any repository
        // call.
        if (req == null) return Bad("Request body is required.");
        var existing = await _repo.GetPortalsAsync(ct);
        // The cap is checked against the current row count before validation, so a server already
        // holding 50 portals gets this error even for an otherwise valid request.
        if (existing.Count >= MaxPortals) return Bad($"A server can have at most {MaxPortals} portals.");
        // Only CreatedAt is set here; every other field is filled by ApplyPortalAsync with isNew
        // true, which makes name, slug and locales required.
        var portal = new HelpCenterPortal { CreatedAt = DateTime.UtcNow };
        var err = await ApplyPortalAsync(portal, req, isNew: true, ct);
        if (err != null) return err;
        // The returned entity replaces the local one so the response and the audit target carry
        // the stored portal, including its new PortalId.
        portal = await _repo.AddPortalAsync(portal, ct);
        _state.NotifyChanged();
        await _audit.RecordAsync(HttpContext, "helpcenter.portal.create", portal.Slug, null, ct);
        return Ok(PortalDto(portal));
    }

    [HttpPut("portals/{id:int}")]
    public async Task<IActionResult> UpdatePortal(int id, [FromBody] PortalRequest? req, CancellationToken ct)
    {
        // With isNew false, only the fields present in the body are validated and changed.
        if (req == null) return Bad("Request body is required.");
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();
        var err = await ApplyPortalAsync(portal, req, isNew: false, ct);
        if (err != null) return err;
        // UpdatedAt is stamped only after validation passes, just before the save.
        portal.UpdatedAt = DateTime.UtcNow;
        await _repo.UpdatePortalAsync(portal, ct);
        _state.NotifyChanged();
        await _audit.RecordAsync(HttpContext, "helpcenter.portal.update", portal.Slug, null, ct);
        return Ok(PortalDto(portal));
    }

    [HttpDelete("portals/{id:int}")]
    public async Task<IActionResult> DeletePortal(int id, CancellationToken ct)
    {
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();
        // The portal row is removed first; the widget setting is then checked against the deleted
        // id.
        await _repo.DeletePortalAsync(id, ct);
        // The cascade removes categories and articles; if this was the widget portal the setting
        // would point at a missing row, which the widget handles, but clear it for tidiness.
        var widget = await _settings.LoadSettingAsync("HelpCenter.WidgetPortalId", ct);
        // The setting is stored as text, so the id is compared as a string; an empty value is what
        // GetSettings reads back as no widget portal.
        if (widget == id.ToString()) await _settings.SaveSettingAsync("HelpCenter.WidgetPortalId", "", ct);
        _state.NotifyChanged();
        await _audit.RecordAsync(HttpContext, "helpcenter.portal.delete", portal.Slug, null, ct);
        return NoContent();
    }

    /// <summary>Copies a portal request onto the entity, validating each field. Returns an action
    /// result on the first problem; null when everything is good. Fields that are not sent stay
    /// as they are, so a partial update is safe.</summary>
    private async Task<IActionResult?> ApplyPortalAsync(HelpCenterPortal portal, PortalRequest req,
        bool isNew, CancellationToken ct)
    {
        // Runs before the slug block on purpose: a blank slug is derived from portal.Name, which
        // must already hold the new name on the same request.
        if (isNew || req.Name != null)
        {
            // Whitespace-only names trim to empty and fail; the 100-character limit applies after
            // trimming.
            var name = req.Name?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > 100)
                return Bad("Portal name is required (100 characters at most).");
            portal.Name = name;
        }

        if (isNew || req.Slug != null)
        {
            // Blank or missing slug falls back to a slug made from the name, capped at 60
            // characters; a sent slug is only trimmed, so "My-Help" fails the lowercase rule
            // rather than being rewritten.
            var slug = string.IsNullOrWhiteSpace(req.Slug)
                ? HelpCenterRules.Slugify(portal.Name, 60)
                : req.Slug.Trim();
            if (!HelpCenterRules.IsValidSlug(slug, 60))
                return Bad("Slug must be lowercase letters, digits and single hyphens (60 characters at most).");
            var taken = await _repo.GetPortalBySlugAsync(slug!, ct);
            // Finding the portal's own row is not a conflict, so re-sending the current slug on an
            // update passes.
            if (taken != null && taken.PortalId != portal.PortalId)
                return Conflict("Another portal already uses that slug.");
            portal.Slug = slug!;
        }

        if (req.CustomDomain != null)
        {
            // Sending an empty or whitespace-only domain removes the custom domain; leaving the
            // field out keeps it.
            if (req.CustomDomain.Trim().Length == 0)
            {
                portal.CustomDomain = null;
            }
            else
            {
                var host = HelpCenterRules.NormalizeHost(req.CustomDomain);
                if (host == null) return Bad("Custom domain must be a host name such as help.example.com (no scheme, port or path).");
                // The normalised host is compared case-insensitively with the host this request
                // arrived on, so the dashboard's own host cannot be claimed as a portal domain.
                if (string.Equals(host, Request.Host.Host, StringComparison.OrdinalIgnoreCase))
                    return Bad("That is the host this server's dashboard is using; use a separate host name for the help center.");
                var portals = await _repo.GetPortalsAsync(ct);
                // Uniqueness is checked across all portals in memory, ignoring this portal's own
                // row, with a case-insensitive match.
                if (portals.Any(p => p.PortalId != portal.PortalId &&
                        string.Equals(p.CustomDomain, host, StringComparison.OrdinalIgnoreCase)))
                    return Conflict("Another portal already uses that domain.");
                portal.CustomDomain = host;
            }
        }

        if (req.LogoText != null)
        {
            // The same pattern holds for logo, header and homepage below: trim, check length, and
            // store null when the trimmed text is empty.
            var logo = req.LogoText.Trim();
            if (logo.Length > 60) return Bad("Logo text is 60 characters at most.");
            portal.LogoText = logo.Length == 0 ? null : logo;
        }
        if (req.BrandColor != null)
        {
            var color = req.BrandColor.Trim();
            // Colours are stored lower-cased, so "#A1B2C3" is saved as "#a1b2c3".
            if (color.Length > 0 && !HelpCenterRules.IsValidColor(color)) return Bad("Brand colour must be #rrggbb.");
            portal.BrandColor = color.Length == 0 ? null : color.ToLowerInvariant();
        }
        if (req.HeaderText != null)
        {
            var header = req.HeaderText.Trim();
            if (header.Length > 200) return Bad("Header text is 200 characters at most.");
            portal.HeaderText = header.Length == 0 ? null : header;
        }
        if (req.HomepageUrl != null)
        {
            // Unlike header links, the homepage link rejects any value starting with "/", even
            // when IsSafeUrl accepts it.
            var home = req.HomepageUrl.Trim();
            // Must be an absolute http(s) URL — no root-relative paths, no javascript:, no
            // protocol-relative.
            if (home.Length > 0 && (!HelpCenterLinks.IsSafeUrl(home) || home.StartsWith('/')))
                return Bad("Homepage link must be an http or https URL.");
            portal.HomepageUrl = home.Length == 0 ? null : home;
        }
        if (req.Links != null)
        {
            // Header links live as a small JSON array (spec 21.2) — at most a handful.
            if (req.Links.Count > HelpCenterLinks.MaxLinks) return Bad($"At most {HelpCenterLinks.MaxLinks} header links.");
            // The list is rebuilt in full: sending Links replaces every stored link, and an empty
            // list clears LinksJson to null.
            var links = new List<HelpCenterLinks.Link>();
            foreach (var l in req.Links)
            {
                // A null label or URL is treated as empty, so it fails the checks below instead of
                // throwing.
                var label = (l.Label ?? "").Trim();
                var url = (l.Url ?? "").Trim();
                if (label.Length == 0 || label.Length > 40)
                    return Bad("Each link needs a label of 40 characters at most.");
                if (!HelpCenterLinks.IsSafeUrl(url))
                    return Bad($"Link \"{label}\" must be an http(s) URL or a path starting with /.");
                links.Add(new HelpCenterLinks.Link(label, url));
            }
            portal.LinksJson = links.Count == 0 ? null : HelpCenterLinks.Serialize(links);
        }

        // Sending either the default locale or the locale list revalidates both, each falling back
        // to the stored value when it is not in the request.
        if (isNew || req.DefaultLocale != null || req.Locales != null)
        {
            var defaultLocale = HelpCenterRules.NormalizeLocale(req.DefaultLocale ?? portal.DefaultLocale);
            if (defaultLocale == null) return Bad("Default locale must be a language code such as en, fr or pt-BR.");
            var localesText = req.Locales ?? portal.Locales;
            // Each code is checked on its own first, so a single bad entry is named in the error;
            // entries may be separated by commas, semicolons or spaces, and empty pieces are
            // dropped.
            foreach (var code in (localesText ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (HelpCenterRules.NormalizeLocale(code) == null) return Bad($"\"{code}\" is not a locale code.");
            }
            // The locale list is stored re-joined with commas, so "fr; de" is saved as a
            // comma-separated list in the form ParseLocales returns.
            var locales = HelpCenterRules.ParseLocales(localesText, defaultLocale);
            portal.DefaultLocale = defaultLocale;
            portal.Locales = string.Join(",", locales);
        }

        // Published is only set when sent; a new portal without it keeps the entity's default.
        if (req.Published.HasValue) portal.Published = req.Published.Value;
        // Null signals success to the caller, which then stamps times and saves.
        return null;
    }

    // ---- Categories ----------------------------------------------------------------

    [HttpGet("portals/{id:int}/categories")]
    public async Task<IActionResult> ListCategories(int id, [FromQuery] string? locale, CancellationToken ct)
    {
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();
        // An unrecognised locale normalises to null, which is passed straight to the repository in
        // place of a locale.
        var cats = await _repo.GetCategoriesAsync(id, HelpCenterRules.NormalizeLocale(locale), ct);
        return Ok(cats);
    }

    [HttpPost("portals/{id:int}/categories")]
    public async Task<IActionResult> CreateCategory(int id, [FromBody] CategoryRequest? req, CancellationToken ct)
    {
        if (req == null) return Bad("Request body is required.");
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();
        // Null as the locale asks for the portal's categories without a locale filter, so the cap
        // covers every locale together.
        if ((await _repo.GetCategoriesAsync(id, null, ct)).Count >= MaxCategoriesPerPortal)
            return Bad("Too many categories in this portal.");
        var cat = new HelpCenterCategory { PortalId = id, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        var err = await ApplyCategoryAsync(cat, portal, req, isNew: true, ct);
        if (err != null) return err;
        cat = await _repo.AddCategoryAsync(cat, ct);
        _state.NotifyChanged();
        // The audit target has the form portal/locale/slug, so it stays readable after the row is
        // deleted.
        await _audit.RecordAsync(HttpContext, "helpcenter.category.create", $"{portal.Slug}/{cat.Locale}/{cat.Slug}", null, ct);
        return Ok(cat);
    }

    [HttpPut("categories/{categoryId:int}")]
    public async Task<IActionResult> UpdateCategory(int categoryId, [FromBody] CategoryRequest? req, CancellationToken ct)
    {
        if (req == null) return Bad("Request body is required.");
        var cat = await _repo.GetCategoryAsync(categoryId, ct);
        if (cat == null) return NotFound();
        var portal = await _repo.GetPortalAsync(cat.PortalId, ct);
        if (portal == null) return NotFound();
        // The locale may be re-sent on an update only if it normalises to the category's current
        // locale; anything else is rejected before ApplyCategoryAsync runs.
        if (req.Locale != null && !string.Equals(HelpCenterRules.NormalizeLocale(req.Locale), cat.Locale, StringComparison.Ordinal))
            return Bad("A category's locale cannot change; create the category in the other locale instead.");
        var err = await ApplyCategoryAsync(cat, portal, req, isNew: false, ct);
        if (err != null) return err;
        cat.UpdatedAt = DateTime.UtcNow;
        await _repo.UpdateCategoryAsync(cat, ct);
        _state.NotifyChanged();
        await _audit.RecordAsync(HttpContext, "helpcenter.category.update", $"{portal.Slug}/{cat.Locale}/{cat.Slug}", null, ct);
        return Ok(cat);
    }

    [HttpDelete("categories/{categoryId:int}")]
    public async Task<IActionResult> DeleteCategory(int categoryId, CancellationToken ct)
    {
        var cat = await _repo.GetCategoryAsync(categoryId, ct);
        if (cat == null) return NotFound();
        await _repo.DeleteCategoryAsync(categoryId, ct);
        _state.NotifyChanged();
        // The portal slug is not loaded on delete, so this target holds only locale and slug.
        await _audit.RecordAsync(HttpContext, "helpcenter.category.delete", $"{cat.Locale}/{cat.Slug}", null, ct);
        return NoContent();
    }

    /// <summary>
    /// Same contract as ApplyPortalAsync: returns an error on the first bad field, null on success,
    /// and only touches fields present in the request unless isNew is true.
    /// </summary>
    private async Task<IActionResult?> ApplyCategoryAsync(HelpCenterCategory cat,
        HelpCenterPortal portal, CategoryRequest req, bool isNew, CancellationToken ct)
    {
        // The locale is fixed at creation and must be one of the portal's locales, defaulting to
        // the portal default; the slug check below depends on it being set first.
        if (isNew)
        {
            var locale = HelpCenterRules.NormalizeLocale(req.Locale ?? portal.DefaultLocale);
            var locales = HelpCenterRules.ParseLocales(portal.Locales, portal.DefaultLocale);
            if (locale == null || !locales.Contains(locale))
                return Bad("Locale must be one of the portal's locales: " + string.Join(", ", locales) + ".");
            cat.Locale = locale;
        }

        if (isNew || req.Name != null)
        {
            var name = req.Name?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > 100)
                return Bad("Category name is required (100 characters at most).");
            cat.Name = name;
        }

        if (isNew || req.Slug != null)
        {
            // Blank slug falls back to the name, then to "category-" plus the first 8 hex digits
            // of a new GUID when the name yields nothing slug-shaped.
            var slug = string.IsNullOrWhiteSpace(req.Slug)
                ? HelpCenterRules.Slugify(cat.Name, 80) ?? "category-" + Guid.NewGuid().ToString("N")[..8]
                : req.Slug.Trim();
            if (!HelpCenterRules.IsValidSlug(slug, 80))
                return Bad("Slug must be lowercase letters, digits and single hyphens (80 characters at most).");
            // Slugs are unique per portal and locale, so "billing" may exist once in en and once
            // in fr; the category's own id is excluded on update.
            if (await _repo.CategorySlugTakenAsync(portal.PortalId, cat.Locale, slug, isNew ? null : cat.CategoryId, ct))
                return Conflict("Another category in this locale already uses that slug.");
            cat.Slug = slug;
        }

        if (req.Description != null)
        {
            var desc = req.Description.Trim();
            if (desc.Length > 400) return Bad("Description is 400 characters at most.");
            cat.Description = desc.Length == 0 ? null : desc;
        }
        if (req.Icon != null)
        {
            var icon = req.Icon.Trim();
            // Limits by user-visible characters, so a flag emoji made of two code points counts as
            // one; the 16 code-unit cap bounds long combined sequences.
            if (new System.Globalization.StringInfo(icon).LengthInTextElements > 2 || icon.Length > 16)
                return Bad("Icon is one or two characters (an emoji works).");
            cat.Icon = icon.Length == 0 ? null : icon;
        }
        if (req.Color != null)
        {
            var color = req.Color.Trim();
            if (color.Length > 0 && !HelpCenterRules.IsValidColor(color)) return Bad("Colour must be #rrggbb.");
            cat.Color = color.Length == 0 ? null : color.ToLowerInvariant();
        }
        // Out-of-range positions are clamped rather than rejected, so 250000 is stored as 100000.
        if (req.Position.HasValue) cat.Position = Math.Clamp(req.Position.Value, -100000, 100000);
        return null;
    }

    // ---- Articles ------------------------------------------------------------------

    [HttpGet("portals/{id:int}/articles")]
    public async Task<IActionResult> ListArticles(int id, [FromQuery] string? status, [FromQuery] string? locale,
        [FromQuery] string? categoryId, [FromQuery] string? q, CancellationToken ct)
    {
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();
        // An empty status means no status filter; any other value must be one of the known
        // statuses.
        if (!string.IsNullOrEmpty(status) && !HelpCenterRules.IsValidStatus(status)) return Bad("Unknown status.");
        // The category filter accepts "none" for uncategorised articles or a numeric id; any other
        // text matches neither and applies no category filter.
        var uncategorised = categoryId == "none";
        // A numeric categoryId sets the id filter; "none" parses to null here while the
        // uncategorised flag above is set.
        int? catId = int.TryParse(categoryId, out var parsed) ? parsed : null;
        // The search text is cut to its first 200 characters, and at most 500 articles are
        // requested.
        var filter = new HelpCenterArticleFilter(id, status, HelpCenterRules.NormalizeLocale(locale),
            catId, uncategorised, q?.Length > 200 ? q[..200] : q, 500);
        var articles = await _repo.ListArticlesAsync(filter, ct);
        // The list drops the body — it can be large, and the editor fetches one article at a time.
        return Ok(articles.Select(a => ArticleDto(a)));
    }

    [HttpGet("articles/{articleId:int}")]
    public async Task<IActionResult> GetArticle(int articleId, CancellationToken ct)
    {
        // Loads the full article, including the body, for the editor.
        var article = await _repo.GetArticleAsync(articleId, ct);
        if (article == null) return NotFound();
        // Articles outside any translation group have no translations; otherwise the group is
        // loaded and the article itself is dropped from the list.
        var translations = string.IsNullOrEmpty(article.TranslationGroupId)
            ? new List<HelpCenterArticle>()
            : (await _repo.GetTranslationsAsync(article.PortalId, article.TranslationGroupId, ct))
                .Where(t => t.ArticleId != article.ArticleId).ToList();
        // The dashboard's preview link follows the portal's /hc/ path — the editor never guesses
        // a URL (spec 20.8 / 20.9).
        var portal = await _repo.GetPortalAsync(article.PortalId, ct);
        // previewUrl is null only when the portal row cannot be found.
        return Ok(new
        {
            article = ArticleDto(article, includeBody: true),
            translations = translations.Select(t => new { articleId = t.ArticleId, locale = t.Locale, title = t.Title, slug = t.Slug, status = t.Status }),
            previewUrl = portal == null ? null : $"/hc/{portal.Slug}/{article.Locale}/articles/{article.Slug}",
        });
    }

    [HttpPost("portals/{id:int}/articles")]
    public async Task<IActionResult> CreateArticle(int id, [FromBody] ArticleRequest? req, CancellationToken ct)
    {
        if (req == null) return Bad("Request body is required.");
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();
        // The author is the signed-in user's name-identifier claim, and both timestamps start
        // equal.
        var article = new HelpCenterArticle { PortalId = id, Author = User.FindFirstValue(ClaimTypes.NameIdentifier),
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        // TranslationOf links the new article to an existing one in the same portal; the new
        // article then shares the source's translation group id.
        if (req.TranslationOf is { } sourceId)
        {
            var source = await _repo.GetArticleAsync(sourceId, ct);
            if (source == null || source.PortalId != id) return Bad("The article to translate was not found in this portal.");
            if (string.IsNullOrEmpty(source.TranslationGroupId))
            {
                // The source joins the group the moment its first translation exists (19.4.10).
                source.TranslationGroupId = Guid.NewGuid().ToString("D");
                // The source is saved with its new group id here, before the new article is
                // validated.
                await _repo.UpdateArticleAsync(source, ct);
            }
            // Setting the group before ApplyArticleAsync lets it reject a locale the group already
            // holds.
            article.TranslationGroupId = source.TranslationGroupId;
        }
        var err = await ApplyArticleAsync(article, portal, req, isNew: true, ct);
        if (err != null) return err;
        // The returned entity replaces the local one so the response carries the stored ArticleId.
        article = await _repo.AddArticleAsync(article, ct);
        _state.NotifyChanged();
        await _audit.RecordAsync(HttpContext, "helpcenter.article.create", ArticleTarget(portal, article), null, ct);
        return Ok(ArticleDto(article, includeBody: true));
    }

    [HttpPut("articles/{articleId:int}")]
    public async Task<IActionResult> UpdateArticle(int articleId, [FromBody] ArticleRequest? req, CancellationToken ct)
    {
        if (req == null) return Bad("Request body is required.");
        var article = await _repo.GetArticleAsync(articleId, ct);
        if (article == null) return NotFound();
        var portal = await _repo.GetPortalAsync(article.PortalId, ct);
        if (portal == null) return NotFound();
        // The status is captured before ApplyArticleAsync changes it, so the audit action can tell
        // a status change from a plain edit.
        var wasStatus = article.Status;
        var err = await ApplyArticleAsync(article, portal, req, isNew: false, ct);
        if (err != null) return err;
        article.UpdatedAt = DateTime.UtcNow;
        await _repo.UpdateArticleAsync(article, ct);
        _state.NotifyChanged();
        // For example, draft to published records "helpcenter.article.publish", published to draft
        // records "helpcenter.article.unpublish", and an edit that keeps the status records
        // "helpcenter.article.update".
        var action = wasStatus != article.Status ? $"helpcenter.article.{StatusVerb(article.Status)}" : "helpcenter.article.update";
        await _audit.RecordAsync(HttpContext, action, ArticleTarget(portal, article), null, ct);
        return Ok(ArticleDto(article, includeBody: true));
    }

    [HttpDelete("articles/{articleId:int}")]
    public async Task<IActionResult> DeleteArticle(int articleId, CancellationToken ct)
    {
        var article = await _repo.GetArticleAsync(articleId, ct);
        if (article == null) return NotFound();
        await _repo.DeleteArticleAsync(articleId, ct);
        _state.NotifyChanged();
        // The portal is not loaded on delete, so this target holds only locale and slug.
        await _audit.RecordAsync(HttpContext, "helpcenter.article.delete", $"{article.Locale}/{article.Slug}", null, ct);
        return NoContent();
    }

    /// <summary>Publish, unpublish, archive, or move a set of articles — one request instead of
    /// one per row. A move needs a category in the articles' own locale, or none; a category in a
    /// different locale would hide everything in the destination locale (spec 3.6, ArticleTable
    /// BulkBar.tsx). Returns how many rows changed.</summary>
    [HttpPost("portals/{id:int}/articles/bulk")]
    public async Task<IActionResult> Bulk(int id, [FromBody] BulkRequest? req, CancellationToken ct)
    {
        // A null body, missing ids or an empty list all fail the same check.
        if (req?.Ids == null || req.Ids.Count == 0) return Bad("Select at least one article.");
        if (req.Ids.Count > MaxBulkIds) return Bad($"At most {MaxBulkIds} articles at a time.");
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();

        int changed;
        // Each branch sets changed from BulkUpdateAsync, which receives the portal id, the id
        // list, a status or null, a category id or null, and a flag that is true only for a move
        // to no category.
        switch (req.Action)
        {
            case "publish": case "archive": case "draft":
                // Request verbs map to stored statuses: publish to "published", archive to
                // "archived", draft to "draft".
                var status = req.Action == "publish" ? "published" : req.Action == "archive" ? "archived" : "draft";
                changed = await _repo.BulkUpdateAsync(id, req.Ids, status, null, false, ct);
                break;
            case "move":
                // A move with no category or 0 passes the clearing flag instead of a category id,
                // and skips the locale check.
                if (req.CategoryId == null || req.CategoryId == 0)
                {
                    changed = await _repo.BulkUpdateAsync(id, req.Ids, null, null, true, ct);
                    break;
                }
                var cat = await _repo.GetCategoryAsync(req.CategoryId.Value, ct);
                // The category must exist in this portal before any article is read.
                if (cat == null || cat.PortalId != id) return Bad("That category is not in this portal.");
                // Each category belongs to one locale (27.9.9); a category in another locale would
                // drop every moved article out of its version's listing and sidebar, so the whole
                // set must already be in the category's locale.
                var rows = new List<HelpCenterArticle>();
                // Ids are de-duplicated and only rows from this portal are kept, so ids that are
                // missing or from another portal are left out of the locale check.
                foreach (var articleId in req.Ids.Distinct())
                {
                    var row = await _repo.GetArticleAsync(articleId, ct);
                    if (row != null && row.PortalId == id) rows.Add(row);
                }
                // Titles, not ids, go back to the dashboard - the editor should be able to tell
                // you which article is in the wrong locale (spec 20.8.4).
                var wrongLocale = rows.Where(a => a.Locale != cat.Locale).Select(a => a.Title).ToList();
                // The message names at most five titles, so a batch of 40 wrong articles still
                // gives a short error.
                if (wrongLocale.Count > 0)
                    return Bad($"\"{cat.Name}\" is a {cat.Locale} category; these articles are in another locale: {string.Join(", ", wrongLocale.Take(5))}.");
                // The original id list, duplicates included, is passed on unchanged.
                changed = await _repo.BulkUpdateAsync(id, req.Ids, null, cat.CategoryId, false, ct);
                break;
            default:
                return Bad("Action must be publish, archive, draft or move.");
        }
        _state.NotifyChanged();
        // The audit action carries the verb, such as "helpcenter.article.bulk-move", and the
        // detail holds the changed count.
        await _audit.RecordAsync(HttpContext, $"helpcenter.article.bulk-{req.Action}", portal.Slug, $"{changed} article(s)", ct);
        return Ok(new { changed });
    }

    /// <summary>Parses an article request onto the entity. Split from portal and category because
    /// articles touch the most fields and the status rule (publishing stamps <c>PublishedAt</c>)
    /// is easier to read on one screen.</summary>
    private async Task<IActionResult?> ApplyArticleAsync(HelpCenterArticle a, HelpCenterPortal portal,
        ArticleRequest req, bool isNew, CancellationToken ct)
    {
        // Portal locales are parsed once and reused for the locale check below.
        var locales = HelpCenterRules.ParseLocales(portal.Locales, portal.DefaultLocale);
        if (isNew || req.Locale != null)
        {
            var locale = HelpCenterRules.NormalizeLocale(req.Locale ?? portal.DefaultLocale);
            if (locale == null || !locales.Contains(locale))
                return Bad("Locale must be one of the portal's locales: " + string.Join(", ", locales) + ".");
            // A category is locale-scoped — moving an article to another language clears the
            // category unless one in the new locale comes along too (spec 20.8.8).
            if (!isNew && locale != a.Locale && a.CategoryId.HasValue && req.CategoryId == null && req.ClearCategory != true)
                return Bad("Changing the locale also needs a category in the new locale (or none).");
            // The new locale is assigned before the group, slug and category checks, so they all
            // run against the target locale.
            a.Locale = locale;
        }
        // And a translation group holds one article per locale — a second article in the same
        // language would leave the group with two versions of it (spec 27.9.9.2).
        if (!string.IsNullOrEmpty(a.TranslationGroupId))
        {
            // On create, a.ArticleId still holds its default value, which the filter below uses to
            // skip the article's own row.
            var group = await _repo.GetTranslationsAsync(portal.PortalId, a.TranslationGroupId, ct);
            // For example, translating an en article into fr when the group already holds an fr
            // version returns 409.
            if (group.Any(s => s.ArticleId != a.ArticleId && s.Locale == a.Locale))
                return Conflict($"This article already has a {a.Locale} translation.");
        }

        if (isNew || req.Title != null)
        {
            // As elsewhere, a trimmed empty title fails the check.
            var title = req.Title?.Trim();
            if (string.IsNullOrEmpty(title) || title.Length > 200)
                return Bad("Title is required (200 characters at most).");
            a.Title = title;
        }

        // An empty slug on create falls back to the title, so translating an article means one
        // click and nothing to retype (spec 20.8.8).
        if (isNew || req.Slug != null || req.Locale != null)
        {
            // With a blank slug, a create or a sent-but-blank slug derives one from the title,
            // falling back to "article-" plus 8 hex digits; when only Locale is sent, the current
            // slug is kept and re-checked in the new locale.
            var slug = string.IsNullOrWhiteSpace(req.Slug)
                ? (isNew || req.Slug != null ? HelpCenterRules.Slugify(a.Title, 120) ?? "article-" + Guid.NewGuid().ToString("N")[..8] : a.Slug)
                : req.Slug.Trim();
            if (!HelpCenterRules.IsValidSlug(slug, 120))
                return Bad("Slug must be lowercase letters, digits and single hyphens (120 characters at most).");
            // Uniqueness is per portal and locale, with the article's own id excluded on update,
            // so moving locale can conflict with an article already in the target language.
            if (await _repo.ArticleSlugTakenAsync(portal.PortalId, a.Locale, slug, isNew ? null : a.ArticleId, ct))
                return Conflict("Another article in this locale already uses that slug.");
            a.Slug = slug;
        }

        // ClearCategory takes precedence over CategoryId when both are sent.
        if (req.ClearCategory == true) a.CategoryId = null;
        else if (req.CategoryId.HasValue)
        {
            if (req.CategoryId == 0) a.CategoryId = null;
            else
            {
                var cat = await _repo.GetCategoryAsync(req.CategoryId.Value, ct);
                if (cat == null || cat.PortalId != portal.PortalId) return Bad("That category is not in this portal.");
                // Compared against the locale just assigned, so a locale change plus category in
                // one request needs a category from the new locale.
                if (cat.Locale != a.Locale) return Bad($"\"{cat.Name}\" is a {cat.Locale} category; the article is in {a.Locale}.");
                a.CategoryId = cat.CategoryId;
            }
        }

        if (req.Description != null)
        {
            var desc = req.Description.Trim();
            if (desc.Length > 300) return Bad("Description is 300 characters at most.");
            a.Description = desc.Length == 0 ? null : desc;
        }
        // On create a missing body becomes an empty string; on update a missing body leaves the
        // stored text alone.
        if (isNew || req.Body != null)
        {
            // Stored exactly as typed — Markdown is data, never executable (spec 20.9.9).
            var body = req.Body ?? "";
            if (body.Length > 200000) return Bad("Article body must be 200000 characters or fewer.");
            a.Body = body;
        }
        if (isNew || req.Status != null)
        {
            // New articles without a status start as drafts.
            var status = req.Status ?? "draft";
            if (!HelpCenterRules.IsValidStatus(status)) return Bad("Status must be draft, published or archived.");
            // First publication sets the time; later arrangement never changes it (spec 20.8.8).
            if (status == "published" && !a.PublishedAt.HasValue) a.PublishedAt = DateTime.UtcNow;
            // Archiving or unpublishing keeps PublishedAt, so a republished article still shows
            // its first publication time.
            a.Status = status;
        }
        // Clamped to the same range as category positions.
        if (req.Position.HasValue) a.Position = Math.Clamp(req.Position.Value, -100000, 100000);
        return null;
    }

    /// <summary>
    /// The body is null unless includeBody is true, which only the single-article and write
    /// responses ask for.
    /// </summary>
    private static object ArticleDto(HelpCenterArticle a, bool includeBody = false) => new
    {
        articleId = a.ArticleId,
        portalId = a.PortalId,
        categoryId = a.CategoryId,
        locale = a.Locale,
        title = a.Title,
        slug = a.Slug,
        description = a.Description,
        body = includeBody ? a.Body : null,
        status = a.Status,
        author = a.Author,
        position = a.Position,
        views = a.Views,
        helpfulYes = a.HelpfulYes,
        helpfulNo = a.HelpfulNo,
        translationGroupId = a.TranslationGroupId,
        publishedAt = a.PublishedAt,
        createdAt = a.CreatedAt,
        updatedAt = a.UpdatedAt,
    };

    /// <summary>
    /// Audit target in the form portal/locale/slug, for example "help/en/reset-password".
    /// </summary>
    private static string ArticleTarget(HelpCenterPortal p, HelpCenterArticle a) => $"{p.Slug}/{a.Locale}/{a.Slug}";

    /// <summary>
    /// Every status other than published or archived, draft included, maps to "unpublish".
    /// </summary>
    private static string StatusVerb(string status) => status switch
    {
        "published" => "publish",
        "archived" => "archive",
        _ => "unpublish",
    };

    // ---- Import --------------------------------------------------------------------

    /// <summary>Turns the server's knowledge-base folder (B8 p.13) into draft articles in the
    /// portal's default locale — the day-one content, so the help center is not empty. Each
    /// article is added once: a file whose slug is already taken in the same locale is skipped, so
    /// running it twice is safe and never overwrites work an editor has done since.</summary>
    [HttpPost("portals/{id:int}/import-kb")]
    public async Task<IActionResult> ImportKb(int id, CancellationToken ct)
    {
        var portal = await _repo.GetPortalAsync(id, ct);
        if (portal == null) return NotFound();
        // The knowledge-base folder lives under App_Data/kb in the content root; if it is missing,
        // nothing is imported and the audit still records zero.
        var folder = Path.Combine(_env.ContentRootPath, "App_Data", "kb");
        var imported = new List<string>();
        var skipped = new List<object>();
        if (Directory.Exists(folder))
        {
            // Files are enumerated in case-insensitive name order and only the first
            // MaxImportFiles are taken, so the same files are picked on every run.
            foreach (var path in Directory.EnumerateFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Take(MaxImportFiles))
            {
                var name = Path.GetFileName(path);
                // Names failing KbFile.IsValidName are passed over silently and do not appear in
                // the skipped list.
                if (!KbFile.IsValidName(name)) continue;
                var raw = await System.IO.File.ReadAllTextAsync(path, ct);
                // Reading happens before the size check, and a file longer than an article body
                // may be is reported as "too long".
                if (raw.Length > 200000) { skipped.Add(new { file = name, reason = "too long" }); continue; }

                // KbImport.Split turns the raw text into a title and body, with the file name
                // without extension passed in.
                var (title, body) = KbImport.Split(raw, Path.GetFileNameWithoutExtension(name));
                // The slug comes from the file name first, then the title, then a random
                // "article-" suffix; a random slug never matches a later run, so that file would
                // be imported again.
                var slug = HelpCenterRules.Slugify(Path.GetFileNameWithoutExtension(name), 120)
                           ?? HelpCenterRules.Slugify(title, 120)
                           ?? "article-" + Guid.NewGuid().ToString("N")[..8];
                // A taken slug in the default locale counts as already imported, leaving any
                // edited article untouched.
                if (await _repo.ArticleSlugTakenAsync(id, portal.DefaultLocale, slug, null, ct))
                {
                    skipped.Add(new { file = name, reason = "already imported" });
                    continue;
                }
                // Imported articles are always drafts in the portal's default locale, authored by
                // the caller.
                await _repo.AddArticleAsync(new HelpCenterArticle
                {
                    PortalId = id, Locale = portal.DefaultLocale, Title = title, Slug = slug, Body = body,
                    Status = "draft", Author = User.FindFirstValue(ClaimTypes.NameIdentifier),
                    CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
                }, ct);
                imported.Add(name);
            }
        }
        // Portal state is signalled only when at least one article was added.
        if (imported.Count > 0) _state.NotifyChanged();
        await _audit.RecordAsync(HttpContext, "helpcenter.import-kb", portal.Slug, $"{imported.Count} imported, {skipped.Count} skipped", ct);
        return Ok(new { imported = imported.Count, files = imported, skipped });
    }

    // ---- Settings ------------------------------------------------------------------

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings(CancellationToken ct)
    {
        var setting = await _settings.LoadSettingAsync("HelpCenter.WidgetPortalId", ct);
        // A missing, non-numeric, zero or negative value is reported as null, meaning the widget
        // search is off.
        return Ok(new { widgetPortalId = int.TryParse(setting, out var id) && id > 0 ? id : (int?)null });
    }

    /// <summary>Sets which portal the public widget's search uses (spec 20.8.11 — chosen in
    /// opening settings, never guessed). 0 switches the search off; otherwise the portal must
    /// exist.</summary>
    [HttpPut("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] SettingsRequest? req, CancellationToken ct)
    {
        if (req == null) return Bad("Request body is required.");
        // A missing id counts as 0; negative ids also turn the search off, since only values above
        // 0 are stored.
        var id = req.WidgetPortalId ?? 0;
        // The portal must exist only when an id above 0 is chosen.
        if (id > 0 && await _repo.GetPortalAsync(id, ct) == null) return Bad("That portal does not exist.");
        // Off is stored as an empty string, which GetSettings reads back as null.
        await _settings.SaveSettingAsync("HelpCenter.WidgetPortalId", id > 0 ? id.ToString() : "", ct);
        await _audit.RecordAsync(HttpContext, "helpcenter.settings", id > 0 ? $"widget portal {id}" : "widget search off", null, ct);
        // The response echoes the stored choice in the same shape GetSettings returns.
        return Ok(new { widgetPortalId = id > 0 ? id : (int?)null });
    }

    // ---- Request models ------------------------------------------------------------

    /// <summary>Every field is nullable so the dashboard can send just what it changed, leaving
    /// the rest as they are (spec 20.8.8 — editing an article's status must not wipe its title).
    /// Presence is checked with != null / HasValue, never with default(T).</summary>
    public sealed class PortalRequest
    {
        public string? Name { get; set; }
        public string? Slug { get; set; }
        public string? CustomDomain { get; set; }
        public string? LogoText { get; set; }
        public string? BrandColor { get; set; }
        public string? HeaderText { get; set; }
        public string? HomepageUrl { get; set; }
        public List<LinkRequest>? Links { get; set; }
        public string? DefaultLocale { get; set; }
        public string? Locales { get; set; }
        public bool? Published { get; set; }
    }

    /// <summary>
    /// One header link; null label or URL is treated as empty and rejected by ApplyPortalAsync.
    /// </summary>
    public sealed class LinkRequest
    {
        public string? Label { get; set; }
        public string? Url { get; set; }
    }

    /// <summary>
    /// Locale is read only when a category is created; on update it may only repeat the current
    /// locale.
    /// </summary>
    public sealed class CategoryRequest
    {
        public string? Name { get; set; }
        public string? Slug { get; set; }
        public string? Locale { get; set; }
        public string? Description { get; set; }
        public string? Icon { get; set; }
        public string? Color { get; set; }
        public int? Position { get; set; }
    }

    /// <summary>
    /// CategoryId 0 means no category and ClearCategory true clears it outright; TranslationOf is
    /// read only by CreateArticle to join a translation group.
    /// </summary>
    public sealed class ArticleRequest
    {
        public string? Title { get; set; }
        public string? Slug { get; set; }
        public string? Locale { get; set; }
        public int? CategoryId { get; set; }
        public bool? ClearCategory { get; set; }
        public string? Description { get; set; }
        public string? Body { get; set; }
        public string? Status { get; set; }
        public int? Position { get; set; }
        public int? TranslationOf { get; set; }
    }

    /// <summary>Action is "publish", "archive", "draft" or "move"; CategoryId is required for move,
    /// and 0 means no category.</summary>
    public sealed class BulkRequest
    {
        public List<int>? Ids { get; set; }
        public string? Action { get; set; }
        public int? CategoryId { get; set; }
    }

    /// <summary>
    /// WidgetPortalId null, 0 or negative switches the widget search off; a positive id must name
    /// an existing portal.
    /// </summary>
    public sealed class SettingsRequest { public int? WidgetPortalId { get; set; } }
}
