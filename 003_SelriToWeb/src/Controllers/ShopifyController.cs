/*
 * Serves the Shopify connection settings to admins, plus a product search and a contact order
 * lookup for agents. Every endpoint starts from LoadAsync, which reads the stored config and
 * unprotects the saved token, then normalises the shop domain before calling ShopifyApi. Saving
 * writes the protected token and the serialized config as two separate setting rows, then empties
 * the order cache. Products and Orders are both gated by the ShopifyIntegration paid feature and
 * need a complete connection. They also share one rate limiter keyed by the caller's
 * NameIdentifier claim, though Orders spends a slot only on a cache miss.
 */
using System.Security.Claims;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Channels;
using SelriTo.Web.Integrations.Shopify;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers
{
    /// <summary>The Shopify connection settings, the storefront product picker, and an
    /// agent's read-only orders lookup. Orders and products are fetched from the store
    /// live and never stored.</summary>
    [ApiController]
    [Authorize]
    public class ShopifyController : ControllerBase
    {
        // Per agent, per minute.
        public const int LookupsPerMinute = 20;

        private readonly ISettingsRepository _settings;
        private readonly ChannelSecretProtector _protector;
        private readonly SelriTo.Core.Licensing.IFeatureGate _gate;
        private readonly ShopifyApi _api;
        private readonly ShopifyOrderCache _cache;
        private readonly ShopifyLookupLimiter _limiter;
        private readonly AuditLogService _audit;

        public ShopifyController(
            ISettingsRepository settings, ChannelSecretProtector protector,
            SelriTo.Core.Licensing.IFeatureGate gate, ShopifyApi api, ShopifyOrderCache cache,
            ShopifyLookupLimiter limiter, AuditLogService audit)
        {
            _settings = settings;
            _protector = protector;
            _gate = gate;
            _api = api;
            _cache = cache;
            _limiter = limiter;
            _audit = audit;
        }

        /// <summary>
        /// Each endpoint reloads the connection per request, so a saved change is seen by the next
        /// call without any restart.
        /// </summary>
        private Task<ShopifySettings.Loaded> LoadAsync(CancellationToken ct)
            => ShopifySettings.LoadAsync(_settings, _protector, ct);

        [HttpGet("api/v1/integrations/shopify/settings")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetSettings(CancellationToken ct)
        {
            // Only the enabled flag and domain are returned; the token itself is never sent back,
            // only whether one is set.
            var loaded = await LoadAsync(ct);
            return Ok(new
            {
                settings = new
                {
                    enabled = loaded.Settings.Enabled,
                    shopDomain = loaded.Settings.ShopDomain,
                },
                tokenSet = !string.IsNullOrEmpty(loaded.AccessToken),
                licensed = _gate.IsEnabled(Core.Licensing.PaidFeature.ShopifyIntegration),
                active = loaded.IsComplete && _gate.IsEnabled(Core.Licensing.PaidFeature.ShopifyIntegration),
            });
        }

        /// <summary>Saves the connection. The access token is written only when the form
        /// sends one, so editing the domain does not require retyping the token.</summary>
        [HttpPut("api/v1/integrations/shopify/settings")]
        [Authorize(Roles = "Admin")]
        [DenyAccessTokens]
        public async Task<IActionResult> SaveSettings([FromBody] SaveRequest request, CancellationToken ct)
        {
            if (request == null)
                return BadRequest(new { error = "Request body is required." });
            // The licence is checked only when switching on, so an unlicensed store can still be
            // switched off or edited while disabled.
            if (request.Enabled)
            {
                if (PaidFeatureResponse.Check(_gate, Core.Licensing.PaidFeature.ShopifyIntegration) is { } blocked)
                    return blocked;
            }

            // A blank domain stays null and is saved as such, so sending an empty address clears
            // the stored domain.
            string? domain = null;
            if (!string.IsNullOrWhiteSpace(request.ShopDomain))
            {
                domain = ShopifyRules.NormalizeShopDomain(request.ShopDomain);
                if (domain == null)
                    return BadRequest(new { error = "Use the store's myshopify.com address (like acme.myshopify.com), not its custom domain." });
            }
            // A null token gives a null length, and the lifted comparison is false, so an omitted
            // token passes this check.
            if (request.AccessToken?.Length > 500)
                return BadRequest(new { error = "The access token is too long." });

            // An empty token means "keep the one already saved" - the form never reads the
            // token back, so a blank field must not be mistaken for clearing it. Only an
            // explicit switch removes it.
            if (request.ClearAccessToken)
                await _settings.SaveSettingAsync("Shopify.AccessToken", "", ct);
            else if (!string.IsNullOrWhiteSpace(request.AccessToken))
                await _settings.SaveSettingAsync("Shopify.AccessToken",
                    _protector.Protect(request.AccessToken.Trim()), ct);

            var settings = new ShopifySettings
            {
                Enabled = request.Enabled,
                ShopDomain = domain,
            };
            // The token is read back from storage rather than taken from the request, so the
            // completeness check also covers a token kept from an earlier save.
            var token = _protector.Unprotect(
                await _settings.LoadSettingAsync("Shopify.AccessToken", ct));
            var saved = new ShopifySettings.Loaded(settings, token);
            // The token rows above are already written by this point; a refused enable leaves the
            // new token saved but does not save the config.
            if (settings.Enabled && !saved.IsComplete)
                return BadRequest(new { error = "To switch Shopify on, fill in the store address and an Admin API access token." });
            await _settings.SaveSettingAsync("Shopify.Config", settings.Serialize(), ct);

            // Cached order lookups were fetched under the old domain or token, so they are dropped
            // on every save.
            _cache.Clear();
            // The audit target falls back to "shopify" when no domain was given; the detail notes
            // a removed token.
            await _audit.RecordAsync(HttpContext, "shopify.settings", domain ?? "shopify",
                $"enabled={settings.Enabled}" + (request.ClearAccessToken ? ", token removed" : ""), ct);
            return Ok(new { saved = true, complete = saved.IsComplete });
        }

        /// <summary>Proves the token works, so a mistyped scope is found now rather than when
        /// an agent opens a conversation.</summary>
        [HttpPost("api/v1/integrations/shopify/test")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Test(CancellationToken ct)
        {
            var loaded = await LoadAsync(ct);
            // The saved domain is normalised again here, so a stored value that no longer passes
            // the rules is treated as missing.
            var domain = ShopifyRules.NormalizeShopDomain(loaded.Settings.ShopDomain);
            if (domain == null || string.IsNullOrEmpty(loaded.AccessToken))
                return BadRequest(new { error = "Save the store address and access token first." });
            // A failure comes back as a message in a 200 response with ok false, so the settings
            // page can show it.
            var (name, failure) = await _api.ShopAsync(domain, loaded.AccessToken, ct);
            return Ok(new { ok = failure == null, shop = name, message = failure });
        }

        /// <summary>For the integrations list: does this look usable, and currently switched
        /// on and licensed? Anyone may ask.</summary>
        [HttpGet("api/v1/integrations/shopify/status")]
        public async Task<IActionResult> Status(CancellationToken ct)
        {
            var loaded = await LoadAsync(ct);
            // configured needs only a token and a domain, while active also needs IsComplete and
            // the licence; a stored but disabled connection reports configured true and active
            // false.
            return Ok(new
            {
                configured = !string.IsNullOrEmpty(loaded.AccessToken) && loaded.Settings.ShopDomain != null,
                active = loaded.IsComplete && _gate.IsEnabled(Core.Licensing.PaidFeature.ShopifyIntegration),
            });
        }

        /// <summary>Products to paste into a reply. A search word, not a list of the whole
        /// catalogue: a word with no match yields nothing.</summary>
        [HttpGet("api/v1/integrations/shopify/products")]
        public async Task<IActionResult> Products([FromQuery] string? q, CancellationToken ct)
        {
            if (PaidFeatureResponse.Check(_gate, Core.Licensing.PaidFeature.ShopifyIntegration) is { } blocked)
                return blocked;
            // ProductQuery returns null for input it will not search with, which becomes a 400
            // before any settings load or limiter slot.
            var query = ShopifyApi.ProductQuery(q);
            if (query == null)
                return BadRequest(new { error = "Type a word of the product's name." });

            var loaded = await LoadAsync(ct);
            var domain = ShopifyRules.NormalizeShopDomain(loaded.Settings.ShopDomain);
            if (!loaded.IsComplete || domain == null)
                return Conflict(new { error = "Shopify is not connected. An administrator can connect it on the Integrations page." });

            // Callers without a NameIdentifier claim all share the "?" bucket in the limiter.
            var who = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "?";
            if (!_limiter.TryAcquire(who, DateTime.UtcNow))
            {
                // Retry-After is a fixed 60 seconds, matching the per-minute window of
                // LookupsPerMinute.
                Response.Headers.RetryAfter = "60";
                return StatusCode(429, new { error = "Too many Shopify lookups in the last minute; try again shortly." });
            }

            // The token is non-null here because IsComplete held above.
            var (products, failure) = await _api.SearchProductsAsync(domain, loaded.AccessToken!, query, ct);
            // A null list means the store call failed; its message is passed through as a 502.
            if (products == null)
                return StatusCode(502, new { error = failure });
            // The normalised domain is echoed so the client can build store links. The price keeps
            // the store's text and appends the currency: "19.99" with "EUR" gives "19.99 EUR", and
            // with no currency just "19.99".
            return Ok(new
            {
                shopDomain = domain,
                products = products.Select(p => new
                {
                    p.Id,
                    p.Title,
                    p.ImageUrl,
                    url = p.Url,
                    // Prices come back as text from the store, so they are shown as given,
                    // followed by the currency code.
                    price = p.Price == null ? null : $"{p.Price}{(string.IsNullOrEmpty(p.Currency) ? "" : " " + p.Currency)}",
                }),
            });
        }

        /// <summary>An agent's read-only lookup of a contact's store orders, matched by e-mail
        /// or phone. The caller must be allowed to view the contact.</summary>
        [HttpGet("api/v1/contacts/{contactId:int}/shopify-orders")]
        public async Task<IActionResult> Orders(int contactId,
            [FromServices] IContactRepository contacts, [FromServices] Services.ContactService contactService,
            CancellationToken ct)
        {
            if (PaidFeatureResponse.Check(_gate, Core.Licensing.PaidFeature.ShopifyIntegration) is { } blocked)
                return blocked;
            // Existence is checked before permission, so an unknown id gives 404 even to a caller
            // who could not view it.
            var contact = await contacts.GetAsync(contactId, ct);
            if (contact == null)
                return NotFound();
            if (!await contactService.CanViewAsync(User, contactId, ct))
                return Forbid();

            var loaded = await LoadAsync(ct);
            var domain = ShopifyRules.NormalizeShopDomain(loaded.Settings.ShopDomain);
            if (!loaded.IsComplete || domain == null)
                return Conflict(new { error = "Shopify is not connected. An administrator can connect it on the Integrations page." });

            // An erased contact, or one with neither an e-mail nor a usable phone number, is not looked up.
            if (contact.ErasedAt != null || (string.IsNullOrWhiteSpace(contact.Email)
                && ShopifyRules.NormalizePhone(contact.Phone) == null))
                return Ok(new { shopDomain = domain, matchedBy = (string?)null, cached = false,
                                notIdentified = true, orders = Array.Empty<object>() });

            // One timestamp is used for the cache read, the limiter and the cache write, so all
            // three agree on the same moment.
            var now = DateTime.UtcNow;
            // The cache is keyed by domain and contact, so a lookup made for one store is never
            // served for another.
            var cached = _cache.Get(domain, contactId, now);
            var lookup = cached;
            // Only a cache miss spends a limiter slot and calls the store; a cached answer is
            // returned even when the caller is over the limit.
            if (lookup == null)
            {
                var who = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "?";
                if (!_limiter.TryAcquire(who, now))
                {
                    Response.Headers.RetryAfter = "60";
                    return StatusCode(429, new { error = "Too many Shopify lookups in the last minute; try again shortly." });
                }
                // Both e-mail and phone are passed; the result records which one matched in
                // MatchedBy.
                var (fresh, failure) = await _api.OrdersForAsync(
                    domain, loaded.AccessToken!, contact.Email, contact.Phone, ct);
                // A failed fetch is not cached, so the next request tries the store again.
                if (fresh == null)
                    return StatusCode(502, new { error = failure });
                _cache.Set(domain, contactId, fresh, now);
                lookup = fresh;
            }
            // cached reports whether this answer came from the cache rather than from a fresh
            // store call.
            return Ok(new
            {
                shopDomain = domain,
                matchedBy = lookup.MatchedBy,
                cached = cached != null,
                notIdentified = false,
                orders = lookup.Orders.Select(o =>
                {
                    // Summarise splits each order's items into a shown list and a more value, and
                    // both are passed to the client unchanged.
                    var (items, more) = ShopifyRules.Summarise(o.Items);
                    return new
                    {
                        o.Id,
                        order = o.Number,
                        placedAt = o.CreatedAt,
                        o.Total,
                        o.Currency,
                        paid = o.FinancialStatus,
                        delivery = o.FulfillmentStatus,
                        url = o.AdminUrl,
                        items = items.Select(i => new { name = i.Title, qty = i.Quantity }),
                        more,
                    };
                }),
            });
        }

        /// <summary>
        /// The body of SaveSettings; when a field is omitted, Enabled and ClearAccessToken are
        /// false and the strings are null.
        /// </summary>
        public sealed class SaveRequest
        {
            public bool Enabled { get; set; }
            public string? ShopDomain { get; set; }
            public string? AccessToken { get; set; }
            /// <summary>
            /// When true it wins over any AccessToken sent in the same request, since the clear
            /// branch is taken first.
            /// </summary>
            public bool ClearAccessToken { get; set; }
        }
    }
}
