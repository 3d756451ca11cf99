using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using SelriTo.Dashboard;
using SelriTo.Dashboard.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// One HttpClient for the whole app: JwtAuthStateProvider sets the Bearer header on this instance,
// and "/api/..." resolves against the host root (the dashboard itself lives under /dashboard/).
builder.Services.AddScoped<AccountGate>();
builder.Services.AddScoped(sp => new HttpClient(new AccountGateHandler(sp.GetRequiredService<AccountGate>()) { InnerHandler = new HttpClientHandler() })
{
    BaseAddress = new Uri(builder.HostEnvironment.BaseAddress),
});
builder.Services.AddScoped<JwtAuthStateProvider>();
builder.Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<JwtAuthStateProvider>());
builder.Services.AddAuthorizationCore(DashboardPermissions.AddPolicies);

builder.Services.AddScoped<ApiClient>();
builder.Services.AddScoped<IdentityApi>();
builder.Services.AddScoped<CopilotApi>();
builder.Services.AddScoped<CompaniesApi>();
builder.Services.AddScoped<CommerceApi>();
builder.Services.AddScoped<BotFlowApi>();
builder.Services.AddScoped<IntegrationsApi>();
builder.Services.AddScoped<KnowledgeApi>();
builder.Services.AddScoped<ImportApi>();
builder.Services.AddScoped<PlanService>();
builder.Services.AddScoped<ShortcutService>();
builder.Services.AddScoped<AgentPresenceService>();
builder.Services.AddScoped<AgentTimeZoneService>();

await builder.Build().RunAsync();
