/*
 * Drives the live-chat stack end to end through one shared ProgramFactory. Visitors use the legacy
 * form transport at /crossdomainchat and the XML ChatAjax endpoint, while agents are seated
 * directly on the portal's agent channel through ChatPortalService. The SignalR hub, the widget
 * REST API, attachments and the conversation workspace are called over HTTP. All tests in the
 * collection share the running program, so each uses its own visitor ids and agent logins and
 * undoes its queue entries, lobby seats and settings in finally blocks. LiveChatAsync builds a
 * visitor and agent already talking in a session place, and SeedAsync writes a stored conversation
 * straight to the repository for the workspace tests.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Portal;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Web.Controllers;
using SelriTo.Web.Legacy;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Tests;

/// <summary>
/// Live chat: the legacy visitor transport, the agent hub, the widget, chat
/// attachments and the conversation workspace, through the program's own endpoints.
/// </summary>
[Collection(ProgramCollection.Name)]
public class LiveChatTests(ProgramFactory factory)
{
    /// <summary>
    /// Resolved from the root provider on every access, so the tests read and change the same agent
    /// channel and queue that the program's endpoints use.
    /// </summary>
    private ChatPortalService Portal => factory.Services.GetRequiredService<ChatPortalService>();

    // ---- a visitor queues, an agent accepts, both talk

    [Fact]
    public async Task Visitor_queues_over_the_legacy_transport_an_agent_accepts_and_both_exchange_messages()
    {
        // Returns the session place, the agent's connection inside it and the visitor's cookie
        // element; the helper's queued question becomes the conversation's first stored message.
        var (place, agent, visitor) = await LiveChatAsync("vera0001", "lc_agent1");
        try
        {
            // SYNCDATA with ARGCOUNT 1 carries one outgoing line in ARG0: the message type, an
            // empty field and the text, joined by U+0001. The text mixes a b tag with an img tag
            // carrying an onerror handler, so the check below can see what the cleaning keeps and
            // drops.
            var sent = await AjaxAsync([.. Cookie(visitor), "PLACE", place.PlaceName, "METHOD", "SYNCDATA", "ARGCOUNT", "1",
                "ARG0", "C_USER_MESSAGE\u0001\u0001Hello agent\u0001<img src=x onerror=alert(1)><b>hi</b>"]);
            // ChatAjax answers with an XML element whose returncode attribute holds the outcome.
            Assert.Equal("OK", sent.Attribute("returncode")!.Value);
            // The legacy transport cleans the visitor's HTML before the agent sees it.
            var seen = agent.DrainMessages().Single(m => m.Contains("Hello agent"));
            // The harmless b markup survives, so the cleaning is selective rather than escaping
            // the whole line.
            Assert.Contains("<b>hi</b>", seen);
            Assert.DoesNotContain("onerror", seen);

            // The agent's line goes through the place manager; the visitor then receives it on a
            // plain SYNCDATA poll with no ARG values, where each delivered field is an f element.
            await SayAsync(agent, "Hi Vera");
            var polled = await AjaxAsync([.. Cookie(visitor), "PLACE", place.PlaceName, "METHOD", "SYNCDATA"]);
            Assert.Contains(polled.Descendants("f"), f => f.Value == "Hi Vera");
            // While a person answers, the bot's path of the same conversation is closed.
            using var scope = factory.Services.CreateScope();
            // Gets the widget conversation token for the same stored session, so the bot path can
            // be tried against the chat a person now holds.
            var token = await scope.ServiceProvider.GetRequiredService<WebConversationService>().TokenAsync(place.Session!.SessionId, "w", default);
            // The widget's message endpoint answers 409 Conflict because a live agent is serving
            // this conversation.
            Assert.Equal(HttpStatusCode.Conflict, (await factory.CreateClient().PostAsJsonAsync("/api/v1/widget/conversation/messages", new { t = token, text = "bot?" })).StatusCode);

            var admin = await factory.ClientForAsync("lc_admin", isAdmin: true);
            // The admin reads the stored transcript. Its order shows the queued question is stored
            // first, then each line in the order it was sent.
            var texts = (await JsonAsync(await admin.GetAsync($"/api/v1/Sessions/{place.Session!.SessionId}/messages")))
                .AsArray().Select(m => (string?)m!["text"]).ToList();
            Assert.Equal(["Where is my order?", "Hello agent", "Hi Vera"], texts);

            // The visitor closing the chat ends it: the queue forgets them and the place admits nobody.
            await AjaxAsync([.. Cookie(visitor), "PLACE", place.PlaceName, "METHOD", "DISCONNECT", "NVCCOUNT", "1", "KEY0", "Reason", "VAL0", "Close"]);
            // FindCustomer returning null shows DISCONNECT removed the visitor from the agent
            // channel's queue.
            Assert.Null(Portal.AgentChannel.FindCustomer("vera0001"));
            // A fresh CONNECT with no connection cookie, only the same guest name, is refused with
            // CLOSED instead of opening a new chat.
            var again = await AjaxAsync("PLACE", place.PlaceName, "METHOD", "CONNECT", "COOKIE_GuestName", "vera0001");
            Assert.Equal("CLOSED", again.Attribute("returncode")!.Value);
        }
        finally { LeaveLobby("lc_agent1"); }
    }

    /// <summary>
    /// Walks one visitor through each refusal ACCEPTCUSTOMER can give: not yet waiting, already
    /// taken and unknown.
    /// </summary>
    [Fact]
    public async Task Agent_accept_is_refused_for_a_chat_another_agent_took_or_a_visitor_not_waiting()
    {
        // VISIT only registers the visitor; until WAIT they are not in the waiting state an accept
        // needs.
        await LegacyAsync("Type", "VISIT", "Name", "Tom", "HCUID", "tom00001");
        var first = await LobbyAsync("lc_agent2");
        var second = await LobbyAsync("lc_agent3");
        try
        {
            // AcceptAsync returns the joined S_ACCEPT_REFUSED lines, so a refusal reason appears
            // as a substring.
            Assert.Contains("NOTWAITING", await AcceptAsync(first, "tom00001"));
            await LegacyAsync("Type", "WAIT", "HCUID", "tom00001");
            // An empty string means no refusal line came back, so the first agent now holds the
            // visitor.
            Assert.Equal("", await AcceptAsync(first, "tom00001"));
            // A second agent accepting the same visitor is refused with TAKEN.
            Assert.Contains("TAKEN", await AcceptAsync(second, "tom00001"));
            Assert.Contains("NOTFOUND", await AcceptAsync(second, "nobody00"));
        }
        finally
        {
            // REJECT removes the visitor from the queue so later tests, such as the status counts,
            // don't see them; the body OK also checks REJECT succeeded.
            Assert.Equal("OK", (await LegacyAsync("Type", "REJECT", "HCUID", "tom00001")).Body);
            LeaveLobby("lc_agent2");
            LeaveLobby("lc_agent3");
        }
    }

    [Fact]
    public async Task Legacy_poll_repeats_messages_until_acknowledged_and_shows_agents_typing_drafts_only_when_enabled()
    {
        var (place, agent, visitor) = await LiveChatAsync("ack00001", "lc_agent7");
        try
        {
            // Poll sends the last sequence the visitor has seen as COOKIE_Seq, and Seq reads the
            // seq attribute of the reply's cookie element.
            async Task<XElement> Poll(string ack) => await AjaxAsync([.. Cookie(visitor), "PLACE", place.PlaceName, "METHOD", "SYNCDATA", "COOKIE_Seq", ack]);
            static string Seq(XElement reply) => reply.Element("cookie")!.Attribute("seq")!.Value;
            // The first poll, with an empty acknowledgement, yields the starting sequence before
            // any agent line exists.
            var seen = Seq(await Poll(""));
            await SayAsync(agent, "One");
            // Polling with the old sequence twice returns "One" both times. Polling with the
            // sequence from the reply that carried it no longer returns it, so a message repeats
            // until it is acknowledged.
            var unacknowledged = await Poll(seen);
            Assert.Contains(unacknowledged.Descendants("f"), f => f.Value == "One");
            Assert.Contains((await Poll(seen)).Descendants("f"), f => f.Value == "One");
            Assert.DoesNotContain((await Poll(Seq(unacknowledged))).Descendants("f"), f => f.Value == "One");

            // With the typing preview switched on, agents see the visitor's unsent draft.
            var admin = await factory.ClientForAsync("lc_admin", isAdmin: true);
            // C_USER_TYPING carries the visitor's unsent draft. With the preview setting off,
            // nothing about it reaches the agent's connection.
            await AjaxAsync([.. Cookie(visitor), "PLACE", place.PlaceName, "METHOD", "SYNCDATA", "ARGCOUNT", "1", "ARG0", "C_USER_TYPING\u0001\u0001half a th"]);
            Assert.DoesNotContain(agent.DrainMessages(), m => m.Contains("half a th"));
            // The admin switches the preview on through the settings API before sending the same
            // draft again.
            await admin.PutAsJsonAsync("/api/v1/Settings/Widget.TypingPreview", new { value = "true" });
            await AjaxAsync([.. Cookie(visitor), "PLACE", place.PlaceName, "METHOD", "SYNCDATA", "ARGCOUNT", "1", "ARG0", "C_USER_TYPING\u0001\u0001half a th"]);
            // The setting is turned off again before the assert, so a failing check can't leave
            // the preview enabled for other tests.
            await admin.PutAsJsonAsync("/api/v1/Settings/Widget.TypingPreview", new { value = "false" });
            // With the preview on, the agent receives an S_USER_TYPING line that ends with the
            // draft text.
            Assert.Contains(agent.DrainMessages(), m => m.StartsWith("S_USER_TYPING") && m.EndsWith("half a th"));
        }
        finally { LeaveLobby("lc_agent7"); }
    }

    [Fact]
    public async Task Tracked_visitor_sees_an_agents_invitation_on_the_next_presence_ping_until_answering_it()
    {
        // The scope lives for the whole test because the finally block uses the same settings
        // repository to switch tracking off.
        using var scope = factory.Services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        // With visitor tracking disabled, PRESENCE answers OFF.
        Assert.Equal("OFF", (await LegacyAsync("Type", "PRESENCE", "HCUID", "pia00001")).Body);
        await settings.SaveSettingAsync("VisitorTracking.Enabled", "true");
        // With tracking on and the interval set to 5, presence replies carry 15 after OK. The test
        // pins that value rather than deriving it.
        await settings.SaveSettingAsync("VisitorTracking.IntervalSeconds", "5");
        var agent = await LobbyAsync("lc_agent6");
        try
        {
            // The agent must be seated before inviting, since InviteCustomer takes the agent's
            // PlaceUser.
            Assert.Equal("OK:15", (await LegacyAsync("Type", "PRESENCE", "HCUID", "pia00001")).Body);
            // InviteCustomer returns true when the invitation is recorded on the tracked visitor
            // found by FindCustomer.
            Assert.True(Portal.AgentChannel.InviteCustomer(Portal.AgentChannel.FindCustomer("pia00001")!, agent.PlaceUser!, "Can we help?"));
            // The next ping carries the invitation as INVITE, then the same number, then the
            // invitation text.
            Assert.Equal("INVITE:15:Can we help?", (await LegacyAsync("Type", "PRESENCE", "HCUID", "pia00001")).Body);
            // Sending InviteResponse=decline clears the invitation, and the visitor's status goes
            // back to VISIT.
            Assert.Equal("OK:15", (await LegacyAsync("Type", "PRESENCE", "HCUID", "pia00001", "InviteResponse", "decline")).Body);
            Assert.Equal("VISIT", Portal.AgentChannel.FindCustomer("pia00001")!.Status);
        }
        finally
        {
            // Tracking is switched off again and the visitor rejected so other tests meet the
            // default PRESENCE behaviour.
            await settings.SaveSettingAsync("VisitorTracking.Enabled", "false");
            await LegacyAsync("Type", "REJECT", "HCUID", "pia00001");
            LeaveLobby("lc_agent6");
        }
    }

    [Fact]
    public async Task Hub_refuses_an_agent_seat_while_unlicensed_and_a_join_without_a_grant_but_tracks_thread_viewers()
    {
        // A negotiate request with no credentials is refused with 401 before any hub method can
        // run.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().PostAsync("/hubs/chat/negotiate?negotiateVersion=1", null)).StatusCode);
        // Two stored conversations: one assigned to lc_hub, one to another agent, for the
        // OpenConversation checks.
        var own = await SeedAsync("lc_hub01", "lc_hub");
        var other = await SeedAsync("lc_hub02", "lc_someone");

        // The SignalR JSON protocol over long polling: the handshake, then one invocation at a time.
        var client = await factory.ClientForAsync("lc_hub");
        // The dashboard sends its token in the query string, as browsers cannot set the header on a websocket.
        var viaQuery = "/hubs/chat/negotiate?negotiateVersion=1&access_token=" + client.DefaultRequestHeaders.Authorization!.Parameter;
        // The query-string token alone is enough: this client carries no Authorization header.
        Assert.Equal(HttpStatusCode.OK, (await factory.CreateClient().PostAsync(viaQuery, null)).StatusCode);
        // Negotiate returns both a connectionToken, used as the id in the long-polling URL, and a
        // connectionId, bound to the portal connection further down.
        var negotiated = await JsonAsync(await client.PostAsync("/hubs/chat/negotiate?negotiateVersion=1", null));
        var url = "/hubs/chat?id=" + negotiated["connectionToken"];
        // The SignalR JSON handshake names the protocol and version; every SignalR JSON message,
        // this one included, ends with the U+001E record separator.
        await client.PostAsync(url, new StringContent("{\"protocol\":\"json\",\"version\":1}\u001e"));
        var id = 0;
        // Invoke posts a type 1 (invocation) message with an increasing invocationId. It then
        // long-polls up to ten times until the text contains that id, returning everything
        // received, which may include other messages.
        async Task<string> Invoke(string target, string arguments)
        {
            var invocation = $"\"invocationId\":\"{++id}\"";
            await client.PostAsync(url, new StringContent($"{{\"type\":1,{invocation},\"target\":\"{target}\",\"arguments\":[{arguments}]}}\u001e"));
            var received = "";
            for (var i = 0; i < 10 && !received.Contains(invocation); i++)
                received += await client.GetStringAsync(url);
            return received;
        }

        // On this unlicensed install AgentConnect answers LIMITED, and FindUser returning null
        // shows no seat was taken on the agent channel.
        Assert.Contains("LIMITED", await Invoke("AgentConnect", "\"lc_hub\",\"Hub\",\"ONLINE\""));
        Assert.Null(Portal.AgentChannel.FindUser("lc_hub"));
        // Joining a session place the caller holds no grant for comes back as an error naming an
        // unauthorized session join.
        Assert.Contains("Unauthorized session join", await Invoke("JoinSession", "\"Support-Session-vera0001\",\"lc_hub\",\"Hub\""));
        // OpenConversation reports opened true for the conversation assigned to lc_hub and false
        // for the other agent's.
        Assert.Contains("\"opened\":true", await Invoke("OpenConversation", $"{own.SessionId},\"conversations\""));
        Assert.Contains("\"opened\":false", await Invoke("OpenConversation", $"{other.SessionId},\"conversations\""));
        // The presence snapshot for the opened conversation lists exactly one viewer, this
        // connection.
        Assert.Single(factory.Services.GetRequiredService<ConversationRealtime>().Presence.Snapshot(own.SessionId, DateTime.UtcNow));

        // What AgentConnect does once a seat is granted: bind a portal connection to this SignalR
        // connection; the push service then delivers the queue's changes to it.
        var lobby = await LobbyAsync("lc_hub");
        (lobby.Transport, lobby.SignalRConnectionId) = (TransportType.SignalR, (string)negotiated["connectionId"]!);
        try
        {
            // A new visitor changes the queue, which should be pushed to the bound connection.
            await LegacyAsync("Type", "VISIT", "Name", "Hal", "HCUID", "hal00001");
            var pushed = "";
            // Long-polls up to ten times until the pushed text mentions the new visitor id.
            for (var i = 0; i < 10 && !pushed.Contains("hal00001"); i++)
                pushed += await client.GetStringAsync(url);
            // The queue change arrives as a hub invocation whose target is Message.
            Assert.Contains("\"target\":\"Message\"", pushed);
        }
        finally
        {
            LeaveLobby("lc_hub");
            await LegacyAsync("Type", "REJECT", "HCUID", "hal00001");
        }
    }

    [Fact]
    public async Task Legacy_transport_refuses_malformed_calls_guests_on_the_agent_place_and_blocked_addresses()
    {
        // VISIT with neither a name nor a visitor id is a 400 with an ERROR: body. An unknown Type
        // is refused the same way.
        Assert.Equal((HttpStatusCode.BadRequest, "ERROR:Name or visitor id is required"), await LegacyAsync("Type", "VISIT"));
        Assert.Equal((HttpStatusCode.BadRequest, "ERROR:Unknown type"), await LegacyAsync("Type", "DANCE", "HCUID", "x1234567"));
        // A place name that matches no session gives NOPLACE.
        Assert.Equal("NOPLACE", (await AjaxAsync("PLACE", "Support-Session-nobody", "METHOD", "CONNECT")).Attribute("returncode")!.Value);
        // A guest connecting to the agent place itself is answered REJECT.
        Assert.Equal("REJECT", (await AjaxAsync("PLACE", SupportAgentChannel.Name, "METHOD", "CONNECT")).Attribute("returncode")!.Value);
        // An ARGCOUNT of 21 with no ARG values gives a reply whose root element is exception
        // instead of the normal reply element.
        Assert.Equal("exception", (await AjaxAsync("PLACE", SupportAgentChannel.Name, "METHOD", "SYNCDATA", "ARGCOUNT", "21")).Name.LocalName);

        using var scope = factory.Services.CreateScope();
        var blocks = scope.ServiceProvider.GetRequiredService<IIpBlockRepository>();
        // The block is stored through the repository, and the middleware's cached list is
        // invalidated so the next request reloads it.
        var block = new IpBlock { Pattern = "203.0.113.7", Reason = "test" };
        await blocks.AddAsync(block);
        SupportCustomerMiddleware.InvalidateIpBlockCache();
        try
        {
            // SendFromAsync sets the client address directly, since requests from the test client
            // carry none.
            var legacy = await SendFromAsync("203.0.113.7", "/crossdomainchat", "Type=VISIT&HCUID=blocked1");
            // Blocked legacy calls get 403 and the body REJECT:Blocked.
            Assert.Equal((403, "REJECT:Blocked."), (legacy.Response.StatusCode, Body(legacy)));
            // The same block also covers the widget API, not only the legacy transport.
            Assert.Equal(403, (await SendFromAsync("203.0.113.7", "/api/v1/widget/status", "")).Response.StatusCode);
            // A different address in the same range passes, so this pattern matches only its exact
            // address.
            Assert.Equal(200, (await SendFromAsync("203.0.113.8", "/crossdomainchat", "Type=PRESENCE&HCUID=free0001")).Response.StatusCode);
        }
        finally
        {
            // Deleting the block and invalidating the cache again keeps later tests from running
            // under the block.
            await blocks.DeleteAsync(block.IpBlockId);
            SupportCustomerMiddleware.InvalidateIpBlockCache();
        }
    }

    // ---- widget status, offline message, rating; origin guard and rate limits

    [Fact]
    public async Task Widget_status_counts_online_agents_and_the_queue()
    {
        // The triggers endpoint answers 200 for a page URL passed in the query string.
        Assert.Equal(HttpStatusCode.OK, (await factory.CreateClient().GetAsync("/api/v1/Widget/triggers?url=https://shop.example/")).StatusCode);
        // Counts are taken before and compared as +1, because other tests sharing the program may
        // leave agents or visitors behind.
        var before = await JsonAsync(await factory.CreateClient().GetAsync("/api/v1/Widget/status"));
        // Seating the agent and queuing the visitor happen before the try; the finally block
        // undoes both.
        await LobbyAsync("lc_agent4");
        await LegacyAsync("Type", "VISIT", "Name", "Una", "HCUID", "una00001");
        await LegacyAsync("Type", "WAIT", "HCUID", "una00001");
        try
        {
            var after = await JsonAsync(await factory.CreateClient().GetAsync("/api/v1/Widget/status"));
            Assert.Equal((int)before["onlineAgents"]! + 1, (int)after["onlineAgents"]!);
            Assert.True((bool)after["online"]!);
            Assert.Equal((int)before["queueSize"]! + 1, (int)after["queueSize"]!);
            // The status also reports chatbotEnabled, which is false on this install.
            Assert.False((bool)after["chatbotEnabled"]!);
        }
        finally
        {
            await LegacyAsync("Type", "REJECT", "HCUID", "una00001");
            LeaveLobby("lc_agent4");
        }
    }

    [Theory]
    [InlineData("2025-06-02T10:00:00Z", true)]   // Monday inside 09-17
    [InlineData("2025-06-02T17:00:00Z", false)]  // the window closes at 17:00
    [InlineData("2025-06-03T01:00:00Z", true)]   // Tuesday night: the tail of Monday's 22-02 window
    [InlineData("2025-06-03T23:00:00Z", false)]  // Tuesday has no window
    [InlineData("2025-12-25T10:00:00Z", false)]  // a holiday closes the whole day
    public void Operating_hours_decide_by_day_window_overnight_tail_and_holiday(string utc, bool open)
    {
        // Monday has a day window and an overnight window from 22:00 to 02:00; Thursday has one
        // window; holidays lists whole days. Days with no key have no windows.
        const string schedule = """
            {"monday":[{"open":"09:00","close":"17:00"},{"open":"22:00","close":"02:00"}],
             "thursday":[{"open":"09:00","close":"17:00"}],"holidays":["2025-12-25"]}
            """;
        // IsWithinOperatingHours is static and takes the instant in UTC. For 01:00 on a Tuesday,
        // Tuesday has no window, but Monday's overnight window runs past midnight to 02:00, so the
        // answer is true. At 23:00 that Tuesday, Monday's tail has ended and the answer is false.
        // 17:00 on a Monday is false, so the closing time itself is outside the window.
        Assert.Equal(open, WidgetController.IsWithinOperatingHours(schedule, DateTime.Parse(utc).ToUniversalTime()));
    }

    [Fact]
    public async Task Offline_message_is_kept_as_a_missed_chat_and_a_rating_lands_on_the_visitors_last_chat()
    {
        var anon = factory.CreateClient();
        // An email that isn't a valid address is refused with 400, and so is a department name
        // that matches no team.
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/api/v1/Widget/offline-message", new { name = "Olga", email = "not-an-address", message = "Hi" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/api/v1/Widget/offline-message", new { name = "Olga", email = "olga@example.test", message = "Hi", department = "No such team" })).StatusCode);
        // The message has surrounding spaces and a javascript: page URL, to check what is stored.
        var saved = await JsonAsync(await anon.PostAsJsonAsync("/api/v1/Widget/offline-message",
            new { name = "Olga", email = "olga@example.test", message = "  Call me back  ", url = "javascript:alert(1)" }));
        using var scope = factory.Services.CreateScope();
        // The returned offlineMessageId is the id of the missed-chat record in
        // IMissChatRepository.
        var miss = await scope.ServiceProvider.GetRequiredService<IMissChatRepository>().GetByIdAsync((int)saved["offlineMessageId"]!);
        // The question is stored trimmed.
        Assert.Equal(("Call me back", "olga@example.test"), (miss!.Question, miss.Email));
        // The javascript: URL is not kept as the page URL.
        Assert.True(string.IsNullOrEmpty(miss.PageUrl));

        var sessions = scope.ServiceProvider.GetRequiredService<ISessionRepository>();
        // Seeds a stored chat for the visitor so the rating has a last chat to land on.
        var chat = await SeedAsync("lc_rate01", "lc_nobody");
        // A rating of 6 is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/api/v1/Widget/feedback", new { visitorId = "lc_rate01", rating = 6 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsJsonAsync("/api/v1/Widget/feedback", new { visitorId = "lc_rate01", rating = 4, comment = "quick" })).StatusCode);
        var rated = await sessions.GetByIdAsync(chat.SessionId);
        // The rating and comment land on the seeded session, and FeedbackFlag becomes 1.
        Assert.Equal((4, "quick", 1), (rated!.FeedbackRating, rated.FeedbackMessage, rated.FeedbackFlag));
        // Feedback from a visitor with no stored chat still answers 200.
        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsJsonAsync("/api/v1/Widget/feedback", new { visitorId = "never_chatted", rating = 4 })).StatusCode);
    }

    [Fact]
    public async Task Widget_calls_are_limited_per_address_and_refused_from_sites_off_the_allowed_list()
    {
        // Ten calls from one address pass, and the eleventh is answered 429 with Retry-After 60.
        // The limit counts per address, so the separate address below is unaffected.
        for (var i = 0; i < 10; i++)
            Assert.NotEqual(429, (await SendFromAsync("198.51.100.20", "/api/v1/widget/feedback", "")).Response.StatusCode);
        var limited = (await SendFromAsync("198.51.100.20", "/api/v1/widget/feedback", "")).Response;
        Assert.Equal((429, "60"), (limited.StatusCode, limited.Headers.RetryAfter.ToString()));
        Assert.NotEqual(429, (await SendFromAsync("198.51.100.21", "/api/v1/widget/feedback", "")).Response.StatusCode);

        var admin = await factory.ClientForAsync("lc_admin", isAdmin: true);
        // Once an allowed-domains list is set, every origin check below applies.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/Settings/Widget.AllowedDomains", new { value = "https://shop.example" })).StatusCode);
        try
        {
            // From posts a PRESENCE form, adding an Origin header only when one is given.
            async Task<HttpResponseMessage> From(string? origin, string path)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent([new("Type", "PRESENCE"), new("HCUID", "origin01")]) };
                if (origin != null) request.Headers.Add("Origin", origin);
                return await factory.CreateClient().SendAsync(request);
            }
            // The listed origin passes.
            Assert.Equal(HttpStatusCode.OK, (await From("https://shop.example", "/crossdomainchat")).StatusCode);
            // Any other origin gets 403 with a REJECT: body on the legacy transport.
            var refused = await From("https://evil.example", "/crossdomainchat");
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.StartsWith("REJECT:", await refused.Content.ReadAsStringAsync());
            // With a list in force, a request carrying no Origin header at all is also refused.
            Assert.Equal(HttpStatusCode.Forbidden, (await From(null, "/crossdomainchat")).StatusCode);
            // The widget API reports the same refusal as an origin_not_allowed code in its body.
            var api = await From("https://evil.example", "/api/v1/widget/email");
            Assert.Contains("origin_not_allowed", await api.Content.ReadAsStringAsync());
        }
        finally { await admin.PutAsJsonAsync("/api/v1/Settings/Widget.AllowedDomains", new { value = "" }); }
    }

    // ---- widget web conversation, email, opt-out

    [Fact]
    public async Task Web_conversation_is_read_continued_handed_off_and_takes_an_email_once()
    {
        var anon = factory.CreateClient();
        // A visitor id containing a space is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync("/api/v1/widget/conversations", new { visitorId = "a b", name = "Wes", message = "Hi" })).StatusCode);
        // Unlicensed, no bot answers the widget: the visitor is sent to live chat.
        var noBot = await JsonAsync(await anon.PostAsJsonAsync("/api/v1/widget/conversations", new { visitorId = "lc_web01", name = "Wes", message = "Hi" }));
        // The refusal is reported as the code no_bot.
        Assert.Equal("no_bot", (string?)noBot["code"]);

        using var scope = factory.Services.CreateScope();
        var web = scope.ServiceProvider.GetRequiredService<WebConversationService>();
        // The conversation is started through the service rather than the endpoint, which returned
        // no_bot above. It returns the session and the visitor's token for it.
        var (session, token) = await web.StartAsync(new("lc_web01", "Wes", "", "", "Is this open?", "", "127.0.0.1"), null, default);
        var thread = await JsonAsync(await anon.GetAsync("/api/v1/widget/conversation?t=" + Uri.EscapeDataString(token)));
        // A new thread is open and has no email yet.
        Assert.Equal(("open", false), ((string?)thread["status"], (bool)thread["emailKnown"]!));
        var first = thread["messages"]![0]!;
        // The opening question is the first message and is marked as from the visitor.
        Assert.Equal(("Is this open?", true), ((string?)first["text"], (bool)first["visitor"]!));

        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsJsonAsync("/api/v1/widget/conversation/messages", new { t = token, text = "More detail" })).StatusCode);
        // after takes the id of the last message seen, so only the newer message comes back.
        var newer = await JsonAsync(await anon.GetAsync($"/api/v1/widget/conversation?t={Uri.EscapeDataString(token)}&after={first["id"]}"));
        Assert.Equal("More detail", (string?)newer["messages"]!.AsArray().Single()!["text"]);
        // Changing the token's last two characters makes it match no conversation, so the reply is
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync("/api/v1/widget/conversation?t=" + Uri.EscapeDataString(token[..^2] + "xx"))).StatusCode);
        // Handoff asks for a person on the same token and answers 200.
        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsJsonAsync("/api/v1/widget/conversation/handoff", new { t = token })).StatusCode);

        // The first email is stored lower-cased. The second post does not replace it, so a
        // conversation takes an email only once.
        Assert.Equal(HttpStatusCode.OK, (await anon.PostAsJsonAsync("/api/v1/widget/email", new { email = "Wes@Example.test", t = token })).StatusCode);
        await anon.PostAsJsonAsync("/api/v1/widget/email", new { email = "other@example.test", t = token });
        using var check = factory.Services.CreateScope();
        var sessions = check.ServiceProvider.GetRequiredService<ISessionRepository>();
        Assert.Equal("wes@example.test", (await sessions.GetByIdAsync(session.SessionId))!.Email);
    }

    [Fact]
    public async Task Email_left_while_queued_opens_the_conversation_for_that_visitor()
    {
        var anon = factory.CreateClient();
        // Before the visitor exists in the queue, leaving an email for that visitor id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anon.PostAsJsonAsync("/api/v1/widget/email", new { email = "q@example.test", visitorId = "lc_q0001" })).StatusCode);
        // The Question given at VISIT becomes the opening message of the conversation the email
        // creates.
        await LegacyAsync("Type", "VISIT", "Name", "Quin", "HCUID", "lc_q0001", "Question", "Shipping?");
        await LegacyAsync("Type", "WAIT", "HCUID", "lc_q0001");
        try
        {
            // While queued, the email opens a stored conversation and returns its sessionId and a
            // widget token for it.
            var saved = await JsonAsync(await anon.PostAsJsonAsync("/api/v1/widget/email", new { email = "q@example.test", visitorId = "lc_q0001" }));
            var id = (int)saved["sessionId"]!;
            // The queue entry's ResumeSessionId points at that conversation, tying the live chat
            // to it.
            Assert.Equal(id, Portal.AgentChannel.FindCustomer("lc_q0001")!.ResumeSessionId);
            var thread = await JsonAsync(await anon.GetAsync("/api/v1/widget/conversation?t=" + Uri.EscapeDataString((string)saved["token"]!)));
            // The thread read with the returned token is that session, knows the email, and starts
            // with the queued question.
            Assert.Equal((id, true, "Shipping?"), ((int)thread["sessionId"]!, (bool)thread["emailKnown"]!, (string?)thread["messages"]![0]!["text"]));
        }
        finally { await LegacyAsync("Type", "REJECT", "HCUID", "lc_q0001"); }
    }

    [Fact]
    public async Task Email_opt_out_confirms_on_get_and_opts_out_only_on_post()
    {
        // The unsubscribe token is made from the widget key, the address and the current time, as
        // the program would send it.
        var key = await factory.Services.GetRequiredService<WidgetKeyStore>().GetAsync();
        var t = Uri.EscapeDataString(WebConversationTokens.ForUnsubscribe(key, "out@example.test", DateTime.UtcNow));
        var anon = factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        var followUps = scope.ServiceProvider.GetRequiredService<IWebFollowUpRepository>();

        // GET only shows a confirmation question, and the address is not opted out afterwards.
        Assert.Contains("Stop emailing replies to your chats to out@example.test?", await anon.GetStringAsync("/api/v1/email-optout?t=" + t));
        Assert.False(await followUps.IsOptedOutAsync("out@example.test"));
        // Replacing the token's last three characters makes the POST fail with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsync("/api/v1/email-optout?t=" + t[..^3] + "abc", null)).StatusCode);
        // Only the POST opts the address out, and it answers with a Done page.
        Assert.Contains("Done.", await (await anon.PostAsync("/api/v1/email-optout?t=" + t, null)).Content.ReadAsStringAsync());
        Assert.True(await followUps.IsOptedOutAsync("out@example.test"));
        // A later GET recognises the address as already unsubscribed.
        Assert.Contains("already unsubscribed", await anon.GetStringAsync("/api/v1/email-optout?t=" + t));
    }

    // ---- chat attachments

    [Fact]
    public async Task Chat_attachment_uploads_on_a_live_connection_and_downloads_only_with_its_token()
    {
        // Only the visitor's cookie is needed here; the agent connection is discarded but still
        // left in the finally block.
        var (place, _, visitor) = await LiveChatAsync("att00001", "lc_agent5");
        try
        {
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 1, 2, 3 };
            // Upload posts a multipart form with the file, the place name and the visitor's
            // connection id and key. key replaces the real connection key when given.
            async Task<HttpResponseMessage> Upload(byte[] bytes, string type, string name, string? key = null)
            {
                var file = new ByteArrayContent(bytes);
                file.Headers.ContentType = new MediaTypeHeaderValue(type);
                return await factory.CreateClient().PostAsync("/api/v1/attachments/chat", new MultipartFormDataContent
                {
                    { file, "file", name }, { new StringContent(place.PlaceName), "placeName" },
                    { new StringContent(visitor.Attribute("connectionid")!.Value), "connectionId" },
                    { new StringContent(key ?? visitor.Attribute("connectionkey")!.Value), "connectionKey" },
                });
            }
            // A program content type with an .exe name is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await Upload(png, "application/x-msdownload", "a.exe")).StatusCode);
            // Text bytes sent as image/png are refused, so the contents are checked, not only the
            // declared type.
            Assert.Equal(HttpStatusCode.BadRequest, (await Upload("hello"u8.ToArray(), "image/png", "a.png")).StatusCode);
            // Image bytes under an .html name are refused, so the file name is checked too.
            Assert.Equal(HttpStatusCode.BadRequest, (await Upload(png, "image/png", "a.html")).StatusCode);
            // The right connection id with a random key is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Upload(png, "image/png", "a.png", Guid.NewGuid().ToString())).StatusCode);

            // A good upload returns the URL to fetch the file from.
            var url = (string)(await JsonAsync(await Upload(png, "image/png", "shot.png")))["url"]!;
            var download = await factory.CreateClient().GetAsync(url);
            Assert.Equal("image/png", download.Content.Headers.ContentType!.MediaType);
            // The download has the uploaded type and exactly the uploaded bytes.
            Assert.Equal(png, await download.Content.ReadAsByteArrayAsync());
            var parts = url.Split('/');
            // The second-to-last URL segment is the download token; replacing it with 32 zeros
            // must give 404.
            parts[^2] = new string('0', 32);
            Assert.Equal(HttpStatusCode.NotFound, (await factory.CreateClient().GetAsync(string.Join('/', parts))).StatusCode);
        }
        finally { LeaveLobby("lc_agent5"); }
    }

    // ---- conversation list, search, detail, messages, SLA, export

    [Fact]
    public async Task Conversation_list_search_detail_and_export_answer_by_the_callers_access()
    {
        // The own conversation has a searchable name and a question beginning with =, for the CSV
        // check at the end.
        var own = await SeedAsync("lc_c0001", "lc_ana", name: "Quinn Search", question: "=HYPERLINK(\"x\")");
        var other = await SeedAsync("lc_c0002", "lc_someone");
        using var scope = factory.Services.CreateScope();
        // A message logged on the other conversation lets search match on message text, not only
        // on conversation fields.
        await scope.ServiceProvider.GetRequiredService<IMessageRepository>().LogSupportMessageAsync(
            new SupportMessage { SessionId = other.SessionId, MsgTime = DateTime.UtcNow, MsgType = "N", SenderId = "lc_c0002", Sender = "V", Text = "zebrafish tank" });
        var admin = await factory.ClientForAsync("lc_admin", isAdmin: true);
        var agent = await factory.ClientForAsync("lc_ana");

        static List<int> Ids(JsonNode list) => list.AsArray().Select(s => (int)s!["sessionId"]!).ToList();
        // q matches the display name for the first query and the message text for the second.
        Assert.Equal([own.SessionId], Ids(await JsonAsync(await admin.GetAsync("/api/v1/Sessions?q=Quinn"))));
        Assert.Equal([other.SessionId], Ids(await JsonAsync(await admin.GetAsync("/api/v1/Sessions?q=zebrafish"))));
        // The window runs from start to end.
        static string At(int hours) => Uri.EscapeDataString(DateTime.UtcNow.AddHours(hours).ToString("o"));
        Assert.Equal([own.SessionId], Ids(await JsonAsync(await admin.GetAsync($"/api/v1/Sessions?customer=lc_c0001&start={At(-1)}&end={At(1)}"))));
        Assert.Empty(Ids(await JsonAsync(await admin.GetAsync($"/api/v1/Sessions?customer=lc_c0001&start={At(1)}&end={At(2)}"))));
        // An end before the start is refused with 400, and so is a sort value the list does not
        // know.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/v1/Sessions?start={At(1)}&end={At(-1)}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/v1/Sessions?sort=sideways")).StatusCode);

        // An agent without "all conversations" sees and opens only their own.
        var mine = Ids(await JsonAsync(await agent.GetAsync("/api/v1/Sessions")));
        Assert.Contains(own.SessionId, mine);
        Assert.DoesNotContain(other.SessionId, mine);
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync($"/api/v1/Sessions/{other.SessionId}")).StatusCode);
        var detail = await JsonAsync(await agent.GetAsync($"/api/v1/Sessions/{own.SessionId}"));
        // An agent gets full access to their own conversation, but the visitor's IP address is
        // withheld from them, while the admin receives it.
        Assert.Equal(("full", (string?)null), ((string?)detail["access"], (string?)detail["ipAddress"]));
        Assert.Equal("203.0.113.50", (string?)(await JsonAsync(await admin.GetAsync($"/api/v1/Sessions/{own.SessionId}")))["ipAddress"]);
        Assert.Equal(HttpStatusCode.OK, (await agent.GetAsync($"/api/v1/Sessions/{own.SessionId}/messages")).StatusCode);
        var sla = await JsonAsync(await agent.GetAsync($"/api/v1/Sessions/{own.SessionId}/sla"));
        // The SLA endpoint answers with an empty targets list for this conversation.
        Assert.Empty(sla["targets"]!.AsArray());

        // Export is refused to the agent and allowed to the admin.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync("/api/v1/Sessions/export")).StatusCode);
        var csv = await (await admin.GetAsync("/api/v1/Sessions/export?customer=lc_c0001")).Content.ReadAsStringAsync();
        // The question beginning with = is written with a leading apostrophe, and its inner quotes
        // are doubled by CSV quoting.
        Assert.Contains("\"'=HYPERLINK(\"\"x\"\")\"", csv);
        // After trimming the byte order mark and surrounding whitespace, the export has two lines:
        // the header and the one matching conversation.
        Assert.Equal(2, csv.Trim('\uFEFF').Trim().Split('\n').Length);
    }

    // ---- conversation actions, notes, mentions

    [Fact]
    public async Task Conversation_actions_change_state_and_refuse_unknown_values_and_merged_conversations()
    {
        var s = await SeedAsync("lc_act01", "lc_ana", name: "Ada Lovelace");
        var admin = await factory.ClientForAsync("lc_admin", isAdmin: true);
        // The client is discarded; the call is made only for its effect on lc_ben, whom the assign
        // step below accepts.
        await factory.ClientForAsync("lc_ben");
        var at = $"/api/v1/Sessions/{s.SessionId}";
        // Post returns the JSON reply of an action and Code only its status code, both against
        // this conversation's path.
        async Task<JsonNode> Post(string path, object body) => await JsonAsync(await admin.PostAsJsonAsync(at + path, body));
        async Task<HttpStatusCode> Code(string path, object body) => (await admin.PostAsJsonAsync(at + path, body)).StatusCode;

        Assert.Equal("resolved", (string?)(await Post("/status", new { status = "resolved" }))["status"]);
        // Setting the status it already has reports changed false.
        Assert.False((bool)(await Post("/status", new { status = "resolved" }))["changed"]!);
        // An unknown status is refused, and so is a snooze whose end is already past. A future
        // snooze is accepted and echoed as snoozedUntil.
        Assert.Equal(HttpStatusCode.BadRequest, await Code("/status", new { status = "sleeping" }));
        Assert.Equal(HttpStatusCode.BadRequest, await Code("/status", new { status = "snoozed", snoozeUntil = DateTime.UtcNow.AddMinutes(-1) }));
        Assert.NotNull((await Post("/status", new { status = "snoozed", snoozeUntil = DateTime.UtcNow.AddDays(1) }))["snoozedUntil"]);
        Assert.Equal("high", (string?)(await Post("/priority", new { priority = "high" }))["priority"]);
        // An unknown assignee is refused. A known login wrapped in spaces is trimmed and assigned.
        Assert.Equal(HttpStatusCode.BadRequest, await Code("/assign", new { assigneeId = "nobody_here" }));
        Assert.Equal("lc_ben", (string?)(await Post("/assign", new { assigneeId = " lc_ben " }))["assignee"]);
        Assert.Equal(HttpStatusCode.BadRequest, await Code("/team", new { teamId = 987654 }));
        Assert.True((bool)(await Post("/mute", new { muted = true }))["muted"]!);

        await admin.PostAsJsonAsync("/api/v1/labels", new { name = "VIP", color = "#ff0000" });
        // The label is matched without regard to case, and the conversation's tags take the
        // label's own spelling.
        Assert.Equal("VIP", (string?)(await Post("/labels", new { label = "vip" }))["tags"]);
        Assert.Equal(HttpStatusCode.BadRequest, await Code("/labels", new { label = "no-such-label" }));
        // The bulk call updates the conversations it finds and counts the missing id as notFound,
        // here one each.
        var bulk = await JsonAsync(await admin.PostAsJsonAsync("/api/v1/Sessions/bulk", new { sessionIds = new[] { s.SessionId, 987654 }, action = "priority", value = "low" }));
        Assert.Equal((1, 1), ((int)bulk["updated"]!, (int)bulk["notFound"]!));
        // An action the bulk endpoint does not know, such as delete, is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/Sessions/bulk", new { sessionIds = new[] { s.SessionId }, action = "delete" })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(at + "/notes", new { notes = "call back friday" })).StatusCode);
        Assert.Equal("call back friday", (string?)(await JsonAsync(await admin.GetAsync(at)))["internalNotes"]);
        // Known placeholders are filled from the conversation, here its display name. The one
        // unknown placeholder is returned in unresolved.
        var rendered = await Post("/render-template", new { text = "Hi {{contact.name}}, {{unknown.thing}}" });
        Assert.StartsWith("Hi Ada Lovelace,", (string?)rendered["text"]);
        Assert.Single(rendered["unresolved"]!.AsArray());
        // The CSAT review is a paid feature: refused on this unlicensed install.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync(at + "/csat-review", new { note = "fine" })).StatusCode);

        // A conversation already merged into s refuses changes with 409 and names the target in
        // mergedIntoId.
        var merged = await SeedAsync("lc_act02", "lc_ana", mergedInto: s.SessionId);
        var conflict = await admin.PostAsJsonAsync($"/api/v1/Sessions/{merged.SessionId}/priority", new { priority = "low" });
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        Assert.Equal(s.SessionId, (int)(await JsonAsync(conflict))["mergedIntoId"]!);
    }

    [Fact]
    public async Task A_merge_moves_the_source_conversations_messages_notes_and_mentions()
    {
        var target = await SeedAsync("lc_mrg01", "lc_ana");
        var source = await SeedAsync("lc_mrg02", "lc_ana");
        // Seeding uses its own scope, disposed before the merge runs in a fresh one.
        using (var seed = factory.Services.CreateScope())
        {
            var log = seed.ServiceProvider.GetRequiredService<IMessageRepository>();
            foreach (var text in new[] { "first", "second" })
                await log.LogSupportMessageAsync(new SupportMessage { SessionId = source.SessionId, SenderId = "lc_mrg02", Text = text });
            // The mention list is passed alongside the note body.
            await seed.ServiceProvider.GetRequiredService<IConversationRepository>().AddNoteAsync(
                new ConversationNote { SessionId = source.SessionId, AuthorId = "lc_ana", Body = "see @lc_mrg_ben" }, ["lc_mrg_ben"]);
        }

        using var scope = factory.Services.CreateScope();
        var messages = scope.ServiceProvider.GetRequiredService<IMessageRepository>();
        var conversations = scope.ServiceProvider.GetRequiredService<IConversationRepository>();
        // The third argument is a callback that returns null for any pair it is given.
        var outcome = await conversations.MergeAsync(target.SessionId, source.SessionId, (_, _) => null);
        // No error: two messages, one note and no attributes were moved.
        Assert.Equal((null, 2, 1, 0), (outcome!.Error, outcome.Messages, outcome.Notes, outcome.Attributes));
        // The target now holds the source's messages in order, and the source has none left.
        Assert.Equal(["first", "second"], (await messages.GetBySessionIdAsync(target.SessionId)).Select(m => m.Text));
        Assert.Empty(await messages.GetBySessionIdAsync(source.SessionId));
        Assert.Equal("see @lc_mrg_ben", Assert.Single(await conversations.GetNotesAsync(target.SessionId)).Body);
        // The mention moved with its note: it is found on the target and no longer on the source.
        Assert.True(await conversations.IsMentionedInAsync(target.SessionId, "lc_mrg_ben"));
        Assert.False(await conversations.IsMentionedInAsync(source.SessionId, "lc_mrg_ben"));
    }

    [Fact]
    public async Task Private_note_mentions_reach_the_mentioned_agents_inbox_who_may_then_consult_and_reply()
    {
        var s = await SeedAsync("lc_men01", "lc_boss");
        var boss = await factory.ClientForAsync("lc_boss", isAdmin: true);
        var cleo = await factory.ClientForAsync("lc_cleo");
        // The body mixes an uppercase mention, a mail address containing the login, the author's
        // own handle and an unknown name.
        var note = await JsonAsync(await boss.PostAsJsonAsync($"/api/v1/Sessions/{s.SessionId}/private-notes",
            new { body = "@LC_CLEO please look. Mail x@lc_cleo.test, cc @lc_boss and @nobody." }));
        // Only lc_cleo comes back: matching ignores case, the mail address is not read as a
        // mention, and neither the author's own handle nor the unknown name is listed.
        Assert.Equal(["lc_cleo"], note["mentioned"]!.AsArray().Select(m => (string?)m).ToList());
        // A body of only spaces is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await boss.PostAsJsonAsync($"/api/v1/Sessions/{s.SessionId}/private-notes", new { body = "  " })).StatusCode);

        // The mention shows in Cleo's unread count and in her mentions inbox, naming the
        // conversation and who mentioned her.
        Assert.Equal(1, (int)(await JsonAsync(await cleo.GetAsync("/api/v1/mentions/unread-count")))["count"]!);
        var inbox = (await JsonAsync(await cleo.GetAsync("/api/v1/mentions")))[0]!;
        Assert.Equal((s.SessionId, "lc_boss"), ((int)inbox["sessionId"]!, (string?)inbox["mentionedBy"]));

        // Mentioned, not assigned: Cleo may read and answer in a note, but not change the conversation.
        Assert.Equal("consult", (string?)(await JsonAsync(await cleo.GetAsync($"/api/v1/Sessions/{s.SessionId}")))["access"]);
        // Under consult access Cleo may add a note, but changing the status is forbidden.
        Assert.Equal(HttpStatusCode.OK, (await cleo.PostAsJsonAsync($"/api/v1/Sessions/{s.SessionId}/private-notes", new { body = "on it @lc_boss" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await cleo.PostAsJsonAsync($"/api/v1/Sessions/{s.SessionId}/status", new { status = "resolved" })).StatusCode);
        // Only the author or an admin deletes a note.
        Assert.Equal(HttpStatusCode.Forbidden, (await cleo.DeleteAsync($"/api/v1/Sessions/{s.SessionId}/private-notes/{note["note"]!["noteId"]}")).StatusCode);

        // Marking a mention read works only for its owner: the admin who wrote it gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await boss.PostAsync($"/api/v1/mentions/{inbox["mentionId"]}/read", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await cleo.PostAsync($"/api/v1/mentions/{inbox["mentionId"]}/read", null)).StatusCode);
        // After Cleo marks it read, her unread count drops to 0.
        Assert.Equal(0, (int)(await JsonAsync(await cleo.GetAsync("/api/v1/mentions/unread-count")))["count"]!);
    }

    // ---- helpers

    /// <summary>
    /// A visitor queues over crossdomainchat, an agent accepts over the portal (the calls the hub
    /// makes once its seat check passes) and joins the chat, and the visitor connects over ChatAjax.
    /// </summary>
    private async Task<(SupportSessionChannel Place, ChatConnection Agent, XElement VisitorCookie)> LiveChatAsync(string visitor, string login)
    {
        // VISIT with a Question and then WAIT both answer WAITING:, so the visitor is queued
        // before the agent accepts.
        Assert.StartsWith("WAITING:", (await LegacyAsync("Type", "VISIT", "Name", "Vera", "HCUID", visitor, "Question", "Where is my order?")).Body);
        Assert.StartsWith("WAITING:", (await LegacyAsync("Type", "WAIT", "HCUID", visitor)).Body);
        var lobby = await LobbyAsync(login);
        // An empty result means the accept raised no refusal line.
        Assert.Equal("", await AcceptAsync(lobby, visitor));
        // Creates, or finds if it already exists, the session place for the accepted customer.
        var place = Portal.GetOrCreateSessionChannel(Portal.AgentChannel.FindCustomer(visitor)!);
        // The agent joins the place under the identity of their lobby connection, starting from an
        // empty cookie.
        var joined = await place.Manager.ConnectAsync(lobby.Identity, new ChatCookie());
        // Once the place exists, the visitor's next WAIT answers READY with their id and the place
        // name to connect to.
        Assert.Equal($"READY:{visitor}:{place.PlaceName}", (await LegacyAsync("Type", "WAIT", "HCUID", visitor)).Body);
        // The visitor connects over ChatAjax by guest name only. The reply's cookie element holds
        // the connection id, key and guest name that later calls send back.
        var connected = await AjaxAsync("PLACE", place.PlaceName, "METHOD", "CONNECT", "COOKIE_GuestName", visitor);
        Assert.Equal("READY", connected.Attribute("returncode")!.Value);
        // Being served moves the queue entry's status to SERVICE.
        Assert.Equal("SERVICE", Portal.AgentChannel.FindCustomer(visitor)!.Status);
        // The agent's connection inside the place is found through the cookie returned when they
        // joined.
        return (place, place.FindConnection(joined.Cookie.ConnectionId)!, connected.Element("cookie")!);
    }

    private async Task<ChatConnection> LobbyAsync(string login)
    {
        // The client is discarded; ClientForAsync is called only for its effect on the login
        // before the agent connects.
        await factory.ClientForAsync(login);
        // Connects straight to the agent channel with an empty cookie, bypassing the hub's seat
        // check.
        var ready = await Portal.AgentChannel.Manager.ConnectAsync(new ChatIdentity { UniqueId = login, DisplayName = login }, new ChatCookie());
        return Portal.AgentChannel.FindConnection(ready.Cookie.ConnectionId)!;
    }

    private void LeaveLobby(string login)
    {
        // Closes every connection the user has on the agent channel. A user who was never seated
        // gives an empty list, so it is fine to call from finally blocks.
        foreach (var c in Portal.AgentChannel.FindUser(login)?.GetConnections() ?? [])
            Portal.AgentChannel.Manager.ClosePlaceConnection(c, "BYCLIENT");
    }

    /// <summary>ACCEPTCUSTOMER as the hub sends it; the refusal reason, or "" when accepted.</summary>
    private static async Task<string> AcceptAsync(ChatConnection agent, string visitor) =>
        string.Join("|", (await SendAsync(agent, ChatUtility.JoinMessage("ACCEPTCUSTOMER", null, visitor))).Messages.Where(m => m.StartsWith("S_ACCEPT_REFUSED")));

    /// <summary>An agent's chat line, as the hub's SendMessage passes it to the place.</summary>
    private static Task<ChatResponse> SayAsync(ChatConnection agent, string text) =>
        SendAsync(agent, ChatUtility.JoinMessage("C_USER_MESSAGE", null, text));

    /// <summary>
    /// Rebuilds the connection's cookie from its id and key and passes the one message, with
    /// SENDONLY set to 1. Callers read the returned ChatResponse's Messages, as AcceptAsync does
    /// for S_ACCEPT_REFUSED.
    /// </summary>
    private static Task<ChatResponse> SendAsync(ChatConnection agent, string message) =>
        agent.Place.Manager.SyncDataAsync(agent.Identity, new ChatCookie { ConnectionId = agent.ConnectionId, ConnectionKey = agent.ConnectionKey },
            [message], new NameValueCollection { ["SENDONLY"] = "1" });

    /// <summary>
    /// Uses a fresh client for each call and returns the status and body without throwing, so tests
    /// can assert on refusals as well as answers.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> LegacyAsync(params string[] kv)
    {
        var response = await factory.CreateClient().PostAsync("/crossdomainchat", Form(kv));
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Posts the form to ChatAjax and parses the whole reply as XML; tests read the returncode
    /// attribute and child elements from the root.
    /// </summary>
    private async Task<XElement> AjaxAsync(params string[] kv) =>
        XElement.Parse(await (await factory.CreateClient().PostAsync("/ChatAjax.ashx", Form(kv))).Content.ReadAsStringAsync());

    /// <summary>
    /// Flattens the cookie element into three key/value pairs in the same flat form the helpers
    /// take, ready to spread into an AjaxAsync call.
    /// </summary>
    private static string[] Cookie(XElement c) =>
        ["COOKIE_ConnectionId", c.Attribute("connectionid")!.Value, "COOKIE_ConnectionKey", c.Attribute("connectionkey")!.Value, "COOKIE_GuestName", c.Attribute("guestname")!.Value];

    /// <summary>
    /// Pairs even-indexed keys with the following values. Integer division drops a trailing odd
    /// item, so five items give two pairs.
    /// </summary>
    private static FormUrlEncodedContent Form(string[] kv) =>
        new(Enumerable.Range(0, kv.Length / 2).Select(i => KeyValuePair.Create(kv[2 * i], kv[2 * i + 1])));

    /// <summary>A form POST from a given client address (the test client has none of its own).</summary>
    private Task<Microsoft.AspNetCore.Http.HttpContext> SendFromAsync(string ip, string path, string form) =>
        factory.Server.SendAsync(c =>
        {
            // Goes through the TestServer directly, bypassing HttpClient, so the remote IP address
            // can be set on the connection.
            c.Connection.RemoteIpAddress = IPAddress.Parse(ip);
            c.Request.Method = "POST";
            c.Request.Path = path;
            c.Request.ContentType = "application/x-www-form-urlencoded";
            // The raw form string becomes the request body; an empty string sends an empty form.
            c.Request.Body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(form));
        });

    /// <summary>
    /// Reads the response body stream from its current position to the end.
    /// </summary>
    private static string Body(Microsoft.AspNetCore.Http.HttpContext c) => new StreamReader(c.Response.Body).ReadToEnd();

    /// <summary>
    /// Assumes the body is JSON; the null-forgiving operator skips any check for an empty document.
    /// </summary>
    private static async Task<JsonNode> JsonAsync(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    private async Task<SupportSession> SeedAsync(string customer, string agent, string name = "Visitor", string? question = null, int? mergedInto = null)
    {
        // The fixed IP address is what the detail test expects to see as admin. Starting five
        // minutes ago puts the chat inside the search window around now.
        var session = new SupportSession
        {
            CustomerId = customer, AgentUserId = agent, DisplayName = name, Question = question, IPAddress = "203.0.113.50",
            BeginTime = DateTime.UtcNow.AddMinutes(-5), ActiveTime = DateTime.UtcNow, Status = "open", MergedIntoId = mergedInto,
        };
        using var scope = factory.Services.CreateScope();
        // Callers read SessionId from this same object afterwards, so the test relies on
        // CreateAsync filling it in.
        await scope.ServiceProvider.GetRequiredService<ISessionRepository>().CreateAsync(session);
        return session;
    }
}
