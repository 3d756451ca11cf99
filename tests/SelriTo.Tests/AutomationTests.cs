/*
 * Integration tests that run the whole program through the shared ProgramFactory. Some call HTTP
 * endpoints as an admin, an agent or an anonymous widget client; some resolve repositories and
 * services from a DI scope and call them directly; the rest feed fixed inputs to pure rule,
 * schedule and backoff helpers. The helpers near the top are reused throughout. Json fails on any
 * non-success status, SessionAsync stores a conversation with per-test tweaks, WithSettingsAsync
 * overrides settings rows and restores them, Hosted finds a running background service, and Until
 * polls. Every test shares one host, so names, logins and visitor ids get Guid fragments to keep
 * them apart.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SelriTo.Core.Automation;
using SelriTo.Core.BotFlows;
using SelriTo.Core.Commerce;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.Data;
using SelriTo.Web.BotFlows;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Tests;

/// <summary>Automation, SLA, hours, triggers, campaigns, commerce, webhooks, dashboard, reports and bot flows.</summary>
[Collection(ProgramCollection.Name)]
public class AutomationTests(ProgramFactory factory)
{
    // ---- shared bits

    private static async Task<JsonElement> Json(HttpResponseMessage r)
    {
        // The body is read before the assertion so that a failure message carries both the numeric
        // status and the server's text, which is usually the validation reason.
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode}: {text}");
        // Clone gives an element that no longer depends on the parsed document, so callers can
        // keep it and navigate it after this method returns.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Stores one conversation through the repository of the caller's scope and returns the same
    /// instance, whose SessionId the tests then use to look it up or act on it.
    /// </summary>
    private static async Task<SupportSession> SessionAsync(IServiceProvider sp, Action<SupportSession>? set = null)
    {
        // The customer id is "v_" plus 12 hex characters of a new Guid, so conversations from
        // different tests and runs never share a visitor; the status defaults to open and both
        // times to now.
        var s = new SupportSession
        {
            CustomerId = "v_" + Guid.NewGuid().ToString("N")[..12], DisplayName = "Ada",
            BeginTime = DateTime.UtcNow, ActiveTime = DateTime.UtcNow, Status = "open",
        };
        // The caller's tweaks run before CreateAsync, so anything they set (agent, priority, begin
        // time, inbox) is what gets stored and overrides the defaults above.
        set?.Invoke(s);
        await sp.GetRequiredService<ISessionRepository>().CreateAsync(s);
        return s;
    }

    /// <summary>Runs <paramref name="body"/> with settings rows set, then puts the old values back.</summary>
    private async Task WithSettingsAsync(Func<Task> body, params (string Name, string Value)[] values)
    {
        // The scope lives for the whole body and the restore, so the same repository instance
        // writes the overrides and then puts the old values back.
        using var scope = factory.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        var old = new List<(string, string)>();
        foreach (var (name, value) in values)
        {
            // Each old value is read before it is overwritten; a setting that did not exist is
            // remembered as an empty string, so the restore writes "" instead of removing the row.
            old.Add((name, await repo.LoadSettingAsync(name) ?? ""));
            await repo.SaveSettingAsync(name, value);
        }
        // The finally block restores the settings even when an assertion inside the body throws,
        // so the next test on the shared host sees the original settings.
        try { await body(); }
        finally { foreach (var (name, value) in old) await repo.SaveSettingAsync(name, value); }
    }

    /// <summary>
    /// Single throws when no instance, or more than one, of the service type is registered as a
    /// hosted service, so a wrong registration fails the test straight away.
    /// </summary>
    private T Hosted<T>() => factory.Services.GetServices<IHostedService>().OfType<T>().Single();

    /// <summary>
    /// Polls read up to 101 times, 100 ms apart (about ten seconds), and returns the last value
    /// even when done never held, so the caller's own assertion reports the state it ended in.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var v = await read();
            if (done(v) || i == 100) return v;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Shorthand for a rule condition; key is only needed by fields such as contact_attribute that
    /// name a sub-item.
    /// </summary>
    private static RuleCondition C(string field, string op, string? value, string? key = null) =>
        new() { Field = field, Operator = op, Value = value, Key = key };

    // ---- 1. automation rules

    [Fact]
    public async Task Rules_are_listed_switched_off_and_deleted_while_writing_them_is_a_paid_feature()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        int id;
        // The rule is written through the repository because the create endpoint is paid (it
        // answers 402 below); this gives the test an existing rule to list, switch off and delete.
        using (var scope = factory.Services.CreateScope())
            id = (await scope.ServiceProvider.GetRequiredService<IAutomationRepository>().CreateRuleAsync(new AutomationRule
            {
                Name = "Urgent", EventName = "message_created", SortOrder = 10,
                ConditionsJson = AutomationRules.Serialize(RuleConditionSet.AllOf([C("message", "contains", "urgent")])),
                ActionsJson = AutomationRules.Serialize(new[] { new RuleAction { Type = "set_priority", Value = "high" } }),
            })).RuleId;

        // The listing is an array; the rule is picked out by its id because other tests may have
        // added rules to the shared database.
        var rule = (await Json(await admin.GetAsync("/api/v1/automation/rules"))).EnumerateArray().Single(r => r.GetProperty("ruleId").GetInt32() == id);
        Assert.True(rule.GetProperty("canModify").GetBoolean());
        // The AllOf condition set comes back as a flat conditions array, with the value stored as
        // written.
        Assert.Equal("urgent", rule.GetProperty("conditions")[0].GetProperty("value").GetString());

        var body = new { name = "x", eventName = "message_created", actions = new[] { new { type = "set_priority", value = "high" } } };
        // Creating a rule over HTTP needs the paid feature, so without it the endpoint answers 402
        // Payment Required.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/api/v1/automation/rules", body)).StatusCode);
        // Switching a rule on is gated the same way, while switching it off in the next call is
        // allowed and echoes enabled=false.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync($"/api/v1/automation/rules/{id}/enabled", new { enabled = true })).StatusCode);
        Assert.False((await Json(await admin.PostAsJsonAsync($"/api/v1/automation/rules/{id}/enabled", new { enabled = false }))).GetProperty("enabled").GetBoolean());
        await Json(await admin.DeleteAsync($"/api/v1/automation/rules/{id}"));
        // After the delete, the rule's own endpoint returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/automation/rules/{id}")).StatusCode);

        var agent = await factory.ClientForAsync("auto_agent");
        // An agent without the admin flag cannot even list rules.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync("/api/v1/automation/rules")).StatusCode);
    }

    [Fact]
    public async Task Conditions_match_the_facts_the_engine_reads_from_the_conversation()
    {
        // Reading Server builds and starts the host, so DI and the hosted services exist before
        // services are resolved from factory.Services.
        _ = factory.Server;
        using var scope = factory.Services.CreateScope();
        var sp = scope.ServiceProvider;
        // This inbox's schedule has offset 0 and an empty Monday with no other days, which the
        // engine is expected to treat as closed, so the business_hours fact reads "out".
        var closed = await sp.GetRequiredService<IChannelRepository>().AddInboxAsync(new Inbox
        {
            Name = "Closed inbox", ChannelType = "api", ConfigJson = "{}", BusinessHoursJson = "{\"timezoneOffsetMinutes\":0,\"monday\":[]}",
        });
        var s = await SessionAsync(sp, x =>
        {
            // Each value feeds one fact: the e-mail gives the domain, the tag the label, the
            // culture the browser language, and the page URL the page_url condition.
            x.Email = "ada@corp.example"; x.Tags = "VIP"; x.Priority = "high"; x.Culture = "en_GB";
            x.PageUrl = "https://shop.example/cart"; x.InboxId = closed.InboxId;
        });
        // Facts are built from the stored session plus the text of the incoming message, which the
        // message conditions are matched against.
        var facts = await sp.GetRequiredService<AutomationRuleEngine>().BuildFactsAsync(s, "My order is URGENT", default);
        bool All(params RuleCondition[] c) => AutomationRules.Matches(RuleConditionSet.AllOf(c), facts);

        // All six conditions hold together: the label "vip" matches the tag "VIP", "en" matches
        // the primary subtag of en_GB, "refund, urgent" is a comma list where any term is enough
        // and "urgent" matches "URGENT", and is_not Acme holds for a contact with no company.
        Assert.True(All(C("email_domain", "is", "corp.example"), C("label", "is", "vip"), C("browser_language", "is", "en"),
            C("message", "contains", "refund, urgent"), C("business_hours", "is", "out"), C("company", "is_not", "Acme")));
        // The priority is high, so "is urgent" fails; values are compared, not ranked.
        Assert.False(All(C("priority", "is", "urgent")));
        Assert.False(All(C("company", "is", "Acme")));
        // The message does contain "urgent", so not_contains fails.
        Assert.False(All(C("message", "not_contains", "urgent")));

        // The first group fails on priority, while the second is an "any" group that holds because
        // the page URL contains /cart, although the status is open, not resolved.
        var groups = new List<RuleConditionGroup>
        {
            new() { Match = "all", Conditions = [C("priority", "is", "urgent")] },
            new() { Match = "any", Conditions = [C("status", "is", "resolved"), C("page_url", "contains", "/cart")] },
        };
        // With match "any" over groups one passing group is enough; with "all" the failing first
        // group makes the set fail.
        Assert.True(AutomationRules.Matches(new RuleConditionSet { Match = "any", Groups = groups }, facts));
        Assert.False(AutomationRules.Matches(new RuleConditionSet { Match = "all", Groups = groups }, facts));
    }

    [Fact]
    public async Task Actions_change_the_conversation_and_each_reports_its_own_outcome()
    {
        _ = factory.Server;
        using var scope = factory.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var label = "Hot" + Guid.NewGuid().ToString("N")[..6];
        await sp.GetRequiredService<IConversationRepository>().CreateLabelAsync(new ConversationLabel { Name = label, Color = "#ff0000" });
        var s = await SessionAsync(sp);

        // The actions run in the listed order and the executor returns one outcome per action at
        // the same index, so a failing action does not stop the ones after it.
        var outcomes = await sp.GetRequiredService<AutomationActionExecutor>().ExecuteAsync(s.SessionId,
        [
            new() { Type = "set_priority", Value = "high" },
            new() { Type = "add_label", Value = label.ToLowerInvariant() },
            new() { Type = "add_label", Value = "no-such-label" },
            new() { Type = "add_note", Value = "Seen {name}" },
            new() { Type = "set_status", Value = "snoozed", Extra = "60" },
            new() { Type = "assign_department", Value = "999999" },
            new() { Type = "assign_agent", Value = "nobody-here" },
            new() { Type = "send_message", Value = "Hi {name}" },
        ], new ActionRunOptions("automation:test", "Automation", null, true, "test", 1));

        // Expected per index: priority set, the existing label found although given in lower case,
        // the unknown label refused, the note added, the snooze applied, department 999999 and
        // agent "nobody-here" refused, and send_message refused.
        Assert.Equal(new[] { true, true, false, true, true, false, false, false }, outcomes.Select(o => o.Ok));
        // The last outcome is send_message; the conversation has no live chat, so its detail says
        // "not live".
        Assert.Contains("not live", outcomes[^1].Detail);
        var after = (await sp.GetRequiredService<ISessionRepository>().GetByIdAsync(s.SessionId))!;
        Assert.Equal("high", after.Priority);
        Assert.Contains(label, after.Tags);
        // EffectiveStatus is used rather than Status, because snoozing is read through
        // SnoozedUntil as well.
        Assert.Equal("snoozed", ConversationState.EffectiveStatus(after));
        // Extra "60" is the snooze length in minutes; the 55 to 61 minute window leaves room for
        // the time the test itself takes.
        Assert.InRange(after.SnoozedUntil!.Value, DateTime.UtcNow.AddMinutes(55), DateTime.UtcNow.AddMinutes(61));
        // The note template's {name} is filled with the display name SessionAsync set, giving
        // "Seen" followed by that name.
        Assert.Equal("Seen Ada", (await sp.GetRequiredService<IConversationRepository>().GetNotesAsync(s.SessionId)).Single().Body);
    }

    /// <summary>
    /// ValidateConditions returns the reason as text (null would mean valid); each row expects a
    /// substring: label has no contains, status must be a known value, contact_attribute needs a
    /// key, business_hours takes only in or out, department ids must not be negative, and an e-mail
    /// condition needs a value.
    /// </summary>
    [Theory]
    [InlineData("label", "contains", "x", null, "does not apply")]
    [InlineData("status", "is", "bogus", null, "status must be")]
    [InlineData("contact_attribute", "is", "1", null, "attribute key")]
    [InlineData("business_hours", "is", "maybe", null, "in or out")]
    [InlineData("department", "is", "-1", null, "department id")]
    [InlineData("email", "is", "", null, "needs a value")]
    public void A_bad_condition_is_refused_with_its_reason(string field, string op, string value, string? key, string expected) =>
        Assert.Contains(expected, AutomationRules.ValidateConditions([C(field, op, value, key)], out _));

    /// <summary>
    /// Checked in the rule scope: a snooze of 0 minutes, a webhook that is not http(s), a malformed
    /// address, a department that is not a number, an ai_classify mode other than apply or suggest,
    /// and an unknown type.
    /// </summary>
    [Theory]
    [InlineData("set_status", "snoozed", "0", "Snooze minutes")]
    [InlineData("send_webhook", "ftp://example.test/x", null, "http(s) URL")]
    [InlineData("send_email", "not-an-address", null, "valid address")]
    [InlineData("assign_department", "abc", null, "needs an id")]
    [InlineData("ai_classify", "guess", null, "apply or suggest")]
    [InlineData("teleport", "x", null, "Unknown action")]
    public void A_bad_action_is_refused_with_its_reason(string type, string value, string? extra, string expected) =>
        Assert.Contains(expected, AutomationRules.ValidateActions([new RuleAction { Type = type, Value = value, Extra = extra }], ActionScope.Rule, out _));

    // ---- 2. assignment and SLA

    [Fact]
    public async Task Assignment_settings_are_checked_and_saved_and_switching_it_on_needs_the_paid_feature()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        int dept, team;
        using (var scope = factory.Services.CreateScope())
        {
            var departments = scope.ServiceProvider.GetRequiredService<IDepartmentRepository>();
            // A unique name lets the department be found again by name, since AddAsync's result is
            // not used, and keeps the team apart from those of other runs.
            var name = "Assign" + Guid.NewGuid().ToString("N")[..6];
            await departments.AddAsync(name);
            dept = (await departments.GetAllAsync()).Single(d => d.DepartmentName == name).DepartmentId;
            // The team is saved with auto_admin as its only member.
            team = (await scope.ServiceProvider.GetRequiredService<ITeamRepository>().SaveAsync(new Team { Name = name }, ["auto_admin"])).TeamId;
        }

        // Switching automatic assignment on is the paid part, so the request answers 402 Payment
        // Required.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync("/api/v1/automation/assignment", new { enabled = true })).StatusCode);
        // Each of these requests carries one bad section: an unknown method, an offer timeout of 5
        // seconds, or an override for a department that does not exist.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/automation/assignment", new { method = "random" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/automation/assignment", new { offerTimeoutSeconds = 5 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/automation/assignment",
            new { departmentOverrides = new Dictionary<string, bool?> { ["999999"] = false } })).StatusCode);
        // A refused request writes none of its sections.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/automation/assignment",
            new { method = "balanced", teamTargets = new Dictionary<string, int?> { ["999999"] = team } })).StatusCode);
        // Balanced was sent next to a team target keyed by an unknown department; reading the
        // method back shows the refused request left the method unsaved as well.
        Assert.NotEqual("balanced", (await Json(await admin.GetAsync("/api/v1/automation/assignment"))).GetProperty("method").GetString());

        // Enabled=false passes without the paid feature. The team target keyed "0" is what the
        // reply reports as globalTarget, while the key equal to the department id lands on that
        // department's row.
        var saved = await Json(await admin.PutAsJsonAsync("/api/v1/automation/assignment", new
        {
            enabled = false, method = "balanced", offerTimeoutSeconds = 45,
            departmentOverrides = new Dictionary<string, bool?> { [dept.ToString()] = false },
            teamTargets = new Dictionary<string, int?> { [dept.ToString()] = team, ["0"] = team },
        }));
        Assert.Equal("balanced", saved.GetProperty("method").GetString());
        Assert.Equal(45, saved.GetProperty("offerTimeoutSeconds").GetInt32());
        Assert.Equal(team, saved.GetProperty("globalTarget").GetInt32());
        // The department row carries both its switched-off override and its team target.
        var row = saved.GetProperty("departments").EnumerateArray().Single(d => d.GetProperty("departmentId").GetInt32() == dept);
        Assert.False(row.GetProperty("enabled").GetBoolean());
        Assert.Equal(team, row.GetProperty("teamId").GetInt32());

        // Stored as on, the paid gate still keeps the assigner from handing out chats.
        await WithSettingsAsync(async () =>
            Assert.Equal(0, await factory.Services.GetRequiredService<AutoAssignmentService>().RunOnceAsync(DateTime.UtcNow)),
            ("AutoAssign.Enabled", "true"));
        // The shared settings are set back to round_robin with empty override and target maps, so
        // later tests do not inherit this test's values.
        await Json(await admin.PutAsJsonAsync("/api/v1/automation/assignment", new
        {
            method = "round_robin", departmentOverrides = new Dictionary<string, bool?>(), teamTargets = new Dictionary<string, int?>(),
        }));
    }

    [Fact]
    public async Task Sla_policies_are_read_back_cleaned_while_saving_them_and_the_breach_monitor_are_paid()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        // The stored JSON has a padded name, an upper-case priority and a second policy with no
        // targets at all.
        var stored = "[{\"name\":\" Standard \",\"priority\":\"HIGH\",\"firstResponseMinutes\":15},{\"name\":\"Empty\"}]";
        await WithSettingsAsync(async () =>
        {
            // The read-back is cleaned: the name is trimmed, the priority is lower-cased, and the
            // policy without targets is dropped, which is why Single finds one.
            var policies = (await Json(await admin.GetAsync("/api/v1/automation/sla-policies"))).GetProperty("policies");
            var only = Assert.Single(policies.EnumerateArray());
            Assert.Equal("Standard", only.GetProperty("name").GetString());
            Assert.Equal("high", only.GetProperty("priority").GetString());

            // Saving policies over HTTP is paid and answers 402.
            Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync("/api/v1/automation/sla-policies",
                new { policies = new[] { new { name = "p", firstResponseMinutes = 5 } } })).StatusCode);
            using var scope = factory.Services.CreateScope();
            // A high-priority conversation begun two hours ago is far past the stored 15-minute
            // first response target, so only the paid gate explains a sweep that records nothing.
            await SessionAsync(scope.ServiceProvider, s => { s.Priority = "high"; s.BeginTime = DateTime.UtcNow.AddHours(-2); });
            // The empty operating-hours setting makes the schedule always open, so closed hours
            // cannot be why nothing is found.
            Assert.Equal(0, await Hosted<SlaMonitorService>().SweepAsync(DateTime.UtcNow));
        }, ("Sla.Policies", stored), ("Widget.OperatingHours", ""));
    }

    [Fact]
    public async Task A_breach_is_recorded_once_per_conversation_kind_and_due_time()
    {
        _ = factory.Server;
        using var scope = factory.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IAutomationRepository>();
        // Pending keeps the conversation among the SLA candidates checked at the end of the test.
        var s = await SessionAsync(scope.ServiceProvider, x => x.Status = "pending");
        var due = DateTime.UtcNow.AddMinutes(-5);
        SlaBreach Breach(string kind, DateTime at) => new()
        {
            SessionId = s.SessionId, Kind = kind, DueAt = at, DetectedAt = DateTime.UtcNow, PolicyName = "Standard",
        };

        // A breach is keyed by conversation, kind and due time: the same one again is refused,
        // while another kind with the same due time is added, leaving two rows.
        Assert.True(await repo.TryAddBreachAsync(Breach(SlaPolicies.FirstResponse, due)));
        Assert.False(await repo.TryAddBreachAsync(Breach(SlaPolicies.FirstResponse, due)));
        Assert.True(await repo.TryAddBreachAsync(Breach(SlaPolicies.Resolution, due)));
        Assert.Equal(2, (await repo.GetBreachesAsync(s.SessionId)).Count);
        Assert.Contains(await repo.GetSlaCandidatesAsync(DateTime.UtcNow.AddHours(-1), 5000), c => c.SessionId == s.SessionId);
        // Adding first_response to a stored "resolution" gives "first_response,resolution", so the
        // kind list does not keep insertion order.
        Assert.Equal("first_response,resolution", SlaPolicies.AddBreachKind("resolution", SlaPolicies.FirstResponse));
    }

    // Local time is UTC+1: Monday and Wednesday 09-17, Friday 22:00 to Saturday 02:00, Monday 15 Jan a holiday.
    private const string Week = "{\"timezoneOffsetMinutes\":60,\"monday\":[{\"open\":\"09:00\",\"close\":\"17:00\"}]," +
        "\"wednesday\":[{\"open\":\"09:00\",\"close\":\"17:00\"}],\"friday\":[{\"open\":\"22:00\",\"close\":\"02:00\"}],\"holidays\":[\"2024-01-15\"]}";

    /// <summary>
    /// The 2024 dates run Monday 8, Saturday 6, Friday 12, Sunday 14. Row two traced: 15:50Z is
    /// 16:50 local, ten minutes to the 17:00 close, Tuesday closed, Wednesday opens 09:00 local
    /// (08:00Z), plus 20 gives 08:20Z. Row three: 00:30Z Saturday is 01:30 local inside Friday's
    /// overnight window, 30 minutes to 02:00, then 30 from Monday 08:00Z.
    /// </summary>
    [Theory]
    [InlineData(Week, "2024-01-08T08:00:00Z", 30, "2024-01-08T08:30:00Z")] // inside the window
    [InlineData(Week, "2024-01-08T15:50:00Z", 30, "2024-01-10T08:20:00Z")] // 10 minutes Monday, 20 on Wednesday
    [InlineData(Week, "2024-01-06T00:30:00Z", 60, "2024-01-08T08:30:00Z")] // the overnight tail, then Monday
    [InlineData(Week, "2024-01-12T16:00:00Z", 30, "2024-01-12T21:30:00Z")] // waits for the evening window
    [InlineData(Week, "2024-01-14T12:00:00Z", 30, "2024-01-17T08:30:00Z")] // the holiday Monday is skipped
    [InlineData("", "2024-01-14T12:00:00Z", 30, "2024-01-14T12:30:00Z")] // no hours: always open
    public void The_sla_clock_runs_only_while_the_schedule_is_open(string schedule, string start, int minutes, string deadline)
    {
        var s = SlaSchedule.Parse(schedule);
        // AdjustToUniversal keeps the parsed times in UTC, so they compare equal to the UTC
        // deadline the schedule returns.
        var begin = DateTime.Parse(start, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        var due = DateTime.Parse(deadline, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        // Row four: Friday 16:00Z is 17:00 local, the evening window opens 22:00 local (21:00Z),
        // so 30 minutes end at 21:30Z. Row five: Sunday is closed, Monday 15 is a holiday, Tuesday
        // is closed, so the clock starts Wednesday 17 at 08:00Z.
        Assert.Equal(due, s.DeadlineUtc(begin, minutes));
        // The reverse measure over the same span must give back exactly the requested minutes,
        // which checks that both directions skip the same closed time.
        Assert.Equal(minutes, s.BusinessMinutesBetween(begin, due));
    }

    [Theory]
    [InlineData(30, 100, SlaState.Met)]
    [InlineData(90, 100, SlaState.Breached)]
    [InlineData(null, 50, SlaState.AtRisk)]
    [InlineData(null, 10, SlaState.OnTrack)]
    [InlineData(null, 61, SlaState.Breached)]
    public void A_first_response_is_met_breached_at_risk_or_on_track(int? repliedAfter, int nowAfter, SlaState expected)
    {
        var start = new DateTime(2024, 1, 8, 8, 0, 0, DateTimeKind.Utc);
        // The target is 60 minutes from an always-open start. A reply at 30 is met and one at 90
        // breached; with no reply, 10 minutes in is on track, 50 is at risk and 61 is breached.
        var e = SlaSchedule.AlwaysOpen().Evaluate(start, 60, start.AddMinutes(nowAfter), repliedAfter is int r ? start.AddMinutes(r) : null);
        Assert.Equal(expected, e.State);
    }

    [Fact]
    public void The_first_matching_policy_sets_the_targets_a_conversation_is_held_to()
    {
        // Validate returns the reason text or null. Names clash ignoring case ("A" and "a"), a
        // policy must set at least one target, and 0 minutes is outside the allowed range.
        Assert.Contains("Two policies", SlaPolicies.Validate([new SlaPolicy { Name = "A", FirstResponseMinutes = 5 }, new SlaPolicy { Name = "a", FirstResponseMinutes = 5 }], out _));
        Assert.Contains("sets no target", SlaPolicies.Validate([new SlaPolicy { Name = "A" }], out _));
        Assert.Contains("1 to 43200", SlaPolicies.Validate([new SlaPolicy { Name = "A", ResolutionMinutes = 0 }], out _));
        // The valid list is returned through policies in the same order, which Select below
        // depends on.
        Assert.Null(SlaPolicies.Validate([new SlaPolicy { Name = "VIP", Priority = "Urgent", FirstResponseMinutes = 5 },
            new SlaPolicy { Name = "Sales", DepartmentId = 3, ResolutionMinutes = 60 }, new SlaPolicy { Name = "All", FirstResponseMinutes = 30, NextResponseMinutes = 10 }], out var policies));

        var now = DateTime.UtcNow;
        // Every built conversation began 40 minutes ago, got its first agent reply 5 minutes
        // later, and has been waiting 12 minutes for the next reply.
        SupportSession S(int dept, string? priority, string status = "open") => new()
        {
            DepartmentId = dept, Priority = priority, Status = status, BeginTime = now.AddMinutes(-40),
            FirstAgentReplyAt = now.AddMinutes(-35), AwaitingReplySince = now.AddMinutes(-12),
        };
        // The first policy in list order that matches wins: the department 3 conversation also
        // fits Sales, but VIP comes first and its priority "Urgent" matches "urgent".
        Assert.Equal("VIP", SlaPolicies.Select(policies, S(3, "urgent"))!.Name);
        // Without a priority, VIP no longer matches, so the department rule picks Sales.
        Assert.Equal("Sales", SlaPolicies.Select(policies, S(3, null))!.Name);
        // All sets neither priority nor department, so it takes whatever the first two miss.
        var all = SlaPolicies.Select(policies, S(1, "low"))!;
        Assert.Equal("All", all.Name);

        // Only the targets All sets are evaluated: a first reply after 5 minutes against 30 is
        // met, and 12 minutes waiting against a 10-minute next response is breached; no resolution
        // target is set.
        var targets = SlaPolicies.Evaluate(S(1, null), all, SlaSchedule.AlwaysOpen(), now);
        Assert.Equal(new[] { (SlaPolicies.FirstResponse, SlaState.Met), (SlaPolicies.NextResponse, SlaState.Breached) }, targets.Select(t => (t.Kind, t.State)));
        var snoozed = S(1, null, "snoozed");
        snoozed.FirstAgentReplyAt = null;
        // Snoozed with no first reply yields no targets at all, so the SLA clock does not judge a
        // snoozed conversation.
        Assert.Empty(SlaPolicies.Evaluate(snoozed, all, SlaSchedule.AlwaysOpen(), now));
    }

    [Fact]
    public async Task The_dashboard_measures_an_agents_first_responses_against_the_target()
    {
        // A fresh login means the dashboard, which counts only this agent's conversations, sees
        // only the four made here.
        var login = "sla_" + Guid.NewGuid().ToString("N")[..6];
        var agent = await factory.ClientForAsync(login);
        using var scope = factory.Services.CreateScope();
        var now = DateTime.UtcNow;
        // With a 10-minute target, a reply after 5 minutes is met and the next one, after 25, is
        // breached.
        await SessionAsync(scope.ServiceProvider, s => { s.AgentUserId = login; s.BeginTime = now.AddMinutes(-60); s.FirstAgentReplyAt = now.AddMinutes(-55); });
        await SessionAsync(scope.ServiceProvider, s => { s.AgentUserId = login; s.BeginTime = now.AddMinutes(-60); s.FirstAgentReplyAt = now.AddMinutes(-35); });
        // Thirty minutes without a reply is breached and still open to action, so it is the only
        // conversation listed as actionable.
        var waiting = await SessionAsync(scope.ServiceProvider, s => { s.AgentUserId = login; s.BeginTime = now.AddMinutes(-30); });
        // One minute without a reply is on track and is left out of the attainment figure.
        await SessionAsync(scope.ServiceProvider, s => { s.AgentUserId = login; s.BeginTime = now.AddMinutes(-1); });

        await WithSettingsAsync(async () =>
        {
            var sla = await Json(await agent.GetAsync("/api/v1/dashboard/sla"));
            Assert.True(sla.GetProperty("enabled").GetBoolean());
            // Attainment counts only decided conversations: 1 met of 3 met or breached gives 33.3
            // percent, and the on-track one does not count.
            Assert.Equal((1, 2, 1), (sla.GetProperty("met").GetInt32(), sla.GetProperty("breached").GetInt32(), sla.GetProperty("onTrack").GetInt32()));
            Assert.Equal(33.3, sla.GetProperty("attainmentPercent").GetDouble());
            Assert.Equal(waiting.SessionId, Assert.Single(sla.GetProperty("actionable").EnumerateArray()).GetProperty("sessionId").GetInt32());
        }, ("Sla.FirstResponseMinutes", "10"), ("Widget.OperatingHours", ""));
    }

    // ---- 3. business hours and away message

    [Fact]
    public async Task Hours_and_the_away_message_are_saved_globally_and_per_inbox()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        int inboxId;
        using (var scope = factory.Services.CreateScope())
            inboxId = (await scope.ServiceProvider.GetRequiredService<IChannelRepository>().AddInboxAsync(new Inbox { Name = "Hours inbox", ChannelType = "api", ConfigJson = "{}" })).InboxId;
        // Only Monday is given, as an empty list; the read-back shows Friday empty too, so days
        // left out are closed.
        var closedAllWeek = new { timezoneOffsetMinutes = 0, monday = Array.Empty<object>() };

        await WithSettingsAsync(async () =>
        {
            // A 25:00 opening time is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/business-hours", new { schedule = new { monday = new[] { new { open = "25:00", close = "26:00" } } } })).StatusCode);
            // An away message of 1001 characters is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/business-hours", new { awayMessage = new string('x', 1001) })).StatusCode);
            // The away message is stored trimmed, and with every day closed openNow is false.
            var saved = (await Json(await admin.PutAsJsonAsync("/api/v1/business-hours", new { schedule = closedAllWeek, awayEnabled = true, awayMessage = " Back soon, {name} " }))).GetProperty("global");
            Assert.False(saved.GetProperty("openNow").GetBoolean());
            Assert.Equal("Back soon, {name}", saved.GetProperty("awayMessage").GetString());
            Assert.Equal(0, saved.GetProperty("schedule").GetProperty("friday").GetArrayLength());

            var open = new { timezoneOffsetMinutes = 0, sunday = new[] { new { open = "00:00", close = "00:00" } } };
            // For an inbox schedule an open and close both at 00:00 is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/v1/business-hours/inboxes/{inboxId}", new { schedule = open })).StatusCode);
            // Giving the inbox its own schedule sets inherited to false.
            var own = await Json(await admin.PutAsJsonAsync($"/api/v1/business-hours/inboxes/{inboxId}",
                new { schedule = new { sunday = new[] { new { open = "00:00", close = "23:59" } }, monday = new[] { new { open = "00:00", close = "23:59" } } } }));
            Assert.False(own.GetProperty("inherited").GetBoolean());
            // Inherit=true drops the inbox's own hours; openNow is false because the global
            // schedule saved above is closed all week.
            var inherited = await Json(await admin.PutAsJsonAsync($"/api/v1/business-hours/inboxes/{inboxId}", new { inherit = true }));
            Assert.True(inherited.GetProperty("inherited").GetBoolean());
            Assert.False(inherited.GetProperty("openNow").GetBoolean());
            // An unknown inbox is answered with 404.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("/api/v1/business-hours/inboxes/999999", new { inherit = true })).StatusCode);
        }, ("Widget.OperatingHours", ""), ("Widget.AwayEnabled", "false"), ("Widget.AwayMessage", ""));
    }

    [Fact]
    public async Task The_away_reply_answers_once_per_closed_spell_and_not_while_open()
    {
        _ = factory.Server;
        using var scope = factory.Services.CreateScope();
        var away = scope.ServiceProvider.GetRequiredService<AwayResponder>();
        var s = await SessionAsync(scope.ServiceProvider);
        var closed = "{\"timezoneOffsetMinutes\":0,\"monday\":[]}";

        // With no hours set the place is open, so the responder does nothing and says Open even
        // though the away reply is enabled.
        await WithSettingsAsync(async () => Assert.Equal(AwayResponder.Outcome.Open, await away.OnCustomerMessageAsync(s.SessionId, DateTime.UtcNow)),
            ("Widget.OperatingHours", ""), ("Widget.AwayEnabled", "true"));
        // Closed but with the away reply switched off gives NotEnabled.
        await WithSettingsAsync(async () => Assert.Equal(AwayResponder.Outcome.NotEnabled, await away.OnCustomerMessageAsync(s.SessionId, DateTime.UtcNow)),
            ("Widget.OperatingHours", closed), ("Widget.AwayEnabled", "false"));
        await WithSettingsAsync(async () =>
        {
            // The web chat is not live, so the reply is skipped - but the closed spell is claimed all the same.
            Assert.Equal(AwayResponder.Outcome.Skipped, await away.OnCustomerMessageAsync(s.SessionId, DateTime.UtcNow));
            // A second customer message in the same closed spell gives AlreadyHandled, so at most
            // one away reply goes out per spell.
            Assert.Equal(AwayResponder.Outcome.AlreadyHandled, await away.OnCustomerMessageAsync(s.SessionId, DateTime.UtcNow));
        }, ("Widget.OperatingHours", closed), ("Widget.AwayEnabled", "true"));
        // The claim is stored on the conversation: it is flagged OutsideHours and AwayReplyAt is
        // set even though no reply went out.
        var after = (await scope.ServiceProvider.GetRequiredService<ISessionRepository>().GetByIdAsync(s.SessionId))!;
        Assert.True(after.OutsideHours);
        Assert.NotNull(after.AwayReplyAt);
    }

    // ---- 4. chat triggers and campaigns

    [Fact]
    public async Task Chat_triggers_are_managed_and_the_widget_gets_those_matching_the_page()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        var name = "Pricing " + Guid.NewGuid().ToString("N")[..6];
        // A dwell time of 86 401 seconds is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/chat-triggers", new { name, enabled = true, dwellSeconds = 86_401, message = "Hi" })).StatusCode);
        // A department name that matches no team is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/chat-triggers", new { name, enabled = true, dwellSeconds = 5, message = "Hi", department = "No such team" })).StatusCode);
        // This trigger sets URL, language and visit-count conditions together, so each Served call
        // below breaks one of them.
        var id = (await Json(await admin.PostAsJsonAsync("/api/v1/chat-triggers",
            new { name, enabled = true, dwellSeconds = 5, message = "Questions about plans?", urlMatch = "/pricing", languageMatch = "EN", minVisitCount = 2 }))).GetProperty("triggerId").GetInt32();

        var widget = factory.CreateClient();
        // The widget client sends no credentials; Served reports whether this trigger's id is
        // among those returned for the page context in the query.
        async Task<bool> Served(string query) => (await Json(await widget.GetAsync("/api/v1/Widget/triggers?" + query))).EnumerateArray().Any(t => t.GetProperty("id").GetInt32() == id);
        // Matching ignores case in the URL, compares only the primary language subtag, and passes
        // when the visits reach the minimum of 2.
        Assert.True(await Served("url=https://x.example/PRICING&lang=en-GB&visits=2"));
        // Each of these breaks exactly one condition: too few visits, another language, or a URL
        // without /pricing.
        Assert.False(await Served("url=https://x.example/pricing&lang=en-GB&visits=1"));
        Assert.False(await Served("url=https://x.example/pricing&lang=de&visits=3"));
        Assert.False(await Served("url=https://x.example/blog&lang=en&visits=3"));
        // An empty query still serves the trigger, so context that is absent does not rule a
        // trigger out.
        Assert.True(await Served(""));

        // The update switches the trigger off, after which it is no longer served.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/v1/chat-triggers/{id}", new { name, enabled = false, dwellSeconds = 5, message = "Hi" })).StatusCode);
        Assert.False(await Served(""));
        var stored = (await Json(await admin.GetAsync("/api/v1/chat-triggers"))).EnumerateArray().Single(t => t.GetProperty("triggerId").GetInt32() == id);
        Assert.Equal(2, stored.GetProperty("minVisitCount").GetInt32()); // left alone when the update omits it
        // The first delete answers 204 and a second one 404, so deleting is not repeatable.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/chat-triggers/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/v1/chat-triggers/{id}")).StatusCode);
    }

    /// <summary>
    /// Each row sets one condition: URL contains ignoring case, referrer contains the term and
    /// fails on an empty referrer, language by primary subtag, and visit count, where a minimum of
    /// 3 fails with 2 seen while a minimum of 1 passes with 0.
    /// </summary>
    [Theory]
    [InlineData("/docs", null, null, 0, "https://a.example/DOCS/x", "", 0, true)]
    [InlineData(null, "google", null, 0, "https://a.example/", "https://www.google.com/search", 0, true)]
    [InlineData(null, "google", null, 0, "https://a.example/", "", 0, false)]
    [InlineData(null, null, "en-GB", 0, "https://a.example/", "", 0, true)] // primary subtags: en-GB and en_US
    [InlineData(null, null, "de", 0, "https://a.example/", "", 0, false)]
    [InlineData(null, null, null, 3, "https://a.example/", "", 2, false)]
    [InlineData(null, null, null, 1, "https://a.example/", "", 0, true)]
    public void A_trigger_applies_only_when_every_condition_it_sets_holds(string? url, string? referrer, string? language, int visits,
        string page, string from, int seen, bool expected)
    {
        var t = new ChatTrigger { Enabled = true, UrlMatch = url, ReferrerMatch = referrer, LanguageMatch = language, MinVisitCount = visits };
        // The visitor's culture is en_US in every row, so only the language row can fail on it.
        Assert.Equal(expected, TriggerMatch.Applies(t, new TriggerMatch.VisitorContext(page, from, "en_US", seen)));
    }

    [Fact]
    public async Task A_campaign_is_shown_once_per_visitor_and_counts_shown_and_opened()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        // An end time before the start time is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/campaigns",
            new { name = "Bad", message = "m", enabled = true, startsAt = "2030-01-02T00:00:00Z", endsAt = "2030-01-01T00:00:00Z" })).StatusCode);
        // A unique URL fragment keeps these campaigns from being offered on any other test's
        // pages.
        var match = "/shop-" + Guid.NewGuid().ToString("N")[..6];
        var id = (await Json(await admin.PostAsJsonAsync("/api/v1/campaigns", new { name = "Spring", message = "10% off today", enabled = true, urlMatch = match, dwellSeconds = 60 }))).GetProperty("id").GetInt32();
        // This campaign starts tomorrow, so it is not offered yet and is listed as scheduled.
        var later = (await Json(await admin.PostAsJsonAsync("/api/v1/campaigns", new { name = "Later", message = "Soon", enabled = true, urlMatch = match, startsAt = DateTime.UtcNow.AddDays(1) }))).GetProperty("id").GetInt32();
        int segment;
        using (var scope = factory.Services.CreateScope())
        {
            var contacts = scope.ServiceProvider.GetRequiredService<IContactRepository>();
            // The contact's name holds the unique fragment, so the segment below, which filters on
            // name contains that fragment, matches only this contact.
            var contact = await contacts.CreateAsync(new Contact { Name = "Member " + match[1..] });
            // The conversation links the visitor id "member…" to the contact; that link is how a
            // widget visitor is placed in the segment.
            await SessionAsync(scope.ServiceProvider, s => { s.CustomerId = "member" + match.Replace("/", "_"); s.ContactId = contact.ContactId; });
            segment = (await contacts.SaveSegmentAsync(new ContactSegment { Name = match, FilterJson = $"{{\"conditions\":[{{\"field\":\"name\",\"op\":\"contains\",\"value\":\"{match[1..]}\"}}]}}" })).SegmentId;
        }
        // The Members campaign is limited to that segment, so only the linked visitor is offered
        // it.
        var members = (await Json(await admin.PostAsJsonAsync("/api/v1/campaigns", new { name = "Members", message = "For you", enabled = true, urlMatch = match, segmentId = segment }))).GetProperty("id").GetInt32();

        var widget = factory.CreateClient();
        // Returns the ids of the campaigns offered to one visitor on one page of the same host.
        async Task<int[]> Offered(string visitor, string path) => (await Json(await widget.GetAsync($"/api/v1/widget/campaigns?visitor={visitor}&url=https://s.example{path}")))
            .EnumerateArray().Select(c => c.GetProperty("campaignId").GetInt32()).ToArray();
        Assert.Contains(id, await Offered("visitor_one", match));
        // The /blog page fails the URL match.
        Assert.DoesNotContain(id, await Offered("visitor_one", "/blog"));
        Assert.DoesNotContain(later, await Offered("visitor_one", match));
        Assert.DoesNotContain(members, await Offered("visitor_one", match));
        Assert.Contains(members, await Offered("member" + match.Replace("/", "_"), match));

        var shown = new { visitorId = "visitor_one", url = "https://s.example" + match };
        // The first shown report is recorded and the second for the same visitor is not, so a
        // visitor is counted once.
        Assert.True((await Json(await widget.PostAsJsonAsync($"/api/v1/widget/campaigns/{id}/shown", shown))).GetProperty("recorded").GetBoolean());
        Assert.False((await Json(await widget.PostAsJsonAsync($"/api/v1/widget/campaigns/{id}/shown", shown))).GetProperty("recorded").GetBoolean());
        // A campaign that has not started is not recorded as shown.
        Assert.False((await Json(await widget.PostAsJsonAsync($"/api/v1/widget/campaigns/{later}/shown", shown))).GetProperty("recorded").GetBoolean());
        await Json(await widget.PostAsJsonAsync($"/api/v1/widget/campaigns/{id}/opened", shown));
        // Once shown to visitor_one the campaign is not offered to them again, while visitor_two
        // still gets it.
        Assert.DoesNotContain(id, await Offered("visitor_one", match));
        Assert.Contains(id, await Offered("visitor_two", match));

        var list = (await Json(await admin.GetAsync("/api/v1/campaigns"))).EnumerateArray().ToList();
        var spring = list.Single(c => c.GetProperty("id").GetInt32() == id);
        // The totals show one shown and one opened, and the campaign is running since it has no
        // start or end time.
        Assert.Equal(("running", 1, 1), (spring.GetProperty("status").GetString(), spring.GetProperty("stats").GetProperty("shown").GetInt32(), spring.GetProperty("stats").GetProperty("opened").GetInt32()));
        Assert.Equal("scheduled", list.Single(c => c.GetProperty("id").GetInt32() == later).GetProperty("status").GetString());
        // Each campaign is deleted so the shared database does not keep offering them.
        foreach (var c in new[] { id, later, members }) Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/campaigns/{c}")).StatusCode);
    }

    // ---- 5. commerce

    [Fact]
    public async Task Commerce_triggers_are_a_paid_feature_while_the_widget_tick_still_records_events()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        // Creating commerce triggers is paid (402), and the listing reports entitled=false.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/api/v1/commerce/triggers",
            new { name = "Big cart", enabled = true, condition = "cart_value_above", cartValueAbove = 100, message = "Need help?" })).StatusCode);
        Assert.False((await Json(await admin.GetAsync("/api/v1/commerce/triggers"))).GetProperty("entitled").GetBoolean());

        var widget = factory.CreateClient();
        // A tick without an events array is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await widget.PostAsJsonAsync("/api/v1/widget/events", new { visitorId = "x" })).StatusCode);
        var visitor = "shopper_" + Guid.NewGuid().ToString("N")[..8];
        // The batch holds one valid cart event, a bare string and an event with an empty name.
        var tick = await Json(await widget.PostAsJsonAsync("/api/v1/widget/events", new
        {
            visitorId = visitor,
            events = new object[] { new { name = "cart_updated", properties = new { value = 150, currency = "EUR", items = new[] { new { id = "p1", price = 150 } } } }, "junk", new { name = "" } },
        }));
        // Accepted counts the valid events, and rejected lists the others by zero-based position,
        // here 1 and 2.
        Assert.Equal(1, tick.GetProperty("accepted").GetInt32());
        Assert.Equal(new[] { 1, 2 }, tick.GetProperty("rejected").EnumerateArray().Select(r => r.GetProperty("index").GetInt32()));
        // Without the paid feature no trigger can fire, so the tick offers nothing.
        Assert.Equal(JsonValueKind.Null, tick.GetProperty("offer").ValueKind);
        using var scope = factory.Services.CreateScope();
        // Only the accepted event is stored for the visitor.
        Assert.Single(await scope.ServiceProvider.GetRequiredService<IVisitorEventRepository>().GetForVisitorAsync(visitor, DateTime.UtcNow.AddHours(-1), 10));
        Assert.Equal(HttpStatusCode.OK, (await widget.PostAsJsonAsync("/api/v1/widget/events/offers/1/opened", new { visitorId = visitor })).StatusCode);
    }

    [Fact]
    public void Cart_rules_pick_the_due_triggers_in_order_and_say_when_to_check_again()
    {
        // A fixed time makes every delay computed below exact.
        var now = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        CommerceTrigger T(int id, string condition, Action<CommerceTrigger>? set = null)
        {
            // Each trigger waits DelaySeconds = 600 unless changed through set.
            var t = new CommerceTrigger { TriggerId = id, Name = condition, Condition = condition, Message = "m", DelaySeconds = 600 };
            set?.Invoke(t);
            return t;
        }
        // Trigger 1 needs a cart above 100 in EUR, 2 an abandoned cart, and 3 a viewed product
        // whose data matches "shoe".
        var triggers = new[] { T(1, "cart_value_above", t => { t.CartValueAbove = 100; t.Currency = "EUR"; }), T(2, "cart_abandoned"), T(3, "viewed_product", t => t.ProductMatch = "shoe") };
        // A product view six minutes ago and a cart update five minutes ago worth 150 in the given
        // currency.
        List<TrackedEvent> Events(string currency) =>
        [
            TrackedEvent.Parse("product_viewed", "{\"id\":\"p9\",\"name\":\"Running Shoe\"}", now.AddMinutes(-6)),
            TrackedEvent.Parse("cart_updated", $"{{\"value\":150,\"currency\":\"{currency}\",\"items\":[{{\"id\":\"p9\",\"price\":150}}]}}", now.AddMinutes(-5)),
        ];
        var none = new Dictionary<int, DateTime>();
        CommerceTriggerRules.Evaluation Run(IReadOnlyList<TrackedEvent> e, IReadOnlyDictionary<int, DateTime> shown, bool exit = false) =>
            CommerceTriggerRules.Evaluate(triggers, e, shown, new CommerceTriggerRules.Situation(now, exit, false));

        // Triggers 1 and 3 are due at once, while the abandoned-cart one waits for 600 seconds
        // without cart activity: the cart changed 300 seconds ago, so it should be checked again
        // in 600 − 300 = 300 seconds.
        var plain = Run(Events("EUR"), none);
        Assert.Equal(new[] { 1, 3 }, plain.Due.Select(t => t.TriggerId));
        Assert.Equal(300, plain.CheckInSeconds);
        triggers[1].OnExitIntent = true;
        // With OnExitIntent set and exit intent present, trigger 2 is due at once and is placed
        // first.
        Assert.Equal(new[] { 2, 1, 3 }, Run(Events("EUR"), none, exit: true).Due.Select(t => t.TriggerId));
        // In USD the cart-value trigger no longer applies, since its currency is EUR.
        Assert.Equal(new[] { 3 }, Run(Events("USD"), none).Due.Select(t => t.TriggerId));
        // Trigger 1 shown two hours ago is held back, and only 3 is due.
        Assert.Equal(new[] { 3 }, Run(Events("EUR"), new Dictionary<int, DateTime> { [1] = now.AddHours(-2) }).Due.Select(t => t.TriggerId));
        // A completed order stops every trigger, and CheckInSeconds is null since nothing is left
        // to wait for.
        var ordered = Events("EUR").Append(TrackedEvent.Parse("order_completed", "{\"orderId\":\"o1\"}", now.AddMinutes(-1))).ToList();
        Assert.Empty(Run(ordered, none).Due);
        Assert.Null(Run(ordered, none).CheckInSeconds);
    }

    [Fact]
    public async Task Discount_codes_go_out_one_each_when_visitors_ask_at_the_same_time()
    {
        _ = factory.Server;
        int id;
        using (var scope = factory.Services.CreateScope())
        {
            var repo = scope.ServiceProvider.GetRequiredService<ICommerceTriggerRepository>();
            // Enabled=false does not stop codes being added to the trigger or issued.
            id = (await repo.SaveAsync(new CommerceTrigger { Name = "Codes", Condition = "cart_abandoned", Message = "Use {code}", DiscountMode = "list", Enabled = false })).TriggerId;
            // Seventeen codes are offered but 16 are stored, since "save-01" repeats SAVE-01
            // ignoring case.
            Assert.Equal(16, await repo.AddCodesAsync(id, Enumerable.Range(1, 16).Select(i => $"SAVE-{i:00}").Append("save-01")));
        }
        // Sixteen visitors ask at the same time, each through its own scope and so its own
        // repository; Task.Yield returns control to the caller before the rest of each lambda
        // runs, so all requests are started together.
        var issued = await Task.WhenAll(Enumerable.Range(0, 16).Select(async i =>
        {
            await Task.Yield();
            using var scope = factory.Services.CreateScope();
            return (Visitor: $"buyer{i}", Code: await scope.ServiceProvider.GetRequiredService<ICommerceTriggerRepository>().IssueCodeAsync(id, $"buyer{i}", DateTime.UtcNow));
        }));

        // Every request gets a code and no code is issued twice.
        Assert.Equal(16, issued.Select(x => x.Code).Distinct().Count(c => c != null));
        using var check = factory.Services.CreateScope();
        // With all 16 codes issued, a 17th request gets null.
        Assert.Null(await check.ServiceProvider.GetRequiredService<ICommerceTriggerRepository>().IssueCodeAsync(id, "late", DateTime.UtcNow));
        var rows = await check.ServiceProvider.GetRequiredService<SelriToDbContext>().CommerceDiscountCodes.AsNoTracking().Where(c => c.TriggerId == id).ToListAsync();
        // Each stored code row names the visitor it was issued to.
        Assert.All(issued, x => Assert.Equal(x.Visitor, rows.Single(r => r.Code == x.Code).VisitorId));
    }

    [Fact]
    public async Task An_offer_is_recorded_within_its_gap_cap_and_once_per_visitor_rules()
    {
        _ = factory.Server;
        using var scope = factory.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICommerceTriggerRepository>();
        // MaxTotalCount = 2 is the cap the calls below run into.
        var id = (await repo.SaveAsync(new CommerceTrigger { Name = "Offer", Condition = "cart_abandoned", Message = "m", MaxTotalCount = 2 })).TriggerId;
        var now = DateTime.UtcNow;

        // The fourth argument is the earliest earlier offer that still counts; 24 hours back holds
        // the first offer inside that gap.
        Assert.True(await repo.TryRecordOfferAsync(id, "vis_a", true, now.AddHours(-24), now));
        Assert.False(await repo.TryRecordOfferAsync(id, "vis_a", true, now.AddHours(-24), now.AddMinutes(1))); // inside the gap
        // Passing DateTime.MinValue lets the second offer through.
        Assert.True(await repo.TryRecordOfferAsync(id, "vis_a", true, DateTime.MinValue, now.AddMinutes(2)));
        Assert.False(await repo.TryRecordOfferAsync(id, "vis_a", false, DateTime.MinValue, now.AddMinutes(3))); // the cap of 2

        // Visitor vis_b gets its own two offers, so the cap is counted per visitor.
        Assert.True(await repo.TryRecordOfferAsync(id, "vis_b", true, DateTime.MinValue, now));
        await repo.MarkOpenedAsync(id, "vis_b", now.AddMinutes(1));
        // Once vis_b has opened the offer, a call with the third argument true is refused while
        // the same call with false is recorded.
        Assert.False(await repo.TryRecordOfferAsync(id, "vis_b", true, DateTime.MinValue, now.AddMinutes(2)));
        Assert.True(await repo.TryRecordOfferAsync(id, "vis_b", false, DateTime.MinValue, now.AddMinutes(2)));

        // Six requests for vis_c race with the same 24-hour gap and exactly one is recorded.
        var racers = await Task.WhenAll(Enumerable.Range(0, 6).Select(async _ =>
        {
            await Task.Yield();
            using var s = factory.Services.CreateScope();
            return await s.ServiceProvider.GetRequiredService<ICommerceTriggerRepository>().TryRecordOfferAsync(id, "vis_c", true, now.AddHours(-24), now);
        }));
        Assert.Single(racers, r => r);
        var stats = (await repo.GetStatsAsync()).Single(s => s.TriggerId == id);
        // Shown is 2 for vis_a, 2 for vis_b and 1 for vis_c, giving 5; opened is vis_b's single
        // open.
        Assert.Equal((5, 1), (stats.Shown, stats.Opened));
    }

    // ---- 6. outbound webhooks

    [Fact]
    public async Task A_refused_webhook_fails_in_the_outbox_and_can_be_retried_and_purged()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        await WithSettingsAsync(async () =>
        {
            // Sending a test webhook puts a row in the outbox for the ftp URL set below.
            await Json(await admin.PostAsync("/api/v1/Settings/test-webhook", null));
            // The row is found by its URL prefix among up to 500 outbox items, and each read
            // fetches the list afresh.
            async Task<JsonElement> Row() => (await Json(await admin.GetAsync("/api/v1/webhooks/outbox?top=500"))).GetProperty("items")
                .EnumerateArray().First(i => i.GetProperty("url").GetString()!.StartsWith("ftp://hooks.example"));
            // Delivery is done in the background, so the test polls until the row is Failed.
            var row = await Until(Row, r => r.GetProperty("status").GetString() == "Failed");
            // One attempt is enough: the refused scheme fails the row at once instead of
            // scheduling a retry.
            Assert.Equal(("Failed", 1), (row.GetProperty("status").GetString(), row.GetProperty("attemptCount").GetInt32()));
            Assert.StartsWith("Refused", row.GetProperty("lastError").GetString());

            var id = row.GetProperty("id").GetInt64();
            // A retry puts the failed row back in the queue; the URL is still ftp, so it fails
            // again.
            Assert.True((await Json(await admin.PostAsync($"/api/v1/webhooks/outbox/{id}/retry", null))).GetProperty("requeued").GetBoolean());
            Assert.Equal("Failed", (await Until(Row, r => r.GetProperty("status").GetString() == "Failed")).GetProperty("status").GetString());
            // An unknown status filter, or purging Pending rows, is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/v1/webhooks/outbox?status=Lost")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/v1/webhooks/outbox/purge?status=Pending", null)).StatusCode);
            // The status filter for purging is accepted in lower case.
            Assert.True((await Json(await admin.PostAsync("/api/v1/webhooks/outbox/purge?status=failed", null))).GetProperty("deleted").GetInt32() >= 1);
            Assert.Equal(0, (await Json(await admin.GetAsync("/api/v1/webhooks/outbox?status=Failed"))).GetProperty("items").GetArrayLength());
        }, ("WebhookUrl", "ftp://hooks.example/in"));
    }

    [Fact]
    public async Task A_private_receiver_allowed_by_configuration_gets_signed_deliveries_and_outbox_retries()
    {
        // A second host of the program with private targets allowed; the shared one keeps them refused.
        using var app = factory.WithWebHostBuilder(b => b.UseSetting("Webhooks:AllowPrivateTargets", "true"));
        // A free local port and an HttpListener on the loopback address stand in for the receiver.
        var port = Stubs.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Waits up to 20 seconds for one request, reads its body, answers with the given status
        // and closes the response, and only then awaits the sending task, which could not finish
        // while the reply was still open; a failure of the send surfaces here.
        async Task<(HttpListenerRequest Request, string Body)> Answer(Task sending, int status)
        {
            var ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ctx.Response.StatusCode = status;
            ctx.Response.Close();
            await sending;
            return (ctx.Request, body);
        }

        await WithSettingsAsync(async () =>
        {
            // The notifier comes from the second host, the one with private targets allowed;
            // allowRetry=false sends a single direct request.
            var notifier = app.Services.GetRequiredService<ChatApiNotificationService>();
            var (request, body) = await Answer(notifier.NotifyAsync("CONVERSATION_END", new { id = 7 }, allowRetry: false), 204);
            var ts = request.Headers["X-Chat-Timestamp"]!;
            // The expected signature is the HMAC-SHA256, keyed by the signing secret, of the
            // timestamp header, a dot and the raw body, written in lower-case hex.
            var mac = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(Encoding.UTF8.GetBytes("s3cret"), Encoding.UTF8.GetBytes(ts + "." + body))).ToLowerInvariant();
            // Both signature headers carry the same sha256= value.
            Assert.Equal(("CONVERSATION_END", "sha256=" + mac, "sha256=" + mac), (request.Headers["X-Chat-Event"], request.Headers["X-SelriTo-Signature"], request.Headers["X-ZChat-Signature"]));
            // The body wraps the event name and its data object in that order.
            Assert.Equal("{\"event\":\"CONVERSATION_END\",\"data\":{\"id\":7}}", body);
        }, ("WebhookUrl", $"http://127.0.0.1:{port}/hook"), ("Webhooks.SigningSecret", "s3cret"));

        // A queued row: refused with 503 it is rescheduled, then delivered with the bytes and signature it was queued with.
        using var scope = app.Services.CreateScope();
        // The row is written directly so its payload, timestamp and signatures are fixed values
        // that can be compared after it is sent.
        var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();
        var row = new WebhookOutbox
        {
            EventType = "SLA_BREACHED", Url = $"http://127.0.0.1:{port}/q", Payload = "{\"n\":1}", Timestamp = "1700000000", LegacySignature = "legacy",
            BodySignature = "sha256=stored", Status = "Pending", NextAttemptAt = DateTime.UtcNow.AddSeconds(5), CreatedAt = DateTime.UtcNow,
        };
        db.WebhookOutbox.Add(row);
        await db.SaveChangesAsync();
        var dispatcher = app.Services.GetServices<IHostedService>().OfType<WebhookOutboxDispatcher>().Single();
        // Dispatching at now+6 s makes the row due, since its NextAttemptAt is now+5 s; the
        // receiver answers 503.
        await Answer(dispatcher.DispatchDueAsync(DateTime.UtcNow.AddSeconds(6)), 503);
        await db.Entry(row).ReloadAsync();
        Assert.Equal(("Pending", 1), (row.Status, row.AttemptCount));
        // After one retryable failure the next attempt is about 30 seconds later, the first step
        // of the backoff.
        Assert.InRange(row.NextAttemptAt, DateTime.UtcNow.AddSeconds(25), DateTime.UtcNow.AddSeconds(31));
        // Dispatching at now+31 s is past that time, and a 200 reply marks the row delivered on
        // its second attempt.
        var (retried, payload) = await Answer(dispatcher.DispatchDueAsync(DateTime.UtcNow.AddSeconds(31)), 200);
        await db.Entry(row).ReloadAsync();
        Assert.Equal(("Delivered", 2), (row.Status, row.AttemptCount));
        // The stored payload, signature and timestamp are sent as they were stored, not recomputed
        // from the current secret.
        Assert.Equal(("{\"n\":1}", "sha256=stored", "1700000000"), (payload, retried.Headers["X-SelriTo-Signature"], retried.Headers["X-Chat-Timestamp"]));
    }

    /// <summary>
    /// Backoff traced: a retryable failure after 0 attempts waits 30 seconds and after 4 waits
    /// 7200; the sixth attempt fails the row. A permanent failure or a delivery ends the row with
    /// NextAttemptAt unchanged.
    /// </summary>
    [Theory]
    [InlineData(0, ChatApiNotificationService.DeliveryResult.RetryableFailure, "Pending", 30)]
    [InlineData(4, ChatApiNotificationService.DeliveryResult.RetryableFailure, "Pending", 7200)]
    [InlineData(5, ChatApiNotificationService.DeliveryResult.RetryableFailure, "Failed", 0)]
    [InlineData(2, ChatApiNotificationService.DeliveryResult.PermanentFailure, "Failed", 0)]
    [InlineData(3, ChatApiNotificationService.DeliveryResult.Delivered, "Delivered", 0)]
    public void Each_attempt_moves_an_outbox_row_on_the_backoff_schedule(int attempts, ChatApiNotificationService.DeliveryResult result, string status, int delay)
    {
        var now = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var row = new WebhookOutbox { Status = "Pending", AttemptCount = attempts, NextAttemptAt = now };
        WebhookOutboxDispatcher.Record(row, result, now);
        // AttemptCount goes up by one whatever the result.
        Assert.Equal((status, attempts + 1), (row.Status, row.AttemptCount));
        Assert.Equal(now.AddSeconds(delay), row.NextAttemptAt);
    }

    // ---- 7. dashboard analytics

    [Fact]
    public async Task The_dashboard_counts_only_the_agents_own_conversations()
    {
        var login = "dash_" + Guid.NewGuid().ToString("N")[..6];
        var agent = await factory.ClientForAsync(login);
        using (var scope = factory.Services.CreateScope())
        {
            var now = DateTime.UtcNow;
            // Each conversation began 5 seconds ago and gets its first agent reply after 60, 120
            // or 7200 seconds, with ratings 5, 3 and none.
            foreach (var (rating, reply) in new (int?, int)[] { (5, 60), (3, 120), (null, 7200) })
                await SessionAsync(scope.ServiceProvider, s =>
                {
                    // Only the rating-3 conversation has a feedback message.
                    s.AgentUserId = login; s.BeginTime = now.AddSeconds(-5); s.FeedbackRating = rating; s.FeedbackMessage = rating == 3 ? "ok" : null;
                    s.FirstAgentReplyAt = s.BeginTime.AddSeconds(reply);
                });
        }

        var stats = await Json(await agent.GetAsync("/api/v1/dashboard/stats"));
        // The expected 90-second average is the mean of 60 and 120 alone, so the 7200-second reply
        // is not counted; the rating average is (5 + 3) / 2 = 4, and the unrated one is left out.
        Assert.Equal((3, 90.0, 4.0), (stats.GetProperty("totalSessionsToday").GetInt32(), stats.GetProperty("avgResponseSeconds").GetDouble(), stats.GetProperty("avgRating").GetDouble()));
        // Seven days ask for seven points, and their counts add up to the three conversations.
        var series = (await Json(await agent.GetAsync("/api/v1/dashboard/timeseries?days=7"))).GetProperty("series");
        Assert.Equal(7, series.GetArrayLength());
        Assert.Equal(3, series.EnumerateArray().Sum(p => p.GetProperty("count").GetInt32()));
        Assert.Equal(3, (await Json(await agent.GetAsync("/api/v1/dashboard/heatmap"))).GetProperty("cells").EnumerateArray().Sum(c => c.GetProperty("count").GetInt32()));
        var csat = await Json(await agent.GetAsync("/api/v1/dashboard/csat"));
        // Two rated conversations average 4, one of them five stars; filtering by rating 3 gives
        // one response.
        Assert.Equal((2, 4.0, 1), (csat.GetProperty("totalRated").GetInt32(), csat.GetProperty("avgRating").GetDouble(), csat.GetProperty("distribution").GetProperty("fiveStar").GetInt32()));
        Assert.Equal(1, (await Json(await agent.GetAsync("/api/v1/dashboard/csat/responses?rating=3"))).GetProperty("total").GetInt32());
        // A 400-day series is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await agent.GetAsync("/api/v1/dashboard/timeseries?days=400")).StatusCode);
        // Per-agent performance, recent sessions and NPS are refused for a plain agent.
        foreach (var path in new[] { "agent-performance", "recent-sessions", "nps" })
            Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync("/api/v1/dashboard/" + path)).StatusCode);

        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        // The admin's per-agent row for this login shows the same counts, rating and
        // first-response average.
        var mine = (await Json(await admin.GetAsync("/api/v1/dashboard/agent-performance"))).GetProperty("items").EnumerateArray().Single(i => i.GetProperty("agentUserId").GetString() == login);
        Assert.Equal((3, 4.0, 90.0), (mine.GetProperty("sessionCount").GetInt32(), mine.GetProperty("avgRating").GetDouble(), mine.GetProperty("avgFirstResponseSeconds").GetDouble()));
    }

    // ---- 8. reports

    [Fact]
    public async Task A_report_window_is_summarised_in_json_and_csv()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        using (var scope = factory.Services.CreateScope())
        {
            // Two conversations start on 10 February 2019 and one two days later, each with a
            // first reply after 2 minutes.
            var day = new DateTime(2019, 2, 10, 10, 0, 0, DateTimeKind.Utc);
            foreach (var (offset, status) in new[] { (0, "open"), (0, "resolved"), (2, "pending") })
                await SessionAsync(scope.ServiceProvider, s =>
                {
                    s.BeginTime = s.ActiveTime = day.AddDays(offset); s.Status = status; s.AgentUserId = "report_agent";
                    s.FirstAgentReplyAt = s.BeginTime.AddMinutes(2); if (status == "resolved") s.ResolvedAt = s.BeginTime.AddHours(1);
                });
        }

        var report = await Json(await admin.GetAsync("/api/v1/reports/conversations?from=2019-02-10&to=2019-02-12"));
        Assert.Equal(("2019-02-10", "2019-02-12"), (report.GetProperty("meta").GetProperty("from").GetString(), report.GetProperty("meta").GetProperty("to").GetString()));
        Assert.Equal(3, report.GetProperty("totals").GetProperty("conversations").GetInt32());
        // Every first reply takes 120 seconds, so the average is 120.
        Assert.Equal(120, report.GetProperty("totals").GetProperty("avgFirstResponseSeconds").GetDouble());
        // Daily totals include the empty 11 February, giving 2, 0, 1 across the three days.
        Assert.Equal(new[] { 2, 0, 1 }, report.GetProperty("daily").EnumerateArray().Select(d => d.GetProperty("total").GetInt32()));
        Assert.Equal(1, report.GetProperty("byStatus").GetProperty("pending").GetInt32());

        var csv = await admin.GetAsync("/api/v1/reports/conversations?from=2019-02-10&to=2019-02-12&format=csv");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        Assert.Contains("2019-02-10-to-2019-02-12", csv.Content.Headers.ContentDisposition!.FileName);
        var bytes = await csv.Content.ReadAsByteArrayAsync();
        // The CSV starts with the UTF-8 byte order mark.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // A header and one row per day make four lines; the first data row starts with the date
        // and its total.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("2019-02-10,2,", lines[1]);

        var agents = await Json(await admin.GetAsync("/api/v1/reports/agents?from=2019-02-10&to=2019-02-12"));
        Assert.Equal(3, agents.GetProperty("agents").EnumerateArray().Single(a => a.GetProperty("key").GetString() == "report_agent").GetProperty("conversations").GetInt32());
        // The bot-resolution report is paid and answers 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/reports/bot-resolution")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await factory.ClientForAsync("auto_agent")).GetAsync("/api/v1/reports/conversations")).StatusCode);
    }

    /// <summary>
    /// The window counts both end days: 2020-01-01 to 2020-12-31 and 2019-01-01 to 2020-01-01 are
    /// 366 days each and accepted, one day more is refused, as are a reversed range and a date not
    /// in year-month-day form.
    /// </summary>
    [Theory]
    [InlineData("2020-01-01", "2020-12-31", HttpStatusCode.OK)] // 366 days, a leap year
    [InlineData("2019-01-01", "2020-01-01", HttpStatusCode.OK)]
    [InlineData("2019-01-01", "2020-01-02", HttpStatusCode.BadRequest)]
    [InlineData("2020-01-02", "2020-01-01", HttpStatusCode.BadRequest)]
    [InlineData("01/02/2020", "", HttpStatusCode.BadRequest)]
    public async Task A_report_window_is_whole_days_of_at_most_a_leap_year(string from, string to, HttpStatusCode expected)
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        Assert.Equal(expected, (await admin.GetAsync($"/api/v1/reports/labels?from={from}&to={to}")).StatusCode);
    }

    // ---- 9. report e-mails

    [Fact]
    public async Task A_due_report_email_goes_out_through_smtp_once_per_period()
    {
        var login = "mail_" + Guid.NewGuid().ToString("N")[..6];
        var me = await factory.ClientForAsync(login, isAdmin: true);
        // An hourly frequency is refused; daily at hour 6 is saved.
        Assert.Equal(HttpStatusCode.BadRequest, (await me.PutAsJsonAsync("/api/v1/report-emails/me", new { frequency = "hourly", sendHour = 8 })).StatusCode);
        await Json(await me.PutAsJsonAsync("/api/v1/report-emails/me", new { frequency = "daily", sendHour = 6, weekday = 1 }));

        // The stub SMTP server writes each message it receives as a file in a temporary folder,
        // which the test reads back.
        var folder = Directory.CreateTempSubdirectory("sink").FullName;
        var port = Stubs.FreePort();
        using var sink = Stubs.Start($"stubs/smtp_sink.py {port} {folder}");
        try
        {
            // Waits until the stub answers on its port before any mail is sent.
            Stubs.Until(() => Stubs.Answers(port), 50, 100);
            await WithSettingsAsync(async () =>
            {
                // Five days ahead at 07:00 UTC is past the 06:00 send hour, so the due report
                // covers the day before, keyed "d:" plus that date.
                var at = DateTime.UtcNow.Date.AddDays(5).AddHours(7);
                var service = Hosted<ReportEmailService>();
                var first = (await service.RunOnceAsync(at)).Single(o => o.AgentUserId == login);
                Assert.Equal((ReportEmailService.Sent, "d:" + at.AddDays(-1).ToString("yyyy-MM-dd")), (first.Result, first.PeriodKey));
                // An hour later the same period is found already sent.
                Assert.Equal(ReportEmailService.AlreadySent, (await service.RunOnceAsync(at.AddHours(1))).Single(o => o.AgentUserId == login).Result);
                // One of the stored mails is addressed to the login at example.test and refers to
                // a .csv.
                Assert.Contains(Directory.GetFiles(folder).Select(File.ReadAllText), m => m.Contains(login + "@example.test") && m.Contains(".csv"));
                Assert.NotNull((await Json(await me.GetAsync("/api/v1/report-emails/me"))).GetProperty("lastSentUtc").GetString());
            }, ("Smtp.Host", "127.0.0.1"), ("Smtp.Port", port.ToString()), ("Smtp.From", "reports@example.test"), ("Smtp.UseSsl", "false"));
        }
        finally
        {
            // The stub process is killed and the subscription deleted even if an assertion failed.
            sink.Kill();
            await me.DeleteAsync($"/api/v1/report-emails/{login}");
        }
    }

    [Theory]
    [InlineData("2024-03-13T07:59:00Z", "daily", 8, "UTC", "d:2024-03-11")] // before the send hour: yesterday's report
    [InlineData("2024-03-13T08:00:00Z", "daily", 8, "UTC", "d:2024-03-12")]
    [InlineData("2024-03-13T08:00:00Z", "weekly", 8, "UTC", "w:2024-03-04")] // Monday 11 March covers the week before
    [InlineData("2024-03-12T23:30:00Z", "daily", 0, "Asia/Tokyo", "d:2024-03-12")] // already the 13th in Tokyo
    [InlineData("2024-03-13T08:00:00Z", "monthly", 8, "UTC", null)]
    public void A_report_covers_the_whole_local_days_before_its_send_time(string now, string frequency, int hour, string zone, string? key)
    {
        // Tokyo row traced: 23:30Z on 12 March is 08:30 on the 13th there, past send hour 0, so
        // the report covers the 12th. A monthly frequency gives no period.
        var period = ReportEmailSchedule.Due(DateTime.Parse(now, null, System.Globalization.DateTimeStyles.AdjustToUniversal), frequency, hour, DayOfWeek.Monday,
            TimeZoneInfo.FindSystemTimeZoneById(zone));
        Assert.Equal(key, period?.Key);
        // A weekly period spans seven days and a daily one a single day.
        if (period != null) Assert.Equal(period.Frequency == "weekly" ? 7 : 1, (period.ToUtc - period.FromUtc).TotalDays);
    }

    // ---- bot flows

    [Fact]
    public async Task A_bot_flow_is_drafted_published_and_run_in_the_widget()
    {
        var admin = await factory.ClientForAsync("auto_admin", isAdmin: true);
        // start leads to ask, a buttons step storing the choice in topic; Sales goes to an end
        // step and Support to a handoff.
        var graph = new
        {
            botName = "Helper",
            nodes = new object[]
            {
                new { id = "start", type = "start", next = "ask" },
                new { id = "ask", type = "buttons", text = "Hi {name}, sales or support?", variable = "topic",
                      options = new[] { new { label = "Sales", next = "bye" }, new { label = "Support", next = "human" } } },
                new { id = "bye", type = "end", text = "Thanks!" },
                new { id = "human", type = "handoff", text = "Connecting you." },
            },
        };
        // Saving makes a draft; validation reports no issues for this graph.
        var flow = (await Json(await admin.PostAsJsonAsync("/api/v1/bot-flows", new { name = "Triage", graph }))).GetProperty("flow");
        var id = flow.GetProperty("id").GetInt32();
        Assert.Equal(0, (await Json(await admin.PostAsJsonAsync("/api/v1/bot-flows/validate", new { graph }))).GetProperty("issues").GetArrayLength());
        // A graph with an ai step gets the requires_premium issue.
        var aiGraph = new { nodes = new object[] { new { id = "start", type = "start", next = "ai" }, new { id = "ai", type = "ai", next = "h" }, new { id = "h", type = "handoff" } } };
        Assert.Contains((await Json(await admin.PostAsJsonAsync("/api/v1/bot-flows/validate", new { graph = aiGraph }))).GetProperty("issues").EnumerateArray(),
            i => i.GetProperty("code").GetString() == "requires_premium");

        // The first publish gives version 1, and the flow is then made active for the widget.
        Assert.Equal(1, (await Json(await admin.PostAsync($"/api/v1/bot-flows/{id}/publish", null))).GetProperty("version").GetInt32());
        await Json(await admin.PostAsJsonAsync($"/api/v1/bot-flows/{id}/active", new { active = true }));
        try
        {
            var widget = factory.CreateClient();
            var visitor = "flow_" + Guid.NewGuid().ToString("N")[..8];
            // Starting the flow fills {name} from visitorName, and the first message carries the
            // buttons as options.
            var start = await Json(await widget.PostAsJsonAsync("/api/v1/widget/flow/start", new { visitorId = visitor, visitorName = "Ada" }));
            Assert.Equal("Hi Ada, sales or support?", start.GetProperty("messages")[0].GetProperty("text").GetString());
            var buttons = start.GetProperty("messages")[0].GetProperty("interactive");
            Assert.Equal("options", buttons.GetProperty("type").GetString());
            Assert.Equal("Support", buttons.GetProperty("options")[1].GetProperty("value").GetString());
            // An answer that matches no option does not hand off.
            var retry = await Json(await widget.PostAsJsonAsync("/api/v1/widget/flow/turn", new { visitorId = visitor, message = "pizza" }));
            Assert.NotEqual("handoff", retry.GetProperty("status").GetString());
            // The lower-case answer "support" matches the Support option and hands off.
            var turn = await Json(await widget.PostAsJsonAsync("/api/v1/widget/flow/turn", new { visitorId = visitor, message = "support" }));
            Assert.Equal("handoff", turn.GetProperty("status").GetString());
            // A turn for a visitor with no running flow is answered with 404.
            Assert.Equal(HttpStatusCode.NotFound, (await widget.PostAsJsonAsync("/api/v1/widget/flow/turn", new { visitorId = "nobody_here", message = "x" })).StatusCode);
        }
        finally { await Json(await admin.PostAsJsonAsync($"/api/v1/bot-flows/{id}/active", new { active = false })); }
    }

    [Fact]
    public async Task A_loop_of_actions_that_settle_at_once_hands_off_at_the_step_limit()
    {
        // start leads to a noop action and a message that lead back to each other, so nothing
        // waits for the visitor.
        var graph = BotFlowGraph.Parse("""
            {"nodes":[{"id":"start","type":"start","next":"act"},
                      {"id":"act","type":"action","action":"noop","next":"say"},
                      {"id":"say","type":"message","text":"again","next":"act"}]}
            """, out var error);
        Assert.Null(error);
        var run = await BotFlowSimulator.RunAsync(graph!, null, "", new BotFlowVisitor(), "done", CancellationToken.None);
        // The run stops at the per-turn step limit and hands off, having visited exactly
        // MaxStepsPerTurn steps.
        Assert.Equal("handoff", run.State.Status);
        Assert.Equal(BotFlowEngine.MaxStepsPerTurn, run.Visited.Count);
    }

    // ---- AI usage counter (PostgreSQL form of the upsert)

    [Fact]
    public async Task Ai_usage_deltas_written_at_once_add_up_in_one_row()
    {
        _ = factory.Server;
        var day = new DateTime(2021, 6, 1, 15, 30, 0, DateTimeKind.Utc);
        // A unique feature name keeps this row apart from usage written by other runs.
        var feature = "t" + Guid.NewGuid().ToString("N")[..8];
        // Eight scopes write the same day and feature at once, each adding 1 call, 10 input and 5
        // output tokens.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(async _ =>
        {
            await Task.Yield();
            using var scope = factory.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>().AddUsageAsync([new AiUsageDelta(day, feature, "ollama", 1, 0, 10, 5)]);
        }));
        using var check = factory.Services.CreateScope();
        var row = Assert.Single(await check.ServiceProvider.GetRequiredService<IAiCopilotRepository>().GetUsageAsync(day, day), u => u.Feature == feature);
        // They add up in a single row: 8 calls, 8 × 10 = 80 and 8 × 5 = 40 tokens, and the day is
        // stored as the date without its 15:30 time.
        Assert.Equal((8, 80L, 40L, day.Date), (row.Calls, row.InputTokens, row.OutputTokens, row.Day));
    }
}
