namespace SelriTo.Core.AI;

/// <summary>The actions (tools) the bot may call, and their execution.</summary>
public interface IAiToolProvider
{
    /// <summary>The tools to offer the model now; empty when actions are off.</summary>
    Task<IReadOnlyList<ChatbotTool>> GetToolsAsync(CancellationToken ct = default);

    Task<AiToolResult> ExecuteAsync(ChatbotToolCall call, AiToolContext context, CancellationToken ct = default);
}

/// <summary>Who a tool call runs for: the conversation key (visitor id), the feature and the visitor's name.</summary>
public sealed record AiToolContext(string ConversationKey, string Feature, string? VisitorName);

/// <summary>
/// The outcome of one tool call. <see cref="Content"/> goes back to the model. A run parked for
/// approval carries <see cref="PendingRunId"/> and <see cref="PendingMode"/> ("agent" or "visitor");
/// <see cref="AgentNote"/> is what the agents see about the call.
/// </summary>
public sealed record AiToolResult(string Content, bool IsError, int? PendingRunId = null,
    string? PendingMode = null, string? AgentNote = null);

/// <summary>An action waiting for a decision: the run to approve and who decides ("agent" or "visitor").</summary>
public sealed record PendingActionInfo(int RunId, string Mode);

/// <summary>What <see cref="ChatbotToolLoop.RunAsync"/> ended with.</summary>
public sealed record ChatbotToolLoopResult(ChatbotResponse Response, int ToolCallsMade, IReadOnlyList<AiToolResult> Results);

/// <summary>
/// Runs the request/tool-call/tool-result cycle: the model may call the offered tools for a few
/// rounds within a call budget; the last provider call forbids tools so the turn ends in text.
/// </summary>
public static class ChatbotToolLoop
{
    public static async Task<ChatbotToolLoopResult> RunAsync(IChatbotService chatbot, ChatbotRequest request,
        IReadOnlyList<ChatbotTool> tools, IAiToolProvider provider, AiToolContext context,
        int budget, int maxRounds, CancellationToken ct)
    {
        var offered = tools.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);
        var results = new List<AiToolResult>();
        var made = 0;
        var pending = false;
        request.Tools = [.. tools];
        request.Messages ??= [];

        for (var round = 0; ; round++)
        {
            // Once the budget or the rounds are used up, or an action waits on a human, the model
            // only gets to turn what it has into a reply.
            var allowTools = made < budget && round < maxRounds && !pending;
            request.ToolChoiceNone = !allowTools;
            var response = await chatbot.SendMessageAsync(request, ct);
            if (!allowTools || response.ToolCalls is not { Count: > 0 })
            {
                response.ToolCalls = [];
                return new ChatbotToolLoopResult(response, made, results);
            }

            request.Messages.Add(new ChatbotMessage
            {
                Role = ChatbotRole.Assistant,
                Content = response.Content ?? "",
                ToolCalls = [.. response.ToolCalls],
            });

            // Every call gets a result message: providers reject a tool call left unanswered.
            foreach (var call in response.ToolCalls)
            {
                AiToolResult result;
                if (!offered.Contains(call.Name))
                    result = new AiToolResult($"There is no tool named \"{call.Name}\".", true);
                else if (made >= budget)
                    result = new AiToolResult("Not run: the action limit for this conversation is reached.", true);
                else if (pending)
                    result = new AiToolResult("Not run: an earlier action in this reply is waiting for a decision.", true);
                else
                {
                    made++;
                    result = await ExecuteAsync(provider, call, context, ct);
                    results.Add(result);
                    if (result.PendingRunId is not null) pending = true;
                }

                request.Messages.Add(new ChatbotMessage
                {
                    Role = ChatbotRole.ToolResult,
                    ToolCallId = call.Id,
                    ToolName = call.Name,
                    Content = result.Content,
                    IsError = result.IsError,
                });
            }
        }
    }

    private static async Task<AiToolResult> ExecuteAsync(IAiToolProvider provider, ChatbotToolCall call,
        AiToolContext context, CancellationToken ct)
    {
        try
        {
            return await provider.ExecuteAsync(call, context, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new AiToolResult("The action failed and was not done.", true,
                AgentNote: $"AI action {call.Name} failed: {ex.GetType().Name}.");
        }
    }
}
