/*
 * Shows a notice to admin users when the plan's seat info asks for it, comparing active agents
 * with licensed seats, and lets them dismiss it. On init the component subscribes to plan changes,
 * reads a saved dismissal stamp from browser localStorage for admins, then loads the plan.
 * Visibility requires that load, an admin user, ShowBanner set and Covered present, and a stamp
 * that differs from the current one. A dismissal therefore lasts only until either seat count
 * changes. Dismiss saves the stamp, and Dispose unsubscribes.
 */
namespace SelriTo.Dashboard.Layout;

using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

public class SeatUsageBanner : ComponentBase, IDisposable {
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = null!;
    [Inject] private PlanService Plan { get; set; } = null!;
    private const string DismissKey = "selrito.seatNotice.dismissed";
    private const string Scope = "b-qx2t1kqpps";
    /// <summary>
    /// The "Active/Covered" stamp last dismissed, or null if none was saved or localStorage could
    /// not be read.
    /// </summary>
    private string? _dismissedFor;
    private bool _loaded;

    private bool Visible {
        get {
            if (!_loaded || Auth.CurrentUser?.IsAdmin != true) {
                return false;
            }
            var seats = Plan.Current?.Seats;
            if (seats is not { ShowBanner: true, Covered: not null }) {
                return false;
            }
            // With 12 active and 10 covered the stamp is "12/10". A saved "12/10" hides the
            // notice, but at 13 active the stamp becomes "13/10" and the notice shows again.
            return _dismissedFor != Stamp(seats);
        }
    }

    private static string Stamp(SelriTo.Dashboard.Models.PlanSeatsInfo s) => $"{s.Active}/{s.Covered}";

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (!Visible) {
            return;
        }
        var seats = Plan.Current?.Seats;
        if (seats == null) {
            return;
        }
        // Sequence numbers are fixed constants so the renderer can diff this tree between renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "seat-usage-notice");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "data-testid", "seat-usage-banner");
        builder.AddAttribute(4, Scope);

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, Scope);
        builder.OpenElement(7, "strong");
        builder.AddAttribute(8, Scope);
        builder.AddContent(9, seats.Active);
        builder.AddContent(10, " agents were active in the last ");
        builder.AddContent(11, seats.WindowDays);
        builder.AddContent(12, " days; your licence covers ");
        builder.AddContent(13, seats.Covered);
        builder.AddContent(14, ".");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            Nobody is limited - SelriTo never caps agents. Seats are billed on trust, so please add\r\n            ");
        // Covered is non-null here because Visible checked it, so 12 active and 10 covered renders
        // 2.
        builder.AddContent(16, seats.Active - seats.Covered);
        builder.AddMarkupContent(17, " more to your subscription when convenient.\r\n            ");
        builder.AddMarkupContent(18, "<a href=\"plan\" " + Scope + ">Plan &amp; Licence</a>");
        builder.CloseElement();

        builder.AddMarkupContent(19, "\r\n        ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "btn btn-link btn-sm ms-auto p-0");
        builder.AddAttribute(23, "data-testid", "seat-usage-dismiss");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
        builder.AddAttribute(25, Scope);
        builder.AddContent(26, "Dismiss");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() {
        // The handler is subscribed before the admin check so the unsubscribe in Dispose always
        // has a matching subscription.
        Plan.Changed += OnChanged;
        if (Auth.CurrentUser?.IsAdmin != true) {
            return;
        }
        try {
            _dismissedFor = await JS.InvokeAsync<string?>("localStorage.getItem", DismissKey);
        }
        catch {
            // No JS localStorage reachable - fall back to showing the notice.
        }
        await Plan.GetAsync();
        // If GetAsync throws, _loaded stays false and the notice stays hidden.
        _loaded = true;
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task DismissAsync() {
        var seats = Plan.Current?.Seats;
        if (seats == null) {
            return;
        }
        // The in-memory stamp is set before saving, so the notice hides on the re-render after the
        // click even if saving fails.
        _dismissedFor = Stamp(seats);
        try {
            await JS.InvokeVoidAsync("localStorage.setItem", DismissKey, _dismissedFor);
        }
        catch {
            // Ignore - the banner simply reappears next page load.
        }
    }

    public void Dispose() => Plan.Changed -= OnChanged;
}
