using System.Security;
using System.Text;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Voice;

/// <summary>
/// Twilio Voice: the webhook paths of a voice inbox, the TwiML documents answered to Twilio, and
/// the REST call that rings an agent's own phone for click-to-call.
/// </summary>
public static class TwilioVoice
{
    /// <summary>The prefix of a voice inbox's Twilio action URLs.</summary>
    public static string BasePath(int inboxId) => $"/api/v1/voice/{inboxId}";

    /// <summary>The "A call comes in" webhook of a voice inbox.</summary>
    public static string IncomingPath(int inboxId) => BasePath(inboxId) + "/incoming";

    /// <summary>A phone number as E.164 ("+" and 8 to 15 digits), or null when it is not one.</summary>
    public static string? NormalizeE164(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        if (trimmed.StartsWith("client:", StringComparison.Ordinal)) return null;
        if (trimmed.Any(c => char.IsLetter(c))) return null;
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        if (trimmed.StartsWith("00", StringComparison.Ordinal) && !trimmed.StartsWith('+')) digits = digits[2..];
        return digits.Length is >= 8 and <= 15 ? "+" + digits : null;
    }

    /// <summary>The softphone identity of an agent login (Twilio allows letters, digits and "_-.@").</summary>
    public static string ClientIdentity(string agent) =>
        new(agent.Select(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '@' ? c : '_').Take(121).ToArray());

    /// <summary>Whether a Dial ended in a conversation.</summary>
    public static bool WasAnswered(string? dialCallStatus) => dialCallStatus is "completed" or "answered";

    /// <summary>Whether a call status is a final one.</summary>
    public static bool IsFinal(string? status) => status is "completed" or "busy" or "failed" or "no-answer" or "canceled";

    public static string Hangup() => Doc("<Hangup/>");

    public static string SayAndHangup(string text) => Doc($"<Say>{X(text)}</Say><Hangup/>");

    /// <summary>Rings the softphones and/or a number; Twilio posts the outcome to the action URL.</summary>
    public static string Ring(VoiceOptions options, IReadOnlyList<string> clients, string? forwardTo,
        string actionUrl, string callSid, int? sessionId)
    {
        var dial = new StringBuilder($"<Dial timeout=\"{options.RingSeconds}\" action=\"{X(actionUrl)}\" method=\"POST\" answerOnBridge=\"true\">");
        foreach (var client in clients)
            dial.Append($"<Client><Identity>{X(client)}</Identity><Parameter name=\"callSid\" value=\"{X(callSid)}\"/>")
                .Append(sessionId is { } id ? $"<Parameter name=\"sessionId\" value=\"{id}\"/>" : "").Append("</Client>");
        if (forwardTo is not null) dial.Append($"<Number>{X(forwardTo)}</Number>");
        return Doc(dial.Append("</Dial>").ToString());
    }

    /// <summary>The voicemail greeting and recording, or an apology when voicemail is off.</summary>
    public static string Voicemail(VoiceOptions options, string recordDoneUrl, string recordingUrl, string transcriptionUrl)
    {
        if (!options.Voicemail)
            return SayAndHangup("Sorry, nobody can take your call right now. Please try again later.");
        var greeting = options.Greeting ?? "Sorry, nobody can take your call right now. Please leave a message after the tone.";
        var transcribe = options.Transcribe ? $" transcribe=\"true\" transcribeCallback=\"{X(transcriptionUrl)}\"" : "";
        return Doc($"<Say>{X(greeting)}</Say><Record action=\"{X(recordDoneUrl)}\" method=\"POST\" maxLength=\"120\" playBeep=\"true\" " +
            $"recordingStatusCallback=\"{X(recordingUrl)}\" recordingStatusCallbackMethod=\"POST\"{transcribe}/>");
    }

    /// <summary>Dials a number from the inbox's number; the dialled leg reports its status.</summary>
    public static string DialOut(string callerId, string to, string statusUrl) =>
        Doc($"<Dial callerId=\"{X(callerId)}\" answerOnBridge=\"true\"><Number statusCallback=\"{X(statusUrl)}\" " +
            $"statusCallbackMethod=\"POST\" statusCallbackEvent=\"answered completed\">{X(to)}</Number></Dial>");

    /// <summary>Click-to-call: Twilio rings the agent's phone and, once answered, fetches the connect URL.</summary>
    public static HttpRequestMessage BuildBridgeCall(ChannelEndpoints ep, InboxSettings settings, string agentPhone,
        string fromNumber, string connectUrl, string statusUrl)
    {
        var sid = settings.Get("accountSid") ?? "";
        var request = new HttpRequestMessage(HttpMethod.Post,
            $"{ep.TwilioApiBase}/2010-04-01/Accounts/{Uri.EscapeDataString(sid)}/Calls.json")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["To"] = NormalizeE164(agentPhone) ?? agentPhone,
                ["From"] = fromNumber,
                ["Url"] = connectUrl,
                ["Method"] = "POST",
                ["StatusCallback"] = statusUrl,
                ["StatusCallbackMethod"] = "POST",
            }),
        };
        request.Headers.Authorization = ChannelHttp.Basic(sid, settings.Get("authToken") ?? "");
        return request;
    }

    private static string Doc(string body) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Response>" + body + "</Response>";

    private static string X(string value) => SecurityElement.Escape(value) ?? "";
}
