/*
 * Serves Twilio Voice for the voice inboxes: the anonymous webhook actions and the signed-in
 * agent's softphone, calls list and report. Every webhook goes through HookAsync, which finds an
 * enabled voice inbox, reads the posted form and checks Twilio's signature before handing the
 * inbox, its settings, the form and a base URL to a VoiceService method. That method returns the
 * TwiML sent back, or the empty Response when it has nothing to say. Several softphone endpoints
 * use the caller's NameIdentifier claim as the agent key: the token endpoint registers it in
 * VoiceRegistry and its DELETE removes it again. The token endpoint and click-to-call also check
 * the paid voice feature first.
 */
using System.Buffers.Text;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;

namespace SelriTo.Web.Voice;

/// <summary>
/// Twilio Voice: the call webhooks of a voice inbox (each verified against X-Twilio-Signature and
/// answered with TwiML) and the agent softphone's token and call hand-over.
/// </summary>
[ApiController]
[Route("api/v1/voice")]
public sealed class VoiceController(IChannelRepository channels, ChannelService service, VoiceService voice,
    VoiceRegistry registry, IFeatureGate gate, ILogger<VoiceController> logger) : ControllerBase
{
    /// <summary>
    /// Anonymous because Twilio posts without a login; the signature check in HookAsync is the only
    /// gate.
    /// </summary>
    [HttpPost("{inboxId:int}/incoming"), AllowAnonymous]
    public Task<IActionResult> Incoming(int inboxId, CancellationToken ct) =>
        HookAsync(inboxId, (inbox, settings, form, baseUrl) => voice.IncomingAsync(inbox, settings, form, baseUrl, ct), ct);

    /// <summary>
    /// A request without a stage query value is handled as the "client" stage.
    /// </summary>
    [HttpPost("{inboxId:int}/dial"), AllowAnonymous]
    public Task<IActionResult> Dial(int inboxId, [FromQuery] string? stage, CancellationToken ct) =>
        HookAsync(inboxId, (inbox, settings, form, baseUrl) => voice.DialResultAsync(inbox, settings, form, stage ?? "client", baseUrl, ct), ct);

    /// <summary>
    /// Status updates need no instructions back, so the empty Response is answered once
    /// VoiceService has stored them.
    /// </summary>
    [HttpPost("{inboxId:int}/status"), AllowAnonymous]
    public Task<IActionResult> Status(int inboxId, CancellationToken ct) =>
        HookAsync(inboxId, async (inbox, _, form, _) => { await voice.StatusAsync(inbox, form, ct); return Empty; }, ct);

    /// <summary>
    /// The form is not read here, but the request still has to pass the signature check before the
    /// goodbye is returned.
    /// </summary>
    [HttpPost("{inboxId:int}/record-done"), AllowAnonymous]
    public Task<IActionResult> RecordDone(int inboxId, CancellationToken ct) =>
        HookAsync(inboxId, (_, _, _, _) => Task.FromResult(TwilioVoice.SayAndHangup("Thank you, goodbye.")), ct);

    [HttpPost("{inboxId:int}/recording"), AllowAnonymous]
    public Task<IActionResult> Recording(int inboxId, CancellationToken ct) =>
        HookAsync(inboxId, async (inbox, _, form, _) => { await voice.RecordingAsync(inbox, form, ct); return Empty; }, ct);

    [HttpPost("{inboxId:int}/transcription"), AllowAnonymous]
    public Task<IActionResult> Transcription(int inboxId, CancellationToken ct) =>
        HookAsync(inboxId, async (inbox, _, form, _) => { await voice.TranscriptionAsync(inbox, form, ct); return Empty; }, ct);

    /// <summary>
    /// A missing to value reaches ConnectBridgeAsync as the empty string, not null.
    /// </summary>
    [HttpPost("{inboxId:int}/connect"), AllowAnonymous]
    public Task<IActionResult> Connect(int inboxId, [FromQuery] string? to, CancellationToken ct) =>
        HookAsync(inboxId, (inbox, settings, form, baseUrl) => voice.ConnectBridgeAsync(inbox, settings, form, to ?? "", baseUrl, ct), ct);

    /// <summary>The Voice URL of the inbox's TwiML App: calls agents place from the softphone.</summary>
    [HttpPost("{inboxId:int}/outbound"), AllowAnonymous]
    public Task<IActionResult> Outbound(int inboxId, CancellationToken ct) =>
        HookAsync(inboxId, (inbox, settings, form, baseUrl) => voice.OutboundFromBrowserAsync(inbox, settings, form, baseUrl, ct), ct);

    /// <summary>
    /// The same document TwilioVoice.Doc builds for an empty body.
    /// </summary>
    private const string Empty = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Response></Response>";

    /// <summary>Checks the inbox and Twilio's signature, then answers the handler's TwiML.</summary>
    private async Task<IActionResult> HookAsync(int inboxId,
        Func<Inbox, InboxSettings, IFormCollection, string, Task<string>> handle, CancellationToken ct)
    {
        // TwiML answers depend on call state, so no cache may keep them.
        Response.Headers.CacheControl = "no-store";
        var inbox = await channels.GetInboxAsync(inboxId, ct);
        // A missing, disabled or non-voice inbox and a body that is not a form all answer 404,
        // before the form is read.
        if (inbox is not { Enabled: true, ChannelType: ChannelTypes.TwilioVoice } || !Request.HasFormContentType)
            return NotFound();
        var settings = service.Settings(inbox);
        var form = await Request.ReadFormAsync(ct);
        var publicBase = await service.GetPublicBaseAsync(ct);
        var path = $"{Request.PathBase}{Request.Path}{Request.QueryString}";
        // Twilio signs the URL it called, which behind a proxy may differ from the scheme and host
        // this server sees, so the public address and the request's own address are both passed to
        // VerifyTwilio, the public one first.
        var candidates = new List<string>();
        if (publicBase is not null) candidates.Add(publicBase + Request.Path + Request.QueryString);
        candidates.Add($"{Request.Scheme}://{Request.Host}{path}");
        // A key sent several times gives one pair per value, and null values become "", so every
        // posted value reaches the signature check.
        var pairs = form.SelectMany(f => f.Value.Select(v => new KeyValuePair<string, string>(f.Key, v ?? "")));
        if (!ChannelSignatures.VerifyTwilio(settings.Get("authToken"), candidates, pairs, Request.Headers[TwilioChannel.SignatureHeader].FirstOrDefault()))
        {
            // Logs the inbox and the header's name only, never the header's value.
            logger.LogWarning("Voice webhook for inbox {InboxId} refused: missing or wrong {Header}", inboxId, TwilioChannel.SignatureHeader);
            return Unauthorized();
        }
        // Handlers build their callback URLs from this base: the configured public base when set,
        // else the request's scheme, host and PathBase.
        var twiml = await handle(inbox, settings, form, publicBase ?? $"{Request.Scheme}://{Request.Host}{Request.PathBase}");
        return Content(twiml, "text/xml");
    }

    // --------------------------------------------------------------- softphone --

    private string Agent => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";

    /// <summary>The voice inboxes an agent can take calls on.</summary>
    [HttpGet("config"), Authorize]
    public async Task<IActionResult> Config([FromServices] IConfiguration config, CancellationToken ct)
    {
        // Without a public base, every inbox is listed with a null outboundUrl.
        var publicBase = await service.GetPublicBaseAsync(ct);
        var inboxes = (await channels.GetInboxesAsync(ct)).Where(i => i.ChannelType == ChannelTypes.TwilioVoice && i.Enabled)
            .Select(i => (Inbox: i, Settings: service.Settings(i)))
            .Select(x => new
            {
                id = x.Inbox.InboxId, name = x.Inbox.Name, phoneNumber = x.Settings.Get("phoneNumber"),
                softphone = SoftphoneReady(x.Settings),
                outboundUrl = publicBase is null ? null : publicBase + TwilioVoice.BasePath(x.Inbox.InboxId) + "/outbound",
            }).ToList();
        // The licence is reported as a flag, and the inbox list is returned either way; sdkUrl and
        // sdkIntegrity are null when those configuration keys are unset.
        return Ok(new { licensed = gate.IsEnabled(PaidFeature.VoiceChannels), sdkUrl = config["Voice:SdkUrl"], sdkIntegrity = config["Voice:SdkIntegrity"], inboxes });
    }

    /// <summary>
    /// A Twilio access token for the agent's softphone (incoming calls, and outgoing through the
    /// inbox's TwiML App). Fetching one switches the softphone on for ringing.
    /// </summary>
    [HttpGet("token"), Authorize]
    public async Task<IActionResult> Token([FromQuery] int? inboxId, CancellationToken ct)
    {
        // Check yields a ready response when voice is not licensed, and that response is returned
        // as is.
        if (PaidFeatureResponse.Check(gate, PaidFeature.VoiceChannels) is { } locked) return locked;
        // Takes the first enabled voice inbox with all four softphone settings; when inboxId is
        // given and that inbox is not ready, nothing is found.
        var inbox = (await channels.GetInboxesAsync(ct)).FirstOrDefault(i => i.ChannelType == ChannelTypes.TwilioVoice
            && i.Enabled && (inboxId is null || i.InboxId == inboxId) && SoftphoneReady(service.Settings(i)));
        // A caller without a NameIdentifier claim has an empty Agent and is refused the same way.
        if (inbox is null || string.IsNullOrEmpty(Agent))
            return BadRequest(new { error = "No voice inbox has an API key and TwiML App set up for the softphone." });
        var settings = service.Settings(inbox);
        // Characters Twilio does not allow become "_" and the identity is cut to 121 characters,
        // e.g. "ana smith" becomes "ana_smith".
        var identity = TwilioVoice.ClientIdentity(Agent);
        // The registry is keyed by the raw login, not by the identity derived from it.
        registry.Register(Agent, DateTime.UtcNow);
        // One value serves as both the token's exp claim and the expiresAt sent back.
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        return Ok(new { token = AccessToken(settings, identity, expires), identity, inboxId = inbox.InboxId, expiresAt = expires });
    }

    /// <summary>Switches the agent's softphone off: it is no longer rung.</summary>
    [HttpDelete("token"), Authorize]
    public IActionResult StopSoftphone()
    {
        // Answers 204 whether or not the agent was registered.
        registry.Remove(Agent);
        return NoContent();
    }

    /// <summary>The agent took a ringing call on the softphone.</summary>
    [HttpPost("calls/{callSid}/accepted"), Authorize]
    public async Task<IActionResult> Accepted(string callSid, CancellationToken ct) =>
        await voice.AcceptedAsync(callSid, Agent, ct) is { } call
            ? Ok(new { callSid = call.CallSid, sessionId = call.SessionId })
            : Conflict(new { error = "That call is no longer ringing." });

    public sealed record ClickToCallRequest(string? To, string? AgentPhone, int? InboxId, int? SessionId);

    /// <summary>Click-to-call: rings the agent's phone, then bridges to the customer.</summary>
    [HttpPost("calls"), Authorize]
    public async Task<IActionResult> ClickToCall([FromBody] ClickToCallRequest request, CancellationToken ct)
    {
        if (PaidFeatureResponse.Check(gate, PaidFeature.VoiceChannels) is { } locked) return locked;
        // Both numbers go through the same E.164 normalization, e.g. "+1 (415) 555-0100" becomes
        // "+14155550100" and "0044 20 7946 0000" becomes "+442079460000".
        var to = TwilioVoice.NormalizeE164(request.To);
        var agentPhone = TwilioVoice.NormalizeE164(request.AgentPhone);
        if (to is null || agentPhone is null) return BadRequest(new { error = "Give both numbers in international form, e.g. +14155550100." });
        // Click-to-call needs no softphone settings; without an InboxId, the first enabled voice
        // inbox is used.
        var inbox = (await channels.GetInboxesAsync(ct)).FirstOrDefault(i => i.ChannelType == ChannelTypes.TwilioVoice
            && i.Enabled && (request.InboxId is null || i.InboxId == request.InboxId));
        if (inbox is null) return BadRequest(new { error = "No voice inbox is set up." });
        var baseUrl = await service.GetPublicBaseAsync(ct);
        // Twilio must fetch the connect URL and post to the status URL built from this base, so a
        // request-derived address is not used here.
        if (baseUrl is null) return BadRequest(new { error = "Set the public address of this server first (Inboxes page, Public URL)." });
        var result = await voice.ClickToCallAsync(inbox, service.Settings(inbox), Agent, to, agentPhone, baseUrl, ct);
        // With no call SID the answer is 502, still carrying any session id VoiceService returned.
        return result.CallSid is null
            ? StatusCode(502, new { error = result.Error, sessionId = result.SessionId })
            : Ok(new { callSid = result.CallSid, sessionId = result.SessionId });
    }

    /// <summary>The first instant of a period of 1 to 90 days ending now.</summary>
    private static DateTime Since(int days) => DateTime.UtcNow.AddDays(-Math.Clamp(days, 1, 90));

    /// <summary>The Calls page's list: the period's calls, newest first. Calls are logged whatever the licence.</summary>
    [HttpGet("calls"), Authorize]
    public async Task<IActionResult> Calls([FromQuery] int days, [FromServices] IVoiceCallRepository calls, CancellationToken ct) =>
        Ok((await calls.ListSinceAsync(Since(days), 500, ct)).Select(c => new
        {
            c.VoiceCallId, c.CallSid, c.StartedAt, c.Direction, FromNumber = c.FromNumber ?? "", ToNumber = c.ToNumber ?? "",
            c.Status, c.AgentUserId, c.DurationSeconds, HasRecording = c.RecordingUrl is not null, c.RecordingSeconds,
            c.TranscriptionText, c.SessionId,
        }));

    /// <summary>
    /// The period's figures: an inbound call is missed when nobody answered it (a voicemail after it
    /// included); the answer rate (percent) and the average talk time are over the calls they apply to.
    /// </summary>
    [HttpGet("report"), Authorize(Policy = "perm:reports.view")]
    public async Task<IActionResult> Report([FromQuery] int days, [FromServices] IVoiceCallRepository calls, CancellationToken ct)
    {
        // At most 100,000 calls of the period are counted.
        var list = await calls.ListSinceAsync(Since(days), 100_000, ct);
        var inbound = list.Where(c => c.Direction == "inbound").ToList();
        // Talk time averages only answered calls that have a recorded duration.
        var talk = list.Where(c => c.Status == VoiceCallStatus.Answered && c.DurationSeconds is not null).ToList();
        // Missed counts inbound calls marked missed or voicemail; Voicemail counts every call with
        // a recording, whatever its direction; AnswerRate is over inbound calls only, e.g. 6
        // answered of 8 inbound gives 75.0, and it is null when there were none.
        return Ok(new
        {
            Total = list.Count,
            Answered = list.Count(c => c.Status == VoiceCallStatus.Answered),
            Missed = inbound.Count(c => c.Status is VoiceCallStatus.Missed or VoiceCallStatus.Voicemail),
            Voicemail = list.Count(c => c.RecordingUrl is not null),
            AverageAnsweredSeconds = talk.Count == 0 ? (double?)null : talk.Average(c => c.DurationSeconds!.Value),
            AnswerRate = inbound.Count == 0 ? (double?)null : 100.0 * inbound.Count(c => c.Status == VoiceCallStatus.Answered) / inbound.Count,
        });
    }

    /// <summary>A voicemail's audio, fetched from Twilio with its inbox's credentials (from Twilio's host only).</summary>
    [HttpGet("calls/{id:int}/recording"), Authorize]
    public async Task<IActionResult> RecordingAudio(int id, [FromServices] IVoiceCallRepository calls, CancellationToken ct)
    {
        var call = await calls.GetAsync(id, ct);
        // The inbox is looked up only when the call exists and has a recording URL.
        var inbox = call?.RecordingUrl is null ? null : await channels.GetInboxAsync(call.InboxId, ct);
        var context = service.Context();
        // The audio is the stored recording URL with ".mp3" appended; a missing call, recording or
        // inbox, an unparsable URL or a host that is not the provider's all answer 404, so the
        // inbox's credentials go only to the provider's host.
        if (inbox is null || !Uri.TryCreate(call!.RecordingUrl + ".mp3", UriKind.Absolute, out var url) || !context.Endpoints.IsProviderHost(url))
            return NotFound();
        var settings = service.Settings(inbox);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = ChannelHttp.Basic(settings.Get("accountSid") ?? "", settings.Get("authToken") ?? "");
        // A null download result means Twilio did not deliver the audio, and it is reported as
        // 502.
        var media = await ChannelHttp.DownloadAsync(context.MediaHttp, request, null, "audio/mpeg", "voicemail", ct);
        return media is null ? StatusCode(502, new { error = "Twilio did not hand over the recording." }) : File(media.Bytes, "audio/mpeg");
    }

    /// <summary>
    /// All four values are required because AccessToken signs with the key secret and names the
    /// account, the key and the TwiML App.
    /// </summary>
    private static bool SoftphoneReady(InboxSettings s) =>
        s.Get("accountSid") is not null && s.Get("apiKeySid") is not null && s.Get("apiKeySecret") is not null && s.Get("twimlAppSid") is not null;

    /// <summary>Twilio's access token: an HS256 JWT signed with the API key secret, carrying a voice grant.</summary>
    private static string AccessToken(InboxSettings s, string identity, DateTimeOffset expires)
    {
        // JSON as UTF-8, then base64url without padding, as each JWT segment is written.
        static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
        var keySid = s.Get("apiKeySid")!;
        // The cty value marks the token as a Twilio access token.
        var header = Part(new Dictionary<string, string> { ["typ"] = "JWT", ["alg"] = "HS256", ["cty"] = "twilio-fpa;v=1" });
        // The token id is the key SID and the issue second, so two tokens issued in the same
        // second share it.
        var payload = Part(new Dictionary<string, object>
        {
            ["jti"] = $"{keySid}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
            ["iss"] = keySid,
            ["sub"] = s.Get("accountSid")!,
            ["exp"] = expires.ToUnixTimeSeconds(),
            ["grants"] = new Dictionary<string, object>
            {
                ["identity"] = identity,
                ["voice"] = new { incoming = new { allow = true }, outgoing = new { application_sid = s.Get("twimlAppSid") } },
            },
        });
        // HMAC-SHA256 over the ASCII text "header.payload" with the UTF-8 key secret; both parts
        // are base64url, so ASCII encodes them exactly.
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(s.Get("apiKeySecret")!), Encoding.ASCII.GetBytes(header + "." + payload));
        // The compact JWT form: the three base64url segments joined by dots.
        return header + "." + payload + "." + Base64Url.EncodeToString(signature);
    }
}
