using SelriTo.Web.Services;

namespace SelriTo.Web.Tests.Services;

public class WebFollowUpEmailTests
{
    [Fact]
    public void Subject_is_the_question_with_site_tagline_appended()
    {
        var s = WebFollowUpEmail.Subject("what are your hours", "ExampleSite");
        Assert.Equal("what are your hours (ExampleSite)", s);
    }

    [Fact]
    public void Html_contains_continue_url_reply_instruction_and_unsubscribe_link()
    {
        var html = WebFollowUpEmail.Html(
            agentName: "Ava",
            reply: "We're open 9–5.",
            fileName: null,
            fileUrl: null,
            continueUrl: "https://x.com/followup/continue?sessionId=s1&token=t",
            unsubscribeUrl: "https://x.com/followup/unsubscribe?sessionId=s1&token=t");

        // WebUtility.HtmlEncode turns the apostrophe into &#39;, so the raw reply text is never
        // expected verbatim in the body.
        Assert.Contains("We&#39;re open 9–5.", html);
        // The query string's ampersand appears as &amp; inside the href attribute because the URL
        // is HTML-encoded before insertion.
        Assert.Contains("https://x.com/followup/continue?sessionId=s1&amp;token=t", html);
        Assert.Contains("you can also just reply to this email", html, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("https://x.com/followup/unsubscribe?sessionId=s1&amp;token=t", html);
    }

    [Fact]
    public void Html_with_file_renders_link()
    {
        // Both fileName and fileUrl are non-null here; the link only renders when both are given.
        var html = WebFollowUpEmail.Html("Ava", "Here it is.", "catalog.pdf", "https://x.com/files/handoff/abc", "https://x.com/c", "https://x.com/u");
        Assert.Contains("catalog.pdf", html);
        Assert.Contains("https://x.com/files/handoff/abc", html);
    }
}
