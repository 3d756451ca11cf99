/*
 * Serves an anonymous two-step rating flow. Show passes the query token to
 * ChannelSurveyService.ReadLinkAsync and, for an open link, renders the radio-button form from
 * Form. That form posts back to Answer, which parses token, score and comment and hands them to
 * AnswerLinkAsync. Both actions map the returned LinkState to a short HTML page built by Page, and
 * the controller keeps no state beyond the injected service.
 */
using System.Net;
using System.Text;
using SelriTo.Web.Channels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The public rating page behind a signed survey link. ANONYMOUS on purpose -
/// the capability token IS the authorization: per-conversation and
/// single-use. Hand-rolled HTML for two small screens.
/// </summary>
[ApiController]
[Route("api/v1/survey")]
[AllowAnonymous]
public class SurveyController : ControllerBase
{
    private readonly ChannelSurveyService _surveys;

    public SurveyController(ChannelSurveyService surveys)
    {
        _surveys = surveys;
    }

    /// <summary>
    /// GET /api/v1/survey?t=&lt;token&gt; - the rating scale; the vote itself is the
    /// form POST below (no JavaScript, nothing for the customer to set up).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Show([FromQuery] string t, CancellationToken ct)
    {
        // survey.Kind is read only in the Open arm, so the other arms do not depend on survey.
        var (state, survey, question) = await _surveys.ReadLinkAsync(t, ct);
        // Any state other than the three named ones falls to the default arm, which is the only
        // non-200 response on this read path (404).
        return state switch
        {
            ChannelSurveyService.LinkState.Open => Page(question, Form(t, survey.Kind)),
            ChannelSurveyService.LinkState.Answered => Page("Thank you - your answer has already been recorded.", null),
            ChannelSurveyService.LinkState.Expired => Page("This survey has closed. Thank you all the same.", null),
            _ => Page("This link is not valid or has expired.", null, 404),
        };
    }

    /// <summary>POST /api/v1/survey - token + rating + optional comment in a URL-encoded form.</summary>
    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Answer(CancellationToken ct)
    {
        // A non-form body such as JSON is turned away with 400 before reading, since ReadFormAsync
        // throws on a request without a form content type.
        if (!Request.HasFormContentType)
            return Page("This link is not valid or has expired.", null, 400);
        var form = await Request.ReadFormAsync(ct);
        var token = form["t"].ToString();
        // NumberStyles.None accepts bare digits only, so "7" parses but " 7", "-1", "+3" and an
        // overflowing "99999999999" all fail. A missing score field reads as an empty string and
        // fails the same way.
        if (!int.TryParse(form["score"].ToString(), System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var score))
            return Page("Please choose a rating.", null, 400);
        var comment = form["comment"].ToString();
        // The comment is capped at 4000 characters, so a 5000-character comment keeps only its
        // first 4000.
        var state = await _surveys.AnswerLinkAsync(token, score,
            comment.Length > 4000 ? comment[..4000] : comment, ct);
        // An Open result is rendered as success, while Answered and Expired get 409 and 410 so a
        // repeat or late submit differs from a fresh one.
        return state switch
        {
            ChannelSurveyService.LinkState.Open => Page("Thank you for your feedback!", null),
            ChannelSurveyService.LinkState.Answered => Page("Thank you - your answer has already been recorded.", null, 409),
            ChannelSurveyService.LinkState.Expired => Page("This survey has closed. Thank you all the same.", null, 410),
            _ => Page("This link is not valid or has expired.", null, 400),
        };
    }

    /// <summary>
    /// Builds the rating form: one required radio per integer in ChannelSurveyRules.Range(kind), a
    /// legend, an optional comment box and a submit button.
    /// </summary>
    private static string Form(string token, string kind)
    {
        // Only the token passes through H, because every other value written here is a loop
        // integer or a fixed literal.
        static string H(string s) => WebUtility.HtmlEncode(s);

        var (min, max) = ChannelSurveyRules.Range(kind);
        var sb = new StringBuilder();
        sb.Append("<form method=\"post\" action=\"").Append("/api/v1/survey").Append("\">");
        // The token travels in a hidden field so Answer can read it back as form["t"]. It is
        // encoded because it arrives from the query string.
        sb.Append("<input type=\"hidden\" name=\"t\" value=\"").Append(H(token)).Append("\">");
        sb.Append("<div style=\"display:flex;flex-wrap:wrap;gap:6px;margin:12px 0\">");
        // Both bounds are inclusive, so a (0, 10) range yields 11 buttons and a (1, 5) range
        // yields 5.
        for (var i = min; i <= max; i++)
        {
            sb.Append("<label style=\"display:inline-flex;align-items:center;gap:4px;"
                + "padding:8px 12px;border:1px solid #cbd5e1;border-radius:6px;cursor:pointer\">")
              .Append("<input type=\"radio\" name=\"score\" required value=\"").Append(i).Append("\">")
              .Append(i).Append("</label>");
        }
        sb.Append("</div>");
        // The legend is chosen by the literal "nps", and every other kind shows the 1-to-5
        // wording.
        sb.Append(kind == "nps"
            ? "<p style=\"color:#64748b;font-size:13px;margin:0 0 12px\">0 = not at all likely, "
              + "10 = extremely likely</p>"
            : "<p style=\"color:#64748b;font-size:13px;margin:0 0 12px\">1 = poor, 5 = excellent</p>");
        sb.Append("<textarea name=\"comment\" maxlength=\"1000\" rows=\"3\" "
            + "placeholder=\"Anything you would like to add? (optional)\" "
            + "style=\"width:100%;box-sizing:border-box;padding:8px;border:1px solid #cbd5e1;"
            + "border-radius:6px;font:inherit\"></textarea>");
        sb.Append("<button type=\"submit\" style=\"margin-top:12px;padding:10px 16px;"
            + "border-radius:6px;border:0;background:#2563eb;color:#fff;font-size:15px\">"
            + "Send</button>");
        sb.Append("</form>");
        return sb.ToString();
    }

    /// <summary>
    /// Sets headers on the current Response, so it only works inside a request. The message is
    /// HTML-encoded but formHtml is appended as-is, so callers pass either null or markup from
    /// Form.
    /// </summary>
    private ContentResult Page(string message, string? formHtml, int status = 200)
    {
        // no-store and no-referrer keep the token-bearing page out of caches and keep its URL out
        // of Referer headers.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["Referrer-Policy"] = "no-referrer";
        // No scripts, no framing.
        Response.Headers["Content-Security-Policy"] =
            "default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; " +
            "frame-ancestors 'none'; base-uri 'none'";
        return new ContentResult
        {
            StatusCode = status,
            ContentType = "text/html; charset=utf-8",
            Content = "<!doctype html><html><head><meta charset=\"utf-8\">"
                + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
                + "<meta name=\"robots\" content=\"noindex\"><title>Your feedback</title></head>"
                + "<body style=\"font-family:-apple-system,Segoe UI,Roboto,sans-serif;max-width:520px;"
                + "margin:60px auto;padding:0 16px;color:#1a1a1a\">"
                + $"<p style=\"font-size:17px\">{WebUtility.HtmlEncode(message)}</p>"
                + formHtml + "</body></html>",
        };
    }
}
