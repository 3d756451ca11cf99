/*
 * Drives the running program over HTTP through clients from the shared collection factory, and
 * covers the contact directory, CSV import and export, segments, companies, merging, privacy
 * export and erasure, the visitor event trail, the background backfill, filter rules, attribute
 * definitions and agent scoping. Every test shares one database, so each tags its names and emails
 * with a fresh random tag and queries by that tag to see only its own rows. AdminAsync must run
 * first in most tests, because it rewrites the contact attribute definitions that later calls
 * validate against. Sessions, messages, visitor events and channel identities are written straight
 * through the repositories, while everything under test goes through the API. The helper Json
 * turns any non-success status into a failed assertion.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.Data;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Tests;

/// <summary>Contacts, companies, privacy and the visitor trail, through the program.</summary>
[Collection(ProgramCollection.Name)]
public class ContactsTests(ProgramFactory factory)
{
    /// <summary>
    /// The four contact attribute definitions that AdminAsync PUTs at the start of each test, one
    /// per type: list, number, date and checkbox. The CSV parse tests hand the same array straight
    /// to ContactCsv.Parse. The refused-definition test compares against its length to prove that a
    /// bad PUT left the stored set alone.
    /// </summary>
    private static readonly AttributeDefinition[] Defs =
    [
        new() { Key = "tier", Label = "Tier", Type = "list", Options = ["Gold", "Silver"] },
        new() { Key = "score", Label = "Score", Type = "number" },
        new() { Key = "renewal", Label = "Renewal date", Type = "date" },
        new() { Key = "vip", Label = "VIP customer", Type = "checkbox" },
    ];

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and the first 8 are kept. The result is
    /// unique enough to appear in names and emails so that a search with q set to it finds only the
    /// calling test's rows.
    /// </summary>
    private static string NewTag() => Guid.NewGuid().ToString("N")[..8];

    // ------------------------------------------------------------------ jobs

    [Fact]
    public async Task Directory_profile_conversations_notes_and_timeline_answer_for_a_linked_conversation()
    {
        var admin = await AdminAsync();
        var t = NewTag();
        // The session names ct_admin as its agent, so the admin is also the contact's agent here.
        var sid = await SessionAsync("v-" + t, "Ada " + t, $"ada.{t}@acme.test", agent: "ct_admin");
        // Goes through by-session, which resolves the session to a contact id; the rest of the
        // test works on that id.
        var id = await LinkAsync(admin, sid);

        // The query "aDA {t}" is in mixed case, so finding exactly one match shows that the search
        // ignores case.
        var list = await Json(admin.GetAsync($"/api/v1/contacts?q=aDA {t}"));
        Assert.Equal(1, list.GetProperty("total").GetInt32());
        Assert.Equal(1, list.GetProperty("items")[0].GetProperty("conversationCount").GetInt32());
        var detail = await Json(admin.GetAsync($"/api/v1/contacts/{id}"));
        Assert.Equal($"ada.{t}@acme.test", detail.GetProperty("email").GetString());
        Assert.Equal(sid, (await Json(admin.GetAsync($"/api/v1/contacts/{id}/conversations")))[0].GetProperty("sessionId").GetInt32());

        // The attribute is sent as "silver" and read back as "Silver", so list values are stored
        // in the casing of the defined option.
        var updated = await Json(admin.PutAsJsonAsync($"/api/v1/contacts/{id}", new { phone = "+49 30 1234", attributes = new { tier = "silver" } }));
        Assert.Equal("+49 30 1234", updated.GetProperty("phone").GetString());
        Assert.Equal("Silver", updated.GetProperty("attributes").GetProperty("tier").GetString());

        var note = await Json(admin.PostAsJsonAsync($"/api/v1/contacts/{id}/notes", new { body = "Called back" }));
        // canDelete is read from the first note, the one the admin has just posted.
        Assert.True((await Json(admin.GetAsync($"/api/v1/contacts/{id}/notes")))[0].GetProperty("canDelete").GetBoolean());
        var kinds = (await Json(admin.GetAsync($"/api/v1/contacts/{id}/timeline"))).GetProperty("items").EnumerateArray()
            .Select(i => i.GetProperty("kind").GetString()).ToHashSet();
        // Superset is used so that the timeline may also carry kinds beyond the three required
        // ones.
        Assert.Superset(new HashSet<string?> { "note", "conversation_started", "change" }, kinds);
        // "yesterday" is not a timestamp, so the before cursor is refused with 400 rather than
        // ignored.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/v1/contacts/{id}/timeline?before=yesterday")).StatusCode);

        // The note id comes from the create response. Json only asserts success here, because the
        // body may be empty.
        await Json(admin.DeleteAsync($"/api/v1/contacts/{id}/notes/{note.GetProperty("noteId").GetInt32()}"));
        Assert.Equal(0, (await Json(admin.GetAsync($"/api/v1/contacts/{id}/notes"))).GetArrayLength());
    }

    [Fact]
    public async Task Csv_import_and_export_round_trip_and_a_saved_segment_selects_its_contacts()
    {
        var admin = await AdminAsync();
        var t = NewTag();
        // Four is Defs.Length, which AdminAsync has just stored.
        Assert.Equal(4, (await Json(admin.GetAsync("/api/v1/contacts/attributes"))).GetArrayLength());

        // The header exercises several matching rules. "Tier" matches the key tier in a different
        // case, "attr:score" uses the prefix, "vip" is a checkbox fed "yes", and "CreatedAt" names
        // nothing, so it is ignored. The first row quotes a name that contains a comma, and the
        // last row has an invalid email.
        var result = await Json(Upload(admin, "/api/v1/contacts/import",
            $"name,email,phone,Tier,attr:score,vip,CreatedAt\r\n\"Lee, Ann {t}\",Ann.{t}@x.test,+1 555,gold,-7,yes,2020-01-01\r\nBo {t},bo.{t}@x.test,,silver,,,\r\nbad {t},not-an-email,,,,,\r\n"));
        // Two rows are created, nothing is updated, and the not-an-email row is skipped.
        Assert.Equal((2, 0, 1), (result.GetProperty("created").GetInt32(), result.GetProperty("updated").GetInt32(), result.GetProperty("skipped").GetInt32()));
        Assert.Equal(4, result.GetProperty("skippedRows")[0].GetProperty("line").GetInt32());
        Assert.Equal("CreatedAt", result.GetProperty("ignoredColumns")[0].GetString());

        // The export reads back through the import's own parser: quoting and the formula guard survive.
        var export = await admin.GetAsync("/api/v1/contacts/export?q=" + t);
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        var csv = await export.Content.ReadAsStringAsync();
        // The exported phone cell begins with an apostrophe, so a spreadsheet does not read the
        // leading "+" as a formula.
        Assert.Contains("'+1 555", csv);
        // The export is parsed with the same Defs and an empty label list. The row is picked out
        // by its comma-bearing name, which proves that the quoting survived.
        var back = ContactCsv.Parse(csv, Defs, []).Rows.Single(r => r.Name == $"Lee, Ann {t}");
        // On the way back the apostrophe is dropped, the email is lower-cased, "gold" becomes the
        // option "Gold", -7 is a number, and the checkbox "yes" reads as "true".
        Assert.Equal(("+1 555", $"ann.{t}@x.test", "Gold", (double?)-7, "true"),
            (back.Phone, back.EmailNormalized, back.Attributes["tier"].Plain, back.Attributes["score"].Number, back.Attributes["vip"].Plain));

        // A second import updates by email; an empty cell keeps the stored value.
        result = await Json(Upload(admin, "/api/v1/contacts/import", $"email,phone,tier\nANN.{t}@x.test,,silver\n"));
        // ANN.{t} in upper case still finds the stored lower-case email, which counts as one
        // update.
        Assert.Equal(1, result.GetProperty("updated").GetInt32());

        // The condition value "SILVER" is in upper case while the stored value is "Silver".
        var segment = await Json(admin.PostAsJsonAsync("/api/v1/contacts/segments",
            new { name = "Silver " + t, filter = new { q = t, conditions = new[] { new { field = "attr:tier", op = "equals", value = "SILVER" } } } }));
        var segmentId = segment.GetProperty("segmentId").GetInt32();
        // The same name in another case counts as a duplicate segment, so the request gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/v1/contacts/segments", new { name = "silver " + t })).StatusCode);
        var members = await Json(admin.GetAsync($"/api/v1/contacts?segmentId={segmentId}"));
        var ann = members.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("name").GetString() == $"Lee, Ann {t}");
        // Two members are expected: Ann, turned silver by the second import, and Bo, who was
        // silver from the first. The skipped row never became a contact.
        Assert.Equal(2, members.GetProperty("total").GetInt32());
        // Ann's phone is still "+1 555", because the empty phone cell in the second import left it
        // untouched.
        Assert.Equal("+1 555", ann.GetProperty("phone").GetString());
        Assert.Contains((await Json(admin.GetAsync("/api/v1/contacts/segments"))).EnumerateArray(), s => s.GetProperty("segmentId").GetInt32() == segmentId);
        await Json(admin.DeleteAsync($"/api/v1/contacts/segments/{segmentId}"));
        // Once the segment is deleted, listing by its id returns 404 rather than an empty page.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/contacts?segmentId={segmentId}")).StatusCode);
    }

    [Fact]
    public async Task Companies_roll_up_their_contacts_merge_and_travel_through_csv()
    {
        var admin = await AdminAsync();
        var t = NewTag();
        // Company attributes get a single list "plan" with options Pro and Free, which the create
        // and the filter below depend on.
        await Json(admin.PutAsJsonAsync("/api/v1/companies/attributes", new { attributes = new[] { new { key = "plan", type = "list", options = new[] { "Pro", "Free" } } } }));
        // Created first, so it is the older of the two that merge below.
        var labs = await Json(admin.PostAsJsonAsync("/api/v1/companies", new { name = "Labs " + t, domains = new[] { $"labs-{t}.test", $"lab-{t}.test" } }));
        var labsId = labs.GetProperty("id").GetInt32();
        await Json(admin.PostAsJsonAsync($"/api/v1/companies/{labsId}/notes", new { body = "Labs note" }));
        // The short pause gives the two companies distinct creation times, so the merge check can
        // tell which date survived.
        await Task.Delay(20);
        var acme = await Json(admin.PostAsJsonAsync("/api/v1/companies", new { name = "Acme " + t, domains = new[] { $"https://www.acme-{t}.test/about" }, attributes = new { plan = "pro" } }));
        var id = acme.GetProperty("id").GetInt32();
        Assert.Equal($"acme-{t}.test", acme.GetProperty("domains")[0].GetString());
        Assert.Equal("Pro", acme.GetProperty("attributes").GetProperty("plan").GetString());
        // The domain is already held by Acme, so a second company cannot claim it and the request
        // gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/v1/companies", new { name = "Copy", domains = new[] { $"acme-{t}.test" } })).StatusCode);
        // gmail.com is refused as a company domain, with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/companies", new { name = "Free", domains = new[] { "gmail.com" } })).StatusCode);

        // Bob is at a subdomain of Acme's domain, Cy at the domain itself and Di at gmail.com,
        // which no company may hold.
        await Json(Upload(admin, "/api/v1/contacts/import", $"name,email\nBob {t},bob.{t}@eu.acme-{t}.test\nCy {t},cy.{t}@acme-{t}.test\nDi {t},di.{t}@gmail.com\n"));
        // The preview counts Bob and Cy, so subdomains match as well; Di does not.
        Assert.Equal(2, (await Json(admin.PostAsync($"/api/v1/companies/{id}/contacts/link-by-domain?preview=true", null))).GetProperty("count").GetInt32());
        // Without preview the same two contacts are actually linked.
        Assert.Equal(2, (await Json(admin.PostAsync($"/api/v1/companies/{id}/contacts/link-by-domain", null))).GetProperty("linked").GetInt32());
        Assert.Equal(2, (await Json(admin.GetAsync($"/api/v1/companies/{id}/contacts"))).GetArrayLength());
        // The export takes the list's company filter too.
        var companyExport = await admin.GetStringAsync($"/api/v1/contacts/export?q={t}&companyId={id}");
        Assert.Contains("Cy " + t, companyExport);
        Assert.DoesNotContain("Di " + t, companyExport);
        // This session's email is Cy's, so it links to Cy's existing contact and gives the company
        // a conversation.
        await LinkAsync(admin, await SessionAsync("w-" + t, "Cy", $"cy.{t}@acme-{t}.test"));
        Assert.Equal(1, (await Json(admin.GetAsync($"/api/v1/companies/{id}/conversations"))).GetArrayLength());
        await Json(admin.PostAsJsonAsync($"/api/v1/companies/{id}/notes", new { body = "Renewal in May" }));
        // mine is true because the admin wrote the note.
        Assert.True((await Json(admin.GetAsync($"/api/v1/companies/{id}/notes")))[0].GetProperty("mine").GetBoolean());
        var kinds = (await Json(admin.GetAsync($"/api/v1/companies/{id}/timeline"))).GetProperty("items").EnumerateArray()
            .Select(i => i.GetProperty("kind").GetString() + ":" + i.GetProperty("subtype").ToString()).ToHashSet();
        Assert.Superset(new HashSet<string> { "note:company", "change:company.link", "conversation_started:" }, kinds);

        // Sorting by contacts puts Acme, with two, ahead of Labs, with none.
        var listed = await Json(admin.GetAsync($"/api/v1/companies?q={t}&sort=contacts"));
        Assert.Equal(new[] { id, labsId }, listed.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetInt32()));
        Assert.Equal(2, listed.GetProperty("items")[0].GetProperty("contacts").GetInt32());
        // The q filter is given in upper case and the plan filter as "pro", while the stored value
        // is "Pro". Only Acme matches.
        var filtered = await Json(admin.GetAsync($"/api/v1/companies?q=ACME {t}&filter=" + Uri.EscapeDataString("{\"conditions\":[{\"field\":\"attr:plan\",\"op\":\"equals\",\"value\":\"pro\"}]}")));
        Assert.Equal(id, filtered.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetInt32());

        // Merge: the counts come back in their own places, the domains join, the older creation date stays.
        var merge = await Json(admin.PostAsJsonAsync("/api/v1/companies/merge", new { survivorId = id, mergedId = labsId }));
        // Labs gave two domains, no contacts and one note, and it had no attributes, so the counts
        // are (2, 0, 1, 0).
        Assert.Equal((2, 0, 1, 0), (merge.GetProperty("domains").GetInt32(), merge.GetProperty("contacts").GetInt32(),
            merge.GetProperty("notes").GetInt32(), merge.GetProperty("attributes").GetInt32()));
        var merged = merge.GetProperty("company");
        // Three domains remain: the two from Labs and Acme's one.
        Assert.Equal(3, merged.GetProperty("domains").GetArrayLength());
        // Labs was created first, so its creation date is the one the survivor keeps.
        Assert.Equal(labs.GetProperty("createdAt").GetDateTime(), merged.GetProperty("createdAt").GetDateTime());
        // The merged company no longer exists.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/companies/{labsId}")).StatusCode);

        // The export imports back as an update of the same company, every column understood.
        var csv = await (await admin.GetAsync("/api/v1/companies/export?q=" + t)).Content.ReadAsStringAsync();
        // Domains are written as one cell joined by "; ", and the contact count 2 follows them.
        Assert.Contains($",Acme {t},labs-{t}.test; lab-{t}.test; acme-{t}.test,2,", csv);
        // Re-importing the export matches the existing company and changes nothing else: 0
        // created, 1 updated, nothing skipped and no columns ignored.
        var import = await Json(Upload(admin, "/api/v1/companies/import", csv));
        Assert.Equal((0, 1, 0, 0), (import.GetProperty("created").GetInt32(), import.GetProperty("updated").GetInt32(),
            import.GetProperty("skippedCount").GetInt32(), import.GetProperty("ignoredColumns").GetArrayLength()));
        import = await Json(Upload(admin, "/api/v1/companies/import",
            $"company,website,plan\nNew {t},new-{t}.test,free\nMixed {t},new-{t}.test acme-{t}.test,\nAcme again,other-{t}.test;acme-{t}.test,\nMail {t},gmail.com,\n"));
        // "New" is created with new-{t}.test. "Mixed" names a domain of New and a domain of Acme,
        // two different companies. "Acme again" updates Acme by its acme domain and adds
        // other-{t}.test. "Mail" offers only gmail.com. That gives 1 created, 1 updated and 2
        // skipped.
        Assert.Equal((1, 1, 2), (import.GetProperty("created").GetInt32(), import.GetProperty("updated").GetInt32(), import.GetProperty("skippedCount").GetInt32()));
        // Acme now holds four domains: the three after the merge plus other-{t}.test.
        Assert.Equal(4, (await Json(admin.GetAsync($"/api/v1/companies/{id}"))).GetProperty("domains").GetArrayLength());
        // An attr: prefix reads the column as the attribute even where its key is a reserved header.
        Assert.Equal("x", CompanyCsv.Parse("name,attr:website\nA,x\n", [new() { Key = "website", Label = "Site", Type = "text" }]).Rows.Single().Attributes["website"].Value);

        // The delete reports the two contacts it unlinked, not the conversation and notes beside them.
        Assert.Equal(2, (await Json(admin.DeleteAsync($"/api/v1/companies/{id}"))).GetProperty("unlinkedContacts").GetInt32());
        // companyId=0 lists contacts without a company: Bob and Cy, unlinked by the delete, and
        // Di, who was never linked.
        Assert.Equal(3, (await Json(admin.GetAsync("/api/v1/contacts?companyId=0&q=" + t))).GetProperty("total").GetInt32());

        // An email's domain suggests a company: one click creates it, the next colleague is offered it.
        await Json(Upload(admin, "/api/v1/contacts/import", $"name,email\nZed {t},zed@zeta-{t}.co.uk\nZoe {t},zoe@eu.zeta-{t}.co.uk\n"));
        // IdsAsync sorts by name, and [0] takes the single match for each full name.
        var (zed, zoe, di) = ((await IdsAsync(admin, "Zed " + t))[0], (await IdsAsync(admin, "Zoe " + t))[0], (await IdsAsync(admin, "Di " + t))[0]);
        var suggestion = await Json(admin.GetAsync($"/api/v1/contacts/{zed}/company-suggestion"));
        // The suggestion offers the email's domain, without the local part, and no company id,
        // since no company holds that domain yet.
        Assert.Equal(($"zeta-{t}.co.uk", JsonValueKind.Null), (suggestion.GetProperty("domain").GetString(), suggestion.GetProperty("companyId").ValueKind));
        var link = await Json(admin.PutAsJsonAsync($"/api/v1/contacts/{zed}/company", new { fromEmailDomain = true }));
        // fromEmailDomain created a company from the suggested domain and linked Zed to it.
        Assert.True(link.GetProperty("createdCompany").GetBoolean());
        // Zoe's address is on a subdomain of the new company's domain, so her suggestion now names
        // that company.
        Assert.Equal(link.GetProperty("contact").GetProperty("companyId").GetInt32(),
            (await Json(admin.GetAsync($"/api/v1/contacts/{zoe}/company-suggestion"))).GetProperty("companyId").GetInt32());
        // A gmail.com address yields no suggestion and answers 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync($"/api/v1/contacts/{di}/company-suggestion")).StatusCode);
    }

    [Fact]
    public async Task Privacy_export_zips_all_held_data_and_erase_leaves_no_trace()
    {
        var admin = await AdminAsync();
        var t = NewTag();
        var email = $"eve.{t}@x.test";
        // This email differs from the email variable only in case. The second session uses the
        // fully upper-case form, so both must match once normalized.
        var sid = await SessionAsync("v-" + t, "Eve " + t, $"Eve.{t}@X.test");
        var other = await SessionAsync("w-" + t, "Eve", email.ToUpperInvariant());
        // Only the first session is linked; the second is left to be found by its email alone.
        var id = await LinkAsync(admin, sid);
        await Json(admin.PutAsJsonAsync($"/api/v1/contacts/{id}", new { phone = "+1 555 0100", attributes = new { tier = "gold" } }));
        await Json(admin.PostAsJsonAsync($"/api/v1/contacts/{id}/notes", new { body = "Lives at 1 Main St" }));
        // These rows are written straight to the repositories, because the test needs a message, a
        // visitor event and a channel identity held under this person.
        using (var scope = factory.Services.CreateScope())
        {
            var sp = scope.ServiceProvider;
            await sp.GetRequiredService<IMessageRepository>().LogSupportMessageAsync(new SupportMessage { SessionId = sid, SenderId = "v-" + t, Sender = "Eve", Text = "card 4111" });
            await sp.GetRequiredService<IVisitorEventRepository>().AddAsync([new VisitorEvent { VisitorId = "v-" + t, Name = "product_viewed", PropertiesJson = "{}", OccurredAt = DateTime.UtcNow }]);
            // The identifier is made unique per test by adding the first four characters of the
            // tag.
            await sp.GetRequiredService<IChannelRepository>().TryAddIdentityAsync(new ContactChannelIdentity { ContactId = id, Kind = "phone", Identifier = "+1555" + t[..4] });
        }

        var manifest = await ExportManifestAsync(admin, email);
        // Both sessions match the email regardless of case. The contact has one message, one note
        // and one channel identity.
        Assert.Equal((2, 1, 1, 1, 1), (manifest.GetProperty("totalSessions").GetInt32(), manifest.GetProperty("totalMessages").GetInt32(),
            manifest.GetProperty("totalContacts").GetInt32(), manifest.GetProperty("totalContactNotes").GetInt32(), manifest.GetProperty("totalChannelIdentities").GetInt32()));
        // The visitor event counts because it carries the first session's visitor id.
        Assert.Equal(1, manifest.GetProperty("counts").GetProperty("visitor-events").GetInt32());

        var erased = await Json(admin.PostAsync("/api/v1/privacy/erase?email=" + email, null));
        // Erasure reports the same two sessions, one message and one contact that the export
        // found.
        Assert.Equal((2, 1, 1), (erased.GetProperty("sessions").GetInt32(), erased.GetProperty("messages").GetInt32(), erased.GetProperty("contacts").GetInt32()));

        manifest = await ExportManifestAsync(admin, email);
        // After erasure the sessions, contacts and every per-category count in the manifest add up
        // to zero.
        Assert.Equal(0, manifest.GetProperty("totalSessions").GetInt32() + manifest.GetProperty("totalContacts").GetInt32()
            + manifest.GetProperty("counts").EnumerateObject().Sum(c => c.Value.GetInt32()));
        // The contact row itself is kept, marked as erased and stripped of its data.
        var contact = await Json(admin.GetAsync($"/api/v1/contacts/{id}"));
        Assert.Equal(("REDACTED", null, null, true), (contact.GetProperty("name").GetString(), contact.GetProperty("email").GetString(),
            contact.GetProperty("phone").GetString(), contact.GetProperty("erased").GetBoolean()));
        Assert.Equal(JsonValueKind.Null, contact.GetProperty("attributes").GetProperty("tier").ValueKind);
        Assert.Equal(0, contact.GetProperty("channels").GetArrayLength());
        Assert.All((await Json(admin.GetAsync($"/api/v1/contacts/{id}/notes"))).EnumerateArray(), n => Assert.Equal("[redacted]", n.GetProperty("body").GetString()));
        // The erased contact no longer turns up in a search by the tag.
        Assert.Equal(0, (await Json(admin.GetAsync("/api/v1/contacts?q=" + t))).GetProperty("total").GetInt32());
        Assert.Equal(0, (await Json(admin.GetAsync($"/api/v1/contacts/{id}/events"))).GetProperty("timeline").GetArrayLength());
        using (var scope = factory.Services.CreateScope())
        {
            var sessions = scope.ServiceProvider.GetRequiredService<ISessionRepository>();
            // Both sessions are checked, including the one that was never linked and was found
            // only by its email.
            foreach (var s in new[] { sid, other })
            {
                var row = (await sessions.GetByIdAsync(s))!;
                Assert.Equal(("REDACTED", "", "erased", null), (row.DisplayName, row.Email, row.CustomerId, row.Question));
            }
            Assert.All(await scope.ServiceProvider.GetRequiredService<IMessageRepository>().GetBySessionIdAsync(sid),
                m => Assert.Equal(("[redacted]", "REDACTED", "erased"), (m.Text, m.Sender, m.SenderId)));
        }
        // An erased contact refuses edits with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/v1/contacts/{id}", new { name = "Eve" })).StatusCode);
        // Giving both an email and a phone in one erase call is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/v1/privacy/erase?email=a@b.test&phone=123456", null)).StatusCode);
    }

    [Fact]
    public async Task Browsing_trail_shows_the_recent_events_the_cart_and_the_viewed_products()
    {
        var admin = await AdminAsync();
        var t = NewTag();
        // This session has no email, so the contact comes only from the session.
        var sid = await SessionAsync("v-" + t, "Tom " + t, null);
        var id = await LinkAsync(admin, sid);
        var now = DateTime.UtcNow;
        // With a null contact, the event carries the session's visitor id and no ContactId.
        // Otherwise it carries a different visitor id plus the ContactId. The trail must gather
        // events by either route.
        VisitorEvent Event(int minutesAgo, string name, string json, int? contact) =>
            new() { VisitorId = contact is null ? "v-" + t : "x-" + t, ContactId = contact, Name = name, PropertiesJson = json, OccurredAt = now.AddMinutes(-minutesAgo) };
        using (var scope = factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IVisitorEventRepository>().AddAsync([
                Event(60 * 24 * 40, "product_viewed", "{\"id\":\"old\",\"name\":\"Old\"}", id),
                Event(50, "product_viewed", "{\"id\":\"p1\",\"name\":\"Mug\",\"price\":12.5,\"currency\":\"eur\"}", id),
                Event(40, "product_viewed", "{\"id\":\"p2\",\"name\":\"Cap\"}", null),
                Event(30, "product_viewed", "{\"id\":\"p1\",\"name\":\"Mug\",\"price\":12.5,\"currency\":\"eur\"}", id),
                Event(20, "cart_updated", "{\"itemCount\":2,\"total\":25,\"currency\":\"EUR\"}", id),
                Event(10, "checkout_started", "{}", id)]);

        var trail = await Json(admin.GetAsync($"/api/v1/contacts/{id}/events"));
        // The trail runs newest first and leaves out the 40-day-old view. Cap arrives through the
        // visitor id. The currency "eur" is shown upper-cased, and 12.5 is formatted as "12.50".
        Assert.Equal(new[] { "Started checkout", "Cart: 2 items (EUR 25.00)", "Viewed Mug (EUR 12.50)", "Viewed Cap", "Viewed Mug (EUR 12.50)" },
            trail.GetProperty("timeline").EnumerateArray().Select(e => e.GetProperty("summary").GetString()));
        var cart = trail.GetProperty("cart");
        // The cart reflects the cart_updated event, two items totalling 25 EUR. It is still open
        // although checkout_started came later.
        Assert.Equal((true, 2, "EUR 25.00"), (cart.GetProperty("open").GetBoolean(), cart.GetProperty("itemCount").GetInt32(), cart.GetProperty("total").GetString()));
        // The products are distinct, ordered by most recent view: Mug was seen 30 minutes ago and
        // Cap 40. The 40-day-old product is absent.
        Assert.Equal(new[] { "Mug", "Cap" }, trail.GetProperty("products").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        // An unknown contact id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/contacts/999999/events")).StatusCode);
    }

    [Fact]
    public async Task Backfill_links_conversations_that_have_no_contact()
    {
        var t = NewTag();
        var sid = await SessionAsync("v-" + t, "Gus " + t, $"Gus.{t}@x.test");
        var sp = factory.Services;
        // A zero pause lets the backfill run without waiting between its steps.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Contacts:BackfillPauseMs"] = "0" }).Build();
        // The service is built by hand from the factory's scope factory and schema state, so this
        // test controls when it starts and stops.
        var backfill = new ContactBackfillService(sp.GetRequiredService<IServiceScopeFactory>(), NullLogger<ContactBackfillService>.Instance,
            sp.GetRequiredService<SchemaBootstrapState>(), config);
        await backfill.StartAsync(default);
        SupportSession? session = null;
        // The loop polls up to 60 times, 500 ms apart (about 30 seconds), until the session gains
        // a contact.
        for (var i = 0; i < 60 && session?.ContactId is null; i++)
        {
            await Task.Delay(500);
            using var scope = sp.CreateScope();
            session = await scope.ServiceProvider.GetRequiredService<ISessionRepository>().GetByIdAsync(sid);
        }
        await backfill.StopAsync(default);
        using var read = sp.CreateScope();
        var contact = await read.ServiceProvider.GetRequiredService<IContactRepository>().GetAsync(session!.ContactId!.Value);
        // The new contact takes the session's display name, and the email is stored lower-cased.
        Assert.Equal(("Gus " + t, $"gus.{t}@x.test"), (contact!.Name, contact.EmailNormalized));
    }

    // ------------------------------------------------------------------ rules

    private static readonly string K = NewTag();
    /// <summary>
    /// K and _seeded are static, so every case of the filter theory shares one tag and one seeded
    /// data set. The import runs only on the first case that finds _seeded false.
    /// </summary>
    private static bool _seeded;

    /// <summary>
    /// Seeded data: Ann is gold, score 10, renewal 2025-01-10, vip yes, with a phone. Bob is
    /// silver, score 3.5, renewal 2026-06-01, vip no, with no phone. Cid has no email and no tier,
    /// score -2, and a phone. So "score gt 3" gives Ann and Bob, and "renewal gt 2025-12-31" gives
    /// only Bob.
    /// </summary>
    [Theory]
    [InlineData("[{'field':'name','op':'equals','value':'Ann {k}'}]", "Ann")]
    [InlineData("[{'field':'name','op':'not_equals','value':'Ann {k}'}]", "Bob,Cid")]
    [InlineData("[{'field':'Name','op':'contains','value':'Bo'}]", "Bob")]
    [InlineData("[{'field':'email','op':'contains','value':'ANN.'}]", "Ann")]
    [InlineData("[{'field':'email','op':'is_not_set'}]", "Cid")]
    [InlineData("[{'field':'phone','op':'is_set'}]", "Ann,Cid")]
    [InlineData("[{'field':'attr:tier','op':'equals','value':'gold'}]", "Ann")]
    [InlineData("[{'field':'attr:tier','op':'not_equals','value':'gold'}]", "Bob,Cid")]
    [InlineData("[{'field':'attr:tier','op':'is_not_set'}]", "Cid")]
    [InlineData("[{'field':'attr:tier','op':'contains','value':'ilv'}]", "Bob")]
    [InlineData("[{'field':'attr:score','op':'gt','value':'3'}]", "Ann,Bob")]
    [InlineData("[{'field':'attr:score','op':'lt','value':'0'}]", "Cid")]
    [InlineData("[{'field':'attr:renewal','op':'gt','value':'2025-12-31'}]", "Bob")]
    [InlineData("[{'field':'attr:vip','op':'equals','value':'yes'}]", "Ann")]
    [InlineData("[{'field':'attr:score','op':'gt','value':'0'},{'field':'attr:tier','op':'equals','value':'Silver'}]", "Bob")]
    public async Task Filter_conditions_select_by_field_attribute_and_operator(string conditions, string expected)
    {
        var admin = await AdminAsync();
        var k = K;
        if (!_seeded)
            await Json(Upload(admin, "/api/v1/contacts/import", $"name,email,phone,tier,score,renewal,vip\n" +
                $"Ann {k},ann.{k}@x.test,+1 555,Gold,10,2025-01-10,yes\nBob {k},bob.{k}@x.test,,silver,3.5,2026-06-01,no\nCid {k},,+44 20,,-2,,\n"));
        _seeded = true;

        // The condition text uses single quotes and {k} so it fits in an attribute. Here it
        // becomes real JSON, and q limits the page to this theory's three contacts.
        var filter = "{\"q\":\"" + k + "\",\"conditions\":" + conditions.Replace('\'', '"').Replace("{k}", k) + "}";
        // Sorting by name makes the expected list alphabetical.
        var page = await Json(admin.GetAsync("/api/v1/contacts?sort=name&filter=" + Uri.EscapeDataString(filter)));
        // Only the first word of each name is compared, which drops the tag.
        Assert.Equal(expected, string.Join(",", page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()!.Split(' ')[0])));
    }

    [Theory]
    [InlineData("filter={'conditions':[{'field':'name','op':'gt','value':'a'}]}", "'gt' is not an operator for name")]
    [InlineData("filter={'conditions':[{'field':'age','op':'equals','value':'3'}]}", "'age' is not a field")]
    [InlineData("filter={'conditions':[{'field':'attr:nope','op':'is_set'}]}", "No contact attribute is called 'nope'")]
    [InlineData("filter={'conditions':[{'field':'attr:score','op':'equals','value':'abc'}]}", "Score must be a number")]
    [InlineData("filter={'conditions':[{'field':'attr:renewal','op':'contains','value':'2025'}]}", "'contains' is not an operator for Renewal date")]
    [InlineData("filter={'conditions':[{'field':'name','op':'equals','value':' '}]}", "Give a value for name")]
    [InlineData("filter={'lastSeenWithinDays':0}", "lastSeenWithinDays must be 1 to 3650")]
    [InlineData("filter={", "not a valid filter")]
    [InlineData("segmentId=1&filter={}", "not both")]
    [InlineData("sort=email", "sort must be one of")]
    public async Task A_filter_that_cannot_apply_is_refused_with_its_reason(string query, string error)
    {
        var admin = await AdminAsync();
        // Single quotes become double quotes. Each parameter is split at its first '=' only, so
        // the JSON value keeps its own characters, and the value is URL-escaped.
        var response = await admin.GetAsync("/api/v1/contacts?" + string.Join("&", query.Replace('\'', '"').Split('&')
            .Select(p => p.Split('=', 2)).Select(p => p[0] + "=" + Uri.EscapeDataString(p[1]))));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The body must contain the stated reason, not merely return 400.
        Assert.Contains(error, await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("name,email\r\n\"Doe, Jane\",Jane@X.test\r\n", "2:Doe, Jane|jane@x.test|||")]
    [InlineData("name\n\"Say \"\"hi\"\"\"\n", "2:Say \"hi\"||||")]
    [InlineData("name,email\n\"A\nB\",a@x.test\nC,bad\n", "2:AB|a@x.test|||;4!'bad' is not a valid email address.")]
    [InlineData("name\nok\n\"abc\n", "Line 3: a quoted field is never closed.")]
    [InlineData("\uFEFFName,Email\n\nX,x@x.test", "3:X|x@x.test|||")]
    [InlineData("name,phone\n'=Ann,'+49 1\n", "2:=Ann||+49 1||")]
    [InlineData("name\nA,B\nC,,\n", "3:C||||;2!More cells than header columns.")]
    [InlineData("phone,labels\n1,\n", "The header row needs a 'name' or an 'email' column.")]
    [InlineData("name,labels\nA,vip; VIP|Lead\nB,nope\n", "2:A|||VIP+Lead|;3!No label is called 'nope'.")]
    [InlineData("name,email\n,\n", "2!The row has neither a name nor an email.")]
    [InlineData("name,attr:score,Tier\nA,abc,\nB,1e3,gold\n", "3:B||||score=1000,tier=Gold;2!Score must be a number.")]
    [InlineData("", "The file is empty.")]
    public void Contact_csv_parsing_handles_quoting_line_numbers_guards_and_bad_rows(string csv, string expected)
    {
        // "VIP" and "Lead" are the known labels. A cell "vip" matches "VIP" regardless of case,
        // and ";" and "|" both separate labels.
        var parsed = ContactCsv.Parse(csv, Defs, ["VIP", "Lead"]);
        var summary = parsed.Error ?? string.Join(";",
            parsed.Rows.Select(r => $"{r.Line}:{r.Name}|{r.EmailNormalized}|{r.Phone}|{string.Join("+", r.Labels)}|{string.Join(",", r.Attributes.Select(a => a.Key + "=" + a.Value.Plain))}")
                .Concat(parsed.Skipped.Select(s => $"{s.Line}!{s.Reason}")));
        Assert.Equal(expected, summary);
    }

    [Theory]
    [InlineData("[{'key':'1st'}]", "'1st' is not a valid key")]
    [InlineData("[{'key':'Plan Type'},{'key':'plan-type'}]", "The key 'plan_type' is used twice.")]
    [InlineData("[{'key':'size','type':'list','options':[' ','']}]", "The list 'size' needs at least one option.")]
    [InlineData("[{'key':'cost','type':'money'}]", "The type of 'cost' must be one of")]
    public async Task Attribute_definitions_that_cannot_be_kept_are_refused(string attributes, string error)
    {
        var admin = await AdminAsync();
        var response = await admin.PutAsync("/api/v1/contacts/attributes",
            new StringContent("{\"attributes\":" + attributes.Replace('\'', '"') + "}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(error, await response.Content.ReadAsStringAsync());
        // The refused PUT left the stored definitions at the count AdminAsync wrote.
        Assert.Equal(Defs.Length, (await Json(admin.GetAsync("/api/v1/contacts/attributes"))).GetArrayLength());
    }

    [Fact]
    public async Task Contact_merge_keeps_the_survivors_values_fills_its_gaps_and_moves_everything()
    {
        var admin = await AdminAsync();
        var t = NewTag();
        // The survivor's session has no email and only a company in its custom data. The merged
        // one brings an email, a phone and a different company.
        var survivor = await LinkAsync(admin, await SessionAsync("v-" + t, "Visitor", null, customData: "{\"company\":\"Own Ltd\"}"));
        var merged = await LinkAsync(admin, await SessionAsync("w-" + t, "Mia " + t, $"mia.{t}@x.test", customData: "{\"phone\":\"+1 222\",\"company\":\"Other\"}"));
        await Json(admin.PutAsJsonAsync($"/api/v1/contacts/{survivor}", new { attributes = new { tier = "silver" } }));
        await Json(admin.PutAsJsonAsync($"/api/v1/contacts/{merged}", new { attributes = new { tier = "gold", vip = "yes" } }));
        await Json(admin.PostAsJsonAsync($"/api/v1/contacts/{merged}/notes", new { body = "From the duplicate" }));

        // The survivor cannot take the other contact's email, even in another case, while that
        // contact still exists.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync($"/api/v1/contacts/{survivor}", new { email = $"Mia.{t}@x.test" })).StatusCode);

        var result = await Json(admin.PostAsJsonAsync("/api/v1/contacts/merge", new { survivorId = survivor, mergedId = merged }));
        // One conversation and one note move over. Only vip counts as an attribute taken, because
        // the survivor's own tier is kept.
        Assert.Equal((1, 1, 1), (result.GetProperty("conversations").GetInt32(), result.GetProperty("notes").GetInt32(), result.GetProperty("attributes").GetInt32()));
        var c = result.GetProperty("contact");
        // The expected merge takes the name, email and phone from the merged contact, while the
        // survivor's company and tier stay.
        Assert.Equal(("Mia " + t, $"mia.{t}@x.test", "+1 222", "Own Ltd", "Silver", "true"),
            (c.GetProperty("name").GetString(), c.GetProperty("email").GetString(), c.GetProperty("phone").GetString(), c.GetProperty("company").GetString(),
             c.GetProperty("attributes").GetProperty("tier").GetString(), c.GetProperty("attributes").GetProperty("vip").GetString()));
        // Two conversations: the survivor's own and the one moved from the merged contact.
        Assert.Equal(2, (await Json(admin.GetAsync($"/api/v1/contacts/{survivor}/conversations"))).GetArrayLength());
        Assert.Equal(1, (await Json(admin.GetAsync($"/api/v1/contacts/{survivor}/notes"))).GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/contacts/{merged}")).StatusCode);
        // The adopted email now leads to the survivor.
        Assert.Equal(survivor, await LinkAsync(admin, await SessionAsync("x-" + t, "Mia", $"MIA.{t}@x.test")));

        // Merging a contact with itself is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/contacts/merge", new { survivorId = survivor, mergedId = survivor })).StatusCode);
        // Repeating the merge finds the merged contact gone, so the request gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/v1/contacts/merge", new { survivorId = survivor, mergedId = merged })).StatusCode);
    }

    [Fact]
    public async Task An_agent_without_contacts_manage_sees_only_the_contacts_of_their_own_conversations()
    {
        var admin = await AdminAsync();
        var t = NewTag();
        // The agent handles this conversation directly.
        var own = await LinkAsync(admin, await SessionAsync("a-" + t, "Own " + t, $"own.{t}@x.test", agent: "ct_agent"));
        // Same email as above, so this session resolves to the same contact, as the check below
        // confirms, though its agent is someone else.
        var shared = await LinkAsync(admin, await SessionAsync("b-" + t, "Own " + t, $"own.{t}@x.test", agent: "someone"));
        var foreign = await LinkAsync(admin, await SessionAsync("c-" + t, "Foreign " + t, $"foreign.{t}@x.test", agent: "someone"));
        // Here the agent is only the assignee, not the handling agent.
        var assigned = await LinkAsync(admin, await SessionAsync("d-" + t, "Assigned " + t, $"assigned.{t}@x.test", assignee: "ct_agent"));
        // Loner comes from an import and has no conversation at all.
        await Json(Upload(admin, "/api/v1/contacts/import", $"name\nLoner {t}\n"));
        var loner = (await Json(admin.GetAsync($"/api/v1/contacts?q=Loner {t}"))).GetProperty("items")[0].GetProperty("contactId").GetInt32();
        Assert.Equal(own, shared);

        var agent = await factory.ClientForAsync("ct_agent");
        // The agent's list holds the assigned contact and its own contact, in name order. The
        // foreign contact and Loner are hidden.
        Assert.Equal(new[] { assigned, own }, await IdsAsync(agent, t));
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync($"/api/v1/contacts/{foreign}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync($"/api/v1/contacts/{foreign}/events")).StatusCode);
        // The own contact has two conversations, but the agent sees only the one it handled.
        Assert.Equal(1, (await Json(agent.GetAsync($"/api/v1/contacts/{own}/conversations"))).GetArrayLength());
        Assert.Single((await Json(agent.GetAsync($"/api/v1/contacts/{own}/timeline?type=conversations"))).GetProperty("items").EnumerateArray());
        await Json(agent.PostAsJsonAsync($"/api/v1/contacts/{own}/notes", new { body = "Seen by the agent" }));
        // Each call here is a managing action or another module, and all must be refused with 403.
        foreach (var call in new Func<Task<HttpResponseMessage>>[]
        {
            () => agent.PutAsJsonAsync($"/api/v1/contacts/{own}", new { name = "X" }),
            () => agent.PostAsJsonAsync("/api/v1/contacts/merge", new { survivorId = own, mergedId = assigned }),
            () => agent.GetAsync("/api/v1/contacts/export"),
            () => Upload(agent, "/api/v1/contacts/import", "name\nX\n"),
            () => agent.PostAsJsonAsync("/api/v1/contacts/segments", new { name = "S" + t }),
            () => agent.GetAsync("/api/v1/companies"),
            () => agent.PostAsync("/api/v1/privacy/export?email=" + $"own.{t}@x.test", null),
        })
            Assert.Equal(HttpStatusCode.Forbidden, (await call()).StatusCode);

        // conversations.manage (only a custom role grants it, a paid feature here) widens the scope to
        // every contact with a conversation, not to all: the rule behind the gate, called directly.
        var super = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, "ct_super"), new Claim("perm", "conversations.manage")], "test"));
        // ScopeFor turns the principal's claims into a scope and the agent id to apply it with.
        var (scope, who) = ContactService.ScopeFor(super);
        using var services = factory.Services.CreateScope();
        var page = await services.ServiceProvider.GetRequiredService<IContactRepository>().QueryAsync(new ContactQuery { Q = t, Scope = scope, ScopeAgent = who, Sort = "name" });
        // The query returns every contact that has a conversation, in name order: assigned,
        // foreign and own. Loner, with none, is absent.
        Assert.Equal(new[] { assigned, foreign, own }, page.Items.Select(i => i.Contact.ContactId));
        // The same scope governs single views, so Loner stays hidden from this principal.
        Assert.False(await services.ServiceProvider.GetRequiredService<ContactService>().CanViewAsync(super, loner));
    }

    // ------------------------------------------------------------------ plumbing

    private async Task<HttpClient> AdminAsync()
    {
        // Every call rewrites the attribute definitions with Defs. This resets any change made
        // earlier in the shared database before the test relies on them.
        var admin = await factory.ClientForAsync("ct_admin", isAdmin: true);
        await Json(admin.PutAsJsonAsync("/api/v1/contacts/attributes", new { attributes = Defs }));
        return admin;
    }

    private async Task<int> SessionAsync(string visitor, string? name, string? email, string? agent = null, string? assignee = null, string? customData = null)
    {
        using var scope = factory.Services.CreateScope();
        // The session is created half an hour ago, still active and open, with the given visitor,
        // contact details, agent, assignee and custom data.
        var session = new SupportSession
        {
            CustomerId = visitor, DisplayName = name, Email = email, AgentUserId = agent, AssigneeId = assignee, CustomData = customData,
            BeginTime = DateTime.UtcNow.AddMinutes(-30), ActiveTime = DateTime.UtcNow, Question = "Where is my order?", Status = "open",
        };
        await scope.ServiceProvider.GetRequiredService<ISessionRepository>().CreateAsync(session);
        // The id is read from the session object after CreateAsync.
        return session.SessionId;
    }

    private static async Task<int> LinkAsync(HttpClient client, int sessionId)
        => (await Json(client.GetAsync($"/api/v1/contacts/by-session/{sessionId}"))).GetProperty("contactId").GetInt32();

    private static async Task<int[]> IdsAsync(HttpClient client, string q)
        => (await Json(client.GetAsync("/api/v1/contacts?sort=name&q=" + q))).GetProperty("items").EnumerateArray()
            .Select(i => i.GetProperty("contactId").GetInt32()).ToArray();

    private static async Task<JsonElement> ExportManifestAsync(HttpClient client, string email)
    {
        // The response must be a 200 carrying a zip archive.
        var response = await client.PostAsync("/api/v1/privacy/export?email=" + email, null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        using var reader = new StreamReader(zip.GetEntry("manifest.json")!.Open());
        // Clone keeps the element usable after the parsed document goes out of scope.
        return JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone();
    }

    private static Task<HttpResponseMessage> Upload(HttpClient client, string url, string csv)
        => client.PostAsync(url, new MultipartFormDataContent { { new StringContent(csv), "file", "data.csv" } });

    private static async Task<JsonElement> Json(Task<HttpResponseMessage> call)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        // On failure the message shows the status code, the request URI and the body, so the
        // server's reason is visible.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        // An empty body, as from some deletes, returns a default JsonElement instead of failing to
        // parse.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }
}
