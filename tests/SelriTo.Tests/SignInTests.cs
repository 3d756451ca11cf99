using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SelriTo.Tests;

[Collection(ProgramCollection.Name)]
public class SignInTests(ProgramFactory factory)
{
    [Fact]
    public async Task Login_answers_503_with_the_licence_reason_while_unlicensed()
    {
        // Only the account is needed here; the returned client is dropped so the login goes out
        // with no token.
        await factory.ClientForAsync("ada", isAdmin: true);
        var response = await factory.CreateClient().PostAsJsonAsync("/api/v1/auth/login", new { username = "ada", password = "a long test password" });

        // The 503 comes from the missing licence, so valid credentials still cannot sign in.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Contains("selrito.lic", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Me_answers_for_a_token_the_program_issued_and_refuses_without_one()
    {
        var client = await factory.ClientForAsync("bea");
        var me = await client.GetAsync("/api/v1/auth/me");
        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        using var body = JsonDocument.Parse(await me.Content.ReadAsStringAsync());
        Assert.Contains("bea", body.RootElement.GetRawText());

        // A fresh client carries no token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/v1/auth/me")).StatusCode);
    }
}
