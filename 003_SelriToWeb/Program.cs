using SelriTo.Infrastructure;
using SelriTo.Core.Licensing;

// PostgreSQL stands in for SQL Server here; this keeps DateTime as SQL Server's datetime2 does
// (no time zone, any Kind).
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);

var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
    ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection is not set.");
builder.Services.AddSelriToInfrastructure(connectionString);
// No licence file or key ships: without a verifiable selrito.lic in the content root the install is
// unlicensed and at the Free tier.
builder.Services.AddSingleton<ILicenseService>(sp => new LicenseService(sp.GetRequiredService<IHostEnvironment>().ContentRootPath));
builder.Services.AddSingleton<IFeatureGate, FeatureGate>();

builder.Services.AddControllers();

var app = builder.Build();

// The dashboard (Blazor WebAssembly) is served under /dashboard/.
app.UseBlazorFrameworkFiles("/dashboard");
app.UseStaticFiles();
app.MapControllers();
app.MapFallbackToFile("dashboard/{*path:nonfile}", "dashboard/index.html");

app.Run();

/// <summary>The program's entry point, public so the tests can host it.</summary>
public partial class Program;
