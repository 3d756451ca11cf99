/*
 * Holds a chat request's message list; each message's role defaults to "user" and its content to
 * empty.
 */
using System.Collections.Generic;

namespace SelriTo.Web.Controllers;

public class ChatRequest
{
    public List<ChatMessageDto> Messages { get; set; } = new();
}

public class ChatMessageDto
{
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
}
