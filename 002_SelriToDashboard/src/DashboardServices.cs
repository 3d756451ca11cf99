/*
 * Registers the dashboard's sign-in, authorization and API services as scoped services in one
 * call, and the host adds the HttpClient itself.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Dashboard.Services;

namespace SelriTo.Dashboard;

public static class DashboardServices
{
    /// <summary>The dashboard's services, all but the HttpClient the host adds for its own address.</summary>
    public static IServiceCollection AddDashboardServices(this IServiceCollection services)
    {
        services.AddScoped<AccountGate>();
        services.AddScoped<JwtAuthStateProvider>();
        // The factory hands back the scope's JwtAuthStateProvider, so anything asking for
        // AuthenticationStateProvider gets that same instance rather than a second one with its
        // own state.
        services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<JwtAuthStateProvider>());
        // DashboardPermissions.AddPolicies is passed as the callback that configures
        // AuthorizationOptions.
        services.AddAuthorizationCore(DashboardPermissions.AddPolicies);

        services.AddScoped<ApiClient>();
        services.AddScoped<IdentityApi>();
        services.AddScoped<CopilotApi>();
        services.AddScoped<CompaniesApi>();
        services.AddScoped<CommerceApi>();
        services.AddScoped<BotFlowApi>();
        services.AddScoped<IntegrationsApi>();
        services.AddScoped<KnowledgeApi>();
        services.AddScoped<ImportApi>();
        services.AddScoped<PlanService>();
        services.AddScoped<ShortcutService>();
        services.AddScoped<AgentPresenceService>();
        services.AddScoped<AgentTimeZoneService>();
        return services;
    }
}
