/*
 * Blazor page at /plan, restricted to authenticated Admin-role users, that loads plan information
 * from PlanService when initialized and stores an error message if nothing is returned.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Pages;

[Authorize]
[Authorize(Roles = "Admin")]
[Route("/plan")]
public partial class Plan : ComponentBase
{
    [Inject] private PlanService Plans { get; set; } = null!;

    private PlanInfo? _plan;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        _plan = await Plans.GetAsync(true);

        // Only a null result sets _error, so _error stays null whenever a plan loads.
        if (_plan == null)
        {
            _error = "Could not load the plan from the server.";
        }
    }
}
