namespace SelriTo.Web.Voice;

/// <summary>
/// Canonical `call_status` values — the same four the helpdesk uses
/// (ringing, answered, missed, completed) plus voicemail, busy and failed.
/// A call that goes unanswered is `missed` no matter whether a
/// voicemail followed; `voicemail` is stamped only once the caller has left one,
/// so the two never collapse into a single state estimated after the fact.
/// </summary>
public static class VoiceCallStatus
{
    public const string Ringing = "ringing";
    public const string Answered = "answered";
    /// <summary>
    /// Stamped for any unanswered call, even when a voicemail follows.
    /// </summary>
    public const string Missed = "missed";
    /// <summary>
    /// Set only after a message was actually left, never inferred from a missed call.
    /// </summary>
    public const string Voicemail = "voicemail";
    public const string Completed = "completed";
    public const string Busy = "busy";
    public const string Failed = "failed";
}
