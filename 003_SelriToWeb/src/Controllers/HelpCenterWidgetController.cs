using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.HelpCenter;
using SelriTo.Core.Interfaces;
using SelriTo.Web.HelpCenter;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers
{
    // The chat widget's KB endpoints: the host page embeds the widget in an iframe and can't touch
    // this host's helpCenter JS API (different origin), so it talks to the same REST surface — and
    // the same IHelpCenterRepository queries — as the public Help Center search. Deliberately NOT the
    // helpCenter API: a published-article search must not need an agent login. Only KB search/read
    // live here — auth-bearing conversation traffic stays on /socket.
    [ApiController, Route("api/v1/widget/articles"), AllowAnonymous, EnableCors("Widget")]
    public class HelpCenterWidgetController : ControllerBase
    {
        private const int MaxResults = 8;

        private readonly IHelpCenterRepository _repo;
        private readonly Core.Interfaces.ISettingsRepository _settings;
        private readonly HelpCenterState _state;

        public HelpCenterWidgetController(IHelpCenterRepository repo, Core.Interfaces.ISettingsRepository settings, HelpCenterState state)
            // Settings is passed through to _state.FindByIdAsync (same as HelpCenterController) — the portal
            // list / resolved id flow through HelpCenterState, not the controller.
        { _repo = repo; _settings = settings; _state = state; }

        /// <summary>
        /// Returns null unless the setting parses to a positive id and that portal is published, so
        /// an unset, garbage or unpublished choice turns the widget endpoints off.
        /// </summary>
        public static async Task<Core.Domain.HelpCenterPortal> WidgetPortalAsync(
            ISettingsRepository settings, HelpCenterState state, CancellationToken ct)
            => int.TryParse(await settings.LoadSettingAsync("HelpCenter.WidgetPortalId", ct), out var id)
               && id > 0
               && await state.FindByIdAsync(id, ct) is { Published: true } p ? p : null;

        // GET /api/v1/widget/articles?q=&locale=[&suggest=1] — the public Help Center search in
        // miniature. Response carries the portal name, locale, base path and result rows (title,
        // excerpt, url) only — never portal_id/article_id or other internal fields (privacy rule).
        [HttpGet]
        public async Task<IActionResult> Search([FromQuery] string? q, [FromQuery] string? locale,
            CancellationToken ct, [FromQuery] bool suggest = false)
        {
            // Results depend on portal settings and publish state that can change at any time, so
            // responses are never cached.
            Response.Headers.CacheControl = "no-store";
            // Pin sniffing off so the JSON can't be reinterpreted as HTML in a browser.
            Response.Headers.XContentTypeOptions = "nosniff";

            var portal = await WidgetPortalAsync(_settings, _state, ct);
            if (portal == null) return NotFound(new { error = "Article search is not enabled." });
            var locales = HelpCenterRules.ParseLocales(portal.Locales, portal.DefaultLocale);
            // The requested locale is only used if the portal allows it; anything else resolves to
            // the portal's default, which also keeps basePath within known locales.
            var resolved = HelpCenterRules.ResolveLocale(locale, locales, portal.DefaultLocale);
            var raw = q ?? "";
            // Query text is capped at 200 chars before it reaches term extraction or the
            // repository.
            var text = raw.Length > 200 ? raw.Substring(0, 200) : raw;
            var basePath = $"/hc/{portal.Slug}/{resolved}";
            // A query with no usable search terms (empty, null, or only stop-words/punctuation)
            // returns the popular list instead of an empty result.
            if (HelpCenterRules.SearchTerms(text).Count == 0)
            {
                var popular = await _repo.GetPopularAsync(portal.PortalId, resolved, MaxResults, ct);
                return Ok(new { name = portal.Name, locale = resolved, basePath,
                    results = popular.Select(a => (object)new { title = a.Title, excerpt = a.Description ?? "",
                        url = $"{basePath}/articles/{a.Slug}" }).ToList() });
            }
            // Suggest mode returns at most 3 hits for type-ahead; a full search returns up to
            // MaxResults (8).
            var hits = suggest
                ? await HelpCenterSearch.SuggestAsync(_repo, portal.PortalId, resolved, text, 3, ct)
                : await HelpCenterSearch.RunAsync(_repo, portal.PortalId, resolved, text, MaxResults, ct);
            return Ok(new { name = portal.Name, locale = resolved, basePath,
                results = hits.Select(h => (object)new { title = h.Article.Title, excerpt = h.Excerpt,
                    url = $"{basePath}/articles/{h.Article.Slug}" }).ToList() });
        }

        // GET /api/v1/widget/articles/{slug}?locale= — the chosen article, sanitized markdown. The
        // widget renders `html` straight into its shadow root, so same sanitize-at-render + per-portal
        // locale allow-list rules as the public action as it leaves the trust boundary.
        [HttpGet("{slug}")]
        public async Task<IActionResult> Read(string slug, [FromQuery] string? locale,
            [FromServices] Web.HelpCenter.HelpCenterViewCounter views, CancellationToken ct)
        {
            Response.Headers.CacheControl = "no-store";
            Response.Headers.XContentTypeOptions = "nosniff";

            var portal = await WidgetPortalAsync(_settings, _state, ct);
            if (portal == null) return NotFound(new { error = "Article search is not enabled." });
            var locales = HelpCenterRules.ParseLocales(portal.Locales, portal.DefaultLocale);
            var resolved = HelpCenterRules.ResolveLocale(locale, locales, portal.DefaultLocale);
            // Slugs failing the format/length check (120) never reach the repository and get the
            // same 404 as a missing article.
            var article = HelpCenterRules.IsValidSlug(slug, 120)
                ? await _repo.GetPublishedArticleAsync(portal.PortalId, resolved, slug, ct)
                : null;
            if (article == null) return NotFound(new { error = "No such article." });
            // Views are recorded only after the article is confirmed published in this portal and
            // locale.
            views.Record(article.ArticleId, HttpContext);

            return Ok(new
            {
                title = article.Title, description = article.Description ?? "",
                html = HelpCenterMarkdown.ToHtml(article.Body),
                url = $"/hc/{portal.Slug}/{resolved}/articles/{article.Slug}",
                updatedAt = article.UpdatedAt,
            });
        }
    }
}
