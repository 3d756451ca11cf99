using System.Net;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The unsubscribe page a visitor lands on from an emailed notification's footer (issue #70 §5). The
/// token is a signed, purposed proof of possession of the address (nothing else carries it), so the
/// page reads fine but the single act of opting that address out of the reply notifications is a POST:
/// the GET only renders a confirmation page, because email link-scanners prefetch the link and a
/// scanner following a GET must not be able to silently unsubscribe anyone.
/// </summary>
[ApiController]
[Route("api/v1/email-optout")]
[AllowAnonymous]
public class EmailOptOutController : ControllerBase
{
    private readonly SelriTo.Web.Util.WidgetKeyStore _keys;
    private readonly IWebFollowUpRepository _followUps;

    public EmailOptOutController(SelriTo.Web.Util.WidgetKeyStore keys, IWebFollowUpRepository followUps)
    {
        _keys = keys;
        _followUps = followUps;
    }

    [HttpGet]
    public async Task<IActionResult> Confirm([FromQuery] string? t, CancellationToken ct)
    {
        var key = await _keys.GetAsync(ct);
        // The token is checked against the current widget key and the current UTC time, so a
        // missing, tampered or expired token all come back as null.
        var email = SelriTo.Web.Util.WebConversationTokens.ReadUnsubscribe(key, t, DateTime.UtcNow);
        if (email is null)
        {
            return this.Page("This link is not valid or has expired.", null);
        }
        // An address already opted out gets no button, so the confirmation page offers nothing to
        // post.
        var already = await _followUps.IsOptedOutAsync(email, ct);
        return already
            ? this.Page("You are already unsubscribed: replies to your chats are not emailed to you.", null)
            : this.Page($"Stop emailing replies to your chats to {email}?", t);
    }

    [HttpPost]
    public async Task<IActionResult> OptOut([FromQuery] string? t, CancellationToken ct)
    {
        // A query token wins; the form body is read only when the querystring has none, since the
        // rendered form posts the token in its action URL and the body carries only the button.
        var token = t ?? (Request.HasFormContentType ? (await Request.ReadFormAsync(ct))["t"].ToString() : null);
        var key = await _keys.GetAsync(ct);
        var email = SelriTo.Web.Util.WebConversationTokens.ReadUnsubscribe(key, token, DateTime.UtcNow);
        if (email is null)
        {
            return this.Page("This link is not valid or has expired.", null, status: 400);
        }
        // This is the only state change on the page, reached only through POST with a token that
        // still reads back to an address.
        await _followUps.OptOutAsync(email, ct);
        return this.Page("Done. Replies to your chats will no longer be emailed to you.", null);
    }

    /// <summary>
    /// A plain, standalone HTML page: no client JS, works anywhere the link is opened. The form posts
    /// the token back to itself (POST with the same querystring) to do the opt-out, so the GET itself
    /// never changes any state.
    /// </summary>
    private ContentResult Page(string message, string? token, int status = 200)
    {
        string Enc(string s) => WebUtility.HtmlEncode(s);
        // no-store keeps the per-address confirmation page, which names the email, out of shared
        // and browser caches.
        Response.Headers.CacheControl = "no-store";
        // The policy allows inline styles and a form posting to this origin only; no scripts, no
        // framing, no base rewrite.
        Response.Headers["Content-Security-Policy"] =
            "default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; " +
            "frame-ancestors 'none'; base-uri 'none'";
        var form = token is null
            ? ""
            : "<form method=\"post\" action=\"?t=" + Enc(Uri.EscapeDataString(token))
                + "\"><button type=\"submit\" style=\"padding:10px 16px;border-radius:6px;border:0;"
                + "background:#2563eb;color:#fff;font-size:15px\">Unsubscribe</button></form>";
        return new ContentResult
        {
            StatusCode = status,
            ContentType = "text/html; charset=utf-8",
            Content =
                $"<!doctype html><html><head><meta charset=\"utf-8\">"
                + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
                + "<title>Email replies</title></head>"
                + $"<body style=\"font-family:-apple-system,Segoe UI,Roboto,sans-serif;max-width:480px;"
                + $"margin:60px auto;padding:0 16px;color:#1a1a1a\">"
                + $"<p>{Enc(message)}</p>{form}</body></html>",
        };
    }
}
