/*
 * Tests sign-in, password and two-factor rules, access tokens, roles, agents, departments and
 * teams, retention, IP controls, audit, settings and the API reference. Most tests send real HTTP
 * requests to the program hosted by ProgramFactory. A few call helpers directly: the login
 * throttle, TOTP, password hashing, permission resolution and allowlist matching. All tests in the
 * collection share one factory, so its database and stored settings outlive a single test. For
 * that reason each test uses its own login-name prefix, and tests that change global settings
 * restore them in finally blocks. Clients come from With, given a bearer token and an optional
 * forwarded address, and bodies are read through Json.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.Data;
using SelriTo.Web.Auth;
using SelriTo.Web.Util;

namespace SelriTo.Tests;

/// <summary>Sign-in, accounts and administration, through the program's own endpoints.</summary>
[Collection(ProgramCollection.Name)]
public class AdminTests(ProgramFactory factory)
{
    /// <summary>
    /// Password of the accounts that factory.ClientForAsync signs in. The change-password tests
    /// send it as the current password and expect it to be accepted.
    /// </summary>
    private const string Pw = "a long test password";

    /// <summary>
    /// Reads the whole body as a string and returns its root element, so callers can chain
    /// GetProperty. A body that isn't JSON makes JsonDocument.Parse throw, which fails the test.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage r) =>
        JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Each call returns a fresh client, so a token or forwarded address set here never reaches
    /// another client. X-Forwarded-For sets the address the server records and checks: the
    /// audit-log test reads it back as ipAddress, and the allowlist test is decided by it.
    /// </summary>
    private HttpClient With(string token, string? ip = null)
    {
        var c = factory.CreateClient();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (ip != null) c.DefaultRequestHeaders.Add("X-Forwarded-For", ip);
        return c;
    }

    /// <summary>
    /// Creates an access token through the owner's client, using the scope as its name as well. It
    /// returns the raw token from the creation response; the listing test shows the raw value is
    /// absent from later listings.
    /// </summary>
    private async Task<string> NewToken(HttpClient owner, string scope) =>
        (await Json(await owner.PostAsJsonAsync("/api/v1/access-tokens", new { name = scope, scope }))).GetProperty("token").GetString()!;

    /// <summary>
    /// Current TOTP code for the secret at this Unix second. A test that crosses a step boundary
    /// between computing and sending the code still passes, because Verify accepts one step of
    /// lateness (see the TOTP theory below).
    /// </summary>
    private static string Now(string secret) => Totp.ComputeCode(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    [Fact]
    public async Task Change_password_applies_the_policy_and_ends_sessions_held_on_the_old_one()
    {
        var old = await factory.ClientForAsync("cp_ann");
        // The access token is made before the change so the test can show that tokens, not only
        // sessions, stop working once the password changes.
        var pat = With(await NewToken(old, "read"));
        // "too short" has nine characters, under the twelve the policy demands, so the change is
        // refused with 400 and nothing is invalidated yet.
        Assert.Equal(HttpStatusCode.BadRequest, (await old.PostAsJsonAsync("/api/v1/auth/change-password", new { currentPassword = Pw, newPassword = "too short" })).StatusCode);

        var ok = await old.PostAsJsonAsync("/api/v1/auth/change-password", new { currentPassword = Pw, newPassword = "a brand new password" });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        // The success response carries a new bearer token; only this client works from here on.
        var fresh = With((await Json(ok)).GetProperty("token").GetString()!);

        // Both credentials issued under the old password now get 401, while the new token works
        // and can log out with 204.
        Assert.Equal(HttpStatusCode.Unauthorized, (await old.GetAsync("/api/v1/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await pat.GetAsync("/api/v1/departments")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await fresh.GetAsync("/api/v1/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await fresh.PostAsync("/api/v1/auth/logout", null)).StatusCode);
    }

    [Fact]
    public async Task An_account_still_on_the_install_packages_demo_password_can_only_see_itself_and_change_it()
    {
        // Stored value in the colon-separated format that HashPassword produces. It is written
        // straight into the repository, so the account starts on the demo password rather than on
        // one set through the API.
        const string seed = "PBKDF2-SHA256:100000:WkNoYXRTZWVkQWdlbnQwMDE=:UrPcESmWj496/w5vNYJFgrWeoLkgoVuQr5Tjw+K+0Gc=";
        using (var scope = factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IUserRepository>().CreateSampleUserAsync(new SampleUser { LoginName = "demo_kai", NickName = "Kai", Password = seed, IsAdmin = 1 });
        // The token is minted directly by TokenService with the same stored value, because the
        // test holds no plain-text password to sign in with.
        var c = With(factory.Services.GetRequiredService<TokenService>().GenerateToken("demo_kai", "Kai", true, seed));
        var held = await c.GetAsync("/api/v1/departments");
        // Ordinary endpoints answer 403 with PasswordChangeGate.Code while the account still has
        // the preset password.
        Assert.Equal(HttpStatusCode.Forbidden, held.StatusCode);
        Assert.Equal(PasswordChangeGate.Code, (await Json(held)).GetProperty("code").GetString());
        // /auth/me stays reachable and reports passwordIsPreset, which is how a client learns it
        // must send the user to change the password.
        Assert.True((await Json(await c.GetAsync("/api/v1/auth/me"))).GetProperty("passwordIsPreset").GetBoolean());
    }

    [Fact]
    public async Task Five_wrong_current_passwords_lock_password_change_even_for_the_right_one()
    {
        var c = await factory.ClientForAsync("thr_bo");
        // Each wrong current password is refused with 400 and counted as a failure.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/v1/auth/change-password", new { currentPassword = "not the password", newPassword = "a brand new password" })).StatusCode);
        // After five failures, the sixth attempt gets 429 even though it carries the correct
        // password: the lockout wins over a correct password.
        var locked = await c.PostAsJsonAsync("/api/v1/auth/change-password", new { currentPassword = Pw, newPassword = "a brand new password" });
        Assert.Equal((HttpStatusCode)429, locked.StatusCode);
    }

    [Fact]
    public void Throttle_locks_at_the_limit_and_forgets_after_the_window()
    {
        // Fixed UTC start. The clock lambda captures this local, so reassigning now later moves
        // the throttle's time without any waiting.
        var now = new DateTime(2030, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        // As the asserts show, the key locks after two failures inside a fifteen-minute window.
        var t = new LoginAttemptThrottle(2, TimeSpan.FromMinutes(15), 10, () => now);
        t.RecordFailedAttempt("k");
        Assert.False(t.IsLockedOut("k"));
        t.RecordFailedAttempt("k");
        Assert.True(t.IsLockedOut("k"));
        // Keys are case-sensitive: "K" has no failures of its own.
        Assert.False(t.IsLockedOut("K"));
        // Sixteen minutes later both failures are older than the fifteen-minute window, so the key
        // is free again.
        now = now.AddMinutes(16);
        Assert.False(t.IsLockedOut("k"));
    }

    [Fact]
    public async Task Two_factor_is_enabled_and_disabled_only_with_a_current_code_and_the_policy_holds_unenrolled_accounts()
    {
        var admin = await factory.ClientForAsync("tf_root", isAdmin: true);
        // setup returns the secret an authenticator needs. Two-factor is not on until enable
        // accepts a code made from that secret.
        var secret = (await Json(await admin.PostAsync("/api/v1/auth/2fa/setup", null))).GetProperty("secret").GetString()!;
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/auth/2fa/enable", new { code = "000000" })).StatusCode);
        // Enabling with the current code succeeds, and /agents/me then reports totpEnabled.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/v1/auth/2fa/enable", new { code = Now(secret) })).StatusCode);
        Assert.True((await Json(await admin.GetAsync("/api/v1/agents/me"))).GetProperty("totpEnabled").GetBoolean());

        var agent = await factory.ClientForAsync("tf_cy");
        try
        {
            // Requiring two-factor for everyone is a global setting on the shared factory. The
            // finally block turns it off again whatever fails in between.
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/security/two-factor", new { require = "everyone" })).StatusCode);
            // The unenrolled agent is held with 403 and TwoFactorEnrolmentGate.Code on normal
            // endpoints. /auth/me still answers and tells it mustEnrol, and the enrolled admin
            // passes.
            var held = await agent.GetAsync("/api/v1/departments");
            Assert.Equal(HttpStatusCode.Forbidden, held.StatusCode);
            Assert.Equal(TwoFactorEnrolmentGate.Code, (await Json(held)).GetProperty("code").GetString());
            Assert.True((await Json(await agent.GetAsync("/api/v1/auth/me"))).GetProperty("mustEnrol").GetBoolean());
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/v1/departments")).StatusCode);
            // While required, the enrolled admin cannot switch it off.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/auth/2fa/disable", new { code = Now(secret) })).StatusCode);
        }
        finally { await admin.PutAsJsonAsync("/api/v1/security/two-factor", new { require = "off" }); }
        // With the policy off, the agent passes again. The admin may now disable two-factor with a
        // current code, and the response reports totpEnabled as false.
        Assert.Equal(HttpStatusCode.OK, (await agent.GetAsync("/api/v1/departments")).StatusCode);
        var off = await admin.PostAsJsonAsync("/api/v1/auth/2fa/disable", new { code = Now(secret) });
        Assert.False((await Json(off)).GetProperty("totpEnabled").GetBoolean());
    }

    /// <summary>
    /// Codes run in 30-second steps. Time 59 lies in step 1 (30–59), 89 in step 2 and 119 in step
    /// 3. The step-1 code is therefore accepted at 89, one step late, and refused at 119, two steps
    /// late. The five-digit code fails whatever the time.
    /// </summary>
    [Theory]
    [InlineData(59, "287082", true)]        // RFC 6238 appendix B, SHA-1, last six digits
    [InlineData(1111111109, "081804", true)]
    [InlineData(1234567890, "005 924", true)] // separators are ignored
    [InlineData(89, "287082", true)]        // one step late is accepted
    [InlineData(119, "287082", false)]      // two steps late is not
    [InlineData(59, "28708", false)]
    public void Totp_follows_RFC_6238_with_one_step_of_skew(long at, string code, bool ok) =>
        Assert.Equal(ok, Totp.Verify("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", code, at));

    /// <summary>
    /// "elevenchars" has 11 characters and fails. "twelve chars" has 12, since the space counts,
    /// and passes. Twelve spaces reach the length but are all blank, so they fail.
    /// </summary>
    [Theory]
    [InlineData("elevenchars", false)]
    [InlineData("twelve chars", true)]
    [InlineData("            ", false)]
    public void Password_policy_wants_twelve_characters_that_are_not_all_blank(string pw, bool ok) =>
        Assert.Equal(ok, PasswordPolicy.IsAcceptable(pw, out _));

    [Fact]
    public void Stored_passwords_verify_only_their_own_password_and_legacy_values_ask_for_an_upgrade()
    {
        // The stored string begins with the scheme and iteration count. Such a value verifies only
        // its own password and needs no upgrade.
        var hash = PasswordHashing.HashPassword(Pw);
        Assert.StartsWith("PBKDF2-SHA256:100000:", hash);
        Assert.True(PasswordHashing.VerifyPassword(Pw, hash));
        Assert.False(PasswordHashing.VerifyPassword(Pw + "x", hash));
        Assert.False(PasswordHashing.NeedsUpgrade(hash));
        // A value without that prefix is treated as legacy: it is compared as given, so "plain"
        // verifies "plain", and NeedsUpgrade flags it.
        Assert.True(PasswordHashing.VerifyPassword("plain", "plain"));
        Assert.True(PasswordHashing.NeedsUpgrade("plain"));
        // Hashing the same password twice gives different stored strings, and the fingerprints of
        // those two strings differ too.
        Assert.NotEqual(PasswordFingerprint.Of(hash), PasswordFingerprint.Of(PasswordHashing.HashPassword(Pw)));
    }

    [Fact]
    public async Task Policies_admit_by_current_rights_and_the_hub_takes_the_token_from_the_query()
    {
        var admin = await factory.ClientForAsync("pol_root", isAdmin: true);
        var agent = await factory.ClientForAsync("pol_dee");
        // An agent without permissions can't create departments or read the audit log, and
        // /auth/me lists no permissions for it.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.PostAsJsonAsync("/api/v1/departments", new { name = "Pol A" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync("/api/v1/audit-log")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/v1/departments", new { name = "Pol A" })).StatusCode);
        Assert.Empty((await Json(await agent.GetAsync("/api/v1/auth/me"))).GetProperty("permissions").EnumerateArray());

        // A demoted administrator's token loses the role at once.
        var other = await factory.ClientForAsync("pol_eve", isAdmin: true);
        // The agent list is searched by login name to find the numeric id that the update route
        // needs.
        var id = (await Json(await admin.GetAsync("/api/v1/agents"))).EnumerateArray().First(u => u.GetProperty("loginName").GetString() == "pol_eve").GetProperty("userId").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/v1/agents/{id}", new { isAdmin = false })).StatusCode);
        // The demoted admin's existing token is refused at once, so admin rights are not taken
        // from the token alone.
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("/api/v1/audit-log")).StatusCode);

        // The agent's own JWT is sent as an access_token query parameter on the SignalR negotiate
        // route. The same request without it gets 401, which shows the hub reads the token from
        // the query.
        var jwt = agent.DefaultRequestHeaders.Authorization!.Parameter;
        var anon = factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsync($"/hubs/chat/negotiate?negotiateVersion=1&access_token={jwt}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsync("/hubs/chat/negotiate?negotiateVersion=1", null)).StatusCode);
    }

    [Fact]
    public async Task Access_tokens_are_created_listed_and_revoked_by_their_owner()
    {
        var owner = await factory.ClientForAsync("at_fay");
        // The scope is sent as "Write" and comes back as "write", so scope names are stored in
        // lower case.
        var created = await Json(await owner.PostAsJsonAsync("/api/v1/access-tokens", new { name = "ci", scope = "Write", expiresInDays = 30 }));
        var raw = created.GetProperty("token").GetString()!;
        Assert.StartsWith("zat_", raw);
        Assert.Equal("write", created.GetProperty("info").GetProperty("scope").GetString());
        // "admin" is not an accepted scope and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync("/api/v1/access-tokens", new { name = "x", scope = "admin" })).StatusCode);
        // Listing every user's tokens with all=true is refused to a non-admin.
        Assert.Equal(HttpStatusCode.Forbidden, (await owner.GetAsync("/api/v1/access-tokens?all=true")).StatusCode);

        var list = (await Json(await owner.GetAsync("/api/v1/access-tokens"))).EnumerateArray().ToList();
        // Exactly one token exists for this owner, and its listing never contains the raw secret.
        var id = Assert.Single(list).GetProperty("tokenId").GetInt32();
        Assert.DoesNotContain(raw, list[0].GetRawText());

        var pat = With(raw);
        // The access token authenticates as its owner: /auth/me returns the owner's login as
        // userId.
        Assert.Equal("at_fay", (await Json(await pat.GetAsync("/api/v1/auth/me"))).GetProperty("userId").GetString());
        // Another user deleting the token gets 404, the same as for a token that doesn't exist.
        // Only the owner's delete succeeds, after which the token is refused at once.
        Assert.Equal(HttpStatusCode.NotFound, (await (await factory.ClientForAsync("at_gus")).DeleteAsync($"/api/v1/access-tokens/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.DeleteAsync($"/api/v1/access-tokens/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await pat.GetAsync("/api/v1/departments")).StatusCode);
    }

    [Fact]
    public async Task Access_tokens_keep_to_their_scope_and_never_reach_reserved_or_denied_endpoints()
    {
        var admin = await factory.ClientForAsync("sc_root", isAdmin: true);
        // Both tokens belong to an admin, so any refusal below comes from the token's scope, not
        // from the account's rights.
        var read = With(await NewToken(admin, "read"));
        var write = With(await NewToken(admin, "write"));

        Assert.Equal(HttpStatusCode.OK, (await read.GetAsync("/api/v1/departments")).StatusCode);
        var ro = await read.PostAsJsonAsync("/api/v1/departments", new { name = "Sc A" });
        // A read token may GET, but its POST is refused with an error mentioning read-only, while
        // the write token creates the department.
        Assert.Equal(HttpStatusCode.Forbidden, ro.StatusCode);
        Assert.Contains("read-only", (await Json(ro)).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await write.PostAsJsonAsync("/api/v1/departments", new { name = "Sc A" })).StatusCode);

        // Reserved paths (token administration, own profile) and [DenyAccessTokens] endpoints answer 403 to any scope.
        foreach (var (method, path) in new[] { ("GET", "/api/v1/access-tokens"), ("PUT", "/api/v1/agents/me/signature"), ("POST", "/api/v1/agents"), ("GET", "/api/v1/security/two-factor") })
        {
            // Every request carries an empty JSON body, so the same message shape serves GET, PUT
            // and POST alike.
            var r = await write.SendAsync(new HttpRequestMessage(new HttpMethod(method), path) { Content = JsonContent.Create(new { }) });
            Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
            // Each refusal carries the code token_scope, which tells it apart from a role-based
            // 403.
            Assert.Equal("token_scope", (await Json(r)).GetProperty("code").GetString());
        }
        // A write token can't change a secret setting through the generic settings route either.
        Assert.Equal(HttpStatusCode.Forbidden, (await write.PutAsJsonAsync("/api/v1/Settings/Chatbot.ApiKey", new { value = "x" })).StatusCode);
        // An unknown token with the access-token prefix gets 401, not 403: it fails as a
        // credential before any scope check.
        Assert.Equal(HttpStatusCode.Unauthorized, (await With("zat_unknown").GetAsync("/api/v1/departments")).StatusCode);
    }

    [Fact]
    public async Task Agents_are_managed_by_admins_and_keep_their_own_profile()
    {
        var admin = await factory.ClientForAsync("ag_root", isAdmin: true);
        // A five-character password fails the twelve-character policy, so creation is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/agents", new { loginName = "ag_hal", nickName = "Hal", password = "short" })).StatusCode);
        var created = await admin.PostAsJsonAsync("/api/v1/agents", new { loginName = "ag_hal", nickName = "Hal", password = Pw, email = "hal@example.test" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await Json(created)).GetProperty("userId").GetInt32();
        // Login names are unique regardless of case, so the upper-case variant of an existing name
        // conflicts with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/v1/agents", new { loginName = "AG_HAL", nickName = "Hal", password = Pw })).StatusCode);
        Assert.Equal("Hally", (await Json(await admin.PutAsJsonAsync($"/api/v1/agents/{id}", new { nickName = "Hally" }))).GetProperty("nickName").GetString());
        var selfId = (await Json(await admin.GetAsync("/api/v1/agents/me"))).GetProperty("userId").GetInt32();
        // An admin can neither delete nor demote their own account; both answer 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/v1/agents/{selfId}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/v1/agents/{selfId}", new { isAdmin = false })).StatusCode);

        var hal = await factory.ClientForAsync("ag_hal");
        // A non-admin sees the agent list without the email field.
        Assert.False((await Json(await hal.GetAsync("/api/v1/agents"))).EnumerateArray().First().TryGetProperty("email", out _));
        Assert.Equal(HttpStatusCode.Forbidden, (await hal.PostAsJsonAsync("/api/v1/agents", new { loginName = "x", nickName = "x", password = Pw })).StatusCode);
        await hal.PutAsJsonAsync("/api/v1/agents/me/signature", new { signature = "Cheers,\r\nHal" });
        // The stored signature has its CRLF line endings turned into LF.
        Assert.Equal("Cheers,\nHal", (await Json(await hal.GetAsync("/api/v1/agents/me/signature"))).GetProperty("signature").GetString());
        // Time zones are checked: an unknown id is refused, while a known IANA id is stored and
        // read back.
        Assert.Equal(HttpStatusCode.BadRequest, (await hal.PutAsJsonAsync("/api/v1/agents/me/preferences", new { timeZone = "Mars/Olympus" })).StatusCode);
        await hal.PutAsJsonAsync("/api/v1/agents/me/preferences", new { timeZone = "Europe/London" });
        Assert.Equal("Europe/London", (await Json(await hal.GetAsync("/api/v1/agents/me/preferences"))).GetProperty("timeZone").GetString());

        // Sixteen bytes are sent as an image/png upload in a multipart field named file. The
        // avatar is then served by login name to a client with no token, again as image/png.
        var png = new ByteArrayContent([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52]);
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        Assert.Equal(HttpStatusCode.OK, (await hal.PostAsync("/api/v1/agents/me/avatar", new MultipartFormDataContent { { png, "file", "a.png" } })).StatusCode);
        var avatar = await factory.CreateClient().GetAsync("/api/v1/agents/avatar/ag_hal");
        Assert.Equal("image/png", avatar.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NoContent, (await hal.DeleteAsync("/api/v1/agents/me/avatar")).StatusCode);

        // Deleting the agent ends its sessions, so its token gets 401 on the next call.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/agents/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await hal.GetAsync("/api/v1/agents/me")).StatusCode);
    }

    [Fact]
    public async Task Roles_list_the_permissions_and_defining_or_giving_one_needs_the_licence()
    {
        var admin = await factory.ClientForAsync("ro_root", isAdmin: true);
        // GET /roles lists the permission catalogue as key and label pairs. It also says whether
        // roles can be edited, which is false without a licence.
        var body = await Json(await admin.GetAsync("/api/v1/roles"));
        var first = body.GetProperty("permissions")[0];
        Assert.Equal("reports.view", first.GetProperty("key").GetString());
        Assert.Equal("Reports", first.GetProperty("label").GetString());
        Assert.False(body.GetProperty("rolesEditable").GetBoolean());
        // Without the licence, defining a role and assigning a named role both answer 402.
        // Assigning an empty role, which clears the assignment, still succeeds.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync("/api/v1/roles", new { roles = new[] { new { name = "Leads", permissions = new[] { "reports.view" } } } })).StatusCode);
        await factory.ClientForAsync("ro_ida");
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync("/api/v1/roles/assignments/ro_ida", new { role = "Leads" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/roles/assignments/ro_ida", new { role = "" })).StatusCode);
    }

    [Fact]
    public void A_role_grants_its_known_permissions_to_the_logins_assigned_to_it()
    {
        // Definitions and assignments are JSON strings, as stored. ANN is looked up as ann, whose
        // role "team leads" matches "Team  Leads" despite the case and the doubled space. From
        // that role's list, bogus is dropped as unknown and the repeated reports.view appears
        // once, giving exactly ["reports.view"].
        const string defs = """[{"name":"Team  Leads","permissions":["reports.view","bogus","reports.view"]},{"name":"Admin","permissions":["kb.manage"]}]""";
        const string assigned = """{"ann":"team leads","bob":"Admin","cy":"Nobody"}""";
        Assert.Equal(new[] { "reports.view" }, Permissions.Resolve("ANN", defs, assigned));
        Assert.Empty(Permissions.Resolve("bob", defs, assigned));
        // cy is assigned a role that isn't defined, so it gets nothing. Definitions that aren't
        // valid JSON yield an empty set instead of an exception.
        Assert.Empty(Permissions.Resolve("cy", defs, assigned));
        Assert.Empty(Permissions.Resolve("ann", "not json", assigned));
    }

    [Fact]
    public async Task Departments_and_teams_are_kept_and_the_public_list_shows_names_only()
    {
        var admin = await factory.ClientForAsync("dp_root", isAdmin: true);
        await factory.ClientForAsync("dp_jo");
        // Department names are unique regardless of case, so "dp sales" conflicts with "Dp Sales".
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/v1/departments", new { name = "Dp Sales", description = "Pre-sales" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/v1/departments", new { name = "dp sales" })).StatusCode);
        var dept = (await Json(await admin.GetAsync("/api/v1/departments"))).EnumerateArray().First(d => d.GetProperty("name").GetString() == "Dp Sales");
        var id = dept.GetProperty("id").GetInt32();
        Assert.Equal("Pre-sales", dept.GetProperty("description").GetString());
        // Members are added by login name, and an unknown login is refused with 400. The
        // department detail then includes dp_jo.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/api/v1/departments/{id}/agents", new { agentUserId = "dp_jo" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/v1/departments/{id}/agents", new { agentUserId = "nobody" })).StatusCode);
        Assert.Contains("dp_jo", (await admin.GetStringAsync($"/api/v1/departments/{id}")));

        // The anonymous public list shows the department but never its agents.
        var pub = (await Json(await factory.CreateClient().GetAsync("/api/v1/departments/public"))).EnumerateArray().First(d => d.GetProperty("id").GetInt32() == id);
        Assert.False(pub.TryGetProperty("agents", out _));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/departments/{id}")).StatusCode);

        // An unknown member or a named colour such as red is refused. A hex colour is stored in
        // lower case, and member logins are stored in lower case too.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/teams", new { name = "Dp T", members = new[] { "ghost" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/teams", new { name = "Dp T", color = "red" })).StatusCode);
        var team = await Json(await admin.PostAsJsonAsync("/api/v1/teams", new { name = "Dp T", color = "#AABBCC", members = new[] { "DP_JO" } }));
        Assert.Equal("#aabbcc", team.GetProperty("color").GetString());
        Assert.Equal(new[] { "dp_jo" }, team.GetProperty("members").EnumerateArray().Select(m => m.GetString()));
        // The team response uses the snake-case team_id property, unlike the camel-case ids
        // elsewhere.
        var tid = team.GetProperty("team_id").GetInt32();
        // An update may rename the team and empty its member list.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/v1/teams/{tid}", new { name = "Dp Tier", members = Array.Empty<string>() })).StatusCode);
        Assert.Contains("Dp Tier", await admin.GetStringAsync("/api/v1/teams"));
        Assert.True((await admin.DeleteAsync($"/api/v1/teams/{tid}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Retention_asks_for_confirmation_and_its_run_deletes_old_closed_conversations_but_not_open_or_held_ones()
    {
        var admin = await factory.ClientForAsync("rt_root", isAdmin: true);
        int old, open, held;
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
            // Everything is dated 400 days back, older than any window used below. Two resolved
            // sessions and one open session go straight into the database. a is the one retention
            // should delete, b the one put under legal hold, and c the open one.
            var at = DateTime.UtcNow.AddDays(-400);
            SupportSession S(string status = "resolved") => new() { Status = status, BeginTime = at, ActiveTime = at, DisplayName = "rt" };
            var (a, b, c) = (S(), S(), S("open"));
            db.SupportSessions.AddRange(a, b, c);
            await db.SaveChangesAsync();
            (old, held, open) = (a.SessionId, b.SessionId, c.SessionId);
            var events = scope.ServiceProvider.GetRequiredService<IVisitorEventRepository>();
            await events.AddAsync([new VisitorEvent { VisitorId = "old_visitor", Name = "page_viewed", PropertiesJson = "{}", OccurredAt = at }]);
            // The repository removes visitor events older than 90 days directly; at least the
            // event just added qualifies.
            Assert.True(await events.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-90)) >= 1);
        }
        // A hold on a session that doesn't exist gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/v1/security/legal-holds", new { sessionId = int.MaxValue })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/v1/security/legal-holds", new { sessionId = held, reason = "litigation" })).StatusCode);
        Assert.Contains((await Json(await admin.GetAsync("/api/v1/security/legal-holds"))).EnumerateArray(), h => h.GetProperty("sessionId").GetInt32() == held);
        // Previews under 30 days are refused, so 29 gives 400 and 30 works. The preview counts
        // held sessions separately.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/v1/security/retention/preview?days=29")).StatusCode);
        Assert.True((await Json(await admin.GetAsync("/api/v1/security/retention/preview?days=30"))).GetProperty("heldCount").GetInt32() >= 1);
        // Running retention while it is disabled is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/v1/security/retention/run", null)).StatusCode);
        try
        {
            // In both cases shown, enabling without confirm answers 409. With 30 days the body
            // reports how many conversations would be affected, and only a repeat with confirm
            // true is stored.
            Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync("/api/v1/security/retention", new { enabled = true, days = 3650 })).StatusCode);
            var ask = await admin.PutAsJsonAsync("/api/v1/security/retention", new { enabled = true, days = 30 });
            Assert.Equal(HttpStatusCode.Conflict, ask.StatusCode);
            Assert.True((await Json(ask)).GetProperty("affected").GetInt32() >= 1);
            Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/security/retention", new { enabled = true, days = 30, confirm = true })).StatusCode);
            // The run reports how many conversations it deleted.
            var run = await Json(await admin.PostAsync("/api/v1/security/retention/run", null));
            Assert.True(run.GetProperty("conversations").GetInt32() >= 1);
        }
        finally { Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/security/retention", new { enabled = false, days = 0 })).StatusCode); }

        // After the run only the resolved, unheld session is gone. The open one and the held one
        // survive, although all three are 400 days old.
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
            Assert.False(db.SupportSessions.Any(s => s.SessionId == old));
            Assert.True(db.SupportSessions.Any(s => s.SessionId == open));
            Assert.True(db.SupportSessions.Any(s => s.SessionId == held));
        }
        // Removing the hold answers 204, and the run is recorded in the audit log with system as
        // the actor.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/security/legal-holds/{held}")).StatusCode);
        Assert.Contains((await Json(await admin.GetAsync("/api/v1/audit-log?action=retention.run"))).EnumerateArray(), r => r.GetProperty("actor").GetString() == "system");
    }

    [Fact]
    public async Task The_ip_allowlist_refuses_a_list_that_locks_out_its_saver_and_a_stored_list_holds_other_addresses_back()
    {
        var admin = await factory.ClientForAsync("ip_root", isAdmin: true);
        // The admin's JWT is reused so that one identity can appear to come from different
        // addresses through X-Forwarded-For.
        var token = admin.DefaultRequestHeaders.Authorization!.Parameter!;
        var inside = With(token, "203.0.113.9");
        // "10.1" is not a valid entry and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await inside.PutAsJsonAsync("/api/v1/security/ip-allowlist", new { cidrs = new[] { "10.1" } })).StatusCode);
        // A list that leaves out the caller's own address would lock the saver out. The lock-out
        // check answers first, with 409 and reason would_lock_out rather than 402.
        var lockout = await inside.PutAsJsonAsync("/api/v1/security/ip-allowlist", new { cidrs = new[] { "198.51.100.0/24" } });
        Assert.Equal(HttpStatusCode.Conflict, lockout.StatusCode);
        Assert.Equal("would_lock_out", (await Json(lockout)).GetProperty("reason").GetString());
        // A list that keeps the saver in is the paid feature.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await inside.PutAsJsonAsync("/api/v1/security/ip-allowlist", new { cidrs = new[] { "203.0.113.0/24" } })).StatusCode);

        using var scope = factory.Services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        // The repository write skips the licence check. It stores an IPv4 /24 and an IPv6 /32 so
        // the request checks below can run, and the finally block empties the shared setting
        // again.
        await settings.SaveSettingAsync(IpAllowlist.SettingName, IpAllowlist.Serialize(["203.0.113.0/24", "2001:db8::/32"]));
        try
        {
            // An address outside both prefixes gets 403 with IpAllowlist.Code. Addresses inside
            // either prefix pass, and the anonymous public department list stays reachable.
            var outside = await With(token, "198.51.100.7").GetAsync("/api/v1/departments");
            Assert.Equal(HttpStatusCode.Forbidden, outside.StatusCode);
            Assert.Equal(IpAllowlist.Code, (await Json(outside)).GetProperty("code").GetString());
            Assert.Equal(HttpStatusCode.OK, (await inside.GetAsync("/api/v1/departments")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await With(token, "2001:db8:5::1").GetAsync("/api/v1/departments")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await factory.CreateClient().GetAsync("/api/v1/departments/public")).StatusCode);
            // Clearing the list needs neither the licence nor an address on it.
            Assert.Equal(HttpStatusCode.OK, (await inside.PutAsJsonAsync("/api/v1/security/ip-allowlist", new { cidrs = Array.Empty<string>() })).StatusCode);
            // Once the list is cleared, the previously outside address passes again.
            Assert.Equal(HttpStatusCode.OK, (await With(token, "198.51.100.7").GetAsync("/api/v1/departments")).StatusCode);
        }
        finally { await settings.SaveSettingAsync(IpAllowlist.SettingName, IpAllowlist.Serialize([])); }
    }

    /// <summary>
    /// A bare address matches itself even when written as an IPv4-mapped IPv6 address. For /33 the
    /// first 33 bits must agree: the third 16-bit group 0x8000 sets bit 33 while the prefix has it
    /// clear, so there is no match. An IPv6 prefix never matches an IPv4 address.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.0/24", "203.0.113.250", true)]
    [InlineData("203.0.113.0/24", "203.0.112.1", false)]
    [InlineData("203.0.113.9", "::ffff:203.0.113.9", true)]
    [InlineData("2001:db8::/32", "2001:db8:ffff::1", true)]
    [InlineData("2001:db8::/33", "2001:db8:8000::1", false)]
    [InlineData("2001:db8::/32", "203.0.113.9", false)]
    public void Allowlist_entries_match_ipv4_and_ipv6_prefixes(string entry, string ip, bool match) =>
        Assert.Equal(match, IpAllowlist.Matches(entry, ip));

    [Fact]
    public async Task Ip_blocks_are_added_listed_and_removed_by_holders_of_the_permission()
    {
        var admin = await factory.ClientForAsync("ib_root", isAdmin: true);
        // A /33 prefix can't exist for IPv4, and an expiry already in the past is refused too;
        // both answer 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/ip-blocks", new { pattern = "10.0.0.0/33" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/ip-blocks", new { pattern = "192.0.2.1", expiresAt = DateTime.UtcNow.AddDays(-1) })).StatusCode);
        var id = (await Json(await admin.PostAsJsonAsync("/api/v1/ip-blocks", new { pattern = "192.0.2.0/24", reason = "spam" }))).GetProperty("ipBlockId").GetInt32();
        // The same pattern can't be blocked twice. The listing records the creating login in
        // createdBy.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/v1/ip-blocks", new { pattern = "192.0.2.0/24" })).StatusCode);
        Assert.Contains((await Json(await admin.GetAsync("/api/v1/ip-blocks"))).EnumerateArray(), b => b.GetProperty("ipBlockId").GetInt32() == id && b.GetProperty("createdBy").GetString() == "ib_root");
        // An agent without the permission can't even list blocks.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await factory.ClientForAsync("ib_kim")).GetAsync("/api/v1/ip-blocks")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/ip-blocks/{id}")).StatusCode);
        // A second delete of the same id gets 404, so nothing is reported as removed when nothing
        // was.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/v1/ip-blocks/{id}")).StatusCode);
    }

    [Fact]
    public async Task The_audit_log_filters_pages_and_exports_csv()
    {
        var admin = await factory.ClientForAsync("au_root", isAdmin: true);
        // The same admin token is sent with a forwarded address that the audit row should record.
        var ip = With(admin.DefaultRequestHeaders.Authorization!.Parameter!, "192.0.2.44");
        // The department name holds quotes and a comma to exercise the CSV quoting below.
        await ip.PostAsJsonAsync("/api/v1/departments", new { name = "Au \"One\", Ltd" });
        // Filtering by actor and action with limit 1 returns one row. X-Total-Count carries the
        // number of matching rows, here 1.
        var page = await ip.GetAsync("/api/v1/audit-log?actor=au_root&action=department.create&limit=1");
        var row = Assert.Single((await Json(page)).EnumerateArray());
        Assert.Equal("192.0.2.44", row.GetProperty("ipAddress").GetString());
        Assert.Equal("1", page.Headers.GetValues("X-Total-Count").Single());

        var csv = await admin.GetAsync("/api/v1/audit-log/export.csv?actor=au_root");
        var bytes = await csv.Content.ReadAsByteArrayAsync();
        // The export begins with three fixed bytes ahead of the UTF-8 text, which the test strips
        // before decoding.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var text = System.Text.Encoding.UTF8.GetString(bytes[3..]);
        Assert.StartsWith("AuditLogId,AtUtc,Actor,Action,Target,Details,IpAddress\r\n", text);
        // The field is wrapped in quotes because it contains a comma, and each inner quote is
        // doubled, so Au "One", Ltd becomes "Au ""One"", Ltd". Rows end with CRLF, as the header
        // line shows.
        Assert.Contains("\"Au \"\"One\"\", Ltd\"", text);
    }

    [Fact]
    public async Task Settings_are_stored_with_secrets_masked_and_security_rows_left_to_their_page()
    {
        var admin = await factory.ClientForAsync("st_root", isAdmin: true);
        // test-webhook with no URL configured is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/v1/Settings/test-webhook", null)).StatusCode);
        await admin.PutAsJsonAsync("/api/v1/Settings/Company.Name", new { value = "Acme" });
        await admin.PutAsJsonAsync("/api/v1/Settings/Admin.ApiKey", new { value = "k-secret" });
        Assert.Equal("Acme", (await Json(await admin.GetAsync("/api/v1/Settings/Company.Name"))).GetProperty("value").GetString());
        var all = await Json(await admin.GetAsync("/api/v1/Settings"));
        // Secret keys come back as eight asterisks in the full listing, while ordinary values such
        // as Company.Name are returned as stored.
        Assert.Equal("********", all.GetProperty("Admin.ApiKey").GetString());
        // Sending the mask back keeps the stored secret.
        await admin.PutAsJsonAsync("/api/v1/Settings/Admin.ApiKey", new { value = "********" });
        // Security.TwoFactor can't be written through the generic route, and a loopback webhook
        // URL is refused at save time.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/Settings/Security.TwoFactor", new { value = "{}" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/Settings/WebhookUrl", new { value = "http://127.0.0.1/hook" })).StatusCode);
        // Non-admins can't read settings at all.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await factory.ClientForAsync("st_lee")).GetAsync("/api/v1/Settings")).StatusCode);

        // Stored behind the check so the test event goes nowhere (the delivery refuses private targets).
        using var scope = factory.Services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        // The repository still holds the original secret after the mask was sent back.
        Assert.Equal("k-secret", await settings.LoadSettingAsync("Admin.ApiKey"));
        // The URL is written through the repository, which skips the save-time URL check. The
        // finally block blanks it again, and the call is audited as webhook.test.
        await settings.SaveSettingAsync("WebhookUrl", "http://127.0.0.1:9/hook");
        try { Assert.True((await Json(await admin.PostAsync("/api/v1/Settings/test-webhook", null))).GetProperty("success").GetBoolean()); }
        finally { await settings.SaveSettingAsync("WebhookUrl", ""); }
        Assert.Contains("webhook.test", await admin.GetStringAsync("/api/v1/audit-log?action=webhook.test"));
    }

    [Fact]
    public async Task The_plan_shows_the_free_tier_to_everyone_and_licence_and_seats_to_admins()
    {
        var admin = await Json(await (await factory.ClientForAsync("pl_root", isAdmin: true)).GetAsync("/api/v1/plan"));
        var agent = await Json(await (await factory.ClientForAsync("pl_mo")).GetAsync("/api/v1/plan"));
        // Without a licence, every listed feature is marked not included and license.valid is
        // false.
        Assert.All(admin.GetProperty("features").EnumerateArray(), f => Assert.False(f.GetProperty("included").GetBoolean()));
        Assert.False(admin.GetProperty("license").GetProperty("valid").GetBoolean());
        Assert.True(admin.GetProperty("seatUsage").GetProperty("activeAgents").GetInt32() >= 0);
        // Agents see the same edition but get null for license and seatUsage, which only admins
        // receive.
        Assert.Equal(admin.GetProperty("edition").GetString(), agent.GetProperty("edition").GetString());
        Assert.Equal(JsonValueKind.Null, agent.GetProperty("license").ValueKind);
        Assert.Equal(JsonValueKind.Null, agent.GetProperty("seatUsage").ValueKind);
    }

    [Fact]
    public async Task Onboarding_lists_the_setup_steps_and_can_be_dismissed_and_runtime_reports_the_process()
    {
        var admin = await factory.ClientForAsync("ob_root", isAdmin: true);
        var list = await Json(await admin.GetAsync("/api/v1/onboarding"));
        // The password step is already done for an account signed in through the factory. The
        // dismissed flag is stored, read back, and reset to false afterwards.
        Assert.True(list.GetProperty("items").EnumerateArray().First(i => i.GetProperty("key").GetString() == "password").GetProperty("done").GetBoolean());
        Assert.True((await Json(await admin.PutAsJsonAsync("/api/v1/onboarding/dismissed", new { dismissed = true }))).GetProperty("dismissed").GetBoolean());
        Assert.True((await Json(await admin.GetAsync("/api/v1/onboarding"))).GetProperty("dismissed").GetBoolean());
        await admin.PutAsJsonAsync("/api/v1/onboarding/dismissed", new { dismissed = false });

        var runtime = await Json(await admin.GetAsync("/api/v1/runtime"));
        // The runtime report includes process figures such as a positive thread count, and only
        // admins may read it.
        Assert.True(runtime.GetProperty("process").GetProperty("threads").GetInt32() > 0);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await factory.ClientForAsync("ob_ned")).GetAsync("/api/v1/runtime")).StatusCode);
    }

    [Fact]
    public async Task The_api_reference_describes_the_running_routes_without_a_token()
    {
        var client = factory.CreateClient();
        // The OpenAPI document is served without any token, and it reports a 3.x version and the
        // API title.
        var spec = await Json(await client.GetAsync("/api/docs/openapi.json"));
        Assert.StartsWith("3.", spec.GetProperty("openapi").GetString());
        Assert.Equal("SelriTo API", spec.GetProperty("info").GetProperty("title").GetString());
        // Only what an access token may call is documented.
        Assert.True(spec.GetProperty("paths").TryGetProperty("/api/v1/departments", out _));
        // Paths an access token can't call, such as token administration, are left out of the
        // document.
        Assert.False(spec.GetProperty("paths").TryGetProperty("/api/v1/access-tokens", out _));
        var page = await client.GetAsync("/api/docs");
        // /api/docs serves an HTML page.
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
    }
}
