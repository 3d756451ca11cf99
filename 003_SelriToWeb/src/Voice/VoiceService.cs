/*
 * Turns the phone provider's voice webhooks and agent softphone requests into call records and
 * conversation notes. An inbound call enters through IncomingAsync, which logs it in the caller's
 * conversation, records a VoiceCall and returns TwiML that rings browsers, a forwarding number or
 * voicemail; DialResultAsync, StatusAsync, RecordingAsync and TranscriptionAsync then update that
 * same record, found by call SID, as callbacks arrive. Outbound calls start either from the
 * browser softphone or from ClickToCallAsync, whose bridge is completed by ConnectBridgeAsync.
 * Each step writes a note through NoteAsync under a key built from the call SID and the step name.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Channels;
using SelriTo.Web.Services;

namespace SelriTo.Web.Voice;

/// <summary>
/// The phone side: Twilio's webhooks and the server half of the agent softphone.
/// Every call step - missed, answered and voicemail - adds a note to the caller's
/// phone conversation, so the agent reads a caller's history the same way as
/// anyone else's. Requires Premium.
/// </summary>
public sealed class VoiceService
{
    /// <summary>
    /// Outcome of ClickToCallAsync: on success CallSid and SessionId are set and Error is null; on
    /// failure CallSid is null and Error holds a message, with SessionId set only if the
    /// conversation was already opened.
    /// </summary>
    public sealed record ClickToCallResult(string? CallSid, int? SessionId, string? Error);

    private readonly IChannelRepository _channels;
    private readonly IVoiceCallRepository _calls;
    private readonly ISessionRepository _sessions;
    private readonly ChannelService _service;
    private readonly VoiceRegistry _registry;
    private readonly IFeatureGate _gate;
    /// <summary>
    /// Used only to look up ConversationRealtime on demand, so notes are still stored when no
    /// realtime publisher is registered.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<VoiceService> _logger;

    public VoiceService(IChannelRepository channels, IVoiceCallRepository calls,
        ISessionRepository sessions, ChannelService service, VoiceRegistry registry,
        IFeatureGate gate, IServiceProvider services, ILogger<VoiceService> logger)
    {
        _channels = channels;
        _calls = calls;
        _sessions = sessions;
        _service = service;
        _registry = registry;
        _gate = gate;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Reads one form field, trimmed; a missing, empty or whitespace-only field gives null, so
    /// callers can test for presence with a single null check.
    /// </summary>
    private static string? F(IFormCollection f, string key)
        => f[key].ToString() is { } v && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    /// <summary>
    /// Cuts a value to fit a column: null becomes "", and Clamp("abcdef", 4) gives "abcd".
    /// </summary>
    private static string Clamp(string? value, int max)
        => value is null ? "" : value.Length > max ? value[..max] : value;

    /// <summary>
    /// Formats seconds as minutes and zero-padded seconds, e.g. 125 gives "2:05"; null gives
    /// "0:00".
    /// </summary>
    public static string Duration(int? seconds)
        => seconds is null ? "0:00" : $"{seconds.Value / 60}:{seconds.Value % 60:00}";

    /// <summary>Record a call step as a note in the caller's phone conversation and
    /// tell the open agent pages - a missed or answered call shows up live.</summary>
    private async Task NoteAsync(Inbox inbox, int? sessionId, string key, string text, CancellationToken ct)
    {
        // A call without a conversation leaves no note at all.
        if (sessionId is not { } id) return;

        // The external id is derived from the inbox and the step key (such as
        // "call:<sid>:missed"), so a step reached from two callbacks maps to one id.
        var added = await _channels.TryAddMessageAsync(new SupportMessage
        {
            MsgTime = DateTime.UtcNow, SessionId = id, MsgType = "N",
            Sender = "Phone", SenderId = "voice",
            Text = ChannelService.CleanText(text),
            ExternalMessageId = ChannelService.ExternalIdFor(inbox.InboxId, key),
        }, ct);

        // Live activity is published only when TryAddMessageAsync reports the note as added and
        // both the realtime service and the session can be found.
        if (added && _services.GetService<ConversationRealtime>() is { } realtime
            && await _sessions.GetByIdAsync(id, ct) is { } session)
        {
            await realtime.PublishActivityAsync(session, "call", text, "Phone", inbox.InboxId);
        }
    }

    /// <summary>The webhook base for Twilio's action URLs.</summary>
    private static string Url(string baseUrl, int inboxId, string action, string? query = null)
        => $"{baseUrl}{TwilioVoice.BasePath(inboxId)}/{action}{(query is null ? "" : "?" + query)}";

    /// <summary>
    /// The three URLs are the callbacks for the end of the recording, the recording itself and its
    /// transcription, all handled further down in this class.
    /// </summary>
    private string VoicemailTwiml(Inbox inbox, VoiceOptions options, string baseUrl)
        => TwilioVoice.Voicemail(options,
            Url(baseUrl, inbox.InboxId, "record-done"),
            Url(baseUrl, inbox.InboxId, "recording"),
            Url(baseUrl, inbox.InboxId, "transcription"));

    // ---------------------------------------------------------------- inbound --

    /// <summary>A call arrived: log it, ring the online agents, or send the caller to voicemail.</summary>
    public async Task<string> IncomingAsync(Inbox inbox, InboxSettings settings, IFormCollection f,
        string baseUrl, CancellationToken ct)
    {
        // Without a call SID or caller number nothing can be recorded, so the call is simply hung
        // up.
        var sid = F(f, "CallSid");
        var from = F(f, "From");
        if (sid is null || from is null) return TwilioVoice.Hangup();

        // When the number cannot be normalised, the raw From value is used everywhere a number is
        // needed below.
        var phone = TwilioVoice.NormalizeE164(from);
        var options = VoiceOptions.From(settings);

        // The call opens (or updates) the caller's phone conversation.
        var result = await _service.IngestAsync(inbox, settings,
        [
            new InboundChannelMessage(phone ?? from, $"call:{sid}", phone ?? from,
                F(f, "CallerName") ?? phone ?? from, $"Incoming call from {phone ?? from}",
                [], null, phone, null, null, null),
        ], ct);
        // If ingestion reported no session, the existing thread for this number in this inbox is
        // used instead; sessionId can still end up null.
        var sessionId = result.SessionIds.Count > 0
            ? result.SessionIds[0]
            : (await _channels.FindThreadSessionAsync(inbox.InboxId, phone ?? from, ct))?.SessionId;

        // The call is recorded before the Premium check, so even calls sent straight to voicemail
        // get a record that the recording callbacks can later update.
        var call = await _calls.AddOrGetAsync(new VoiceCall
        {
            InboxId = inbox.InboxId, SessionId = sessionId,
            CallSid = Clamp(sid, 64), Direction = "inbound",
            FromNumber = Clamp(phone ?? from, 40), ToNumber = Clamp(F(f, "To"), 40),
            Status = "ringing", StartedAt = DateTime.UtcNow,
        }, ct);

        if (!_gate.IsEnabled(PaidFeature.VoiceChannels))
        {
            await MarkMissedAsync(inbox, call, $"Missed call (voice needs SelriTo Premium; the caller was sent to voicemail)", ct);
            return VoicemailTwiml(inbox, options, baseUrl);
        }

        // Who to try first. "forward" skips the browsers entirely; "browser_then_forward"
        // only forwards straight away when nobody is online to answer.
        var clients = options.RingMode == "forward"
            ? []
            : _registry.Active(DateTime.UtcNow).Select(TwilioVoice.ClientIdentity)!.ToList();
        // Forward number by mode: "forward" always uses ForwardTo; "browser_then_forward" uses it
        // only when no browser is active; any other mode rings browsers only. With "forward" and
        // no ForwardTo configured, nobody is rung.
        var forward = options.RingMode == "forward" ? options.ForwardTo : null;
        if (clients.Count == 0 && forward is null && options.RingMode == "browser_then_forward")
            forward = options.ForwardTo;

        // Example: mode "browser" with no active agents leaves both empty, so the call is marked
        // missed and the caller hears the voicemail prompt.
        if (clients.Count == 0 && forward is null)
        {
            await MarkMissedAsync(inbox, call, $"Missed call from {call.FromNumber} (nobody was available to ring)", ct);
            return VoicemailTwiml(inbox, options, baseUrl);
        }

        // The stage travels back on the dial callback so DialResultAsync knows whether browsers or
        // the forwarding number were just tried.
        var stage = clients.Count > 0 ? "client" : "forward";
        return TwilioVoice.Ring(options, clients, forward,
            Url(baseUrl, inbox.InboxId, "dial", $"stage={stage}"), call.CallSid, call.SessionId);
    }

    private async Task MarkMissedAsync(Inbox inbox, VoiceCall call, string text, CancellationToken ct)
    {
        // Only a call still ringing becomes missed, so a call already answered or in voicemail
        // keeps its status; the note key is shared with the missed note in StatusAsync.
        await _calls.PatchAsync(call.CallSid, c => { if (c.Status == "ringing") c.Status = "missed"; }, ct);
        await NoteAsync(inbox, call.SessionId, $"call:{call.CallSid}:missed", text, ct);
    }

    /// <summary>The Dial verb finished: the call either connected somewhere or it was missed.</summary>
    public async Task<string> DialResultAsync(Inbox inbox, InboxSettings settings, IFormCollection f,
        string stage, string baseUrl, CancellationToken ct)
    {
        // An unknown or absent SID ends the call, since there is no record to update.
        var call = F(f, "CallSid") is { } sid ? await _calls.GetBySidAsync(sid, ct) : null;
        if (call is null) return TwilioVoice.Hangup();

        var options = VoiceOptions.From(settings);
        var answered = F(f, "DialCallStatus");
        if (TwilioVoice.WasAnswered(answered))
        {
            // A missing or non-numeric duration stays null and is shown as "0:00" in the note.
            var seconds = int.TryParse(F(f, "DialCallDuration"), out var s) ? s : (int?)null;
            var updated = await _calls.PatchAsync(call.CallSid, c =>
            {
                c.Status = "answered";
                // AnsweredAt, if not already set by AcceptedAsync, is estimated backwards from
                // now: a 90-second call gets an answer time 90 seconds ago.
                c.AnsweredAt ??= DateTime.UtcNow.AddSeconds(-(seconds ?? 0));
                c.DurationSeconds = seconds ?? c.DurationSeconds;
                // A forwarded call answered on the personal phone is credited to "phone:" plus the
                // forwarding number, unless an agent was already recorded.
                if (c.AgentUserId is null && stage == "forward" && options.ForwardTo is not null)
                    c.AgentUserId = "phone:" + options.ForwardTo;
            }, ct);

            // Uses the record as returned after the patch, so the note names whoever the patch
            // left in AgentUserId.
            var who = updated?.AgentUserId ?? "an agent";
            await NoteAsync(inbox, call.SessionId, $"call:{call.CallSid}:answered",
                $"Call answered by {who} ({Duration(seconds)})", ct);
            return TwilioVoice.Hangup();
        }

        // Nobody picked up. Between the two tries this is where we go from browsers
        // to the personal phone, and from there to voicemail.
        if (stage == "client" && options.RingMode == "browser_then_forward"
            && options.ForwardTo is not null)
        {
            // Second try: the same call rings the forwarding number, and its dial callback comes
            // back with stage=forward so a further miss goes to voicemail.
            return TwilioVoice.Ring(options, [], options.ForwardTo,
                Url(baseUrl, inbox.InboxId, "dial", "stage=forward"), call.CallSid, call.SessionId);
        }

        // Reached after a forward-stage miss, or a browser-stage miss when no forwarding follows.
        await MarkMissedAsync(inbox, call, $"Missed call from {call.FromNumber}", ct);
        return VoicemailTwiml(inbox, options, baseUrl);
    }

    /// <summary>Twilio's call-status webhook for one call leg, inbound or outbound.</summary>
    public async Task StatusAsync(Inbox inbox, IFormCollection f, CancellationToken ct)
    {
        var status = F(f, "CallStatus");
        var seconds = int.TryParse(F(f, "CallDuration"), out var d) ? d : (int?)null;
        // A status with a ParentCallSid is a child leg created by a Dial; its parent record tells
        // whether it belongs to an outbound call.
        var call = F(f, "ParentCallSid") is { } parent ? await _calls.GetBySidAsync(parent, ct) : null;

        if (call is { Direction: "outbound" })
        {
            if (status == "in-progress")
            {
                // For an outbound call, "in-progress" on the child leg means the called party
                // picked up.
                await _calls.PatchAsync(call.CallSid, c => { c.Status = "answered"; c.AnsweredAt ??= DateTime.UtcNow; }, ct);
                await NoteAsync(inbox, call.SessionId, $"call:{call.CallSid}:answered", $"{call.ToNumber} answered", ct);
            }
            else if (TwilioVoice.IsFinal(status))
            {
                var updated = await _calls.PatchAsync(call.CallSid, c =>
                {
                    c.EndedAt = DateTime.UtcNow;
                    // A lifted comparison: a null duration is not greater than zero, so a
                    // completed leg without a duration does not count as answered here.
                    if (status == "completed" && seconds > 0)
                    {
                        c.Status = "answered"; c.DurationSeconds = seconds;
                        c.AnsweredAt ??= DateTime.UtcNow.AddSeconds(-seconds.Value);
                    }
                    else if (c.Status != "answered")
                    {
                        // A busy leg is stored as "busy"; any other final status of an unanswered
                        // call becomes "failed". An earlier "answered" is kept.
                        c.Status = status == "busy" ? "busy" : "failed";
                    }
                }, ct);

                await NoteAsync(inbox, call.SessionId, $"call:{call.CallSid}:ended",
                    updated?.Status == "answered"
                        ? $"Outbound call ended ({Duration(updated.DurationSeconds)})"
                        : $"Outbound call not answered ({status})", ct);
            }
            // Outbound child legs never fall through to the inbound handling below.
            return;
        }

        // The inbound leg. Ringing must never be left dangling.
        var sid = F(f, "CallSid");
        // Non-final statuses are ignored; only an ending call can resolve a call still left
        // ringing.
        if (sid is null || !TwilioVoice.IsFinal(status)) return;
        call = await _calls.GetBySidAsync(sid, ct);
        if (call is null) return;

        await _calls.PatchAsync(sid, c =>
        {
            c.EndedAt ??= DateTime.UtcNow;
            // EndedAt is set only once; a call still ringing at its end was either missed
            // (inbound) or failed (any other direction).
            if (c.Status == "ringing") c.Status = c.Direction == "inbound" ? "missed" : "failed";
        }, ct);

        // Checks the snapshot read before the patch, so the hang-up note is written only when this
        // callback found the call still ringing.
        if (call.Status == "ringing" && call.Direction == "inbound")
            await NoteAsync(inbox, call.SessionId, $"call:{sid}:missed",
                $"Missed call from {call.FromNumber} (the caller hung up)", ct);
    }

    /// <summary>The voicemail recording finished: attach its URL to the call and the
    /// conversation, so the agent can play it back from a phone call.</summary>
    public async Task RecordingAsync(Inbox inbox, IFormCollection f, CancellationToken ct)
    {
        var sid = F(f, "CallSid");
        var url = F(f, "RecordingUrl");
        // A recording whose status is given and is not "completed" is ignored; a callback with no
        // status field at all is accepted.
        if (sid is null || url is null || F(f, "RecordingStatus") is { } status && status != "completed")
            return;

        var seconds = int.TryParse(F(f, "RecordingDuration"), out var d) ? d : (int?)null;

        // PatchAsync's result is the updated call, or null when no call has this SID, in which
        // case no note is written.
        var call = await _calls.PatchAsync(sid, c =>
        {
            c.Status = "voicemail";
            c.RecordingUrl = Clamp(url, 500);
            c.RecordingSeconds = seconds;
        }, ct);

        if (call is not null)
            await NoteAsync(inbox, call.SessionId, $"call:{sid}:voicemail",
                $"Voicemail from {call.FromNumber} ({Duration(seconds)}) - play it on the Calls page", ct);
    }

    /// <summary>Twilio's transcription of the voicemail arrived.</summary>
    public async Task TranscriptionAsync(Inbox inbox, IFormCollection f, CancellationToken ct)
    {
        var sid = F(f, "CallSid");
        // Only finished transcriptions are stored; failed or pending ones are dropped.
        if (sid is null || F(f, "TranscriptionStatus") != "completed") return;

        var text = F(f, "TranscriptionText") ?? "";
        var call = await _calls.PatchAsync(sid, c =>
        {
            c.TranscriptionText = Clamp(text, 4000);
            c.TranscriptionUrl = Clamp(F(f, "TranscriptionUrl"), 500);
        }, ct);

        // An empty transcription is saved on the call but adds no note.
        if (call is not null && text.Length > 0)
            await NoteAsync(inbox, call.SessionId, $"call:{sid}:transcription",
                $"Voicemail transcription: \"{text}\"", ct);
    }

    // --------------------------------------------------------------- outbound --

    private static InboundChannelMessage Party(string phone) =>
        new(phone, $"party:{phone}", phone, phone, $"Call with {phone}",
            [], null, phone, null, null, null);

    /// <summary>The agent's softphone (its device identity) asks to call someone.
    /// We check the phone number, open the phone conversation with it and dial it.</summary>
    public async Task<string> OutboundFromBrowserAsync(Inbox inbox, InboxSettings settings, IFormCollection f,
        string baseUrl, CancellationToken ct)
    {
        if (!_gate.IsEnabled(PaidFeature.VoiceChannels))
            return TwilioVoice.SayAndHangup("Outbound calls need SelriTo Premium.");

        var sid = F(f, "CallSid");
        var to = TwilioVoice.NormalizeE164(F(f, "To"));
        var agentClient = F(f, "From") ?? "";
        // Order of checks: Premium, then a parseable number, then the inbox's allowed
        // destinations; each rejection is spoken to the agent and the call ends.
        if (sid is null || to is null)
            return TwilioVoice.SayAndHangup("That is not a phone number SelriTo can call.");

        // The softphone identity arrives as "client:<name>"; "client:alice" gives agent "alice",
        // anything else leaves the agent unknown.
        var agent = agentClient.StartsWith("client:", StringComparison.Ordinal)
            ? agentClient["client:".Length..]
            : null;

        var options = VoiceOptions.From(settings);
        if (!options.IsDialAllowed(to))
            return TwilioVoice.SayAndHangup("That number is outside the destinations this inbox may call.");

        var session = await _service.EnsureThreadAsync(inbox, Party(to), ct);
        var call = await _calls.AddOrGetAsync(new VoiceCall
        {
            InboxId = inbox.InboxId, SessionId = session.SessionId,
            CallSid = Clamp(sid, 64), Direction = "outbound",
            FromNumber = Clamp(options.PhoneNumber, 40), ToNumber = to,
            Status = "ringing", AgentUserId = agent is null ? null : Clamp(agent, 60),
            StartedAt = DateTime.UtcNow,
        }, ct);
        await NoteAsync(inbox, call.SessionId, $"call:{sid}:out",
            $"Outbound call to {to} by {agent ?? "an agent"}", ct);

        // The status URL makes the dialled leg report back to StatusAsync, where its ParentCallSid
        // links it to this record.
        return TwilioVoice.DialOut(options.PhoneNumber, to, Url(baseUrl, inbox.InboxId, "status"));
    }

    /// <summary>The agent picked up the click-to-call ring on their own phone: only now
    /// are they bridged to the number they asked for.</summary>
    public async Task<string> ConnectBridgeAsync(Inbox inbox, InboxSettings settings, IFormCollection f,
        string to, string baseUrl, CancellationToken ct)
    {
        // The target comes from the "to" query that ClickToCallAsync put on the connect URL.
        var target = TwilioVoice.NormalizeE164(to);
        if (target is null || F(f, "CallSid") is not { } sid) return TwilioVoice.Hangup();

        // The recorded call must exist, be outbound and point to exactly this number; otherwise
        // the caller is told the call was not placed here.
        var call = await _calls.GetBySidAsync(sid, ct);

        // Never bridge to a number SelriTo didn't start this call to.
        if (call is not { Direction: "outbound" } || call.ToNumber != target)
            return TwilioVoice.SayAndHangup("This call was not placed by SelriTo.");

        var options = VoiceOptions.From(settings);
        await NoteAsync(inbox, call.SessionId, $"call:{sid}:bridged",
            $"{call.AgentUserId} picked up; calling {target}", ct);

        return TwilioVoice.DialOut(options.PhoneNumber, target, Url(baseUrl, inbox.InboxId, "status"));
    }

    /// <summary>The other way round: ring the agent's own phone first, and only when
    /// they pick up are they connected to the customer. Returns no call SID and an
    /// error the API can show if the call cannot be placed.</summary>
    public async Task<ClickToCallResult> ClickToCallAsync(Inbox inbox, InboxSettings settings, string agent,
        string to, string agentPhone, string baseUrl, CancellationToken ct)
    {
        var options = VoiceOptions.From(settings);
        // Both checks run before any conversation is opened or request sent, so a refused request
        // leaves nothing behind.
        if (TwilioVoice.NormalizeE164(options.PhoneNumber) is null)
            return new(null, null, "the voice inbox has no valid phone number");
        if (!options.IsDialAllowed(to))
            return new(null, null, "that number is outside the destinations this inbox may call (Outbound destinations on the Inboxes page)");

        var session = await _service.EnsureThreadAsync(inbox, Party(to), ct);
        var ctx = _service.Context();
        // Twilio first rings the agent's own phone; when it is answered, Twilio fetches the
        // connect URL, which ConnectBridgeAsync answers by dialling the customer.
        using var request = TwilioVoice.BuildBridgeCall(ctx.Endpoints, settings, agentPhone,
            options.PhoneNumber,
            Url(baseUrl, inbox.InboxId, "connect", $"to={Uri.EscapeDataString(to)}"),
            Url(baseUrl, inbox.InboxId, "status"));

        var sent = await ChannelHttp.SendAndReadAsync(ctx.Http, request, TwilioChannel.ReadSid, ct);
        // On failure the conversation already exists, so its id is returned with the error; no
        // VoiceCall is recorded.
        if (!sent.Ok || sent.ExternalMessageId is null)
            return new(null, session.SessionId, "Twilio refused the call: " + (sent.Error ?? "no call SID returned"));

        // The SID returned by Twilio is the key every later webhook for this bridge call is
        // matched on.
        var call = await _calls.AddOrGetAsync(new VoiceCall
        {
            InboxId = inbox.InboxId, SessionId = session.SessionId,
            CallSid = Clamp(sent.ExternalMessageId, 64), Direction = "outbound",
            FromNumber = options.PhoneNumber, ToNumber = to,
            Status = "ringing", AgentUserId = Clamp(agent, 60), StartedAt = DateTime.UtcNow,
        }, ct);
        await NoteAsync(inbox, call.SessionId, $"call:{call.CallSid}:out",
            $"Outbound call to {to} by {agent} (ringing {agentPhone} first)", ct);

        return new(call.CallSid, call.SessionId, null);
    }

    /// <summary>An agent answered a ringing inbound call: record who took it and give
    /// them the conversation if nobody has it yet. Returns null for a call that is
    /// unknown, not inbound or no longer ringing.</summary>
    public async Task<VoiceCall?> AcceptedAsync(string callSid, string agent, CancellationToken ct)
    {
        var call = await _calls.GetBySidAsync(callSid, ct);
        // Rejects unknown calls, outbound calls and calls no longer ringing, e.g. one already
        // missed or answered.
        if (call is not { Direction: "inbound", Status: "ringing" }) return null;

        var updated = await _calls.PatchAsync(callSid, c =>
        {
            // ??= keeps the first agent and answer time, so a second accept cannot overwrite them.
            c.AgentUserId ??= Clamp(agent, 60);
            c.AnsweredAt ??= DateTime.UtcNow;
        }, ct);

        if (call.SessionId is { } sessionId)
        {
            // The conversation is assigned only when nobody has it; the lambda returns false to
            // leave an assigned session as it is. The agent name is cut to 50 characters here but
            // to 60 on the call.
            await _sessions.PatchAsync(sessionId, s =>
            {
                if (!string.IsNullOrEmpty(s.AgentUserId)) return false;
                s.AgentUserId = Clamp(agent, 50);
                return true;
            }, ct);
        }

        // Returns the call as patched, which names whoever first accepted it.
        return updated;
    }
}
