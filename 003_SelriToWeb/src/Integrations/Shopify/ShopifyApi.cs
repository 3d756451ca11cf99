using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SelriTo.Web.Channels;
using Microsoft.Extensions.Configuration;

namespace SelriTo.Web.Integrations.Shopify;

/// <summary>
/// Reads one store's products and orders through the Shopify Admin API with the app's
/// access token. An order lookup makes one request for the orders matching the
/// e-mail, and one search plus one request per profile for the orders matching the phone.
///
/// Orders are read with their line items.
/// </summary>
public sealed class ShopifyApi
{
    /// <summary>The name of the pooled HTTP client.</summary>
    public const string HttpClientName = "shopify";

    /// <summary>The Admin API version the app is built against.</summary>
    public const string ApiVersion = "2024-07";

    private readonly IHttpClientFactory _http;
    /// <summary>A test may point every request at one place; nulls and empties mean none.</summary>
    private readonly string? _baseOverride;

    public ShopifyApi(IHttpClientFactory http, IConfiguration config)
    {
        _http = http;
        var v = config["Shopify:ApiBaseUrl"];
        // An empty or missing setting keeps the real store domain; a trailing slash is trimmed so
        // the joined URL has no double slash.
        _baseOverride = string.IsNullOrEmpty(v) ? null : v.TrimEnd('/');
    }

    /// <summary>Where one store's Admin API lives.</summary>
    private string Url(string shopDomain, string pathAndQuery)
        => $"{_baseOverride ?? "https://" + shopDomain}/admin/api/{ApiVersion}/{pathAndQuery}";

    /// <summary>The most products one search returns.</summary>
    public const int MaxProducts = 10;

    /// <summary>The GraphQL product search, asking for at most ten products by relevance.</summary>
    private const string ProductSearchGraphQl =
        "query($q:String!){products(first:10,query:$q,sortKey:RELEVANCE){edges{node{id title handle onlineStoreUrl status"
        + " featuredImage{url}"
        + " priceRangeV2{minVariantPrice{amount currencyCode}}}}}}";

    /// <summary>The order fields the lookups ask for.</summary>
    private const string OrderFields = "id,name,created_at,total_price,currency,financial_status,fulfillment_status,line_items";

    /// <summary>
    /// The words the product search searches for, each one as a title prefix. At most five
    /// of them, each no longer than 40 characters; none at all when no word has a letter
    /// or digit in it.
    /// </summary>
    public static string? ProductQuery(string text)
    {
        // Every character that is not a letter or digit becomes a space, so punctuation and search
        // operators cannot reach the query; "red-shoe!" gives "title:red* title:shoe*".
        var words = new string((text ?? "").Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length <= 40)
            .Take(5)
            .ToList();
        // Null rather than an empty query, so the caller can skip the request.
        return words.Count == 0 ? null : string.Join(" ", words.Select(w => "title:" + w + "*"));
    }

    /// <summary>The title search of one store. <c>Error</c> is a short message meant for the operator;
    /// the call never throws over a bad answer.</summary>
    public async Task<(IReadOnlyList<ShopifyProduct>? Items, string? Error)> SearchProductsAsync(
        string shopDomain, string token, string query, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url(shopDomain, "graphql.json"));
        request.Headers.TryAddWithoutValidation("X-Shopify-Access-Token", token);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Content = new StringContent(
            JsonSerializer.Serialize(new { query = ProductSearchGraphQl, variables = new { q = query } }),
            Encoding.UTF8,
            "application/json");

        var (status, text, problem) = await ChannelHttp.SendAsync(_http.CreateClient(HttpClientName), request, ct);
        // No status means the request never got an answer; the problem text says why.
        if (status is not { } code) return (null, "Could not reach Shopify: " + problem);
        if (code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return (null, "Shopify refused the access token (product search needs the read_products scope).");
        if (code == HttpStatusCode.TooManyRequests)
            return (null, "Shopify is limiting requests right now; try again in a moment.");
        // Any other non-success code still becomes a message, not an exception.
        if ((int)code is < 200 or >= 300) return (null, $"Shopify answered HTTP {(int)code}.");
        return (ReadProducts(text!, shopDomain), null);
    }

    /// <summary>
    /// A GraphQL body into products: a title, a gid and a handle are enough; a price is optional (a
    /// product without one is still found). The link is the storefront page itself (<c>onlineStoreUrl</c>)
    /// when it is https; otherwise a product page on the shop's domain. An image that is not https is refused.
    /// </summary>
    public static IReadOnlyList<ShopifyProduct> ReadProducts(string body, string shopDomain)
    {
        var items = new List<ShopifyProduct>();
        if (!ChannelHttp.TryParse(body, out var doc)) return items;
        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("data", out var data)
                || !data.TryGetProperty("products", out var products)) return items;

            foreach (var edge in ChannelHttp.Arr(products, "edges"))
            {
                if (!edge.TryGetProperty("node", out var node) || node.ValueKind != JsonValueKind.Object) continue;
                var title = ChannelHttp.Str(node, "title");
                var handle = ChannelHttp.Str(node, "handle");
                var gid = ChannelHttp.Str(node, "id");
                if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(handle) || gid is null) continue;
                // Only active products are offered.
                var state = ChannelHttp.Str(node, "status");
                // A node with no status at all is kept; only a status other than ACTIVE drops it.
                if (state is not null && !string.Equals(state, "ACTIVE", StringComparison.OrdinalIgnoreCase)) continue;
                var id = gid.Contains('/') ? gid[(gid.LastIndexOf('/') + 1)..] : gid;

                var link = ChannelHttp.Str(node, "onlineStoreUrl");
                // A storefront link counts only when it is absolute and https; anything else falls
                // back to a page built from the escaped handle.
                string url = link is not null && Uri.TryCreate(link, UriKind.Absolute, out var u)
                                 && u.Scheme == Uri.UriSchemeHttps
                    ? link
                    : "https://" + shopDomain + "/products/" + Uri.EscapeDataString(handle);

                string? image = node.TryGetProperty("featuredImage", out var fi) && fi.ValueKind == JsonValueKind.Object
                    ? ChannelHttp.Str(fi, "url") : null;
                if (image is not null
                    && !image.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) image = null;

                string? amount = null, currency = null;
                if (node.TryGetProperty("priceRangeV2", out var pr) && pr.ValueKind == JsonValueKind.Object
                    && pr.TryGetProperty("minVariantPrice", out var mv) && mv.ValueKind == JsonValueKind.Object)
                {
                    amount = ChannelHttp.Str(mv, "amount");
                    currency = ChannelHttp.Str(mv, "currencyCode");
                    // "4.5" is the same price as "4.50": one shape before anyone parses it.
                    if (amount is not null && decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                        amount = n.ToString("0.00", CultureInfo.InvariantCulture);
                }

                // Titles are cut to 120 characters.
                items.Add(new ShopifyProduct(id, title.Length > 120 ? title[..120] : title, amount, currency, image, url));
                // Stops at MaxProducts even if the answer holds more.
                if (items.Count >= MaxProducts) return items;
            }
        }
        return items;
    }

    /// <summary>One signed GET. Never throws over a bad HTTP code or an unreadable body.</summary>
    private async Task<Result> GetAsync(string shopDomain, string token, string pathAndQuery, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url(shopDomain, pathAndQuery));
        request.Headers.TryAddWithoutValidation("X-Shopify-Access-Token", token);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");

        var (status, text, problem) = await ChannelHttp.SendAsync(_http.CreateClient(HttpClientName), request, ct);
        // The body is empty here, so callers may read it whatever Ok says.
        if (status is not { } code) return new Result(false, "", "Could not reach Shopify: " + problem);
        if (code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return new Result(false, text!, "Shopify refused the access token (it needs the read_orders and read_customers scopes).");
        if (code == HttpStatusCode.NotFound)
            return new Result(false, text!, "Shopify has no such store, or the app is not installed on it.");
        if (code == HttpStatusCode.TooManyRequests)
            return new Result(false, text!, "Shopify is limiting requests right now; try again in a moment.");
        if ((int)code is < 200 or >= 300) return new Result(false, text!, $"Shopify answered HTTP {(int)code}.");
        return new Result(true, text!, null);
    }

    /// <summary>The store's own name (<c>shop.json</c>) with the saved token; the domain when the
    /// answer carries no name.</summary>
    public async Task<(string? Name, string? Error)> ShopAsync(string shopDomain, string token, CancellationToken ct)
    {
        var response = await GetAsync(shopDomain, token, "shop.json", ct);
        if (!response.Ok) return (null, response.Error);
        if (!ChannelHttp.TryParse(response.Body, out var doc))
            return (null, "Shopify answered with something that is not JSON.");
        // The document is disposed only after the name string has been read out of it.
        using (doc) return (ChannelHttp.Str(doc.RootElement, "shop", "name") ?? shopDomain, null);
    }

    /// <summary>The customer ids in a <c>search.json</c> body. A placeholder
    /// number a shop uses for many customers has many records, so the count is capped by the caller.</summary>
    public static IReadOnlyList<long> ReadCustomerIds(string body)
    {
        if (!ChannelHttp.TryParse(body, out var doc)) return Array.Empty<long>();
        using (doc)
            return ChannelHttp.Arr(doc.RootElement, "customers")
                .Select(c => c.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0L)
                .Where(v => v > 0).ToList();
    }

    /// <summary>An <c>orders.json</c> body into orders, newest first. An order whose creation date
    /// cannot be read is dropped.</summary>
    public static IReadOnlyList<ShopifyOrder> ReadOrders(string body, string shopDomain)
    {
        if (!ChannelHttp.TryParse(body, out var doc)) return Array.Empty<ShopifyOrder>();
        var found = new List<ShopifyOrder>();
        using (doc)
        {
            foreach (var o in ChannelHttp.Arr(doc.RootElement, "orders"))
            {
                if (!o.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt64(out var id)) continue;
                // The invariant culture keeps the parse independent of the server's locale.
                if (!DateTimeOffset.TryParse(ChannelHttp.Str(o, "created_at"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var created)) continue;

                // Each line item keeps its title and quantity.
                var items = ChannelHttp.Arr(o, "line_items").Select(li => new ShopifyOrderItem(
                        ChannelHttp.Str(li, "title") ?? "Item",
                        li.TryGetProperty("quantity", out var qEl) && qEl.ValueKind == JsonValueKind.Number ? qEl.GetInt32() : 1))
                    .ToList();

                found.Add(new ShopifyOrder(
                    id,
                    ChannelHttp.Str(o, "name") ?? "#" + id,
                    created,
                    ChannelHttp.Str(o, "total_price") ?? "0.00",
                    ChannelHttp.Str(o, "currency") ?? "",
                    ChannelHttp.Str(o, "financial_status") ?? "unknown",
                    ChannelHttp.Str(o, "fulfillment_status") ?? "unfulfilled",
                    items,
                    $"https://{shopDomain}/admin/orders/{id}"));
            }
        }
        // Sorting happens after parsing, so the order of the answer does not matter.
        return found.OrderByDescending(x => x.CreatedAt).ToList();
    }

    /// <summary>
    /// The orders belonging to the customer described by an e-mail and/or a phone number.
    ///
    /// The e-mail filters the orders directly; the phone goes through the customer
    /// profiles, because the <c>orders.json</c> filter has no phone parameter. Up to three
    /// profiles that carry the number are read, capped at five orders each.
    ///
    /// Answers even with nothing for either part, because nothing to find is a fact
    /// (the agent sees it) and an error is a problem.
    /// </summary>
    public async Task<(ShopifyLookup? Lookup, string? Error)> OrdersForAsync(
        string shopDomain, string token, string? email, string? phone, CancellationToken ct)
    {
        var byEmail = new List<ShopifyOrder>();
        if (!string.IsNullOrWhiteSpace(email))
        {
            var r = await GetAsync(shopDomain, token,
                $"orders.json?status=any&limit={ShopifyRules.MaxOrders}&fields={OrderFields}&email={Uri.EscapeDataString(email.Trim())}", ct);
            // Any failed request ends the whole lookup with its error, discarding what was already
            // found.
            if (!r.Ok) return (null, r.Error);
            byEmail.AddRange(ReadOrders(r.Body!, shopDomain));
        }

        var byPhone = new List<ShopifyOrder>();
        // NormalizePhone returns null for a phone that gives no usable number, and then no phone
        // search is made.
        var number = ShopifyRules.NormalizePhone(phone);
        if (number is not null)
        {
            var search = await GetAsync(shopDomain, token,
                $"customers/search.json?limit={ShopifyRules.MaxCustomers}&fields=id&query={Uri.EscapeDataString("phone:" + number)}", ct);
            if (!search.Ok) return (null, search.Error);
            // Take(3) holds even if the search returns more than its limit, bounding the requests
            // at one search plus three.
            foreach (var id in ReadCustomerIds(search.Body!).Take(3))
            {
                var orders = await GetAsync(shopDomain, token,
                    $"customers/{id}/orders.json?status=any&limit={ShopifyRules.MaxOrders}&fields={OrderFields}", ct);
                if (!orders.Ok) return (null, orders.Error);
                byPhone.AddRange(ReadOrders(orders.Body!, shopDomain));
            }
        }

        // Names the part that found something, not the parts that were asked; null when neither
        // found anything.
        var where = (byEmail.Count > 0, byPhone.Count > 0) switch
        {
            (true, true) => "email and phone",
            (true, false) => "email",
            (false, true) => "phone",
            _ => null,
        };
        // Both lists go together to a cap of five orders.
        var merged = ShopifyRules.Merge(byEmail, byPhone, 5);
        return (new ShopifyLookup(merged, where), null);
    }

    public sealed record Result(bool Ok, string Body, string? Error);
}

/// <summary>
/// The limit on one caller's lookups per minute.
/// </summary>
public sealed class ShopifyLookupLimiter
{
    private readonly int _perMinute;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Queue<DateTime>> _hits = new(StringComparer.Ordinal);

    public ShopifyLookupLimiter(int perMinute) => _perMinute = perMinute;

    /// <summary>Whether one more lookup may run now, counting it if it may.</summary>
    public bool TryAcquire(string who, DateTime now)
    {
        var hits = _hits.GetOrAdd(who, _ => new Queue<DateTime>());
        lock (hits)
        {
            while (hits.Count > 0 && hits.Peek() <= now.AddMinutes(-1)) hits.Dequeue();
            // A refused attempt is not recorded, so it does not lengthen the wait.
            if (hits.Count >= _perMinute) return false;
            hits.Enqueue(now);
        }
        // A long-running process meets many once-only conversations; each one's queue
        // empties by itself, but the dictionary gets cleared rather than grown forever.
        if (_hits.Count > 10_000) _hits.Clear();
        return true;
    }
}

/// <summary>
/// What one conversation last asked Shopify, kept for a while so that repeated
/// lookups are answered without asking again.
///
/// Keyed with the shop too: the same contact in another store is a different question.
/// </summary>
public sealed class ShopifyOrderCache
{
    private readonly TimeSpan _keep;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Shop, int ContactId), (DateTime Expires, ShopifyLookup Lookup)> _items = new();

    public ShopifyOrderCache(TimeSpan keep) => _keep = keep;

    public ShopifyLookup? Get(string shop, int contactId, DateTime now) =>
        _items.TryGetValue((shop, contactId), out var hit) && hit.Expires > now ? hit.Lookup : null;

    public void Set(string shop, int contactId, ShopifyLookup lookup, DateTime now)
    {
        // Once the dictionary is this large, a new entry pays for sweeping the
        // expired ones rather than letting it grow forever.
        if (_items.Count > 5_000)
            foreach (var entry in _items)
                if (entry.Value.Expires <= now) _items.TryRemove(entry.Key, out _);
        // A new answer replaces the old one and restarts its lifetime.
        _items[(shop, contactId)] = (now.Add(_keep), lookup);
    }

    /// <summary>On a connection change: an answer about the removed shop must not outlive it.</summary>
    public void Clear() => _items.Clear();
}
