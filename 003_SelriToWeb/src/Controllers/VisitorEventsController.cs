using SelriTo.Core.Commerce;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// A contact's browsing trail over their window: the recent timeline plus the cart the
/// tracked events imply — served to the panel, scoped by contact.
/// </summary>
[ApiController, Authorize]
public class VisitorEventsController : ControllerBase
{
    /// <summary>
    /// MaxTimeline caps the timeline entries and MaxProducts caps the distinct viewed products in
    /// one response.
    /// </summary>
    public const int MaxTimeline = 30, MaxProducts = 8;

    private readonly IVisitorEventRepository _events;
    private readonly IContactRepository _contacts;
    private readonly ContactService _contactService;
    public VisitorEventsController(IVisitorEventRepository events, IContactRepository contacts, ContactService contactService)
    { _events = events; _contacts = contacts; _contactService = contactService; }

    [HttpGet("api/v1/contacts/{contactId:int}/events")]
    public async Task<IActionResult> ForContact(int contactId, CancellationToken ct)
    {
        var contact = await _contacts.GetAsync(contactId, ct);
        if (contact is null) return NotFound();
        // The contact is looked up before the permission check, so an id with no contact returns
        // 404 even to a caller who could not view it.
        if (!await _contactService.CanViewAsync(User, contactId, ct)) return Forbid();

        // Erased contact: nothing to show.
        if (contact.ErasedAt.HasValue)
            return Ok(new { timeline = Array.Empty<object>(), cart = (object?)null, products = Array.Empty<object>() });

        // Loads at most 300 rows from within the CommerceService.History window; the cart and
        // product list are built only from those, so older activity never counts.
        var rows = await _events.GetForContactAsync(contactId, DateTime.UtcNow - CommerceService.History, 300, ct);
        // Parse each row once; the timeline shows the same product_* labels as the tracked
        // trail, and the cart derives from the parsed stream.
        var parsed = rows.Select(r => (Row: r, Tracked: TrackedEvent.Parse(r.Name, r.PropertiesJson, r.OccurredAt))).ToList();
        // The cart is derived from the whole parsed stream, not just the timeline's first
        // MaxTimeline rows; it may be null, and then the response carries a null cart.
        var cart = CartState.From(parsed.Select(t => t.Tracked));

        // Recently viewed distinct products — the first view per product in the stream wins.
        var products = parsed
            .Where(t => t.Tracked.Name == "product_viewed" && (t.Tracked.ProductName ?? t.Tracked.ProductId) is not null)
            .GroupBy(t => t.Tracked.ProductId ?? t.Tracked.ProductName!)
            .Select(g => g.First().Tracked)
            .Take(MaxProducts)
            .Select(e => new
            {
                id = e.ProductId,
                name = e.ProductName ?? e.ProductId!,
                price = TrackedEvent.Money(e.Price, e.Currency),
                url = e.Url,
                // Only HTTPS thumbnails are passed through.
                image = e.Image is { } img && img.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? img : null,
            });

        // Row times are marked as UTC with DateTime.SpecifyKind so they serialize with a UTC
        // designator; the value itself is not converted.
        return Ok(new
        {
            timeline = parsed.Take(MaxTimeline).Select(t => new
            {
                name = t.Row.Name,
                summary = t.Tracked.Describe(),
                at = DateTime.SpecifyKind(t.Row.OccurredAt, DateTimeKind.Utc),
                url = t.Row.PageUrl,
            }),
            cart = cart is null ? null : new
            {
                open = cart.Open,
                itemCount = cart.ItemCount,
                total = TrackedEvent.Money(cart.Total, cart.Currency),
                updatedAt = DateTime.SpecifyKind(cart.UpdatedAt, DateTimeKind.Utc),
            },
            products,
        });
    }
}
