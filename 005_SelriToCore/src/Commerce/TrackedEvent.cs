using System.Globalization;
using System.Text.Json;

namespace SelriTo.Core.Commerce;

/// <summary>One line of a cart as a tracked event carries it.</summary>
public sealed record CartItem(string? Id, string? Name, decimal? Price, int Quantity);

/// <summary>
/// A stored shop event read back into its meaning: product_viewed, cart_updated,
/// checkout_started, order_completed, or any other name the shop sends. Unknown or malformed
/// properties read as absent.
/// </summary>
public sealed record TrackedEvent
{
    public string Name { get; init; } = "";
    public DateTime OccurredAt { get; init; }
    public string? ProductId { get; init; }
    public string? ProductName { get; init; }
    public string? Category { get; init; }
    public decimal? Price { get; init; }
    public string? Currency { get; init; }
    public string? Url { get; init; }
    public string? Image { get; init; }
    public decimal? Total { get; init; }
    public string? OrderId { get; init; }
    /// <summary>The cart lines; null when the event carried none.</summary>
    public IReadOnlyList<CartItem>? Items { get; init; }
    /// <summary>The item count the event states, or the sum of its lines' quantities.</summary>
    public int? ItemCount { get; init; }

    public static TrackedEvent Parse(string name, string? propertiesJson, DateTime occurredAt)
    {
        var e = new TrackedEvent { Name = name, OccurredAt = occurredAt };
        if (string.IsNullOrWhiteSpace(propertiesJson)) return e;
        try
        {
            using var doc = JsonDocument.Parse(propertiesJson);
            var p = doc.RootElement;
            if (p.ValueKind != JsonValueKind.Object) return e;
            List<CartItem>? items = null;
            if (p.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array)
                items = list.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object)
                    .Select(i => new CartItem(Str(i, "id", "productId", "sku"), Str(i, "name", "title"), Num(i, "price"),
                        (int)Math.Clamp(Num(i, "quantity", "qty") ?? 1, 0, 10_000)))
                    .ToList();
            var currency = Str(p, "currency")?.ToUpperInvariant();
            return e with
            {
                ProductId = Str(p, "id", "productId", "product_id", "sku"),
                ProductName = Str(p, "name", "productName", "title"),
                Category = Str(p, "category"),
                Price = Num(p, "price"),
                Currency = currency is { Length: 3 } && currency.All(char.IsAsciiLetter) ? currency : null,
                Url = Str(p, "url"),
                Image = Str(p, "image"),
                Total = Num(p, "total", "value") ?? (items is { Count: > 0 } && items.All(i => i.Price is not null)
                    ? items.Sum(i => i.Price!.Value * i.Quantity) : null),
                OrderId = Str(p, "orderId", "order_id"),
                Items = items,
                ItemCount = Num(p, "itemCount", "count") is { } count ? (int)Math.Clamp(count, 0, 100_000) : items?.Sum(i => i.Quantity),
            };
        }
        catch (JsonException) { return e; }
    }

    /// <summary>One line for a person reading the trail.</summary>
    public string Describe()
    {
        var total = Money(Total, Currency) is { } t ? $" ({t})" : "";
        return Name switch
        {
            "product_viewed" => $"Viewed {ProductName ?? ProductId ?? "a product"}" + (Money(Price, Currency) is { } m ? $" ({m})" : ""),
            "cart_updated" => ItemCount is 0 ? "Emptied the cart"
                : ItemCount is { } n ? $"Cart: {n} item{(n == 1 ? "" : "s")}{total}" : $"Updated the cart{total}",
            "checkout_started" => $"Started checkout{total}",
            "order_completed" => $"Completed order{(OrderId is null ? "" : " " + OrderId)}{total}",
            _ => Name.Length == 0 ? "Event" : char.ToUpperInvariant(Name[0]) + Name[1..].Replace('_', ' '),
        };
    }

    /// <summary>An amount for display, with its currency code when known; null without an amount.</summary>
    public static string? Money(decimal? amount, string? currency)
    {
        if (amount is not { } a) return null;
        var text = a.ToString("0.00", CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(currency) ? text : $"{currency} {text}";
    }

    private static string? Str(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v))
            {
                var s = v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString(),
                    JsonValueKind.Number => v.GetRawText(),
                    _ => null,
                };
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim().Length <= 500 ? s.Trim() : s.Trim()[..500];
            }
        return null;
    }

    private static decimal? Num(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
                if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var parsed)) return parsed;
            }
        return null;
    }
}

/// <summary>The cart a stream of tracked events implies.</summary>
public sealed record CartState
{
    /// <summary>True while the cart holds items and no order closed it.</summary>
    public bool Open { get; init; }
    public int ItemCount { get; init; }
    public decimal? Total { get; init; }
    public string? Currency { get; init; }
    /// <summary>The time of the last cart activity.</summary>
    public DateTime UpdatedAt { get; init; }
    /// <summary>When checkout began since the cart last changed, if it did.</summary>
    public DateTime? CheckoutStartedAt { get; init; }

    /// <summary>The cart after the events in time order (any input order); null when no event touched a cart.</summary>
    public static CartState? From(IEnumerable<TrackedEvent> events)
    {
        CartState? cart = null;
        foreach (var e in events.OrderBy(e => e.OccurredAt))
        {
            switch (e.Name)
            {
                case "cart_updated":
                    var count = e.ItemCount ?? cart?.ItemCount ?? 0;
                    cart = new CartState
                    {
                        Open = count > 0, ItemCount = count, Total = count == 0 ? 0 : e.Total ?? cart?.Total,
                        Currency = e.Currency ?? cart?.Currency, UpdatedAt = e.OccurredAt,
                    };
                    break;
                case "checkout_started":
                    cart = new CartState
                    {
                        Open = true, ItemCount = e.ItemCount ?? cart?.ItemCount ?? 0, Total = e.Total ?? cart?.Total,
                        Currency = e.Currency ?? cart?.Currency, UpdatedAt = e.OccurredAt, CheckoutStartedAt = e.OccurredAt,
                    };
                    break;
                case "order_completed":
                    cart = new CartState
                    {
                        Open = false, ItemCount = e.ItemCount ?? cart?.ItemCount ?? 0, Total = e.Total ?? cart?.Total,
                        Currency = e.Currency ?? cart?.Currency, UpdatedAt = e.OccurredAt,
                    };
                    break;
            }
        }
        return cart;
    }
}
