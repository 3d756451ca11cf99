using System.Net.Http.Headers;
using System.Text.Json;

namespace SelriTo.Web.Channels;

/// <summary>
/// The webhook handshake and request signing shared by Facebook Messenger and
/// WhatsApp (Meta's WhatsApp Cloud API).
/// </summary>
public static class MetaWebhook
{
    public const string SignatureHeader = "X-Hub-Signature-256";

    public static bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason)
    {
        reason = null;
        // The same appSecret check serves every Meta channel. The signature is computed over the
        // raw body.
        if (ChannelSignatures.VerifyMeta(settings.Get("appSecret"), request.Body, request.Header(SignatureHeader)))
            return true;
        reason = "missing or wrong " + SignatureHeader;
        return false;
    }

    /// <summary>
    /// Meta's subscription challenge. The admin pastes the verify token into the
    /// Meta dashboard and presses Verify; if it comes back echoed, the subscription
    /// works. Returns the challenge to echo, or null to reject.
    /// </summary>
    public static string? Challenge(IReadOnlyDictionary<string, string?> query, InboxSettings settings)
    {
        query.TryGetValue("hub.mode", out var mode);
        query.TryGetValue("hub.verify_token", out var token);
        query.TryGetValue("hub.challenge", out var challenge);
        // Any mode other than "subscribe", an empty challenge, or one longer than 200 characters
        // is rejected before the token is looked at.
        if (mode != "subscribe" || string.IsNullOrEmpty(challenge) || challenge.Length > 200) return null;
        if (!ChannelSignatures.SecretEquals(settings.Get("verifyToken"), token)) return null;
        // echo only what Meta itself would send, so the value is never reflected raw
        return challenge.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_') ? challenge : null;
    }

    /// <summary>
    /// For example, GraphUrl(ep, "123/messages") gives
    /// "{MetaGraphBase}/{MetaGraphVersion}/123/messages".
    /// </summary>
    public static string GraphUrl(ChannelEndpoints ep, string path) =>
        $"{ep.MetaGraphBase}/{ep.MetaGraphVersion}/{path}";
}
