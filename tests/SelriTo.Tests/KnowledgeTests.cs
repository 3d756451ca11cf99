/*
 * Exercises the help center, flat knowledge-base files, knowledge sources, keyword and hybrid
 * ranking, the chatbot and the copilot end to end. Most tests go through the admin and anonymous
 * HTTP clients that the shared ProgramFactory hands out, and others resolve the services behind
 * the API directly. The class fixture starts an external language-model process once per class,
 * and every chatbot provider call in these tests reaches it over a local port. Several tests first
 * show that the API refuses a feature with 402, then drive the service behind it from the
 * container, showing that the logic still works beneath the licence check. Helpers build DOCX and
 * PDF bytes in memory and serve a small HttpListener site for the crawler.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.AI;
using SelriTo.Core.AI.Knowledge;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.AI;
using SelriTo.Web.HelpCenter;
using SelriTo.Web.Services.Knowledge;
using UglyToad.PdfPig.Writer;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SelriTo.Tests;

/// <summary>The LLM stand-in (stubs/llm_stub.py) on the port the factory's Chatbot:ApiEndpoint names; xunit starts it
/// before the class's first test and stops it after the last.</summary>
public sealed class LlmStandIn : IDisposable
{
    /// <summary>
    /// Used both to start the process and to poll it, so it has to agree with the endpoint the
    /// factory configures or the chatbot tests reach nothing.
    /// </summary>
    public const int Port = 18434;
    private readonly Process _process;

    public LlmStandIn()
    {
        // The port goes to the script as its argument; the process handle is kept so Dispose can
        // end it.
        _process = Stubs.Start($"stubs/llm_stub.py {Port}");
        // Waits on Stubs.Answers for this port so that the first test does not race the process
        // while it is still starting.
        Stubs.Until(() => Stubs.Answers(Port), 50, 100);
    }

    /// <summary>
    /// Kill comes first because Process.Dispose only releases the handle; without it the script
    /// would keep running after the test run ends.
    /// </summary>
    public void Dispose() { _process.Kill(); _process.Dispose(); }
}

/// <summary>
/// Membership in the shared collection gives this class the same ProgramFactory as the other
/// classes in that collection, and xunit runs those classes one after another rather than in
/// parallel.
/// </summary>
[Collection(ProgramCollection.Name)]
public class KnowledgeTests(ProgramFactory factory) : IClassFixture<LlmStandIn>
{
    /// <summary>
    /// Resolves from the root provider, which the tests use for singletons; tests that need
    /// repositories or ingestion services open a scope and resolve from it instead.
    /// </summary>
    private T Get<T>() where T : notnull => factory.Services.GetRequiredService<T>();

    private static async Task<JsonElement> Json(HttpResponseMessage r)
    {
        // The failure message carries the status code and the body, so a failing call shows the
        // API's own error text; reading the body twice works because HttpClient buffers response
        // content by default.
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>A published portal with one article in it; returns the portal id.</summary>
    private static async Task<int> PortalWithArticleAsync(HttpClient admin, string slug, string title, string body, string status = "published", string? domain = null)
    {
        // The portal is created already published, with the custom domain left null unless the
        // caller passes one; only its portalId is read back.
        var portal = await Json(await admin.PostAsJsonAsync("/api/v1/helpcenter/portals", new { name = slug + " help", slug, customDomain = domain, published = true }));
        var id = portal.GetProperty("portalId").GetInt32();
        // The status defaults to published, so the article is public unless a caller passes draft;
        // the response is checked for success and then discarded.
        await Json(await admin.PostAsJsonAsync($"/api/v1/helpcenter/portals/{id}/articles", new { title, body, status }));
        return id;
    }

    // ---- help center -------------------------------------------------------------

    [Fact]
    public async Task A_published_article_is_served_at_hc_on_its_custom_domain_and_by_widget_search()
    {
        // The admin client is authenticated; the anonymous client created below sees only what the
        // public site serves.
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        var id = await PortalWithArticleAsync(admin, "docs", "Reset your password", "Open **Settings** and choose *Reset password*.", domain: "help.example.test");
        // The widget search and read calls below name no portal, so they depend on this setting
        // pointing the widget at the new portal.
        await Json(await admin.PutAsJsonAsync("/api/v1/helpcenter/settings", new { widgetPortalId = id }));
        var anon = factory.CreateClient();

        // The path is the portal slug, the locale and the slugified title, for example "Reset your
        // password" becomes reset-your-password.
        var page = await anon.GetAsync("/hc/docs/en/articles/reset-your-password");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // Shows that the Markdown body is rendered: **Settings** comes out as a strong element.
        Assert.Contains("<strong>Settings</strong>", await page.Content.ReadAsStringAsync());
        Assert.Contains("default-src 'none'", page.Headers.GetValues("Content-Security-Policy").Single());
        // Under the custom domain host the same article is served without the hc and slug prefix;
        // the test server routes on the Host of the absolute URI.
        var onDomain = await anon.GetAsync("http://help.example.test/en/articles/reset-your-password");
        Assert.Equal(HttpStatusCode.OK, onDomain.StatusCode);
        Assert.Contains("Reset your password", await onDomain.Content.ReadAsStringAsync());

        // An upper-case query finds an article whose text has the word capitalised differently, so
        // the widget search ignores case.
        var found = await Json(await anon.GetAsync("/api/v1/widget/articles?q=SETTINGS"));
        Assert.Equal("/hc/docs/en/articles/reset-your-password", found.GetProperty("results")[0].GetProperty("url").GetString());
        var read = await Json(await anon.GetAsync("/api/v1/widget/articles/reset-your-password"));
        Assert.Contains("<strong>Settings</strong>", read.GetProperty("html").GetString());
    }

    [Fact]
    public async Task Drafts_and_unpublished_portals_stay_off_the_public_site_and_votes_are_counted()
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        // The draft sits in a published portal, so the 404 below comes from the article status and
        // not from the portal.
        var id = await PortalWithArticleAsync(admin, "drafts", "Secret roadmap", "Nothing to see yet.", status: "draft");
        var voted = await PortalWithArticleAsync(admin, "votes", "Change your plan", "Plans change at once.");
        // Redirects are not followed, so the feedback POST's 302 and its Location can be checked.
        var anon = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync("/hc/drafts/en/articles/secret-roadmap")).StatusCode);
        var search = await (await anon.GetAsync("/hc/drafts/en/search?q=roadmap")).Content.ReadAsStringAsync();
        Assert.Contains("No articles match", search);
        // Unpublishing the whole portal makes even its root answer 404, with a plain "Not found"
        // body.
        await Json(await admin.PutAsJsonAsync($"/api/v1/helpcenter/portals/{id}", new { published = false }));
        var hidden = await anon.GetAsync("/hc/drafts/en");
        Assert.Equal((HttpStatusCode.NotFound, "Not found"), (hidden.StatusCode, await hidden.Content.ReadAsStringAsync()));

        var url = "/hc/votes/en/articles/change-your-plan/feedback";
        // Only yes is a valid vote here; the same form with "maybe" is rejected with 400 and is
        // not counted.
        var vote = await anon.PostAsync(url, new FormUrlEncodedContent([new("helpful", "yes")]));
        Assert.Equal(HttpStatusCode.Redirect, vote.StatusCode);
        Assert.EndsWith("?feedback=thanks", vote.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsync(url, new FormUrlEncodedContent([new("helpful", "maybe")]))).StatusCode);
        // A view counts once per reader; bots and clients without a user agent are not readers.
        foreach (var agent in new[] { "Mozilla/5.0 A", "Mozilla/5.0 A", "Mozilla/5.0 B", "Googlebot/2.1", "" })
        {
            // A new request is built on each pass because an HttpRequestMessage cannot be sent
            // twice.
            using var read = new HttpRequestMessage(HttpMethod.Get, "/hc/votes/en/articles/change-your-plan");
            // An empty agent string means the request goes out with no User-Agent header at all.
            if (agent.Length > 0) read.Headers.UserAgent.ParseAdd(agent);
            // Every reader and non-reader still gets the page; only the counting differs.
            Assert.Equal(HttpStatusCode.OK, (await anon.SendAsync(read)).StatusCode);
        }
        // View counts are read only after the counter is flushed, so the admin listing is not
        // expected to show them before this.
        await Get<HelpCenterViewCounter>().FlushAsync(default);
        var article = (await Json(await admin.GetAsync($"/api/v1/helpcenter/portals/{voted}/articles")))[0];
        // Five requests give two views: the two distinct browser agents count once each, the
        // repeated one is ignored, and the bot and the empty agent are not counted; helpfulYes is
        // 1 from the single accepted vote.
        Assert.Equal((1, 2), (article.GetProperty("helpfulYes").GetInt32(), article.GetProperty("views").GetInt32()));
        var sitemap = await anon.GetStringAsync("/hc/votes/sitemap.xml");
        Assert.Contains("/hc/votes/en/articles/change-your-plan</loc>", sitemap);
    }

    /// <summary>
    /// Each row posts one domain: a bare host passes; a scheme, a port or a trailing dot gives 400;
    /// and a host that differs only in case from an existing portal's domain gives 409, so the
    /// uniqueness check ignores case.
    /// </summary>
    [Theory]
    [InlineData("help.acme.test", HttpStatusCode.OK)]
    [InlineData("https://help.acme.test", HttpStatusCode.BadRequest)]
    [InlineData("help.acme.test:8443", HttpStatusCode.BadRequest)]
    [InlineData("localhost.", HttpStatusCode.BadRequest)]
    [InlineData("TAKEN.example.test", HttpStatusCode.Conflict)]
    public async Task A_custom_domain_must_be_a_bare_host_of_its_own(string domain, HttpStatusCode expected)
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        // The result is not checked; this call only has to leave a portal holding the contested
        // domain.
        await admin.PostAsJsonAsync("/api/v1/helpcenter/portals", new { name = "Taken", slug = "taken", customDomain = "taken.example.test" });
        // A fresh random slug keeps the slug from clashing, so only the domain decides the status
        // code.
        var slug = "d" + Guid.NewGuid().ToString("N")[..8];
        var r = await admin.PostAsJsonAsync("/api/v1/helpcenter/portals", new { name = slug, slug, customDomain = domain });
        Assert.Equal(expected, r.StatusCode);
    }

    [Fact]
    public async Task Articles_keep_one_slug_and_one_translation_per_locale()
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        // The portal offers exactly the en and fr locales; articles in any other locale are
        // refused.
        var portal = (await Json(await admin.PostAsJsonAsync("/api/v1/helpcenter/portals", new { name = "Multi", slug = "multi", locales = "en,fr", published = true }))).GetProperty("portalId").GetInt32();
        var url = $"/api/v1/helpcenter/portals/{portal}/articles";
        // The source article is posted with no locale, and the translations list read back later
        // holds only the fr entry.
        var source = (await Json(await admin.PostAsJsonAsync(url, new { title = "Billing" }))).GetProperty("articleId").GetInt32();

        // Posting the same title again in the same locale conflicts, because the slug must be
        // unique per locale.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync(url, new { title = "Billing" })).StatusCode);
        // es is not among the portal's locales, so the request is rejected as bad rather than as a
        // conflict.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(url, new { title = "Factura", locale = "es" })).StatusCode);
        await Json(await admin.PostAsJsonAsync(url, new { title = "Facturation", locale = "fr", translationOf = source }));
        // A second fr translation of the same source conflicts, because each source has at most
        // one translation per locale.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync(url, new { title = "Factures", locale = "fr", translationOf = source })).StatusCode);
        var read = await Json(await admin.GetAsync($"/api/v1/helpcenter/articles/{source}"));
        Assert.Equal("fr", read.GetProperty("translations").EnumerateArray().Single().GetProperty("locale").GetString());
        using var french = new HttpRequestMessage(HttpMethod.Get, "/hc/multi");
        // fr-CH is listed first but the portal offers only fr, and the expected redirect shows
        // that the visitor still lands on the French locale.
        french.Headers.AcceptLanguage.ParseAdd("fr-CH, fr;q=0.9");
        var redirect = await factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).SendAsync(french);
        Assert.Equal("/hc/multi/fr", redirect.Headers.Location!.ToString());
    }

    // ---- flat KB files --------------------------------------------------------------

    [Fact]
    public async Task Kb_files_are_edited_through_the_api_read_by_the_knowledge_base_and_imported_once()
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        // A random suffix keeps the file name unique between runs; the md extension is one that
        // the PUT accepts.
        var name = "warranty-" + Guid.NewGuid().ToString("N")[..6] + ".md";
        // The leading Markdown heading later becomes the title of the article that the import
        // creates.
        await Json(await admin.PutAsJsonAsync("/api/v1/kb/" + name, new { content = "# Warranty terms\nEvery kettle carries a warranty of three years from purchase." }));
        Assert.Contains(name, (await admin.GetStringAsync("/api/v1/kb")));
        // A name with a space, sent percent-encoded, and a file with an exe extension are both
        // rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/kb/bad%20name.md", new { content = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/kb/notes.exe", new { content = "x" })).StatusCode);

        var kb = Get<KnowledgeBaseService>();
        // The knowledge base picks up the new file on its own schedule, so this polls up to 50
        // times at 100 ms (about five seconds) before the firm assertion.
        for (var i = 0; i < 50 && !kb.Retrieve("kettle warranty").Any(h => h.Source == name); i++) await Task.Delay(100);
        Assert.Contains(kb.Retrieve("kettle warranty"), h => h.Source == name);

        var portal = (await Json(await admin.PostAsJsonAsync("/api/v1/helpcenter/portals", new { name = "Imported", slug = "imported" }))).GetProperty("portalId").GetInt32();
        // The first import lists the new file; the second leaves it out, so a file that has
        // already been imported is skipped.
        var first = await Json(await admin.PostAsync($"/api/v1/helpcenter/portals/{portal}/import-kb", null));
        Assert.Contains(name, first.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
        var again = await Json(await admin.PostAsync($"/api/v1/helpcenter/portals/{portal}/import-kb", null));
        Assert.DoesNotContain(name, again.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
        // The imported article comes in as a draft titled from the file's heading, not from its
        // file name.
        var article = (await Json(await admin.GetAsync($"/api/v1/helpcenter/portals/{portal}/articles?q=kettle")))[0];
        Assert.Equal(("Warranty terms", "draft"), (article.GetProperty("title").GetString(), article.GetProperty("status").GetString()));

        // Deleting returns 204, and a later GET for the same name returns 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/v1/kb/" + name)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/kb/" + name)).StatusCode);
    }

    // ---- knowledge sources ----------------------------------------------------------

    [Fact]
    public async Task A_file_source_is_locked_through_the_api_but_ingested_into_searchable_chunks_behind_it()
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        var bytes = Encoding.UTF8.GetBytes("drink,price\nEspresso,2.50 euro\nCappuccino,3.10 euro\n");
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "prices.csv" } };
        // The upload endpoint refuses the file with 402; the rest of the test drives the same
        // pipeline behind the API.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsync("/api/v1/knowledge/sources/file", form)).StatusCode);

        // The repository and the ingestion service are scoped, so they come from this scope, which
        // lasts until the end of the test.
        using var scope = factory.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>();
        var files = Get<KnowledgeFileStore>();
        // The store returns a key for the saved bytes; the key is stored as StoredFile and later
        // shows whether deleting the source removed the file.
        var stored = await files.SaveAsync(".csv", bytes);
        var source = await repo.AddSourceAsync(new KnowledgeSource { Kind = "file", Name = "Price list", FileName = "prices.csv", StoredFile = stored, Schedule = "manual", Status = "queued" });
        var ingest = scope.ServiceProvider.GetRequiredService<KnowledgeIngestionService>();

        // On the first sync the single CSV becomes one page that counts as changed, and every
        // chunk produced is embedded.
        var outcome = await ingest.SyncAsync(source.KnowledgeSourceId);
        Assert.True(outcome.Succeeded, string.Join(" | ", outcome.Errors));
        Assert.Equal((1, 1), (outcome.Pages, outcome.PagesChanged));
        Assert.Equal(outcome.Chunks, outcome.Embedded);
        // A second sync over unchanged bytes changes no pages.
        Assert.Equal(0, (await ingest.SyncAsync(source.KnowledgeSourceId)).PagesChanged);
        // After a model change the unchanged chunks are embedded again, and their new model is stored with the vectors.
        var db = scope.ServiceProvider.GetRequiredService<SelriTo.Infrastructure.Data.SelriToDbContext>();
        // This query is only built here; it runs again at each of the two uses below.
        var chunks = db.KnowledgeChunks.Where(c => c.KnowledgeSourceId == source.KnowledgeSourceId);
        // ExecuteUpdateAsync writes directly to the database, bypassing the change tracker, and
        // leaves a stored model name that differs from the one now configured.
        await chunks.ExecuteUpdateAsync(s => s.SetProperty(c => c.EmbeddingModel, "old-model"));
        // The second sync gets its own scope, so its services are separate from the first scope's
        // context.
        using (var again = factory.Services.CreateScope())
            await again.ServiceProvider.GetRequiredService<KnowledgeIngestionService>().SyncAsync(source.KnowledgeSourceId);
        // AsNoTracking reads the values from the database rather than from entities already
        // tracked by this context.
        Assert.DoesNotContain("old-model", await chunks.AsNoTracking().Select(c => c.EmbeddingModel).ToListAsync());

        // The index is reloaded after the sync, so RetrieveAsync sees the new chunks; their source
        // is reported as "ks:" followed by the source id.
        await Get<KnowledgeSyncService>().ReloadIndexAsync(default);
        var hits = await Get<KnowledgeBaseService>().RetrieveAsync("price of a cappuccino");
        Assert.Equal("ks:" + source.KnowledgeSourceId, hits[0].Source);
        // The detail view shows the source as ready, and its page takes the source's name rather
        // than the file name.
        var view = await Json(await admin.GetAsync($"/api/v1/knowledge/sources/{source.KnowledgeSourceId}"));
        Assert.Equal("ready", view.GetProperty("source").GetProperty("status").GetString());
        Assert.Equal("Price list", view.GetProperty("pages")[0].GetProperty("title").GetString());

        // Deleting the source also removes its stored file, so reading the key afterwards yields
        // null.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/knowledge/sources/{source.KnowledgeSourceId}")).StatusCode);
        Assert.Null(await files.ReadAsync(stored));
    }

    /// <summary>
    /// Each row gives a file name and an optional expected error prefix: plain text rows carry a
    /// byte-order mark and a Markdown heading, empty.txt is zero bytes, and scan.pdf is a page with
    /// no text.
    /// </summary>
    [Theory]
    [InlineData("guide.txt")]
    [InlineData("guide.md")]
    [InlineData("guide.csv")]
    [InlineData("guide.docx")]
    [InlineData("guide.pdf")]
    [InlineData("scan.pdf", "No text found in this PDF")]
    [InlineData("guide.exe", "Unsupported file type")]
    [InlineData("empty.txt", "The file is empty")]
    public void Each_document_format_yields_its_text_or_a_reason(string file, string? error = null)
    {
        const string text = "Refunds take five days";
        byte[] bytes = Path.GetExtension(file) switch
        {
            ".docx" => Docx(text),
            ".pdf" => Pdf(file == "scan.pdf" ? null : text),
            ".csv" => Encoding.UTF8.GetBytes("topic,answer\nrefunds," + text + "\n"),
            _ => Encoding.UTF8.GetBytes(file == "empty.txt" ? "" : "\uFEFF# Refunds\n" + text),
        };
        // Error rows expect a DocumentTextException whose message starts with the expected reason.
        if (error != null)
        {
            Assert.StartsWith(error, Assert.Throws<DocumentTextException>(() => DocumentText.Extract(file, bytes)).Message);
            return;
        }
        // A readable file yields exactly one page, titled after the file name, so even the
        // Markdown row with a Refunds heading gets a title beginning "guide".
        var page = Assert.Single(DocumentText.Extract(file, bytes));
        Assert.Contains(text, page.Text);
        Assert.StartsWith("guide", page.Title);
    }

    /// <summary>
    /// Builds a minimal Word document with one paragraph that holds a single run of the text.
    /// </summary>
    private static byte[] Docx(string text)
    {
        using var ms = new MemoryStream();
        // The package is disposed before ToArray, because only on dispose does OpenXml write the
        // complete package into the stream.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
        return ms.ToArray();
    }

    /// <summary>
    /// Builds a one-page A4 PDF; a null text leaves the page blank, with no text layer to extract.
    /// </summary>
    private static byte[] Pdf(string? text)
    {
        var builder = new PdfDocumentBuilder();
        // A standard 14 font needs no embedded font program.
        var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        // The text is placed at 12 points, at 40 by 700 points measured from the page's
        // bottom-left corner.
        if (text != null) page.AddText(text, 12, new UglyToad.PdfPig.Core.PdfPoint(40, 700), font);
        return builder.Build();
    }

    [Fact]
    public async Task A_website_source_is_crawled_from_a_local_site_within_robots_and_rescheduled()
    {
        // robots.txt disallows the private path, and the root links to one allowed page, one
        // disallowed page and one page on another host.
        using var site = Site(new()
        {
            ["/robots.txt"] = "User-agent: *\nDisallow: /private",
            ["/"] = "<html><head><title>Acme help</title></head><body><p>Welcome to the Acme help pages for every customer.</p>"
                + "<a href=\"/guide\">Guide</a> <a href=\"/private/notes\">Notes</a> <a href=\"https://elsewhere.example/\">Away</a></body></html>",
            ["/guide"] = "<html><head><title>Shipping guide</title></head><body><p>Parcels leave the warehouse within two working days.</p></body></html>",
            ["/private/notes"] = "<html><body><p>Internal notes that must never be indexed anywhere.</p></body></html>",
        }, out var url);
        using var scope = factory.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IKnowledgeRepository>();
        // The source allows up to 10 pages at a depth of 2 and is scheduled daily.
        var source = await repo.AddSourceAsync(new KnowledgeSource { Kind = "website", Name = "Acme", Url = url, MaxPages = 10, MaxDepth = 2, Schedule = "daily", Status = "queued" });

        // The program's own crawler client refuses private addresses (Webhooks:AllowPrivateTargets is off).
        Assert.False((await scope.ServiceProvider.GetRequiredService<KnowledgeIngestionService>().SyncAsync(source.KnowledgeSourceId)).Succeeded);
        // The failed sync leaves the source in the error status.
        Assert.Equal("error", (await repo.GetSourceAsync(source.KnowledgeSourceId))!.Status);

        // A plain client factory without the program's handlers is passed to ActivatorUtilities,
        // so it replaces the registered factory for this one instance while the other dependencies
        // come from the scope.
        var plain = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var outcome = await ActivatorUtilities.CreateInstance<KnowledgeIngestionService>(scope.ServiceProvider, plain).SyncAsync(source.KnowledgeSourceId);
        Assert.True(outcome.Succeeded, string.Join(" | ", outcome.Errors));
        // Two pages are crawled, the root and the guide; the disallowed page is reported in the
        // errors while the sync still succeeds, and the link to the other host is not followed.
        Assert.Equal(2, outcome.Pages);
        Assert.Contains(outcome.Errors, e => e.Contains("robots.txt"));
        var chunks = await repo.GetChunksAsync(source.KnowledgeSourceId);
        Assert.Contains(chunks, c => c.Title == "Shipping guide" && c.Text.Contains("two working days"));
        Assert.DoesNotContain(chunks, c => c.Text.Contains("Internal notes"));

        var synced = (await repo.GetSourceAsync(source.KnowledgeSourceId))!;
        Assert.Equal("ready", synced.Status);
        // A daily schedule puts the next sync about 24 hours ahead, checked within a window of 23
        // to 25 hours.
        Assert.InRange(synced.NextSyncAt!.Value, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25));
        // The source is not due now but is due once the clock passes 25 hours, which matches the
        // scheduled time.
        Assert.DoesNotContain(await repo.GetDueSourcesAsync(DateTime.UtcNow, 100), s => s.KnowledgeSourceId == source.KnowledgeSourceId);
        Assert.Contains(await repo.GetDueSourcesAsync(DateTime.UtcNow.AddHours(25), 100), s => s.KnowledgeSourceId == source.KnowledgeSourceId);
    }

    /// <summary>Serves the given paths from 127.0.0.1 on a free port.</summary>
    private static HttpListener Site(Dictionary<string, string> pages, out string url)
    {
        // HttpListener prefixes must end with a slash, which the URL built here does.
        url = $"http://127.0.0.1:{Stubs.FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The serving loop runs in the background and is not awaited; it handles one request at a
        // time.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is stopped, which ends the loop when
                // the caller disposes it.
                try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                // Unknown paths get a 404 with an empty body.
                var found = pages.TryGetValue(c.Request.Url!.AbsolutePath, out var body);
                c.Response.StatusCode = found ? 200 : 404;
                // Only .txt paths are served as plain text, so robots.txt arrives as text/plain
                // and every other path as HTML.
                c.Response.ContentType = c.Request.Url.AbsolutePath.EndsWith(".txt") ? "text/plain" : "text/html; charset=utf-8";
                await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
                c.Response.Close();
            }
        });
        // The caller owns the listener and disposes it through using, which also stops the loop.
        return listener;
    }

    [Fact]
    public void Keyword_ranking_favours_rare_terms_and_drops_the_unrelated()
    {
        var docs = new[] { "refund policy for damaged parcels", "shipping policy and delivery times", "office opening hours" }
            .Select(d => KnowledgeText.Tokenize(d)).ToList();
        var keyword = new Bm25Index(docs).Score(KnowledgeText.Tokenize("refund policy"));
        // Document 0 matches both refund, which appears only there, and policy; document 1 matches
        // only policy; document 2 matches nothing and scores zero.
        Assert.True(keyword[0] > keyword[1] && keyword[1] > 0 && keyword[2] == 0);

        // With no semantic scores, ranking is by keyword alone, and the zero-score document is
        // dropped.
        var ranked = HybridRanker.Rank(keyword, null, 5);
        Assert.Equal(new[] { 0, 1 }, ranked.Select(h => h.Index));
        // A document with no shared term enters only when semantically close on its own.
        Assert.Contains(HybridRanker.Rank(keyword, [0.9, 0.2, 0.6], 5), h => h.Index == 2);
        Assert.DoesNotContain(HybridRanker.Rank(keyword, [0.9, 0.2, 0.4], 5), h => h.Index == 2);
        // All-zero keyword scores with no semantic scores give an empty result.
        Assert.Empty(HybridRanker.Rank(new double[3], null, 5));
    }

    // ---- chatbot ---------------------------------------------------------------------

    [Fact]
    public async Task Chatbot_settings_saved_through_the_api_reach_the_running_bot()
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        // The setting is saved under the key Chatbot.Model; the status read back shows the bot
        // enabled, able to reach the external process, and using the saved model.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/settings/Chatbot.Model", new { value = "stub-model" })).StatusCode);

        var status = await Json(await admin.GetAsync("/api/v1/chatbot/status"));
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.True(status.GetProperty("reachable").GetBoolean());
        Assert.Equal("stub-model", status.GetProperty("model").GetString());
    }

    [Theory]
    [InlineData(typeof(OllamaChatbotService))]
    [InlineData(typeof(OpenAIChatbotService))]
    [InlineData(typeof(AnthropicChatbotService))]
    public async Task Each_provider_speaks_its_wire_format_with_the_system_prompt(Type provider)
    {
        // Each provider is resolved by its concrete type, and each must reach the same external
        // process in its own request format.
        var bot = (IChatbotService)factory.Services.GetRequiredService(provider);
        Assert.True(await bot.IsAvailableAsync());
        var reply = await bot.SendMessageAsync(new ChatbotRequest
        {
            SystemPrompt = "Be brief.\nOpening hours are nine to five.",
            Messages = [new() { Role = ChatbotRole.User, Content = "What are the opening hours?" }],
        });
        // The reply has to echo a line that appears only in the system prompt, which shows the
        // prompt was sent in that provider's format.
        Assert.Contains("nine to five", reply.Content);
        Assert.True(reply.TokensUsed > 0);
    }

    [Fact]
    public async Task The_chatbot_is_locked_through_the_api_and_behind_it_answers_from_the_help_center_with_a_citation()
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        // A chat with messages is refused with 402, an empty message list gets 400, and the
        // anonymous widget endpoint answers 404.
        var chat = await admin.PostAsJsonAsync("/api/v1/chatbot/chat", new { messages = new[] { new { role = "user", content = "hi" } } });
        Assert.Equal(HttpStatusCode.PaymentRequired, chat.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/chatbot/chat", new { messages = Array.Empty<object>() })).StatusCode);
        var widget = await factory.CreateClient().PostAsJsonAsync("/api/v1/chatbot/widget", new { visitorId = "v1", message = "hello" });
        Assert.Equal(HttpStatusCode.NotFound, widget.StatusCode);

        await PortalWithArticleAsync(admin, "shop", "Refund policy", "Refunds take five business days after the parcel arrives back.");
        // One sync pass copies the new article into the knowledge base before the chatbot is asked
        // about it.
        await Get<HelpCenterKnowledgeSync>().SyncOnceAsync(default);
        var flow = Get<ChatbotFlowService>();
        var visitor = "bot-" + Guid.NewGuid().ToString("N")[..8];

        // A new visitor id opens a fresh conversation; the answer continues the chat and cites the
        // refund article's help-center path.
        var answer = await flow.StartConversationAsync(visitor, "Ada", "How long do refunds take?");
        Assert.Equal(ChatbotAction.Continue, answer.Action);
        Assert.Contains("five business days", answer.Message);
        Assert.Contains(answer.Citations, c => c.Url == "/hc/shop/en/articles/refund-policy");

        // A question with no matching knowledge is marked no_knowledge and carries no citations.
        var gap = await flow.ProcessMessageAsync(visitor, "Zebra mug colours?");
        Assert.Equal(("no_knowledge", 0), (gap.GapReason, gap.Citations.Count));

        // Asking for a human switches the action to HandoffToAgent and records the reason.
        var handoff = await flow.ProcessMessageAsync(visitor, "Please let me speak to a real person");
        Assert.Equal((ChatbotAction.HandoffToAgent, "Customer requested human agent"), (handoff.Action, handoff.HandoffReason));
    }

    // ---- copilot, suggested replies, summaries --------------------------------------

    [Fact]
    public async Task Copilot_is_locked_through_the_api_and_behind_it_summarises_and_suggests_replies()
    {
        var admin = await factory.ClientForAsync("hc_admin", isAdmin: true);
        using var scope = factory.Services.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<ISessionRepository>();
        var messages = scope.ServiceProvider.GetRequiredService<IMessageRepository>();
        // A random customer id keeps this session apart from others; the session holds one
        // customer message for the services to work on.
        var session = new SupportSession { CustomerId = "c-" + Guid.NewGuid().ToString("N")[..8], DisplayName = "Ada", BeginTime = DateTime.UtcNow, ActiveTime = DateTime.UtcNow, Status = "open" };
        await sessions.CreateAsync(session);
        await messages.LogSupportMessageAsync(new SupportMessage { SessionId = session.SessionId, SenderId = session.CustomerId, Sender = "Ada", Text = "My teapot arrived with a cracked lid", MsgTime = DateTime.UtcNow });

        // Summaries and suggested replies are both refused with 402, and the status shows the
        // copilot as configured but unlicensed.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsync($"/api/v1/copilot/sessions/{session.SessionId}/summarize", null)).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync($"/api/v1/sessions/{session.SessionId}/suggest-replies")).StatusCode);
        var status = await Json(await admin.GetAsync("/api/v1/copilot/status"));
        Assert.Equal((false, true), (status.GetProperty("licensed").GetBoolean(), status.GetProperty("configured").GetBoolean()));

        // Called directly, the copilot summary mentions the teapot from the transcript, and the
        // suggestion service returns at least one reply for the session.
        var summary = await Get<CopilotService>().SummarizeAsync([new(TranscriptSpeaker.Customer, "My teapot arrived with a cracked lid")], null, default);
        Assert.Contains("teapot", summary);
        Assert.NotEmpty(await Get<SuggestedReplyService>().SuggestAsync(session.SessionId, default));

        // Automatic summaries are their own paid feature (AiResponses) and stay off on the Free tier.
        var summaries = Get<SessionSummaryService>();
        // SessionSummaryService reports itself disabled, and a summarise request returns false
        // without producing a summary.
        Assert.False(summaries.IsEnabled);
        Assert.False(await summaries.SummariseAsync(session.SessionId, default));
    }
}
