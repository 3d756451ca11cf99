using System.Net;
using System.Text;
using SelriTo.Core.AI.Knowledge;

namespace SelriTo.Web.Services.Knowledge;

/// <summary>
/// Reads a website so the agents can answer from it (#133). It follows links from
/// the start page, reads only pages on the <em>same site</em>, honours
/// <c>robots.txt</c> and the site's own sitemap, and stops at a page, depth and time
/// limit - it is a reader, not a spider, and it will not wander off the site.
/// </summary>
/// <remarks>
/// <para>Redirects are followed one hop at a time and may never leave the site - the
/// classic bypass of a same-site check. The answer is read with a byte cap, so a
/// multi-gigabyte page cannot fill the server's memory. Any one failed page is noted
/// and skipped, never the whole crawl.</para>
/// </remarks>
public sealed class WebsiteCrawler
{
	public const string HttpClientName = "knowledge-crawler";

	/// <summary>
	/// Identifies the bot to the sites it reads. The bot was renamed in v2.0.0; the
	/// old <c>ZChatBot</c> name stays in the string.
	/// </summary>
	public const string UserAgent = "SelriToBot/2.0 (+knowledge crawler; respects robots.txt; formerly ZChatBot)";

	/// <summary>How many redirects are followed for one page - a chain deeper than this is a loop.</summary>
	private const int MaxRedirects = 5;

	/// <summary>How many sitemaps one crawl reads - sitemaps can index sitemaps.</summary>
	private const int MaxSitemapFiles = 5;

	/// <summary>The crawler's HTTP client.</summary>
	private readonly HttpClient _http;

	public WebsiteCrawler(HttpClient http) => _http = http;

	/// <summary>Crawls a site and returns the pages worth turning into knowledge.</summary>
	/// <remarks>
	/// Throws only when the start URL is not http or https; a site that cannot be
	/// reached, or a page that will not load, is recorded in the result.
	/// </remarks>
	public async Task<CrawlResult> CrawlAsync(Uri start, CrawlOptions options, CancellationToken ct = default)
	{
		// Normalize returns null for anything but http or https, and that null is the only case in
		// which this method throws.
		var root = CrawlUrls.Normalize(start) ?? throw new ArgumentException("The start URL must be http or https.", nameof(start));
		// One deadline covers robots.txt, the sitemaps and every page; it is checked only between
		// pages, so a fetch already running can end after it.
		var deadline = DateTime.UtcNow + options.MaxDuration;

		var state = new State(root, options);

		// robots.txt first - if we are not allowed, a polite crawler stops here.
		var robots = await LoadRobotsAsync(state, ct);
		// A null from LoadRobotsAsync means robots.txt could not be read or answered 5xx; the
		// result then holds only the error, with no pages.
		if (robots is null)
			return state.Result(sitemapUsed: false);
		// Stored on the state so FetchPageAsync can check redirect targets against the same rules.
		state.Robots = robots;

		// The root is queued before the sitemap entries, so it is the first page read.
		state.Enqueue(root, depth: 0);

		// The sitemap adds pages the links do not reach - articles with no path from
		// the home page, or a site where the home page is a front door to a catalogue.
		var sitemapUsed = options.UseSitemap && await LoadSitemapsAsync(state, robots, ct);

		// MaxPages counts pages kept, not pages fetched, so thin or noindex pages do not use up
		// the budget.
		while (state.Queue.Count > 0 && state.Pages.Count < options.MaxPages && DateTime.UtcNow < deadline)
		{
			ct.ThrowIfCancellationRequested();
			var (url, depth) = state.Queue.Dequeue();
			// Visited is keyed on the normalised URL string; a URL can be queued twice (through a
			// redirect target or the sitemap) and is read once.
			if (!state.Visited.Add(url.ToString()))
				continue;

			if (!robots.IsAllowed(url.PathAndQuery))
			{
				state.SkippedByRobots++;
				continue;
			}

			// No delay before the first fetch; after that each page waits once, whatever redirects
			// it followed.
			if (options.Delay > TimeSpan.Zero && state.Fetches > 0)
				await Task.Delay(options.Delay, ct);

			var fetched = await FetchPageAsync(state, url, ct);
			if (fetched is null)
				continue;

			var page = HtmlText.Extract(fetched.Value.Html, fetched.Value.Url);

			// Pages under 20 characters of text are still searched for links but not kept; a
			// noindex page is likewise walked and not stored.
			if (!page.NoIndex && page.Text.Length >= 20)
			{
				var title = page.Title.Length > 0 ? page.Title : fetched.Value.Url.AbsolutePath;
				state.Pages.Add(new CrawledPage(fetched.Value.Url, title, page.Text));
			}

			// A page can ask that its links not be followed even when the page itself is fine.
			if (depth >= options.MaxDepth || page.NoFollow)
				continue;

			foreach (var link in page.Links)
			{
				var next = CrawlUrls.Normalize(link);
				if (next is null)
					continue;

				// Off-site hosts are counted once each because OffSite is a set that ignores case.
				if (!CrawlUrls.SameSite(root, next))
				{
					// Remember who the site points at - it can be worth saying in the answer.
					state.OffSite.Add(next.Host);
					continue;
				}

				// This check only saves work; Enqueue and the Visited check at dequeue stop
				// duplicates anyway.
				if (!state.Visited.Contains(next.ToString()))
					state.Enqueue(next, depth + 1);
			}
		}

		if (DateTime.UtcNow >= deadline)
			state.Errors.Add("Stopped at the time limit; the pages read so far were kept.");

		return state.Result(sitemapUsed);
	}

	/// <summary>
	/// Reads the site's <c>robots.txt</c>. Returns <see langword="null"/> when the
	/// site cannot be reached or robots.txt fails with any status outside 2xx-4xx -
	/// then it is unknown what the bot may read. A robots.txt that redirects or
	/// answers 4xx gives no rules and stays allowed.
	/// </summary>
	private async Task<RobotsRules?> LoadRobotsAsync(State state, CancellationToken ct)
	{
		var url = new Uri(state.Root, "/robots.txt");
		try
		{
			using var response = await GetAsync(url, ct);

			// A redirect or a 4xx leaves no rules to honour - proceed.
			var status = (int)response.StatusCode;
			// 3xx is treated like 4xx: the redirect is not followed, so the crawl goes ahead with
			// no rules.
			if (status is >= 300 and < 500)
				return RobotsRules.AllowAll;

			// Any other failure leaves it unknown what we may read, so read nothing.
			if (!response.IsSuccessStatusCode)
			{
				state.Error($"robots.txt answered HTTP {status}; not crawling a site that may not want it.");
				return null;
			}

			// A robots.txt over 512 KB reads as null, which Parse receives as a null body.
			var body = await ReadCappedAsync(response, max: 512 * 1024, ct);
			return RobotsRules.Parse(body?.Text);
		}
		catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
		{
			// Do not press on: if we cannot tell what we are allowed to read, reading
			// nothing is the safe answer - a site we cannot reach is no use anyway.
			state.Error($"Could not reach {state.Root.GetLeftPart(UriPartial.Authority)}: {Describe(ex)}");
			return null;
		}
	}

	/// <summary>
	/// Reads the sitemap(s) - the URLs given in <c>robots.txt</c>, else
	/// <c>/sitemap.xml</c> - and queues the pages on this site that were asked for.
	/// Returns whether one was read and used.
	/// </summary>
	/// <remarks>
	/// A sitemap index points at further sitemaps, which can point at more; the
	/// crawl reads a bounded number of them, and only keeps entries on the site -
	/// a sitemap can carry a URL on another domain, and following one is the same
	/// off-site fetch the crawler refuses to make anywhere else.
	/// </remarks>
	private async Task<bool> LoadSitemapsAsync(State state, RobotsRules robots, CancellationToken ct)
	{
		var pending = new Queue<Uri>();
		// Sitemap URLs from robots.txt that point off-site are dropped before any request is sent.
		foreach (var candidate in robots.Sitemaps)
		{
			if (!Uri.TryCreate(candidate, UriKind.Absolute, out var sitemap))
				continue;

			var normalised = CrawlUrls.Normalize(sitemap);
			if (normalised is null || !CrawlUrls.SameSite(state.Root, normalised))
				continue;

			pending.Enqueue(normalised);
		}
		// /sitemap.xml is tried only when robots.txt names no usable sitemap on this site.
		if (pending.Count == 0)
			pending.Enqueue(new Uri(state.Root, "/sitemap.xml"));

		var used = false;
		var files = 0;
		var seen = new HashSet<string>(StringComparer.Ordinal);

		// At most five files are fetched; a file counts once it is dequeued, even when its fetch
		// fails.
		while (pending.Count > 0 && files < MaxSitemapFiles)
		{
			var url = pending.Dequeue();
			// Seen stops a sitemap index that lists itself, or two indexes that list each other,
			// from being read again.
			if (!seen.Add(url.ToString()))
				continue;
			files++;

			string? body;
			try
			{
				using var response = await GetAsync(url, ct);
				if (!response.IsSuccessStatusCode)
					continue;

				body = (await ReadCappedAsync(response, max: 5 * 1024 * 1024, ct))?.Text;
				if (body is null)
					continue;
			}
			catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
			{
				// A sitemap that cannot be read costs the sitemap, not the crawl.
				continue;
			}

			// Entries per file are capped at four times MaxPages, and Enqueue caps the queue at
			// twenty times MaxPages overall.
			var document = SitemapXml.Parse(body, state.Options.MaxPages * 4);

			foreach (var page in document.Pages)
			{
				if (!Uri.TryCreate(page, UriKind.Absolute, out var uri))
					continue;
				var normalised = CrawlUrls.Normalize(uri);
				if (normalised is null)
					continue;

				if (!CrawlUrls.SameSite(state.Root, normalised))
				{
					state.OffSite.Add(normalised.Host);
					continue;
				}

				// Depth 1 keeps MaxDepth meaning what it says - room for the links the
				// page itself announced.
				state.Enqueue(normalised, depth: 1);
				// Used is true only when at least one on-site page was queued; a sitemap that was
				// read but held nothing on the site does not count.
				used = true;
			}

			foreach (var nested in document.Sitemaps)
			{
				if (Uri.TryCreate(nested, UriKind.Absolute, out var uri) &&
					CrawlUrls.Normalize(uri) is { } normalised &&
					CrawlUrls.SameSite(state.Root, normalised))
				{
					pending.Enqueue(normalised);
				}
			}
		}

		return used;
	}

	/// <summary>Fetches a page, following a redirect only when it stays on the site.</summary>
	/// <returns><see langword="null"/> when the page cannot be read - the reason is noted on <paramref name="state"/>.</returns>
	private async Task<(Uri Url, string Html)?> FetchPageAsync(State state, Uri url, CancellationToken ct)
	{
		var current = url;
		// Hops run from 0 to MaxRedirects inclusive, so one first request plus five redirects; a
		// sixth redirect ends in "too many redirects".
		for (var hop = 0; hop <= MaxRedirects; hop++)
		{
			HttpResponseMessage response;
			try
			{
				// Every hop counts as a fetch, and Fetches above zero is what switches on the
				// delay between pages.
				state.Fetches++;
				response = await GetAsync(current, ct);
			}
			catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
			{
				state.Error($"{current}: {Describe(ex)}");
				return null;
			}

			using (response)
			{
				var status = (int)response.StatusCode;

				// A redirect is followed by hand, one hop at a time, because
				// HttpClient's own following would carry the request to any host it
				// names - and "the start URL, then a redirect to elsewhere" is the
				// textbook way past a same-site check.
				if (status is >= 300 and < 400 && response.Headers.Location is { } location)
				{
					// A relative Location is resolved against the current URL, not the root.
					var target = CrawlUrls.Normalize(new Uri(current, location));
					if (target is null || !CrawlUrls.SameSite(state.Root, target))
					{
						state.OffSiteRedirects++;
						state.Error($"{current}: refused a redirect to another site ({target?.Host ?? "unsupported address"}).");
						return null;
					}

					// A redirect can land on a path robots.txt excludes - following it
					// without this check would crawl pages the site marked off-limits.
					if (!state.Robots.IsAllowed(target.PathAndQuery))
					{
						state.SkippedByRobots++;
						return null;
					}

					// Never read the same page twice - this also cuts off a redirect
					// loop (a - b - a).
					if (!state.Visited.Add(target.ToString()))
						return null;

					current = target;
					continue;
				}

				if (!response.IsSuccessStatusCode)
				{
					state.Error($"{current}: HTTP {status}");
					return null;
				}

				// Only text pages are read - an image or a zip carries no text to keep.
				var type = response.Content.Headers.ContentType?.MediaType ?? "";
				// A page of another type is dropped silently; it is not added to Errors or to any
				// counter.
				if (type is not ("text/html" or "application/xhtml+xml" or "text/plain"))
					return null;

				// The declared size is a hint (and honoured before any of it is read);
				// the body is what is capped.
				if (response.Content.Headers.ContentLength is { } declared && declared > state.Options.MaxPageBytes)
				{
					state.SkippedTooLarge++;
					return null;
				}

				(string Text, long Bytes)? body;
				try
				{
					body = await ReadCappedAsync(response, state.Options.MaxPageBytes, ct);
				}
				catch (IOException ex)
				{
					state.Error($"{current}: {Describe(ex)}");
					return null;
				}
				if (body is null)
				{
					state.SkippedTooLarge++;
					state.Error($"{current}: larger than {state.Options.MaxPageBytes / 1024} KB, skipped.");
					return null;
				}

				// Plain text is wrapped in pre and HTML-encoded, so HtmlText reads any markup in
				// it as literal text.
				var html = type == "text/plain" ? $"<pre>{WebUtility.HtmlEncode(body.Value.Text)}</pre>" : body.Value.Text;
				return (current, html);
			}
		}

		state.Error($"{url}: too many redirects.");
		return null;
	}

	/// <summary>One GET, identified as this crawler.</summary>
	private Task<HttpResponseMessage> GetAsync(Uri url, CancellationToken ct)
	{
		var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
		request.Headers.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,text/plain;q=0.8,application/xml;q=0.5");

		// Headers first: a large or slow body is read - and capped - by the caller,
		// not waited for.
		return _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
	}

	/// <summary>
	/// Reads up to <paramref name="max"/> bytes of a response as text, or
	/// <see langword="null"/> when it is larger - so a gigantic page cannot fill the
	/// server's memory. The text is decoded in the charset the server declared.
	/// </summary>
	private static async Task<(string Text, long Bytes)?> ReadCappedAsync(HttpResponseMessage response, long max, CancellationToken ct)
	{
		// Memory is bounded by max plus one 16 KB chunk, because the check runs after each write.
		await using var stream = await response.Content.ReadAsStreamAsync(ct);
		using var buffer = new MemoryStream();
		var chunk = new byte[16 * 1024];
		int read;
		while ((read = await stream.ReadAsync(chunk, ct)) > 0)
		{
			buffer.Write(chunk, 0, read);
			if (buffer.Length > max)
				return null;
		}

		// Decode as the server declared (or UTF-8, the web's own default when
		// nothing was declared or the declared name is not one .NET knows).
		var encoding = Encoding.UTF8;
		var charset = response.Content.Headers.ContentType?.CharSet?.Trim('"');
		if (!string.IsNullOrEmpty(charset))
		{
			try
			{
				encoding = Encoding.GetEncoding(charset);
			}
			catch (ArgumentException)
			{
				// Keep UTF-8 - a page with an unrecognised charset name should not
				// cost the whole read.
			}
		}

		// GetBuffer avoids a copy; its length can be larger than the data, which is why the read
		// is limited to buffer.Length.
		return (encoding.GetString(buffer.GetBuffer(), 0, (int)buffer.Length), buffer.Length);
	}

	/// <summary>A one-line reason worth showing an admin - not the exception's whole stack.</summary>
	private static string Describe(Exception ex) => ex switch
	{
		TaskCanceledException => "timed out",
		HttpRequestException h when h.Message.Contains("private, local or reserved", StringComparison.Ordinal) =>
			"refused: the address is private, local or reserved",
		HttpRequestException h => h.Message.Length > 200 ? h.Message[..200] : h.Message,
		_ => "failed"
	};

	/// <summary>The work of one crawl, kept off the public surface.</summary>
	private sealed class State
	{
		public State(Uri root, CrawlOptions options)
		{
			Root = root;
			Options = options;
		}

		public Uri Root { get; }
		public CrawlOptions Options { get; }
		/// <summary>
		/// Starts as AllowAll so Robots is never null; CrawlAsync sets the real rules before any
		/// page is fetched.
		/// </summary>
		public RobotsRules Robots { get; set; } = RobotsRules.AllowAll;
		public Queue<(Uri Url, int Depth)> Queue { get; } = new();
		/// <summary>
		/// _queued is never cleared, so a URL is queued at most once per crawl, even after it has
		/// been dequeued.
		/// </summary>
		private readonly HashSet<string> _queued = new(StringComparer.Ordinal);
		public HashSet<string> Visited { get; } = new(StringComparer.Ordinal);
		public List<CrawledPage> Pages { get; } = new();
		public List<string> Errors { get; } = new();
		public HashSet<string> OffSite { get; } = new(StringComparer.OrdinalIgnoreCase);
		public int OffSiteRedirects;
		public int SkippedByRobots;
		public int SkippedTooLarge;
		public int Fetches;

		/// <summary>
		/// Queues a page once (links are met again and again), and only while the queue is
		/// still useful: the crawl stops at MaxPages anyway, so queueing far past that is
		/// memory spent on URLs that will never be read. Not a page budget proper - a site
		/// whose useful pages sit deep behind a wall of low-value ones can still crowd them
		/// out, which is why the bound is generous rather than exactly MaxPages.
		/// </summary>
		public void Enqueue(Uri url, int depth)
		{
			// With MaxPages 100 the queue stops taking new URLs after 2,000 distinct ones, and
			// later links are dropped without notice.
			if (_queued.Count >= Options.MaxPages * 20)
				return;
			if (_queued.Add(url.ToString()))
				Queue.Enqueue((url, depth));
		}
		public void Error(string message)
		{
			// After 50 errors the rest are dropped, so a broken site cannot swell the result; the
			// timeout note at the end is added directly to Errors and gets past the cap.
			if (Errors.Count < 50)
				Errors.Add(message);
		}
		public CrawlResult Result(bool sitemapUsed) =>
			new(Pages, Errors, SkippedByRobots, OffSite.Count + OffSiteRedirects, SkippedTooLarge, sitemapUsed);
	}
}
