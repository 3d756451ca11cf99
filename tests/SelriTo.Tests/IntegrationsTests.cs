/*
 * Tests the program's outside integrations and their admin endpoints against a Python stub server,
 * which IntegrationsStub starts once for the class. RequestsAsync reads back what the stub
 * recorded, so tests can check both the program's answers and the exact requests it sent out.
 * API-level tests mostly expect paid actions to answer 402 while settings and connection tests
 * still work. Service-level tests resolve OidcClient, LinearApi, ShopifyApi, SlackApi and the
 * import classes directly, using a fresh scope through WithAsync. JsonOf asserts the status and
 * parses the body, so a wrong answer shows its status and text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using Microsoft.IdentityModel.Tokens.Saml2;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth.Sso;
using SelriTo.Web.Channels;
using SelriTo.Web.Import;
using SelriTo.Web.Integrations.Linear;
using SelriTo.Web.Integrations.Shopify;
using SelriTo.Web.Integrations.Slack;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Push;

namespace SelriTo.Tests;

/// <summary>Starts stubs/integrations_stub.py (identity provider, Linear, Shopify, Slack, Chatwoot, push endpoints) for the class.</summary>
public sealed class IntegrationsStub : IDisposable
{
    /// <summary>The port ProgramFactory points Linear:ApiUrl, Shopify:ApiBaseUrl and Slack:ApiBase at.</summary>
    public const int Port = 15096;
    public const string Base = "http://127.0.0.1:15096";
    private readonly Process _process;

    public IntegrationsStub()
    {
        using var http = new HttpClient();
        // Any HTTP answer counts as up, and only a connection failure counts as down. The call
        // blocks on the task because it runs inside a constructor.
        bool Answers() { try { http.GetStringAsync(Base + "/_requests").GetAwaiter().GetResult(); return true; } catch (HttpRequestException) { return false; } }
        // Checked before starting, so an unrelated process already holding the port is reported
        // instead of the tests quietly talking to it.
        if (Answers()) throw new InvalidOperationException($"port {Port} is already taken");
        _process = Stubs.Start($"stubs/integrations_stub.py {Port}");
        // Polls Answers through Stubs.Until until the stub responds. If it never does, the fixture
        // fails once, rather than every test failing later on connection errors.
        if (!Stubs.Until(Answers, 150, 200)) throw new InvalidOperationException("integrations_stub.py did not start.");
    }

    /// <summary>What the stub was sent, oldest first, under a path prefix.</summary>
    public async Task<List<JsonElement>> RequestsAsync(string prefix)
    {
        using var http = new HttpClient();
        // The stub returns its whole request log. Filtering by path prefix narrows it to one
        // integration or endpoint, for example "/linear" or one push device's path.
        var all = await http.GetFromJsonAsync<List<JsonElement>>(Base + "/_requests");
        return all!.Where(r => r.GetProperty("path").GetString()!.StartsWith(prefix)).ToList();
    }

    public void Dispose()
    {
        // Ends the stub when the class is done, which frees the port for the next run's check in
        // the constructor.
        _process.Kill();
        _process.Dispose();
    }
}

[Collection(ProgramCollection.Name)]
public class IntegrationsTests(ProgramFactory factory, IntegrationsStub stub) : IClassFixture<IntegrationsStub>
{
    private const string Idp = IntegrationsStub.Base + "/idp";

    /// <summary>
    /// The assertion message carries the status code and body, so an unexpected status shows what
    /// the server said. An empty body gives a default element. Clone lets the element outlive the
    /// parsed document.
    /// </summary>
    private static async Task<JsonElement> JsonOf(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{(int)response.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// ToString gives the raw text of a string and the JSON text of a number. For true and false it
    /// gives "True" and "False", which is why the voice test compares hasRecording with "True".
    /// </summary>
    private static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    /// <summary>
    /// Each call runs in its own DI scope, disposed when the work finishes, so scoped repositories
    /// and database contexts are not shared between steps.
    /// </summary>
    private async Task<T> WithAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = factory.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>
    /// Creates a conversation with a unique customer id and a fixed question, and returns its
    /// generated id. The Linear draft test expects that question as the issue title.
    /// </summary>
    private Task<int> SessionAsync(string name = "Ada Visitor") => WithAsync(async sp =>
    {
        var session = new SupportSession { CustomerId = "visitor-" + Guid.NewGuid(), DisplayName = name, Question = "My order never arrived", BeginTime = DateTime.UtcNow, ActiveTime = DateTime.UtcNow };
        await sp.GetRequiredService<ISessionRepository>().CreateAsync(session);
        return session.SessionId;
    });

    // ------------------------------------------------------------------ single sign-on

    [Fact]
    public async Task Sso_is_locked_on_the_free_tier_and_every_sign_in_start_ends_on_a_refusal_page()
    {
        var admin = await factory.ClientForAsync("sso-admin", isAdmin: true);
        // Redirects are not followed, so each sign-in start can be judged by the Location header
        // it returns.
        var anonymous = factory.CreateClient(new() { AllowAutoRedirect = false });
        var settings = new { protocol = "oidc", authority = Idp, clientId = "selrito", enabled = true };

        Assert.False((await JsonOf(await anonymous.GetAsync("/api/v1/sso/public"))).GetProperty("enabled").GetBoolean());
        // Saving with enabled true is refused with 402 on this tier. The same settings saved
        // disabled are accepted but report that they are not ready to use.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync("/api/v1/sso/settings", new { settings, clientSecret = "selrito-secret" })).StatusCode);
        var saved = await JsonOf(await admin.PutAsJsonAsync("/api/v1/sso/settings", new { settings = settings with { enabled = false }, clientSecret = "selrito-secret" }));
        Assert.False(saved.GetProperty("readyToUse").GetBoolean());
        var read = await JsonOf(await admin.GetAsync("/api/v1/sso/settings"));
        // The secret is only reported as present. The callback URI an admin registers at the
        // provider is expected to end in the OIDC callback path.
        Assert.True(read.GetProperty("hasClientSecret").GetBoolean());
        Assert.EndsWith("/api/v1/sso/oidc/callback", Str(read, "callbackUri"));

        async Task<string> Location(string path) => (await anonymous.GetAsync(path)).Headers.Location!.ToString();
        // With SSO switched off, a plain start sends the browser back to the dashboard login with
        // an sso_error message instead of to a provider.
        Assert.StartsWith("/dashboard/login?sso_error=Single", await Location("/api/v1/sso/oidc/start"));
        // A 43-character challenge is the length of an unpadded base64url SHA-256 hash. That
        // leaves the redirect host as the deciding check, and a host other than loopback is
        // refused on the dashboard, not sent to that host.
        Assert.Contains("not%20this%20computer", await Location("/api/v1/sso/oidc/start?desktop_redirect=http://evil.example:8080/cb&desktop_challenge=" + new string('a', 43)));
        // A loopback redirect with a port is accepted as the place to report the error, so the
        // desktop listener receives the sso_error itself.
        Assert.StartsWith("http://127.0.0.1:53123/cb?sso_error=", await Location("/api/v1/sso/saml/start?desktop_redirect=http://127.0.0.1:53123/cb&desktop_challenge=" + new string('a', 43)));
        // A state the store never issued is reported as expired.
        Assert.Contains("expired", await Location("/api/v1/sso/oidc/callback?code=x&state=never-issued"));
        // The desktop code exchange answers 503 while SSO is not in use.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await anonymous.PostAsJsonAsync("/api/v1/sso/exchange", new { code = "x" })).StatusCode);
    }

    [Fact]
    public async Task Sso_admin_checks_the_identity_provider_and_reads_saml_metadata_both_ways()
    {
        var admin = await factory.ClientForAsync("sso-admin", isAdmin: true);
        // Discovery against the stub's identity provider is expected to report its token endpoint
        // and exactly one signing key.
        var test = await JsonOf(await admin.PostAsJsonAsync("/api/v1/sso/test", new { authority = Idp + "/" }));
        Assert.True(test.GetProperty("ok").GetBoolean());
        Assert.Equal(Idp + "/token", Str(test, "tokenEndpoint"));
        Assert.Equal(1, test.GetProperty("signingKeys").GetInt32());
        // An authority other than the stub gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/sso/test", new { authority = "http://idp.example.com" })).StatusCode);

        // The service provider metadata is served without signing in and names the assertion
        // consumer service path.
        var metadata = await (await factory.CreateClient().GetAsync("/api/v1/sso/saml/metadata")).Content.ReadAsStringAsync();
        Assert.Contains("/api/v1/sso/saml/acs", metadata);

        // A new self-signed certificate is embedded, so the import can be checked to return
        // exactly these bytes in base64.
        var cert = Convert.ToBase64String(Certificate("idp").RawData);
        var xml = $"""
            <EntityDescriptor xmlns="urn:oasis:names:tc:SAML:2.0:metadata" entityID="https://idp.example.test/saml">
              <IDPSSODescriptor protocolSupportEnumeration="urn:oasis:names:tc:SAML:2.0:protocol">
                <KeyDescriptor use="signing"><KeyInfo xmlns="http://www.w3.org/2000/09/xmldsig#"><X509Data><X509Certificate>{cert}</X509Certificate></X509Data></KeyInfo></KeyDescriptor>
                <SingleSignOnService Binding="urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" Location="https://idp.example.test/post"/>
                <SingleSignOnService Binding="urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect" Location="https://idp.example.test/sso"/>
              </IDPSSODescriptor>
            </EntityDescriptor>
            """;
        // The metadata lists both a POST and a Redirect sign-on location, and the import is
        // expected to choose the Redirect one as ssoUrl.
        var imported = await JsonOf(await admin.PostAsJsonAsync("/api/v1/sso/saml/import-metadata", new { xml }));
        Assert.Equal("https://idp.example.test/saml", Str(imported, "entityId"));
        Assert.Equal("https://idp.example.test/sso", Str(imported, "ssoUrl"));
        Assert.Equal(cert, imported.GetProperty("certificates")[0].GetString());
        // An EntityDescriptor with no identity provider descriptor in it is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/sso/saml/import-metadata", new { xml = "<EntityDescriptor/>" })).StatusCode);
    }

    /// <summary>
    /// Self-signed RSA 2048 with SHA-256, valid from a day back to thirty days ahead so clock drift
    /// cannot make it not yet valid. Each call makes a new key, so two certificates with the same
    /// name still differ.
    /// </summary>
    private static X509Certificate2 Certificate(string name)
    {
        using var rsa = RSA.Create(2048);
        return new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    /// <summary>The whole OIDC hop behind the gate: discovery, authorize at the stand-in, code exchange, id_token check, account, hand-off.</summary>
    [Fact]
    public async Task Oidc_sign_in_provisions_the_agent_once_and_refuses_replays_wrong_verifiers_and_foreign_nonces()
    {
        var oidc = factory.Services.GetRequiredService<OidcClient>();
        var store = factory.Services.GetRequiredService<SsoStateStore>();
        // AllowedDomains is given in mixed case while the email domain below is lower case, so the
        // domain check is expected to ignore case. Normalize returning null means the settings are
        // accepted.
        var settings = new SsoSettings { Authority = Idp, ClientId = "selrito", JitProvisioning = true, AllowedDomains = ["Example.org"] };
        Assert.Null(settings.Normalize());
        var config = await oidc.GetConfigurationAsync(Idp, default);
        const string redirect = "http://localhost/api/v1/sso/oidc/callback";
        // "jit" plus a new GUID, cut to twelve characters, gives an address that no earlier run
        // provisioned. That way the first resolve below always creates a new account.
        var email = $"jit{Guid.NewGuid():N}"[..12] + "@example.org";

        // Calls the stub's authorize URL without following the redirect and reads the code from
        // the Location query. The login_hint names the address for the sign-in, which is the
        // test's email unless who is given.
        async Task<string> CodeAsync(string verifier, string nonce, string who = "")
        {
            var url = OidcClient.BuildAuthorizeUrl(config, settings, redirect, "state-1", verifier, nonce) + "&login_hint=" + Uri.EscapeDataString(who == "" ? email : who);
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var location = (await http.GetAsync(url)).Headers.Location!.Query;
            Assert.Contains("state=state-1", location);
            // A missing code becomes an empty string, which the exchange that follows is left to
            // refuse.
            return System.Web.HttpUtility.ParseQueryString(location)["code"] ?? "";
        }

        var verifier = OidcClient.NewRandom(32);
        var code = await CodeAsync(verifier, "nonce-1");
        var tokens = await oidc.ExchangeCodeAsync(config, settings, "selrito-secret", code, redirect, verifier, default);
        Assert.NotNull(tokens.IdToken);
        // Exchanging the same code a second time fails with invalid_grant, so codes are single
        // use.
        Assert.StartsWith("invalid_grant", (await oidc.ExchangeCodeAsync(config, settings, "selrito-secret", code, redirect, verifier, default)).Error);
        // An id token checked against a nonce it was not issued with is refused. The right nonce
        // yields the identity used below.
        Assert.Equal("nonce mismatch", (await OidcClient.ValidateIdTokenAsync(config, settings, tokens.IdToken!, "nonce-2")).Error);
        var identity = (await OidcClient.ValidateIdTokenAsync(config, settings, tokens.IdToken!, "nonce-1")).Identity!;

        // Each resolve runs in its own scope. The first provisions the account (Created), and the
        // second finds the same login instead of making another.
        var first = await WithAsync(sp => new SsoAccounts(sp.GetRequiredService<IUserRepository>(), sp.GetRequiredService<ISettingsRepository>()).ResolveAsync(settings, identity, default));
        var again = await WithAsync(sp => new SsoAccounts(sp.GetRequiredService<IUserRepository>(), sp.GetRequiredService<ISettingsRepository>()).ResolveAsync(settings, identity, default));
        Assert.True(first.Created);
        Assert.False(again.Created);
        Assert.Equal(first.User!.LoginName, again.User!.LoginName);
        // A handoff code hands out its login once; taking it again gives null.
        var handoff = store.AddHandoff(first.User.LoginName!);
        Assert.Equal(first.User.LoginName, store.TakeHandoff(handoff));
        Assert.Null(store.TakeHandoff(handoff));

        // A fresh code paired with a different PKCE verifier fails with invalid_grant. A wrong
        // client secret fails with invalid_client.
        Assert.StartsWith("invalid_grant", (await oidc.ExchangeCodeAsync(config, settings, "selrito-secret", await CodeAsync(verifier, "n"), redirect, OidcClient.NewRandom(32), default)).Error);
        Assert.StartsWith("invalid_client", (await oidc.ExchangeCodeAsync(config, settings, "wrong-secret", await CodeAsync(verifier, "n"), redirect, verifier, default)).Error);
        // With client_secret_post the secret goes in the form body instead of the Basic header,
        // and the stub is expected to accept it there too.
        settings.TokenAuthMethod = "client_secret_post";
        Assert.NotNull((await oidc.ExchangeCodeAsync(config, settings, "selrito-secret", await CodeAsync(verifier, "n"), redirect, verifier, default)).IdToken);
    }

    [Theory]
    [InlineData("ada@other.org", "true", true, "may not sign in")]
    [InlineData("ada@example.org", "false", true, "not verified")]
    [InlineData("nobody-here@example.org", "true", false, "no agent account")]
    [InlineData("", "true", true, "did not send an email")]
    public async Task Sso_accounts_refuse_foreign_domains_unverified_addresses_and_unknown_people_without_provisioning(
        string email, string verified, bool jit, string refusal)
    {
        // Each row fails exactly one rule: a domain outside the list, an address marked
        // unverified, an unknown person with provisioning off, and no email at all.
        var settings = new SsoSettings { JitProvisioning = jit, AllowedDomains = ["example.org"] };
        var identity = new ClaimsIdentity([new Claim("email", email), new Claim("email_verified", verified)]);
        var outcome = await WithAsync(sp => new SsoAccounts(sp.GetRequiredService<IUserRepository>(), sp.GetRequiredService<ISettingsRepository>()).ResolveAsync(settings, identity, default));
        Assert.Null(outcome.User);
        Assert.Contains(refusal, outcome.Error);
    }

    [Fact]
    public void Sso_state_is_single_use_bound_to_its_browser_and_lapses_and_a_desktop_code_needs_its_verifier()
    {
        var store = new SsoStateStore();
        // Builds a pending entry bound to the hash of the browser value "browser" and expiring at
        // the given time.
        SsoStateStore.Pending Pending(DateTime expires) => new("nonce", "verifier", SsoStateStore.Hash("browser"), "http://x/cb", expires);
        store.AddPending("s1", Pending(DateTime.UtcNow.AddMinutes(5)));
        // A take with the wrong browser fails and also uses up the state: the right browser
        // straight afterwards gets null too.
        Assert.Null(store.TakePending("s1", "another browser"));
        Assert.Null(store.TakePending("s1", "browser"));
        // An entry that expired a second ago is not handed out.
        store.AddPending("s2", Pending(DateTime.UtcNow.AddSeconds(-1)));
        Assert.Null(store.TakePending("s2", "browser"));
        store.AddPending("s3", Pending(DateTime.UtcNow.AddMinutes(5)));
        Assert.Equal("nonce", store.TakePending("s3", "browser")!.Nonce);

        var verifier = OidcClient.NewRandom(32);
        // The handoff is bound to the challenge of a verifier. A wrong verifier returns null and
        // uses the code up, which is why a new code is issued before the right verifier is tried.
        var code = store.AddHandoff("ada", DesktopSignIn.ChallengeFor(verifier));
        Assert.Null(store.TakeHandoff(code, OidcClient.NewRandom(32)));
        code = store.AddHandoff("ada", DesktopSignIn.ChallengeFor(verifier));
        Assert.Equal("ada", store.TakeHandoff(code, verifier));
    }

    [Theory]
    [InlineData("http://127.0.0.1:53123/cb", "http://127.0.0.1:53123/cb")]
    [InlineData("http://LOCALHOST:8080", "http://localhost:8080/")]
    [InlineData("http://[::1]:9000/done", "http://[::1]:9000/done")]
    [InlineData("http://127.0.0.1/cb", null)]
    [InlineData("https://127.0.0.1:53123/cb", null)]
    [InlineData("http://127.0.0.2:53123/cb", null)]
    [InlineData("http://127.0.0.1:53123/cb?x=1", null)]
    [InlineData("http://user@127.0.0.1:53123/cb", null)]
    [InlineData("http://127.0.0.1:53123/a/../cb", null)]
    public void Desktop_sign_in_returns_only_to_a_loopback_address_with_a_named_port(string raw, string? expected) =>
        Assert.Equal(expected, DesktopSignIn.NormalizeRedirect(raw));

    [Fact]
    public void Saml_response_is_accepted_only_signed_by_the_configured_certificate_and_meant_for_this_service_provider()
    {
        // The base URL decides the ACS address the response is sent to and, through SpEntityId,
        // the audience it must name.
        const string baseUrl = "https://selrito.example.test";
        var signer = Certificate("idp");
        var settings = new SsoSettings { Protocol = "saml", SamlIdpEntityId = "https://idp.example.test/saml", SamlIdpSsoUrl = "https://idp.example.test/sso", SamlIdpCertificates = [Convert.ToBase64String(signer.RawData)] };
        Assert.Null(settings.Normalize());

        // Builds a successful response as the identity provider would: signed with cert,
        // restricted to audience, bound with the POST binding and then base64-encoded into the
        // form fields the ACS reads.
        IFormCollection Post(X509Certificate2 cert, string audience)
        {
            var idp = new Saml2Configuration { Issuer = settings.SamlIdpEntityId, SigningCertificate = cert };
            var response = new Saml2AuthnResponse(idp)
            {
                Status = Saml2StatusCodes.Success, InResponseTo = new Saml2Id("_request1"), Destination = new Uri(SamlSso.AcsUrl(baseUrl)),
                NameId = new Saml2NameIdentifier("ada@example.org", NameIdentifierFormats.Email),
                ClaimsIdentity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, "ada@example.org"), new Claim("givenname", "Ada"), new Claim("surname", "Lovelace")]),
            };
            response.CreateSecurityToken(audience, subjectConfirmationLifetime: 5, issuedTokenLifetime: 60);
            var binding = new Saml2PostBinding { RelayState = "relay" };
            binding.Bind(response);
            // The SAMLResponse field is the base64 of the signed XML, as a browser posts it to the
            // ACS.
            return new FormCollection(new() { ["SAMLResponse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(binding.XmlDocument.OuterXml)), ["RelayState"] = "relay" });
        }

        var spEntity = SamlSso.SpEntityId(settings, baseUrl);
        var good = SamlSso.ReadResponse(settings, baseUrl, Post(signer, spEntity));
        Assert.Null(good.Error);
        Assert.Equal("_request1", good.InResponseTo);
        // Normalize is expected to copy the name identifier into "email" and join the given name
        // and surname, with a space, into "name".
        var identity = SamlSso.Normalize(good.Identity!, settings);
        Assert.Equal("ada@example.org", identity.FindFirst("email")!.Value);
        Assert.Equal("Ada Lovelace", identity.FindFirst("name")!.Value);

        // A certificate with the same name but another key fails the signature check. A response
        // meant for another service provider fails on audience. An empty form gets its own
        // message.
        Assert.NotNull(SamlSso.ReadResponse(settings, baseUrl, Post(Certificate("impostor"), spEntity)).Error);
        Assert.NotNull(SamlSso.ReadResponse(settings, baseUrl, Post(signer, "https://another-sp.example.test/metadata")).Error);
        Assert.Equal("no SAMLResponse in the POST", SamlSso.ReadResponse(settings, baseUrl, new FormCollection(new())).Error);
    }

    // ------------------------------------------------------------------ Linear

    [Fact]
    public async Task Linear_is_connected_and_tested_through_the_program_while_its_issue_calls_stay_locked()
    {
        var admin = await factory.ClientForAsync("lin-admin", isAdmin: true);
        // Enabling is refused with 402. Saving disabled still stores the key and the default team,
        // and the key is only reported as present.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync("/api/v1/integrations/linear/settings", new { enabled = true, apiKey = "lin_api_1" })).StatusCode);
        await JsonOf(await admin.PutAsJsonAsync("/api/v1/integrations/linear/settings", new { enabled = false, apiKey = "lin_api_1", defaultTeamId = "team-eng" }));
        Assert.True((await JsonOf(await admin.GetAsync("/api/v1/integrations/linear/settings"))).GetProperty("hasApiKey").GetBoolean());

        // The connection test works while the integration is disabled, and reports the stub's
        // workspace and its two team keys.
        var test = await JsonOf(await admin.PostAsync("/api/v1/integrations/linear/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        Assert.Equal("Stub workspace", Str(test, "organization"));
        Assert.Equal(["ENG", "SUP"], test.GetProperty("teams").EnumerateArray().Select(t => Str(t, "key")));
        var status = await JsonOf(await admin.GetAsync("/api/v1/integrations/linear/status"));
        Assert.True(status.GetProperty("configured").GetBoolean());
        Assert.False(status.GetProperty("enabled").GetBoolean());

        var session = await SessionAsync();
        // The draft takes the conversation's question as its title and the saved default team.
        var draft = await JsonOf(await admin.GetAsync($"/api/v1/sessions/{session}/linear/draft"));
        Assert.Equal("My order never arrived", Str(draft, "title"));
        Assert.Equal("team-eng", Str(draft, "defaultTeamId"));
        // Listing teams, creating issues and linking issues all answer 402. Removing a link that
        // does not exist gives 404, and the conversation has no linked issues.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/integrations/linear/teams")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync($"/api/v1/sessions/{session}/linear/issues", new { teamId = "team-eng", title = "t" })).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync($"/api/v1/sessions/{session}/linear/link", new { identifier = "ENG-1" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/v1/sessions/{session}/linear/999")).StatusCode);
        Assert.Empty((await JsonOf(await admin.GetAsync($"/api/v1/sessions/{session}/linear"))).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Linear_api_creates_and_finds_issues_and_turns_each_failure_into_a_message()
    {
        await WithAsync<object?>(async sp =>
        {
            var api = sp.GetRequiredService<LinearApi>();
            // Creating in team-sup gives an identifier with the SUP- prefix and a backlog state.
            var (issue, problem) = await api.CreateIssueAsync("lin_api_1", "team-sup", "Refund stuck", "From chat #1", 2, default);
            Assert.Null(problem);
            Assert.StartsWith("SUP-", issue!.Identifier);
            Assert.Equal("backlog", issue.StateType);
            Assert.Equal(issue.Id, (await api.IssueAsync("lin_api_1", issue.Identifier, default)).issue!.Id);
            // Asking for the same id twice plus an unknown one still returns the known issue under
            // its id.
            Assert.Equal("Refund stuck", (await api.IssuesAsync("lin_api_1", [issue.Id, issue.Id, "missing"], default)).issues[issue.Id].Title);
            // The key is expected in the Authorization header exactly as given, with nothing in
            // front of it.
            var sent = (await stub.RequestsAsync("/linear")).Last(r => Str(r, "body").Contains("issueCreate"));
            Assert.Equal("lin_api_1", sent.GetProperty("headers").GetProperty("Authorization").GetString());

            // Each failure comes back as a readable message in the problem slot instead of an
            // exception: a refused key, an unknown identifier, and a team the stub does not know,
            // whose message names teamId.
            Assert.Equal("Linear refused the API key.", (await api.ViewerAsync("lin_bad", default)).problem);
            Assert.Contains("not found", (await api.IssueAsync("lin_api_1", "ENG-999", default)).problem);
            Assert.Contains("teamId", (await api.CreateIssueAsync("lin_api_1", "team-none", "x", "", 0, default)).problem);
            return null;
        });
    }

    /// <summary>
    /// Plain identifiers are upper-cased, and an https linear.app issue link is cut down to its
    /// identifier. An http link or an identifier with a space is refused.
    /// </summary>
    [Theory]
    [InlineData("eng-12", "ENG-12")]
    [InlineData("https://linear.app/acme/issue/SUP-7/refund-stuck", "SUP-7")]
    [InlineData("http://linear.app/acme/issue/SUP-7", null)]
    [InlineData("ENG 12", null)]
    public void Linear_identifiers_are_read_from_text_or_an_https_issue_link(string input, string? expected) =>
        Assert.Equal(expected, LinearRules.NormalizeIdentifier(input));

    // ------------------------------------------------------------------ Shopify

    [Fact]
    public async Task Shopify_is_connected_and_tested_through_the_program_while_lookups_stay_locked()
    {
        var admin = await factory.ClientForAsync("shop-admin", isAdmin: true);
        var url = "/api/v1/integrations/shopify/settings";
        // Enabling is refused with 402, and a domain that is neither a bare shop name nor a
        // myshopify address gives 400. An https myshopify URL with a path is reduced to its
        // lower-case domain and saved, but the save reports that the setup is not complete.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync(url, new { enabled = true, shopDomain = "stub", accessToken = "shpat_1" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync(url, new { enabled = false, shopDomain = "shop.example.com/x" })).StatusCode);
        Assert.False((await JsonOf(await admin.PutAsJsonAsync(url, new { enabled = false, shopDomain = "https://Stub.myshopify.com/admin", accessToken = "shpat_bad" }))).GetProperty("complete").GetBoolean());
        Assert.Equal("stub.myshopify.com", Str((await JsonOf(await admin.GetAsync(url))).GetProperty("settings"), "shopDomain"));

        // The test reports the refused token as ok false with a message, not as an error status.
        // After the good token is saved under the bare name "stub", the test succeeds.
        var refused = await JsonOf(await admin.PostAsync("/api/v1/integrations/shopify/test", null));
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("refused the access token", Str(refused, "message"));
        await JsonOf(await admin.PutAsJsonAsync(url, new { enabled = false, shopDomain = "stub", accessToken = "shpat_1" }));
        var test = await JsonOf(await admin.PostAsync("/api/v1/integrations/shopify/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean());
        Assert.Equal("Stub Store", Str(test, "shop"));

        // Product search and order lookups both answer 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/integrations/shopify/products?q=shoe")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/contacts/1/shopify-orders")).StatusCode);
    }

    [Fact]
    public async Task Shopify_orders_are_found_by_email_and_phone_once_each_and_products_by_title_words()
    {
        await WithAsync<object?>(async sp =>
        {
            var api = sp.GetRequiredService<ShopifyApi>();
            // Both the upper-case email and the punctuated phone number match, and the orders come
            // back in the order #1002, #1001.
            var (both, error) = await api.OrdersForAsync("stub.myshopify.com", "shpat_1", "ADA@example.com", "+1 (555) 010-0001", default);
            Assert.Null(error);
            Assert.Equal("email and phone", both!.MatchedBy);
            Assert.Equal(["#1002", "#1001"], both.Orders.Select(o => o.Number));
            // The first order's items are summarised as five shown and two more.
            var (shown, more) = ShopifyRules.Summarise(both.Orders[0].Items);
            Assert.Equal((5, 2), (shown.Count, more));
            Assert.Equal("https://stub.myshopify.com/admin/orders/9002", both.Orders[0].AdminUrl);
            // Only the phone matches here, so MatchedBy is "phone" and the single order is #1003.
            var byPhone = (await api.OrdersForAsync("stub.myshopify.com", "shpat_1", "nobody@example.com", "+15550100002", default)).Lookup!;
            Assert.Equal(("phone", "#1003"), (byPhone.MatchedBy, byPhone.Orders.Single().Number));
            // With no email and a phone that matches nothing, a lookup still comes back, with
            // MatchedBy null rather than an error.
            Assert.Null((await api.OrdersForAsync("stub.myshopify.com", "shpat_1", null, "12345", default)).Lookup!.MatchedBy);
            Assert.Contains("refused the access token", (await api.OrdersForAsync("stub.myshopify.com", "shpat_bad", "ada@example.com", null, default)).Error);

            // ProductQuery turns text with commas and punctuation into a query that finds the
            // single red shoe with its id, title, price and currency. A raw query string is also
            // accepted.
            var red = (await api.SearchProductsAsync("stub.myshopify.com", "shpat_1", ShopifyApi.ProductQuery("red, shoe!")!, default)).Items!;
            Assert.Equal(("1", "Red Running Shoe", "59.90", "EUR"), (red.Single().Id, red.Single().Title, red.Single().Price, red.Single().Currency));
            var (shoes, shoeError) = await api.SearchProductsAsync("stub.myshopify.com", "shpat_1", "title:shoe*", default);
            Assert.Null(shoeError);
            Assert.Single(shoes!);
            return null;
        });
    }

    [Theory]
    [InlineData("acme", "acme.myshopify.com")]
    [InlineData(" HTTPS://Acme-Shop.myshopify.com/admin/orders ", "acme-shop.myshopify.com")]
    [InlineData("shop.acme.com", null)]
    [InlineData("-acme", null)]
    public void Shopify_store_addresses_are_reduced_to_the_myshopify_domain(string input, string? expected) =>
        Assert.Equal(expected, ShopifyRules.NormalizeShopDomain(input));

    // ------------------------------------------------------------------ Slack

    private async Task<HttpClient> SlackConnectedAsync()
    {
        // Saves a disabled connection with a lower-case channel id and the signing secret that the
        // event test signs with. The read in the next test expects the id upper-cased.
        var admin = await factory.ClientForAsync("slack-admin", isAdmin: true);
        await JsonOf(await admin.PutAsJsonAsync("/api/v1/integrations/slack/settings", new { enabled = false, channelId = "c0support", botToken = "xoxb-1", signingSecret = "slack-signing-secret" }));
        return admin;
    }

    [Fact]
    public async Task Slack_connection_is_saved_and_tested_against_the_workspace_through_the_program()
    {
        var admin = await SlackConnectedAsync();
        const string url = "/api/v1/integrations/slack/settings";
        // Enabling is refused with 402. A channel given by name with "#" instead of an id gives
        // 400.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync(url, new { enabled = true, channelId = "C0SUPPORT", botToken = "xoxb-1", signingSecret = "s" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync(url, new { channelId = "#support" })).StatusCode);
        var read = await JsonOf(await admin.GetAsync(url));
        Assert.Equal("C0SUPPORT", Str(read.GetProperty("settings"), "channelId"));
        Assert.True(read.GetProperty("hasBotToken").GetBoolean() && read.GetProperty("hasSigningSecret").GetBoolean());
        Assert.EndsWith("/api/v1/integrations/slack/events", Str(read, "eventsUrl"));

        // The connection test is expected both to confirm the workspace and to post a message. The
        // last recorded chat.postMessage body names the saved channel.
        var test = await JsonOf(await admin.PostAsync("/api/v1/integrations/slack/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean() && test.GetProperty("posted").GetBoolean(), test.ToString());
        Assert.Equal("Stub workspace", Str(test, "team"));
        var post = (await stub.RequestsAsync("/slack/chat.postMessage")).Last();
        Assert.Contains("\"channel\":\"C0SUPPORT\"", Str(post, "body"));

        var api = factory.Services.GetRequiredService<SlackApi>();
        // Slack's own error codes come back as the Error value.
        Assert.Equal("invalid_auth", (await api.AuthTestAsync("xoxb-bad", default)).Error);
        Assert.Equal("channel_not_found", (await api.PostAsync("xoxb-1", "nope", "hi", null, default)).Error);
        Assert.Equal("Slack U42", await api.UserNameAsync("xoxb-1", "U42", default));
    }

    [Fact]
    public async Task Slack_events_must_carry_a_fresh_signature_and_answer_slacks_url_check()
    {
        await SlackConnectedAsync();
        var client = factory.CreateClient();
        // Signs the body the way Slack does: HMAC-SHA256 with the signing secret over
        // "v0:{timestamp}:{body}", written as lower-case hex after "v0=".
        async Task<HttpResponseMessage> Send(string body, long at, string secret = "slack-signing-secret")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/integrations/slack/events") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            var signature = "v0=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"v0:{at}:{body}")));
            request.Headers.Add("X-Slack-Request-Timestamp", at.ToString());
            request.Headers.Add("X-Slack-Signature", signature);
            return await client.SendAsync(request);
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        const string check = """{"type":"url_verification","challenge":"abc123"}""";
        // A signed url_verification gets its challenge echoed back. A wrong secret gives 401, and
        // so does a timestamp ten minutes old.
        Assert.Equal("abc123", Str(await JsonOf(await Send(check, now)), "challenge"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(check, now, "another secret")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(check, now - 600)).StatusCode);
        // A signed threaded message event is accepted with 200, and the request count before and
        // after shows it caused no call to Slack.
        var posts = (await stub.RequestsAsync("/slack")).Count;
        Assert.Equal(HttpStatusCode.OK, (await Send("""{"type":"event_callback","event":{"type":"message","channel":"C0SUPPORT","user":"U1","text":"hi","ts":"2.0","thread_ts":"1.0"}}""", now)).StatusCode);
        Assert.Equal(posts, (await stub.RequestsAsync("/slack")).Count);
    }

    // ------------------------------------------------------------------ dashboard apps

    [Fact]
    public async Task Dashboard_apps_are_kept_by_admins_framed_in_their_sandbox_and_told_the_open_conversation()
    {
        var admin = await factory.ClientForAsync("apps-admin", isAdmin: true);
        var agent = await factory.ClientForAsync("apps-agent");
        // An http address gives 400 and an agent gets 403. The name check ignores case, so "stats"
        // conflicts with the existing "Stats".
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/dashboard-apps", new { name = "Stats", url = "http://stats.example.com" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.PostAsJsonAsync("/api/v1/dashboard-apps", new { name = "Stats", url = "https://stats.example.com" })).StatusCode);
        var app = await JsonOf(await admin.PostAsJsonAsync("/api/v1/dashboard-apps", new { name = "Stats", url = "https://Stats.example.com/panel" }));
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/v1/dashboard-apps", new { name = "stats", url = "https://other.example.com" })).StatusCode);
        await JsonOf(await admin.PostAsJsonAsync("/api/v1/dashboard-apps", new { name = "Local", url = "http://localhost:3000/x" }));

        // Apps are listed for the caller's origin. The remote app's origin comes back lower-cased
        // with allow-same-origin at the end of its sandbox, while the localhost app's sandbox
        // leaves it out.
        var list = (await JsonOf(await agent.GetAsync("/api/v1/dashboard-apps?origin=http://localhost:5080"))).EnumerateArray().ToList();
        var stats = list.Single(a => Str(a, "name") == "Stats");
        Assert.Equal("https://stats.example.com", Str(stats, "origin"));
        Assert.EndsWith("allow-same-origin", Str(stats, "sandbox"));
        Assert.DoesNotContain("allow-same-origin", Str(list.Single(a => Str(a, "name") == "Local"), "sandbox"));

        // Updating returns the new URL. A second delete of the same app gives 404.
        var id = Str(app, "id");
        Assert.Equal("https://stats.example.com/v2", Str(await JsonOf(await admin.PutAsJsonAsync($"/api/v1/dashboard-apps/{id}", new { name = "Stats", url = "https://stats.example.com/v2" })), "url"));
        await JsonOf(await admin.DeleteAsync($"/api/v1/dashboard-apps/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/v1/dashboard-apps/{id}")).StatusCode);

        var session = await SessionAsync("Grace Visitor");
        // The context payload sits under "data" and names the conversation, its web channel, the
        // visitor as sender and the calling admin as current agent.
        var context = (await JsonOf(await admin.GetAsync($"/api/v1/dashboard-apps/context/{session}"))).GetProperty("data");
        Assert.Equal(session, context.GetProperty("conversation").GetProperty("id").GetInt32());
        Assert.Equal("web", Str(context.GetProperty("conversation"), "channel"));
        Assert.Equal("Grace Visitor", Str(context.GetProperty("conversation").GetProperty("meta").GetProperty("sender"), "name"));
        Assert.Equal("apps-admin", Str(context.GetProperty("currentAgent"), "id"));
        // An agent without access to the conversation gets 403, and an unknown conversation gives
        // 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync($"/api/v1/dashboard-apps/context/{session}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/dashboard-apps/context/999999")).StatusCode);
    }

    // ------------------------------------------------------------------ web push

    [Fact]
    public async Task A_test_push_reaches_the_device_encrypted_for_it_signed_for_its_push_service_and_a_gone_device_is_dropped()
    {
        var agent = await factory.ClientForAsync("push-agent");
        var vapid = Str(await JsonOf(await agent.GetAsync("/api/v1/push/vapid-public-key")), "key");
        // Plays the browser: a P-256 key pair whose public key is sent as an uncompressed point
        // (0x04, then X, then Y, 65 bytes), plus a 16-byte auth secret.
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = device.ExportParameters(false).Q;
        byte[] p256dh = [4, .. q.X!, .. q.Y!], auth = RandomNumberGenerator.GetBytes(16);
        var endpoint = IntegrationsStub.Base + "/push/device-" + Guid.NewGuid().ToString("N");
        var keys = new { p256dh = WebPushCrypto.Base64Url(p256dh), auth = WebPushCrypto.Base64Url(auth) };
        // Two malformed p256dh keys are each refused with 400 before a valid subscription is made.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync("/api/v1/push/subscriptions", new { endpoint, keys = keys with { p256dh = "AAAA" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.PostAsJsonAsync("/api/v1/push/subscriptions", new { endpoint, keys = keys with { p256dh = WebPushCrypto.Base64Url([4, .. new byte[64]]) } })).StatusCode);
        // Subscribing the same endpoint twice leaves one subscription.
        await JsonOf(await agent.PostAsJsonAsync("/api/v1/push/subscriptions", new { endpoint, keys }));
        await JsonOf(await agent.PostAsJsonAsync("/api/v1/push/subscriptions", new { endpoint, keys }));
        Assert.Single((await JsonOf(await agent.GetAsync("/api/v1/push/subscriptions"))).EnumerateArray());

        // The test push reaches one device, and the stub recorded exactly one request on that
        // device's path.
        Assert.Equal(1, (await JsonOf(await agent.PostAsync("/api/v1/push/test", null))).GetProperty("delivered").GetInt32());
        var push = (await stub.RequestsAsync(new Uri(endpoint).AbsolutePath)).Single();
        var body = Convert.FromBase64String(Str(push, "body64"));
        // The aes128gcm header is a 16-byte salt, a 4-byte record size and a 1-byte key id length,
        // then the server's 65-byte public key as the key id. The ciphertext follows from byte 86.
        var (salt, serverKey, cipher) = (body[..16], body[21..86], body[86..]);
        using var server = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = { X = serverKey[1..33], Y = serverKey[33..] } });
        // As in Web Push encryption, the 32-byte input key comes from HKDF over the ECDH secret,
        // with the auth secret as salt and "WebPush: info\0" plus both public keys as info.
        var ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, device.DeriveRawSecretAgreement(server.PublicKey), 32, auth, [.. "WebPush: info\0"u8, .. p256dh, .. serverKey]);
        var plain = new byte[cipher.Length - 16];
        // The 16-byte content key and the 12-byte nonce are derived from that key with the
        // header's salt. The last 16 bytes of the record are the GCM tag.
        using (var aes = new AesGcm(HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 16, salt, "Content-Encoding: aes128gcm\0"u8.ToArray()), 16))
            aes.Decrypt(HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 12, salt, "Content-Encoding: nonce\0"u8.ToArray()), cipher[..^16], cipher[^16..], plain);
        // The plaintext ends with a 0x02 delimiter and padding, so the JSON is everything before
        // the last 0x02.
        var message = JsonDocument.Parse(plain.AsSpan(0, Array.LastIndexOf(plain, (byte)2)).ToArray()).RootElement;
        Assert.Equal(("SelriTo notifications work", "test"), (Str(message, "title"), Str(message, "tag")));

        // The header carries the signed JWT after "t=" and the published VAPID key after "k=". The
        // ES256 signature is checked over "header.payload" with that key.
        var authorization = push.GetProperty("headers").GetProperty("Authorization").GetString()!;
        var jwt = authorization.Split("t=")[1].Split(',')[0];
        Assert.Contains("k=" + vapid, authorization);
        using var signer = ECDsa.Create(WebPushCrypto.FromPublicKeyBytes(WebPushCrypto.FromBase64Url(vapid)));
        Assert.True(signer.VerifyData(Encoding.ASCII.GetBytes(jwt[..jwt.LastIndexOf('.')]), WebPushCrypto.FromBase64Url(jwt[(jwt.LastIndexOf('.') + 1)..]), HashAlgorithmName.SHA256));

        // Unsubscribing reports removed. A new subscription on the stub's gone-1 path then
        // receives nothing, and the list is empty afterwards, so the failed device was dropped.
        Assert.True((await JsonOf(await agent.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "/api/v1/push/subscriptions") { Content = JsonContent.Create(new { endpoint }) }))).GetProperty("removed").GetBoolean());
        await JsonOf(await agent.PostAsJsonAsync("/api/v1/push/subscriptions", new { endpoint = IntegrationsStub.Base + "/push/gone-1", keys }));
        Assert.Equal(0, (await JsonOf(await agent.PostAsync("/api/v1/push/test", null))).GetProperty("delivered").GetInt32());
        Assert.Empty((await JsonOf(await agent.GetAsync("/api/v1/push/subscriptions"))).EnumerateArray());
    }

    /// <summary>The payloads as ConversationService, SessionsController and SlaMonitorService send them.</summary>
    [Theory]
    [InlineData("ConversationAssigned", """{"sessionId":7,"displayName":"Ada","by":"bo"}""", "Conversation assigned to you", "Ada - assigned by bo", "assigned-7")]
    [InlineData("MentionCreated", """{"sessionId":7,"noteId":3,"by":"bo","byName":"Bo Berg","displayName":"Ada","preview":"look here"}""", "Bo Berg mentioned you", "look here", "mention-7")]
    [InlineData("SlaBreached", """{"sessionId":7,"displayName":"Ada","kind":"first_response","policy":"Gold"}""", "SLA target missed", "Ada: first response target (Gold)", "sla-7")]
    public void Agent_events_become_pushes_from_the_fields_their_senders_put_in(string method, string payload, string title, string body, string tag)
    {
        // Each row's title, body and tag come from fields in the payload, the tag ending in the
        // session id, and every push links to that conversation in the dashboard.
        var push = PushNotifications.ForAgentEvent("ada", method, JsonDocument.Parse(payload).RootElement)!;
        Assert.Equal((title, body, tag, "/dashboard/sessions?open=7"), (push.Title, push.Body, push.Tag, push.Url));
        // An event type with no push mapping gives null.
        Assert.Null(PushNotifications.ForAgentEvent("ada", "SessionUpdated", JsonDocument.Parse(payload).RootElement));
    }

    // ------------------------------------------------------------------ voice

    [Fact]
    public async Task Voice_calls_are_logged_sent_to_voicemail_and_reported_while_the_softphone_is_locked()
    {
        var admin = await factory.ClientForAsync("voice-admin", isAdmin: true);
        // Creates a voice inbox directly, with its auth token protected by ChannelSecretProtector
        // so the webhook check below can read it back.
        var inboxId = await WithAsync(async sp => (await sp.GetRequiredService<IChannelRepository>().AddInboxAsync(new Inbox
        {
            Name = "Phone", ChannelType = ChannelTypes.TwilioVoice,
            ConfigJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["accountSid"] = "AC1", ["phoneNumber"] = "+14155550100", ["authToken"] = sp.GetRequiredService<ChannelSecretProtector>().Protect("twilio-token") }),
        })).InboxId);
        var client = factory.CreateClient();
        // Signs the request the way Twilio does: the full URL followed by each form key and value
        // sorted by key, HMAC-SHA1 with the auth token, in base64.
        async Task<HttpResponseMessage> Hook(string action, Dictionary<string, string> form, string token = "twilio-token")
        {
            var url = $"http://localhost/api/v1/voice/{inboxId}/{action}";
            var signed = url + string.Concat(form.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + p.Value));
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Add("X-Twilio-Signature", Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(signed))));
            return await client.SendAsync(request);
        }
        var sid = "CA" + Guid.NewGuid().ToString("N");
        var call = new Dictionary<string, string> { ["CallSid"] = sid, ["From"] = "+4790000042", ["To"] = "+14155550100" };
        // A wrong token gives 401. The signed incoming call is answered with a Record verb, and
        // the recording callback attaches a recording of twelve seconds.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Hook("incoming", call, "wrong")).StatusCode);
        Assert.Contains("<Record ", await (await Hook("incoming", call)).Content.ReadAsStringAsync());
        await Hook("recording", new() { ["CallSid"] = sid, ["RecordingUrl"] = "https://api.twilio.com/2010-04-01/Accounts/AC1/Recordings/RE1", ["RecordingDuration"] = "12" });

        var voiceConfig = await JsonOf(await admin.GetAsync("/api/v1/voice/config"));
        // The config says unlicensed but still carries sdkIntegrity. The token and outbound calls
        // answer 402.
        Assert.False(voiceConfig.GetProperty("licensed").GetBoolean());
        Assert.True(voiceConfig.TryGetProperty("sdkIntegrity", out _)); // the softphone loads its SDK with it
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/voice/token")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/api/v1/voice/calls", new { to = "+4790000042", agentPhone = "+4790000043" })).StatusCode);
        // The call is logged as an inbound voicemail with a recording, so accepting it now
        // conflicts.
        var logged = (await JsonOf(await admin.GetAsync("/api/v1/voice/calls?days=1"))).EnumerateArray().Single(c => Str(c, "callSid") == sid);
        Assert.Equal(("voicemail", "inbound", "True"), (Str(logged, "status"), Str(logged, "direction"), Str(logged, "hasRecording")));
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync($"/api/v1/voice/calls/{sid}/accepted", null)).StatusCode);
        // Other calls may share the report, so only lower bounds are checked, apart from an answer
        // rate of 0. A non-admin gets 403.
        var report = await JsonOf(await admin.GetAsync("/api/v1/voice/report?days=7"));
        Assert.True(report.GetProperty("missed").GetInt32() >= 1 && report.GetProperty("voicemail").GetInt32() >= 1);
        Assert.Equal(0, report.GetProperty("answerRate").GetDouble());
        Assert.Equal(HttpStatusCode.Forbidden, (await (await factory.ClientForAsync("voice-agent")).GetAsync("/api/v1/voice/report?days=7")).StatusCode);
    }

    // ------------------------------------------------------------------ data import

    private async Task<JsonElement> RunImportAsync(HttpClient admin, int jobId, object? body = null)
    {
        // The run happens in the background, so the test waits for the runner to go idle before
        // reading the job.
        await JsonOf(await admin.PostAsJsonAsync($"/api/v1/imports/{jobId}/start", body ?? new { }));
        await factory.Services.GetRequiredService<ImportRunner>().WaitIdleAsync(TimeSpan.FromSeconds(60));
        return await JsonOf(await admin.GetAsync($"/api/v1/imports/{jobId}"));
    }

    [Fact]
    public async Task A_file_export_is_previewed_imported_with_its_problems_listed_and_cannot_be_run_twice()
    {
        var admin = await factory.ClientForAsync("import-admin", isAdmin: true);
        var source = "shop-" + Guid.NewGuid().ToString("N")[..8];
        // In the $$ raw string single braces are JSON and {{source}} is filled in. The export
        // holds a contact with no name or email, messages out of time order, a note, and a message
        // of an unknown kind with no time.
        var export = $$"""
            {"source":"{{source}}","contacts":[{"id":"c1","name":"Lin Import","email":"lin.{{source}}@example.com"},{"id":"c2"}],
             "labels":[{"id":"l1","name":"{{source}}","color":"#123456"}],"cannedResponses":[{"id":"k1","body":"Hello!","shortcut":"hi"}],
             "conversations":[{"id":"v1","contactId":"c1","subject":"Late parcel","status":"closed","labels":["{{source}}"],"messages":[
               {"id":"m2","kind":"agent","text":"On its way","at":"2024-01-01T10:05:00Z"},{"id":"m1","kind":"visitor","text":"Where is it?","at":"2024-01-01T10:00:00Z"},
               {"id":"m3","kind":"note","text":"Courier called"},{"id":"m4","kind":"robot","text":"?"}]}]}
            """;
        var form = new MultipartFormDataContent { { new StringContent(export), "file", "export.json" } };
        var job = (await JsonOf(await admin.PostAsync("/api/v1/imports/file/preview", form))).GetProperty("job");
        var preview = job.GetProperty("preview");
        // A fresh preview is a draft counting one contact, one conversation and three messages.
        Assert.Equal(("draft", 1, 1, 3), (Str(job, "status"), preview.GetProperty("contacts").GetInt32(), preview.GetProperty("conversations").GetInt32(), preview.GetProperty("messages").GetInt32()));
        // A CSV with only id and phone columns is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/v1/imports/file/preview", new MultipartFormDataContent { { new StringContent("id,phone\n1,2"), "file", "c.csv" } })).StatusCode);

        var done = await RunImportAsync(admin, job.GetProperty("id").GetInt32());
        Assert.Equal("completed", Str(done, "status"));
        Assert.Equal((1, 1, 2, 2, 1, 1), (done.GetProperty("contactsCreated").GetInt32(), done.GetProperty("conversationsImported").GetInt32(), done.GetProperty("messagesImported").GetInt32(),
            done.GetProperty("notesImported").GetInt32(), done.GetProperty("labelsCreated").GetInt32(), done.GetProperty("cannedCreated").GetInt32()));
        // The problem list names the contact c2 and at least one message.
        var errors = await JsonOf(await admin.GetAsync($"/api/v1/imports/{Str(done, "id")}/errors"));
        Assert.Contains(errors.EnumerateArray(), e => Str(e, "externalId") == "c2");
        Assert.Contains(errors.EnumerateArray(), e => Str(e, "kind") == "message");
        // A completed job can be neither started again nor cancelled; both give 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync($"/api/v1/imports/{Str(done, "id")}/start", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync($"/api/v1/imports/{Str(done, "id")}/cancel", null)).StatusCode);
    }

    /// <summary>
    /// Hands out a new plain HttpClient for every name.
    /// </summary>
    private sealed class PlainHttp : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }

    /// <summary>
    /// A Chatwoot on this machine is refused through the API (its SSRF guard), so the walk runs behind it: the
    /// preview through ImportService, the run through an ImportRunner whose client may reach the stand-in.
    /// </summary>
    private async Task<JsonElement> ChatwootImportAsync(string baseUrl, Action<ImportJob>? stoppedAt = null)
    {
        Assert.True(ChatwootConnection.TryCreate(baseUrl, 1, "cw-token", true, out var connection, out _));
        // The draft is made in its own scope, with a ChatwootClient on a plain HttpClient so it
        // can reach the stub's local address.
        var job = await WithAsync(sp => sp.GetRequiredService<ImportService>().CreateChatwootDraftAsync(new ChatwootClient(new HttpClient(), connection!), connection!, "import-admin", default));
        // Lets a test rewrite the draft into the state an earlier run left, saved before the
        // runner picks it up.
        if (stoppedAt is not null)
            await WithAsync<object?>(async sp => { stoppedAt(job); await sp.GetRequiredService<IImportRepository>().SaveJobAsync(job); return null; });
        // The runner is built by hand over the program's scope factory, using PlainHttp for its
        // own requests.
        var runner = new ImportRunner(factory.Services.GetRequiredService<IServiceScopeFactory>(), new PlainHttp(), NullLogger<ImportRunner>.Instance);
        // A null result from EnqueueAsync means the job was queued.
        Assert.Null(await runner.EnqueueAsync(job.ImportJobId, connection, default));
        await runner.WaitIdleAsync(TimeSpan.FromSeconds(60));
        return await JsonOf(await (await factory.ClientForAsync("import-admin", isAdmin: true)).GetAsync($"/api/v1/imports/{job.ImportJobId}"));
    }

    [Fact]
    public async Task A_chatwoot_account_is_imported_page_by_page_and_a_second_run_brings_nothing_in_twice()
    {
        var admin = await factory.ClientForAsync("import-admin", isAdmin: true);
        var account = new { baseUrl = IntegrationsStub.Base + "/chatwoot/", accountId = 1, apiToken = "cw-token" };
        // Through the API the stub's local address is refused with 400.
        Assert.Contains("cannot be used", Str(await JsonOf(await admin.PostAsJsonAsync("/api/v1/imports/chatwoot/preview", account), HttpStatusCode.BadRequest), "error"));
        // A bad token and an account the token is not a member of each throw ImportSourceException
        // with their own refusal.
        foreach (var (token, accountId, refusal) in new[] { ("cw-bad", 1, "rejected the token"), ("cw-token", 2, "not a member") })
        {
            Assert.True(ChatwootConnection.TryCreate(account.baseUrl, accountId, token, true, out var connection, out _));
            var error = await Assert.ThrowsAsync<ImportSourceException>(() => WithAsync(sp => sp.GetRequiredService<ImportService>().CreateChatwootDraftAsync(new ChatwootClient(new HttpClient(), connection!), connection!, "import-admin", default)));
            Assert.Contains(refusal, error.Message);
        }

        var first = await ChatwootImportAsync(account.baseUrl);
        var preview = first.GetProperty("preview");
        Assert.Equal((3, 3, 2, 1), (preview.GetProperty("contacts").GetInt32(), preview.GetProperty("conversations").GetInt32(), preview.GetProperty("labels").GetInt32(), preview.GetProperty("cannedResponses").GetInt32()));
        Assert.Equal("completed", Str(first, "status"));
        // Conversation 10 has 25 messages over two pages: one activity is left out and one private note becomes a note.
        Assert.Equal((3, 23 + 2 + 2, 2 + 1 + 1), (first.GetProperty("conversationsImported").GetInt32(), first.GetProperty("messagesImported").GetInt32(), first.GetProperty("notesImported").GetInt32()));
        Assert.Contains((await JsonOf(await admin.GetAsync($"/api/v1/imports/{Str(first, "id")}/errors"))).EnumerateArray(), e => Str(e, "kind") == "contact" && Str(e, "externalId") == "3");
        // A finished import cannot be started again, even when a token is given; it gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/v1/imports/{Str(first, "id")}/start", new { apiToken = "cw-token" })).StatusCode);

        var second = await ChatwootImportAsync(account.baseUrl);
        // Already there: 2 labels, 1 canned response, 2 contacts (the third has nothing to know it by) and 3 conversations.
        Assert.Equal((0, 0, 0, 8), (second.GetProperty("conversationsImported").GetInt32(), second.GetProperty("contactsCreated").GetInt32(),
            second.GetProperty("messagesImported").GetInt32(), second.GetProperty("alreadyImported").GetInt32()));
    }

    [Fact]
    public async Task A_chatwoot_import_that_stopped_carries_on_from_the_phase_and_page_it_reached()
    {
        // As an earlier run left it: failed while on the second page of conversations (the address by another name is a source of its own).
        var done = await ChatwootImportAsync($"http://localhost:{IntegrationsStub.Port}/chatwoot", job => (job.Status, job.Phase, job.Cursor) = ("failed", "conversations", 2));
        // Resuming on the second page of conversations brings in one conversation with two
        // messages. No canned response is created because that phase comes before conversations.
        Assert.Equal(("completed", 1, 2, 0), (Str(done, "status"), done.GetProperty("conversationsImported").GetInt32(),
            done.GetProperty("messagesImported").GetInt32(), done.GetProperty("cannedCreated").GetInt32()));
    }

    // ------------------------------------------------------------------ widget sites, identity secret, embed settings

    [Fact]
    public async Task Widget_sites_are_kept_by_admins_and_named_for_every_agent()
    {
        var admin = await factory.ClientForAsync("sites-admin", isAdmin: true);
        var agent = await factory.ClientForAsync("sites-agent");
        var key = "shop-" + Guid.NewGuid().ToString("N")[..6];
        // A colour name gives 400, an origin that is not a host gives 400, and an agent gets 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/sites", new { name = "Shop", siteKey = key, primaryColor = "red" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/sites", new { name = "Shop", siteKey = key, allowedOrigins = new[] { "not a host!" } })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.PostAsJsonAsync("/api/v1/sites", new { name = "Shop" })).StatusCode);
        // The site key is lower-cased, the colour is lower-cased, and "left" becomes
        // "bottom-left".
        var site = await JsonOf(await admin.PostAsJsonAsync("/api/v1/sites", new { name = "Shop", siteKey = key.ToUpperInvariant(), allowedOrigins = new[] { "shop.example.com" }, primaryColor = "#ABC", position = "left" }));
        Assert.Equal((key, "#abc", "bottom-left"), (Str(site, "siteKey"), Str(site, "primaryColor"), Str(site, "position")));
        Assert.Single(site.GetProperty("allowedDomains").EnumerateArray());
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/v1/sites", new { name = "Copy", siteKey = key })).StatusCode);

        // Agents may read site names but not the full site list.
        Assert.Contains((await JsonOf(await agent.GetAsync("/api/v1/sites/names"))).EnumerateArray(), s => Str(s, "siteKey") == key);
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync("/api/v1/sites")).StatusCode);
        var id = Str(site, "siteId");
        Assert.Equal("Shop EU", Str(await JsonOf(await admin.PutAsJsonAsync($"/api/v1/sites/{id}", new { name = "Shop EU", siteKey = key })), "name"));
        // A department id that does not exist gives 400. After delete the site gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/v1/sites/{id}", new { name = "Shop", siteKey = key, departmentId = 99999 })).StatusCode);
        await JsonOf(await admin.DeleteAsync($"/api/v1/sites/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/sites/{id}")).StatusCode);
    }

    [Fact]
    public async Task Widget_identity_secret_is_shown_once_and_embed_settings_save_only_whole_and_valid()
    {
        var admin = await factory.ClientForAsync("widget-admin", isAdmin: true);
        // Starts with no secret, so requiring identity is refused with 400.
        await admin.DeleteAsync("/api/v1/widget-identity/secret");
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/widget-identity/required", new { required = true })).StatusCode);
        // The new secret is 64 characters long. The state afterwards leaves it out, and only the
        // reveal call returns it again.
        var secret = Str(await JsonOf(await admin.PostAsync("/api/v1/widget-identity/secret", null)), "secret");
        Assert.Equal(64, secret.Length);
        var state = await JsonOf(await admin.GetAsync("/api/v1/widget-identity"));
        Assert.True(state.GetProperty("hasSecret").GetBoolean());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("secret").ValueKind);
        Assert.Equal(secret, Str(await JsonOf(await admin.PostAsync("/api/v1/widget-identity/secret/reveal", null)), "secret"));
        // With a secret in place the requirement is enforced. Deleting the secret turns
        // enforcement off again.
        await JsonOf(await admin.PutAsJsonAsync("/api/v1/widget-identity/required", new { required = true }));
        Assert.True((await JsonOf(await admin.GetAsync("/api/v1/widget-identity"))).GetProperty("enforced").GetBoolean());
        await admin.DeleteAsync("/api/v1/widget-identity/secret");
        Assert.False((await JsonOf(await admin.GetAsync("/api/v1/widget-identity"))).GetProperty("enforced").GetBoolean());

        // The finally block restores open settings even if an assertion fails.
        try
        {
            // One valid domain is saved along with the dark theme and the continuity delay.
            var saved = await JsonOf(await admin.PutAsJsonAsync("/api/v1/widget-settings", new { allowedDomains = new[] { "Shop.Example.com" }, theme = "dark", continuity = new { enabled = true, askAfterMinutes = 5 } }));
            Assert.Equal(("dark", 5), (Str(saved, "theme"), saved.GetProperty("continuity").GetProperty("askAfterMinutes").GetInt32()));
            Assert.Single(saved.GetProperty("allowedDomains").EnumerateArray());
            // A single bad domain or an unknown theme refuses the whole save, and the stored theme
            // stays dark.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/widget-settings", new { allowedDomains = new[] { "ok.example.com", "bad host" }, theme = "light" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/widget-settings", new { theme = "neon" })).StatusCode);
            Assert.Equal("dark", Str(await JsonOf(await admin.GetAsync("/api/v1/widget-settings")), "theme"));
        }
        finally
        {
            // Every other test's widget runs on any site again.
            await admin.PutAsJsonAsync("/api/v1/widget-settings", new { allowedDomains = Array.Empty<string>(), theme = "auto" });
        }
    }
}
