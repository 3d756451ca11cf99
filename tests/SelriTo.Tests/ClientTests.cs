/*
 * Exercises AgentCatalog.LoadAsync against the running program through SelriToApiClient. Each test
 * builds its client from an admin sign-in token. The Intercept handler can answer chosen paths
 * itself, so single sections can be made to fail while every other request still reaches the
 * program. The tests cover a full load, a 404 section that is skipped, a 500 section that becomes
 * a load error, and a token the server refuses, which surfaces as an exception.
 */
using System.Net;
using System.Net.Http.Json;
using SelriTo.Client.Services;
using SelriTo.Client.ViewModels;

namespace SelriTo.Tests;

[Collection(ProgramCollection.Name)]
public class ClientTests(ProgramFactory factory)
{
    /// <summary>
    /// Borrows the bearer token from the client ClientForAsync signs in, then sends through a new
    /// default client whose pipeline starts with Intercept. With a null intercept, every request
    /// goes through to the program unchanged.
    /// </summary>
    private async Task<SelriToApiClient> ApiAsync(Func<HttpRequestMessage, HttpResponseMessage?>? intercept = null)
    {
        var signedIn = await factory.ClientForAsync("cat", isAdmin: true);
        var token = signedIn.DefaultRequestHeaders.Authorization!.Parameter!;
        var http = factory.CreateDefaultClient(new Intercept(intercept));
        return new SelriToApiClient(http, token);
    }

    [Fact]
    public async Task The_catalog_loads_every_section_from_the_program()
    {
        var admin = await factory.ClientForAsync("cat", isAdmin: true);
        (await admin.PostAsJsonAsync("/api/v1/labels", new { name = "vip-client", color = "#112233" })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("/api/v1/canned-responses", new { title = "Hello", body = "Hello there", orgWide = true })).EnsureSuccessStatusCode();
        (await admin.PutAsJsonAsync("/api/v1/agents/me/signature", new { signature = "-- Cat" })).EnsureSuccessStatusCode();

        // A fresh API client is passed in, so the catalog sees the label, canned response and
        // signature created just above through the plain admin client.
        var catalog = await AgentCatalog.LoadAsync(await ApiAsync(), "cat");

        Assert.Empty(catalog.LoadErrors);
        Assert.Contains(catalog.Labels, l => l.Name == "vip-client");
        Assert.Contains(catalog.Agents, a => a.LoginName == "cat");
        Assert.Contains(catalog.CannedResponses, c => c.Title == "Hello");
        Assert.NotNull(catalog.Macros);
        Assert.Equal("-- Cat", catalog.Signature);
    }

    [Fact]
    public async Task A_missing_endpoint_is_skipped_and_any_other_failure_becomes_one_load_error()
    {
        // Labels is answered with 404 and macros with 500, while every other path goes to the
        // program. This lets one load show the difference between a skipped section, which ends up
        // empty with no error, and a failed one, which is reported.
        var api = await ApiAsync(r => r.RequestUri!.AbsolutePath switch
        {
            "/api/v1/labels" => new HttpResponseMessage(HttpStatusCode.NotFound),
            "/api/v1/macros" => new HttpResponseMessage(HttpStatusCode.InternalServerError),
            _ => null,
        });

        var catalog = await AgentCatalog.LoadAsync(api, "cat");

        Assert.Empty(catalog.Labels);
        Assert.NotEmpty(catalog.Agents);
        Assert.Single(catalog.LoadErrors);
        // The load error is expected to start with the section name and a colon, here "macros:".
        Assert.StartsWith("macros:", catalog.LoadErrors[0]);
    }

    [Fact]
    public async Task An_expired_session_is_rethrown()
    {
        // The token is a text the server will not accept, so the load is expected to throw the
        // session exception instead of collecting a load error per section.
        var api = new SelriToApiClient(factory.CreateClient(), "not-a-token");
        await Assert.ThrowsAsync<SelriToSessionExpiredException>(() => AgentCatalog.LoadAsync(api, "cat"));
    }

    private sealed class Intercept(Func<HttpRequestMessage, HttpResponseMessage?>? answer) : DelegatingHandler
    {
        /// <summary>
        /// A non-null answer from the delegate is returned at once and never reaches the server. A
        /// null answer, or no delegate at all, passes the request to the inner handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => answer?.Invoke(request) is { } canned ? Task.FromResult(canned) : base.SendAsync(request, ct);
    }
}
