using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using SelriTo.Dashboard;
using SelriTo.Dashboard.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

builder.Services.AddDashboardServices();

// One HttpClient for the whole app: JwtAuthStateProvider sets the Bearer header on this instance,
// and "/api/..." resolves against the host root (the dashboard itself lives under /dashboard/).
builder.Services.AddScoped(sp => new HttpClient(new AccountGateHandler(sp.GetRequiredService<AccountGate>()) { InnerHandler = new HttpClientHandler() })
{
    BaseAddress = new Uri(builder.HostEnvironment.BaseAddress),
});

await builder.Build().RunAsync();
