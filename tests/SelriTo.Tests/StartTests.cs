using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Licensing;

namespace SelriTo.Tests;

[Collection(ProgramCollection.Name)]
public class StartTests(ProgramFactory factory)
{
    [Fact]
    public async Task Ready_reports_the_database_up_the_schema_built_and_the_install_unlicensed()
    {
        var response = await factory.CreateClient().GetAsync("/health/ready");

        // Ready fails as a whole when any one check fails; here only the licence check does.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = body.RootElement;
        Assert.Equal("not-ready", root.GetProperty("status").GetString());
        Assert.True(root.GetProperty("database").GetProperty("ok").GetBoolean());
        Assert.False(root.GetProperty("license").GetProperty("ok").GetBoolean());
        Assert.Contains("selrito.lic", root.GetProperty("license").GetProperty("reason").GetString());
        Assert.True(root.GetProperty("schema").GetProperty("complete").GetBoolean());
        Assert.True(root.GetProperty("schema").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Live_answers_without_a_token()
    {
        var response = await factory.CreateClient().GetAsync("/health/live");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public void Without_a_licence_the_install_is_free_and_every_paid_feature_is_locked()
    {
        var license = factory.Services.GetRequiredService<ILicenseService>();
        var gate = factory.Services.GetRequiredService<IFeatureGate>();

        Assert.False(license.IsLicensed);
        Assert.False(license.GetCurrentLicense().IsValid);
        // Even with zero agents, an unlicensed install refuses an agent connection.
        Assert.False(license.CanAgentConnect(0, false));
        Assert.Equal(PlanTier.Free, gate.CurrentTier);
        // The feature name is the failure message, so a feature left unlocked is named.
        Assert.All(Enum.GetValues<PaidFeature>(), f => Assert.False(gate.IsEnabled(f), f.ToString()));
    }

    [Fact]
    public void A_licence_file_that_cannot_be_verified_does_not_license_the_install()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Unsigned JSON claiming Enterprise with 100 seats must not count as a licence.
        File.WriteAllText(Path.Combine(root, LicenseService.FileName), "{\"tier\":\"Enterprise\",\"seats\":100}");
        var license = new LicenseService(root);

        Assert.False(license.IsLicensed);
        // The path is still recorded, so the file was found and rejected rather than missed.
        Assert.NotNull(license.GetCurrentLicense().LicenseFilePath);
        Assert.Equal(PlanTier.Free, new FeatureGate(license).CurrentTier);
    }
}
