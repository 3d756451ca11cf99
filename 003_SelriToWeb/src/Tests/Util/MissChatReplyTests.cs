/*
 * Checks that MissChatReply.Subject appends the site name in parentheses after the question, and
 * that an empty or whitespace-only question is replaced by "Your chat question" before the site
 * name.
 */
using SelriTo.Web.Util;

namespace SelriTo.Web.Tests.Util;

public class MissChatReplyTests
{
    [Theory]
    [InlineData("How much is one?", "How much is one? (ExampleSite)")]
    [InlineData("what are your hours?", "what are your hours? (ExampleSite)")]
    [InlineData("do you take paypal", "do you take paypal (ExampleSite)")]
    [InlineData("   ", "Your chat question (ExampleSite)")]
    [InlineData("", "Your chat question (ExampleSite)")]
    public void Subject_appends_tagline_and_defaults_blank(string question, string expected)
    {
        Assert.Equal(expected, MissChatReply.Subject(question, "ExampleSite"));
    }
}
