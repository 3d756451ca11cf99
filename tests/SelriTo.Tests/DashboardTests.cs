/*
 * Checks the Blazor WebAssembly dashboard in two ways: as files the program serves under
 * /dashboard/, and as bUnit-rendered components calling the program's real API. ContextAsync
 * builds each bUnit context. It answers the app's localStorage reads with a real token and user,
 * registers an HttpClient based at /dashboard/, clears earlier authorization registrations before
 * AddDashboardServices, and then navigates to the start URL. Page tests render through RenderPage
 * so each page gets an authentication state. They poll the markup with WaitForAssertion because
 * data arrives from the API after the first render. Server state is seeded beforehand through
 * admin API calls or straight through the database context.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SelriTo.Core.Domain;
using SelriTo.Dashboard;
using SelriTo.Dashboard.Pages;
using SelriTo.Dashboard.Services;
using SelriTo.Infrastructure.Data;

namespace SelriTo.Tests;

/// <summary>The dashboard as the program serves it, and its screens against the program's own API.</summary>
[Collection(ProgramCollection.Name)]
public class DashboardTests(ProgramFactory factory)
{
    [Fact]
    public async Task The_program_serves_the_dashboard_its_linked_files_and_deep_links()
    {
        var client = factory.CreateClient();
        var index = await client.GetStringAsync("/dashboard/");
        Assert.Contains("<base href=\"/dashboard/\"", index);
        // Collects every quoted href or src value ending in .css or .js from the index page, so
        // that each linked asset can be fetched below.
        var linked = Regex.Matches(index, "(?:href|src)=\"([^\"]+\\.(?:css|js))\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("_framework/blazor.webassembly.js", linked);
        // dotnet.js is added by hand because the index page does not link it directly. The file
        // name doubles as the failure message, so a missing asset is named in the output.
        foreach (var file in linked.Append("_framework/dotnet.js"))
            Assert.True((await client.GetAsync("/dashboard/" + file)).IsSuccessStatusCode, file);

        // A deep link under /dashboard/ is expected to return the index page, recognised by its
        // base href, so client-side routing can take over. A missing .js file must still give 404
        // rather than that fallback.
        Assert.Contains("<base href=\"/dashboard/\"", await client.GetStringAsync("/dashboard/contacts/42"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/dashboard/js/missing.js")).StatusCode);
    }

    [Fact]
    public async Task Sign_in_shows_the_licence_refusal_the_server_gives()
    {
        // Creates the account first, so the sign-in below fails on the licence refusal rather than
        // on an unknown user. The bUnit context itself starts signed out (login null).
        await factory.ClientForAsync("dash_signin");
        await using var ctx = await ContextAsync(null);
        var cut = ctx.Render<Login>();
        // On the renderer's thread, so the page's own loading cannot re-render between find and change.
        await cut.InvokeAsync(() =>
        {
            cut.Find("#login-username").Change("dash_signin");
            cut.Find("#login-password").Change("a long test password");
            cut.Find("form").Submit();
        });

        // Waits up to ten seconds for the refusal naming the licence file. The provider still
        // holding no token afterwards shows the refusal left nobody signed in.
        cut.WaitForAssertion(() => Assert.Contains("selrito.lic", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Null(ctx.Services.GetRequiredService<JwtAuthStateProvider>().Token);
    }

    [Fact]
    public async Task The_app_sends_a_signed_out_visitor_to_sign_in_and_shows_a_signed_in_admin_the_page_in_its_layout()
    {
        // The signed-out context is disposed before the signed-in one is built. App should
        // redirect to the login route; the query string (such as a return URL) is cut off before
        // comparing.
        await using (var signedOut = await ContextAsync(null, url: "departments"))
        {
            signedOut.Render<App>();
            var nav = signedOut.Services.GetRequiredService<NavigationManager>();
            Assert.EndsWith("/login", nav.Uri.Split('?')[0]);
        }
        await using var ctx = await ContextAsync("dash_shell", true, "departments");
        var cut = ctx.Render<App>();
        // The page's own help text proves the route rendered, and the layout's Sign out link
        // proves it rendered inside the signed-in layout.
        cut.WaitForAssertion(() => Assert.Contains("Departments are what visitors choose", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("Sign out", cut.Markup);
    }

    [Fact]
    public async Task Departments_lists_the_servers_departments_and_creates_one()
    {
        var api = await factory.ClientForAsync("dash_depts", isAdmin: true);
        await api.PostAsJsonAsync("/api/v1/departments", new { name = "Dash Billing", description = "dash invoices" });
        await using var ctx = await ContextAsync("dash_depts", true);
        // The department created through the API above must appear, matched by its description,
        // before the form is used.
        var cut = RenderPage<Departments>(ctx);
        cut.WaitForAssertion(() => Assert.Contains("dash invoices", cut.Markup), TimeSpan.FromSeconds(10));

        // Opens the create form, fills in the name and submits. The name field disappearing is the
        // sign that the save finished and the form closed.
        cut.FindAll("button").First(b => b.TextContent.Contains("Add Department")).Click();
        cut.Find("#departments-department-name").Change("Dash Returns");
        cut.FindAll("button").First(b => b.TextContent.Trim() == "Create").Click();
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("#departments-department-name")), TimeSpan.FromSeconds(10));
        // Reads the server's list as well as the markup, so the department is known to have been
        // created through the API and not only shown locally.
        Assert.Contains("\"Dash Returns\"", await api.GetStringAsync("/api/v1/departments"));
        Assert.Contains("Dash Returns", cut.Markup);
    }

    [Fact]
    public async Task Agents_lists_the_servers_agents()
    {
        // Creates a plain agent so it has an account to list. The admin viewing the page is
        // expected to show its address as its login at example.test.
        await factory.ClientForAsync("dash_agent_plain");
        await using var ctx = await ContextAsync("dash_agents_admin", true);
        var cut = RenderPage<Agents>(ctx);
        cut.WaitForAssertion(() => Assert.Contains("dash_agent_plain", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("dash_agents_admin@example.test", cut.Markup);
    }

    [Fact]
    public async Task A_paid_screen_shows_the_plan_locked_panel()
    {
        // A signed-in non-admin opens a paid screen. The locked panel must carry a relative link
        // to the plan page.
        await using var ctx = await ContextAsync("dash_macros");
        var cut = RenderPage<Macros>(ctx);
        cut.WaitForAssertion(() => Assert.Contains("is not included in your plan", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("href=\"plan\"", cut.Markup);
    }

    [Fact]
    public async Task Reports_group_tab_and_conversation_workspace_show_the_servers_conversation()
    {
        var api = await factory.ClientForAsync("dash_reports", isAdmin: true);
        await api.PostAsJsonAsync("/api/v1/labels", new { name = "dash-vip", color = "#ff0000" });
        int sessionId;
        // Seeds the conversation straight into the database in its own scope. The session is saved
        // first so its generated SessionId exists for the message that follows.
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
            var session = new SupportSession { DisplayName = "Dora Dashboard", CustomerId = "dora", Status = "open", AgentUserId = "dash_reports", AssigneeId = "dash_reports", Tags = "dash-vip", ActiveTime = DateTime.UtcNow };
            db.Add(session);
            await db.SaveChangesAsync();
            // The assignment stores the generated id on the message and keeps it in sessionId for
            // the deep link further down.
            db.Add(new SupportMessage { SessionId = sessionId = session.SessionId, Sender = "Dora Dashboard", SenderId = "dora", Text = "Where is my parcel?", MsgType = "TEXT" });
            await db.SaveChangesAsync();
        }

        // The reports page opened on its labels tab should list the conversation's dash-vip tag in
        // its table.
        await using (var ctx = await ContextAsync("dash_reports", true, "reports?tab=labels"))
        {
            var cut = RenderPage<Reports>(ctx);
            cut.WaitForAssertion(() => Assert.Contains("dash-vip", cut.Find("#report-table").TextContent), TimeSpan.FromSeconds(10));
        }
        // The open= query opens the seeded conversation in the workspace beside the conversation
        // list.
        await using (var ctx = await ContextAsync("dash_reports", true, $"sessions?open={sessionId}"))
        {
            var cut = RenderPage<Sessions>(ctx);
            cut.WaitForAssertion(() => Assert.Contains("Where is my parcel?", cut.Markup), TimeSpan.FromSeconds(10));
            // A web chat's visitor line sits on the customer's side, not the agent's.
            cut.WaitForAssertion(() => Assert.DoesNotContain("text-end", cut.Find("[data-message]").ClassName), TimeSpan.FromSeconds(10));
            // The list reads a conversation nobody rated (agentRating null) without failing.
            cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("tr").Where(r => r.TextContent.Contains("Dora Dashboard"))), TimeSpan.FromSeconds(10));
            // Beside the open thread the list scrolls within its own column instead of spilling over it.
            Assert.NotNull(cut.Find(".col-lg-4 > .table-responsive > table"));
            // No error alert may be shown once the thread and the list have both loaded.
            Assert.Empty(cut.FindAll(".alert-danger"));
        }
    }

    /// <summary>
    /// Wraps the page in CascadingAuthenticationState so its authorisation checks receive a state
    /// from the registered provider instead of failing for lack of one.
    /// </summary>
    private static IRenderedComponent<CascadingAuthenticationState> RenderPage<TPage>(BunitContext ctx) where TPage : IComponent
        => ctx.Render<CascadingAuthenticationState>(p => p.AddChildContent<TPage>());

    /// <summary>
    /// The dashboard's services as its Program.cs registers them, over a client of the program under
    /// test; a signed-in agent's token and user are found in localStorage as sign-in leaves them.
    /// </summary>
    private async Task<BunitContext> ContextAsync(string? login, bool isAdmin = false, string url = "")
    {
        var ctx = new BunitContext();
        // Loose mode answers any JS call without a setup with a default value. So only the two
        // localStorage reads need answers, and with login null the app finds nothing stored and
        // treats the visitor as signed out.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        if (login is not null)
        {
            // Signs in against the program for a real token, so the dashboard's own API calls are
            // authorised by the server under test. The user JSON mirrors what sign-in stores, with
            // the login reused as the nickname.
            var token = (await factory.ClientForAsync(login, isAdmin)).DefaultRequestHeaders.Authorization!.Parameter!;
            ctx.JSInterop.Setup<string?>("localStorage.getItem", "selrito.dashboard.token").SetResult(token);
            ctx.JSInterop.Setup<string?>("localStorage.getItem", "selrito.dashboard.user")
                .SetResult(JsonSerializer.Serialize(new { token, login, nickName = login, isAdmin }));
        }
        var s = ctx.Services;
        // The client is registered as a singleton based at the address the dashboard is served
        // from, so the app's relative requests reach the program under test.
        s.AddSingleton(factory.CreateDefaultClient(new Uri("http://localhost/dashboard/")));
        // Removes any authorization registrations made earlier, so the ones AddDashboardServices
        // adds are the ones resolved.
        s.RemoveAll<IAuthorizationService>();
        s.RemoveAll<IAuthorizationPolicyProvider>();
        s.AddDashboardServices();
        // Navigation runs after all services are registered. An empty url leaves the context at
        // its base address.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return ctx;
    }
}
