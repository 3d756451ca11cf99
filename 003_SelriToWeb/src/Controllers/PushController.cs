using System.Security.Claims;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Push;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Web push, issue #465.
///
/// A tab can be open and still not be watching, a laptop asleep, another window on top, so live
/// only helps while there is something to look at. This lets SelriTo reach out when that is not the
/// case: a chat went unclaimed, one was assigned, you were mentioned, an SLA is about to slip.
///
/// The push is built here and signed with VAPID. The server holds the private key and the browser
/// only the public one. The push service behind the endpoint, Google's, Mozilla's or
/// Apple's, relays what we send, and it can hold it for a while if the browser is offline, which
/// is when a notification is wanted.
///
/// What goes out is a short title, body and link, and nothing more; see
/// <see cref="WebPushService.SendAsync"/> for the reason.
/// </summary>
[ApiController]
[Route("api/v1/push")]
[Authorize]
[DenyAccessTokens]
public class PushController : ControllerBase
{
    private readonly IPushSubscriptionRepository _repo;
    private readonly WebPushService _push;

    public PushController(IPushSubscriptionRepository repo, WebPushService push)
    {
        _repo = repo;
        _push = push;
    }

    /// <summary>
    /// An empty string stands in for a missing name claim, so lookups run against "" rather than
    /// throwing.
    /// </summary>
    private string Me =>
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";

    [HttpGet("vapid-public-key")]
    public IActionResult PublicKey() => Ok(new { key = _push.PublicKey });

    [HttpGet("subscriptions")]
    public async Task<IActionResult> Mine(CancellationToken ct)
    {
        // Only the hash of the endpoint is returned, never the endpoint or keys, so the list
        // cannot be replayed as a subscription.
        var rows = await _repo.GetForLoginAsync(Me, ct);
        return Ok(rows.Select(s => new
        {
            id = s.PushSubscriptionId,
            endpointHash = s.EndpointHash,
            userAgent = s.UserAgent,
            createdAt = s.CreatedAt,
            lastSuccessAt = s.LastSuccessAt,
        }));
    }

    /// <summary>The browser's own subscription, sent up after <c>registration.pushManager.subscribe</c>.</summary>
    [HttpPost("subscriptions")]
    public async Task<IActionResult> Subscribe([FromBody] SubscribeRequest? request, CancellationToken ct)
    {
        // The endpoint becomes an HTTP request we make, so a private or link-local address would turn
        // this into an SSRF against the internal network.
        if (!_push.IsAcceptableEndpoint(request?.Endpoint, out var reason))
        {
            return BadRequest(new { message = $"That push endpoint {reason}." });
        }

        byte[] key, auth;
        try
        {
            // A missing keys object or field becomes an empty string, so it fails in the decoder
            // with the same 400 as a malformed value instead of a null reference.
            key = WebPushCrypto.FromBase64Url(request!.Keys?.P256dh ?? "");
            auth = WebPushCrypto.FromBase64Url(request.Keys?.Auth ?? "");
            // Decoding only proves base64url; this parse rejects bytes that are not a point on
            // P-256, before the row is saved.
            System.Security.Cryptography.ECDiffieHellman.Create(WebPushCrypto.FromPublicKeyBytes(key)).Dispose();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            return BadRequest(new { message = "keys.p256dh must be a P-256 public key and keys.auth a 16-byte secret, base64url." });
        }

        // Any length decodes, so the 16-byte size of the auth secret is checked on its own after
        // parsing.
        if (auth.Length != 16)
        {
            return BadRequest(new { message = "keys.auth must be 16 bytes." });
        }

        var userAgent = Request.Headers.UserAgent.ToString();
        // The endpoint hash goes into the row so the list and Unsubscribe can find it without the
        // raw endpoint.
        var saved = await _repo.UpsertAsync(new PushSubscription
        {
            LoginName = Me,
            Endpoint = request.Endpoint!,
            EndpointHash = WebPushService.HashEndpoint(request.Endpoint!),
            P256dh = WebPushCrypto.Base64Url(key),
            Auth = WebPushCrypto.Base64Url(auth),
            UserAgent = userAgent.Length > 200 ? userAgent[..200] : userAgent,
            CreatedAt = DateTime.UtcNow,
        }, ct);
        return Ok(new { id = saved.PushSubscriptionId });
    }

    [HttpDelete("subscriptions")]
    public async Task<IActionResult> Unsubscribe([FromBody] UnsubscribeRequest? request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request?.Endpoint))
        {
            return BadRequest(new { message = "endpoint is required." });
        }

        // The row is found by the caller's login plus the endpoint hash, so one account cannot
        // remove another's subscription even with its endpoint.
        var removed = await _repo.DeleteAsync(Me, WebPushService.HashEndpoint(request.Endpoint), ct);
        return Ok(new { removed });
    }

    /// <summary>Send the logged-in account a test push, so it can be checked end to end.</summary>
    [HttpPost("test")]
    public async Task<IActionResult> Test(CancellationToken ct)
    {
        // Returns the count the service reports as delivered; zero means no subscription took it,
        // not a request error.
        var delivered = await _push.SendAsync(new WebPushService.Message(
            Logins: new[] { Me },
            Title: "SelriTo notifications work",
            Body: "You will be told about waiting chats, assignments, mentions and SLA breaches while this tab is closed.",
            Url: "/dashboard/",
            Tag: "test",
            Always: true), ct);
        return Ok(new { delivered });
    }

    /// <summary>
    /// The browser's <c>PushSubscriptionJSON</c>. Validated by hand in <see cref="Subscribe"/>, which
    /// is why these are mutable rather than <c>required init</c>.
    /// </summary>
    public sealed class SubscribeRequest
    {
        public string? Endpoint { get; set; }
        public Keys? Keys { get; set; }
    }

    public sealed class Keys
    {
        public string? P256dh { get; set; }
        public string? Auth { get; set; }
    }

    /// <summary>Takes the endpoint rather than the row id so it works without a prior GET.</summary>
    public sealed record UnsubscribeRequest(string Endpoint);
}
