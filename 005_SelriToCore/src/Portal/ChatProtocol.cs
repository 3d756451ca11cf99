using System.Text;
using System.Xml;

namespace SelriTo.Core.Portal;

/// <summary>Who is calling a place: an agent (signed in) or an anonymous visitor.</summary>
public sealed class ChatIdentity
{
    public string UniqueId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsAnonymous { get; set; }
    public string? IPAddress { get; set; }
}

/// <summary>The client's handle on its connection, sent with every legacy call and returned updated.</summary>
public sealed class ChatCookie
{
    public string? ConnectionId { get; set; }
    /// <summary>The secret that proves the caller owns <see cref="ConnectionId"/>.</summary>
    public Guid ConnectionKey { get; set; }
    public string? GuestName { get; set; }
    public string? Password { get; set; }
    public int ResponseId { get; set; }
    /// <summary>The last message sequence the client received; older queued messages are dropped.</summary>
    public long? AckSeq { get; set; }
    /// <summary>The highest sequence carried by a reply.</summary>
    public long Seq { get; set; }
}

/// <summary>How a connection's queued messages reach the client.</summary>
public enum TransportType
{
    /// <summary>Polled by the legacy ChatAjax transport (SYNCDATA returns the queue).</summary>
    Ajax,
    /// <summary>Pushed over the SignalR hub.</summary>
    SignalR
}

/// <summary>The wire form of portal messages: fields joined by U+0001, the command first.</summary>
public static class ChatUtility
{
    public const char Separator = '\u0001';

    /// <summary>
    /// Joins a command, an optional key (the item the message is about) and its fields into one
    /// message; separators inside a field become spaces and null fields are empty.
    /// </summary>
    public static string JoinMessage(string command, string? key = null, params string?[] fields)
    {
        var sb = new StringBuilder(Clean(command)).Append(Separator).Append(Clean(key));
        foreach (var f in fields ?? [])
            sb.Append(Separator).Append(Clean(f));
        return sb.ToString();
    }

    /// <summary>Splits a message into its fields: [0] the command, [1] the key, then the fields.</summary>
    public static string[] SplitMessage(string? message) =>
        string.IsNullOrEmpty(message) ? [] : message.Split(Separator);

    private static string Clean(string? value) =>
        string.IsNullOrEmpty(value) ? "" : value.Replace(Separator, ' ');
}

/// <summary>The answer to a place call: a return code, the updated cookie and messages for the caller.</summary>
public sealed class ChatResponse
{
    /// <summary>READY, OK, NOPLACE, NOCONNECTION, REJECT, LIMITED or ERROR.</summary>
    public string ReturnCode { get; set; } = "OK";
    public string? ServerMessage { get; set; }
    public ChatCookie Cookie { get; set; } = new();
    public List<string> Messages { get; } = new();

    /// <summary>
    /// The legacy XML reply. Each message is a <c>m</c> element holding its fields as <c>f</c>
    /// elements, since U+0001 cannot appear in XML; characters XML cannot carry are dropped.
    /// </summary>
    public string ToXml()
    {
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            w.WriteStartElement("response");
            w.WriteAttributeString("returncode", ReturnCode);
            if (ServerMessage != null) w.WriteAttributeString("servermessage", XmlSafe(ServerMessage));
            w.WriteStartElement("cookie");
            w.WriteAttributeString("connectionid", Cookie.ConnectionId ?? "");
            w.WriteAttributeString("connectionkey", Cookie.ConnectionKey == Guid.Empty ? "" : Cookie.ConnectionKey.ToString());
            w.WriteAttributeString("guestname", XmlSafe(Cookie.GuestName ?? ""));
            w.WriteAttributeString("responseid", Cookie.ResponseId.ToString());
            w.WriteAttributeString("seq", Cookie.Seq.ToString());
            w.WriteEndElement();
            w.WriteStartElement("messages");
            foreach (var message in Messages)
            {
                w.WriteStartElement("m");
                foreach (var field in ChatUtility.SplitMessage(message))
                    w.WriteElementString("f", XmlSafe(field));
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }
        return sb.ToString();
    }

    private static string XmlSafe(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                sb.Append(text[i]).Append(text[++i]);
            else if (XmlConvert.IsXmlChar(text[i]))
                sb.Append(text[i]);
        }
        return sb.ToString();
    }
}
