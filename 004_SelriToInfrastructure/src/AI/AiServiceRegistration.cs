using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.AI;
using SelriTo.Core.Interfaces;

namespace SelriTo.Infrastructure.AI;

/// <summary>Registers the AI services of this layer.</summary>
public static class AiServiceRegistration
{
    public const string ChatHttpClient = "ai-chat";
    public const string EmbeddingsHttpClient = "ai-embeddings";

    /// <summary>
    /// ChatbotConfig (the "Chatbot" section; the Chatbot.* setting rows are applied at start by
    /// <see cref="ChatbotSettings.LoadAsync"/>), AiUsageRecorder, the knowledge base (singleton and
    /// hosted), the reply suggestions and summaries. Only when Chatbot:Enabled is true are the
    /// provider (IChatbotService, chosen per call by Chatbot.Provider), the embeddings (per provider
    /// at start; Anthropic has none; Chatbot:EmbeddingModel none/off turns them off), the widget
    /// assistant (ChatbotFlowService) and the copilot registered: without them every AI endpoint
    /// answers "not configured".
    /// </summary>
    public static IServiceCollection AddSelriToAi(this IServiceCollection services, IConfiguration configuration)
    {
        var config = ChatbotSettings.FromConfiguration(configuration);
        services.AddSingleton(config);
        services.AddSingleton(sp => new AiUsageRecorder(async (deltas, ct) =>
        {
            using var scope = sp.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAiCopilotRepository>().AddUsageAsync(deltas, ct);
        }));
        services.AddHttpClient(ChatHttpClient);
        services.AddHttpClient(EmbeddingsHttpClient);

        if (config.Enabled)
        {
            services.AddSingleton(sp => new OllamaChatbotService(Client(sp, ChatHttpClient), config, sp.GetService<AiUsageRecorder>()));
            services.AddSingleton(sp => new OpenAIChatbotService(Client(sp, ChatHttpClient), config, sp.GetService<AiUsageRecorder>()));
            services.AddSingleton(sp => new AnthropicChatbotService(Client(sp, ChatHttpClient), config, sp.GetService<AiUsageRecorder>()));
            services.AddSingleton<IChatbotService, ConfiguredChatbotService>();

            var provider = (config.Provider ?? "").Trim().ToLowerInvariant();
            if (provider == "openai" && EmbeddingModels.Resolve(config.EmbeddingModel, OpenAIEmbeddingService.DefaultModel) != null)
                services.AddSingleton<IEmbeddingService>(sp =>
                    new OpenAIEmbeddingService(Client(sp, EmbeddingsHttpClient), config, sp.GetService<AiUsageRecorder>()));
            else if (provider == "ollama" && EmbeddingModels.Resolve(config.EmbeddingModel, OllamaEmbeddingService.DefaultModel) != null)
                services.AddSingleton<IEmbeddingService>(sp =>
                    new OllamaEmbeddingService(Client(sp, EmbeddingsHttpClient), config, sp.GetService<AiUsageRecorder>()));

            services.AddSingleton<ChatbotFlowService>();
            services.AddSingleton<CopilotService>();
        }

        services.AddSingleton<KnowledgeBaseService>();
        services.AddHostedService(sp => sp.GetRequiredService<KnowledgeBaseService>());
        services.AddSingleton<SessionSummaryService>();
        services.AddSingleton<SuggestedReplyService>();
        return services;
    }

    private static HttpClient Client(IServiceProvider sp, string name)
        => sp.GetRequiredService<IHttpClientFactory>().CreateClient(name);
}
