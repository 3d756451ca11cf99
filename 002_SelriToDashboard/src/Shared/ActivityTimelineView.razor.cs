using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Shared;

/// <summary>
/// Activity timeline for a contact or a company, newest first. It renders on
/// both detail pages, so the two stay identical.
///
/// It owns its own data: the parent tells it the key and whether it is a
/// contact or a company. Anything else would mean the page fetching a list it
/// only passes along.
///
/// The page is read when it opens and again when the filter changes.
/// </summary>
public partial class ActivityTimelineView
{
    /// <summary>A contact's key. Set this for the contact timeline.</summary>
    [Parameter] public int? ContactId { get; set; }

    /// <summary>A company's key. Set this for the company timeline.</summary>
    [Parameter] public int? CompanyId { get; set; }

    [Inject] private CompaniesApi Companies { get; set; } = default!;

    private List<TimelineEntry>? _items;
    private string? _next;
    private string? _error;
    private bool _loadingMore;
    private string _type = "";

    // Loaded against this key, so a changed key reloads and an unchanged one does not.
    private int? _loadedFor;

    // Two pickers on one page would otherwise share an id.
    private string HeadingId =>
        "timeline-heading-" + (CompanyId is not null ? "company" : "contact");

    private string FilterId =>
        "timeline-filter-" + (CompanyId is not null ? "company" : "contact");

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Parameters are set again whenever the parent re-renders; reload only
        // when the key actually changes.
        var key = CompanyId ?? -ContactId ?? 0;
        // The sign keeps a contact and a company with the same number apart: contact 7 becomes -7,
        // company 7 stays 7. With neither set the key is 0.
        if (_loadedFor == key) return;
        _loadedFor = key;

        await ReloadAsync();
    }

    private Task<TimelinePageInfo> FetchAsync(string? before)
    {
        if (CompanyId is { } companyId)
            return Companies.GetCompanyTimelineAsync(companyId, _type, before);

        // Only reached when CompanyId is null; a missing ContactId asks for contact 0.
        return Companies.GetContactTimelineAsync(ContactId.GetValueOrDefault(), _type, before);
    }

    private async Task ReloadAsync()
    {
        _error = null;
        // Clearing the list first shows "Loading activity..." in place of the old filter's rows,
        // and it also makes MoreAsync refuse to append while this read runs.
        _items = null;

        try
        {
            var page = await FetchAsync(null);
            _items = page.Items;
            _next = page.NextBefore;
        }
        catch (Exception e)
        {
            // Say it broke. "Nothing to show" would be a lie.
            _error = e.Message;
        }
    }

    private async Task MoreAsync()
    {
        // With no cursor there is nothing older; with no list a reload is in flight, and appending
        // to it would mix two filters.
        if (_next is null || _items is null) return;

        _loadingMore = true;
        try
        {
            var page = await FetchAsync(_next);
            // Each page continues from the cursor the previous one returned, so older entries are
            // appended after the rows already shown.
            _items.AddRange(page.Items);
            _next = page.NextBefore;
        }
        catch (Exception e)
        {
            // The rows already loaded stay in the list, but the view switches to the error, since
            // the error check comes before the list check.
            _error = e.Message;
        }
        finally
        {
            _loadingMore = false;
        }
    }

    // A fixed colour per kind.
    private static string Dot(string kind) => kind switch
    {
        "conversation_started" => "#2563eb", // blue
        "conversation_resolved" => "#16a34a", // green
        "rating" or "survey" => "#d97706", // amber
        "note" => "#ca8a04", // yellow
        "shop_event" => "#7c3aed", // violet
        "campaign" => "#db2777", // pink
        _ => "#64748b" // slate: a change or an import
    };
}
