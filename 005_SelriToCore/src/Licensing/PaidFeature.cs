namespace SelriTo.Core.Licensing;

/// <summary>
/// The paid features the code asks the <see cref="IFeatureGate"/> about. Several names stand for
/// one advertised feature (e.g. <see cref="AgentCapacity"/> and <see cref="PerAgentCapacity"/>);
/// <see cref="PlanFeatures.Get"/> maps each to its catalogue entry and tier.
/// </summary>
public enum PaidFeature
{
    // AI assistant: chatbot, copilot, knowledge base, AI reports.
    AiAssistant,
    AiChatbot,
    AiCopilot,
    AiKnowledgeBase,
    AiResponses,
    AiSuggest,
    Bot,
    BotFlows,
    BotResolutionReport,
    Chatbot,
    CopilotAssistant,
    KnowledgeBase,
    /// <summary>Used for the AI admin tools (FAQ generation, content gaps, bot audience).</summary>
    AuditExport,

    // AI actions: tools the bot or copilot may run.
    AiActions,
    AiAutomation,
    AiCopilotActions,
    ChatbotActions,
    KnowledgeActions,
    Webhooks,

    // Automation.
    Automation,
    AutomationRules,
    IntelligentAssignment,

    // Per-agent capacity.
    ActiveLimits,
    AgentCapacity,
    AgentOverrides,
    PerAgentCapacity,

    // SLAs and advanced reporting.
    AdvancedAutomation,
    ConversationSlasPro,
    ReportingAdvanced,

    // Channels, campaigns, voice.
    Channels,
    MultipleChannels,
    BulkMessaging,
    Campaigns,
    VoiceChannels,

    // Widget.
    MultiBrandWidget,
    MultiSite,
    WhiteLabel,

    // Conversations.
    ConversationAttributes,
    CustomerAttributes,
    CsatReviewCapture,

    // Integrations and bots.
    AgentBots,
    CommerceTriggers,
    Linear,
    ShopifyIntegration,
    SlackIntegration,

    // Security and access.
    AdvancedSecurity,
    RbacCustomRoles,
    RoleManagement,
    Sso,
    SsoOidc,
}
