namespace SelriTo.Core.AI;

/// <summary>A chat-completion provider (Ollama, OpenAI, Anthropic…) behind one request shape.</summary>
public interface IChatbotService
{
    /// <summary>Display name of the provider, also the provider column of AI usage rows.</summary>
    string ProviderName { get; }

    /// <summary>True when the provider understands <see cref="ChatbotRequest.Tools"/> and returns tool calls.</summary>
    bool SupportsToolCalling { get; }

    Task<ChatbotResponse> SendMessageAsync(ChatbotRequest request, CancellationToken ct = default);

    /// <summary>Cheap reachability probe; never throws for a network failure.</summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);
}

/// <summary>Who wrote a message in a provider conversation.</summary>
public enum ChatbotRole
{
    System,
    User,
    Assistant,
    /// <summary>The result of a tool the assistant called; answers <see cref="ChatbotMessage.ToolCallId"/>.</summary>
    ToolResult,
}

/// <summary>One message of a provider conversation.</summary>
public sealed class ChatbotMessage
{
    public ChatbotRole Role { get; set; }
    public string Content { get; set; } = "";
    /// <summary>Tools an assistant message asked for (assistant messages only).</summary>
    public List<ChatbotToolCall>? ToolCalls { get; set; }
    /// <summary>The call a <see cref="ChatbotRole.ToolResult"/> message answers.</summary>
    public string? ToolCallId { get; set; }
    public string? ToolName { get; set; }
    /// <summary>A tool result that reports a failure.</summary>
    public bool IsError { get; set; }
}

/// <summary>A tool (action) offered to the model. <see cref="ParametersSchema"/> is a JSON Schema object.</summary>
public sealed class ChatbotTool
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ParametersSchema { get; set; } = """{"type":"object","properties":{}}""";
}

/// <summary>A tool call the model asked for; <see cref="ArgumentsJson"/> is the raw JSON object it sent.</summary>
public sealed class ChatbotToolCall
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ArgumentsJson { get; set; } = "{}";
}

/// <summary>One provider call: system prompt, history and sampling options.</summary>
public sealed class ChatbotRequest
{
    public string? SystemPrompt { get; set; }
    public List<ChatbotMessage> Messages { get; set; } = [];
    /// <summary>Null means the provider's configured/default model.</summary>
    public string? Model { get; set; }
    public float? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    /// <summary>Tools the model may call; null or empty offers none.</summary>
    public List<ChatbotTool>? Tools { get; set; }
    /// <summary>Tools stay declared (so tool messages in the history are valid) but the model must not call any.</summary>
    public bool ToolChoiceNone { get; set; }
    /// <summary>The feature the call is attributed to in AI usage (see <see cref="AiFeatures"/>).</summary>
    public string? Feature { get; set; }
}

/// <summary>What the provider answered.</summary>
public sealed class ChatbotResponse
{
    public string Content { get; set; } = "";
    public string? Model { get; set; }
    public int TokensUsed { get; set; }
    /// <summary>The model itself asked to hand the conversation to a human.</summary>
    public bool ShouldHandoff { get; set; }
    public string? HandoffReason { get; set; }
    /// <summary>Tools the model wants run before it answers; empty for a plain reply.</summary>
    public List<ChatbotToolCall> ToolCalls { get; set; } = [];
}

/// <summary>
/// Chatbot settings (configuration section "Chatbot", overridable by the Chatbot.* setting rows).
/// </summary>
public sealed class ChatbotConfig
{
    public const string DefaultSystemPrompt = "You are a helpful customer support assistant for our company. "
        + "Be concise and friendly. If you cannot answer a question, say so and offer to connect the customer with a human agent.";

    public bool Enabled { get; set; }
    /// <summary>ollama, openai or anthropic.</summary>
    public string Provider { get; set; } = "ollama";
    /// <summary>Null or blank means the provider's default model.</summary>
    public string? Model { get; set; }
    public string? ApiKey { get; set; }
    /// <summary>Base URL of the provider; blank means the provider's public default.</summary>
    public string? ApiEndpoint { get; set; }
    /// <summary>Embedding model; blank = provider default, "none"/"off" = no embeddings.</summary>
    public string? EmbeddingModel { get; set; }
    public string SystemPrompt { get; set; } = DefaultSystemPrompt;
    public float Temperature { get; set; } = 0.7f;
    public int MaxTokens { get; set; } = 2048;

    /// <summary>Offer the configured actions to a provider that supports tool calling.</summary>
    public bool ToolCalling { get; set; } = true;
    /// <summary>Tool calls one bot conversation may make; 0 or less means 5.</summary>
    public int MaxToolCallsPerConversation { get; set; } = 5;

    /// <summary>Phrases (case-insensitive substrings) with which a visitor asks for a human.</summary>
    public List<string> HandoffKeywords { get; set; } = ["human", "agent", "representative", "speak to someone", "real person"];
    /// <summary>Phrases that show frustration; they also hand the visitor over.</summary>
    public List<string> FrustrationSignals { get; set; } = ["this is useless", "not helpful", "you're not helping", "waste of time", "frustrated"];

    /// <summary>The bot also answers on the public chat widget.</summary>
    public bool WidgetEnabled { get; set; }
    /// <summary>Bot replies per widget visitor; 0 or less means the widget default.</summary>
    public int WidgetMaxTurnsPerVisitor { get; set; }
    public string? WidgetGreeting { get; set; }
}
