/*
 * Defines three choices: keep chatting, hand off to an agent, or end.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelriTo.Core.AI;

namespace SelriTo.Infrastructure.AI;

public enum ChatbotAction
{
    Continue,
    HandoffToAgent,
    EndConversation
}
