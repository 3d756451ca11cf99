/*
 * Turns stored support messages into the ordered, speaker-tagged lines the copilot reads, sorting
 * by time and dropping blank messages; SpeakerOf decides each line's speaker, and Hash
 * fingerprints a text as lowercase hex SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using SelriTo.Core.AI;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Services.Ai;

/// <summary>Stored transcript → copilot input. Messages without text are not turns.</summary>
public static class CopilotTranscripts
{
    public static List<TranscriptLine> FromMessages(IEnumerable<SupportMessage> messages, SupportSession session)
    {
        var lines = new List<TranscriptLine>();
        // MessageId breaks ties between messages with the same MsgTime, so the order is the same
        // on every call.
        foreach (var m in messages.OrderBy(m => m.MsgTime).ThenBy(m => m.MessageId))
        {
            var text = m.Text;
            if (string.IsNullOrWhiteSpace(text)) continue;
            lines.Add(new TranscriptLine(SpeakerOf(m, session), text));
        }
        return lines;
    }

    /// <summary>Customer by identity, bot by type, the rest are agents.</summary>
    public static TranscriptSpeaker SpeakerOf(SupportMessage m, SupportSession session)
    {
        // The customer check runs first, so a customer message is never labelled Ai even if its
        // type is BOT.
        if (!string.IsNullOrEmpty(m.SenderId) &&
            string.Equals(m.SenderId, session.CustomerId, StringComparison.OrdinalIgnoreCase))
            return TranscriptSpeaker.Customer;
        if (m.MsgType == "BOT" || string.Equals(m.SenderId, "bot", StringComparison.OrdinalIgnoreCase))
            return TranscriptSpeaker.Ai;
        return TranscriptSpeaker.Agent;
    }

    /// <summary>
    /// Text is trimmed first and null counts as empty, so "hi " and "hi" give the same hash.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes((text ?? "").Trim()))).ToLowerInvariant();
}
