/*
 * Holds the fixed catalogue of advertised paid features and the lookups over it. Get folds the
 * many PaidFeature names into one of the 22 catalogue entries, RequiredTier reads that entry's
 * tier, and FeatureGate compares it with the licence's tier. RefusalMessage and RefusalCode build
 * the display text and the machine code from the same entry, so a feature's label, tier and code
 * stay in step. Premium and Enterprise are the only tiers the entries require, so a Freelancer
 * licence enables no catalogue entry through FeatureGate.IsEnabled.
 */
namespace SelriTo.Core.Licensing;

/// <summary>The catalogue of paid features, the tier each needs, and the wording of a refusal.</summary>
public static class PlanFeatures
{
    /// <summary>
    /// These fields must stay above All, because static initializers run in textual order and an
    /// All placed first would capture nulls. AiAssistant through KnowledgeBase, plus AuditExport,
    /// all resolve to this entry in Get, so gating any of those 13 names checks Premium.
    /// </summary>
    private static readonly PlanFeature AiAssistant = new("ai_assistant", "AI assistant",
        "The website chatbot, the agents' copilot (compose, summarize, translate, suggest), the knowledge base it answers from and its reports.",
        PlanTier.Premium);
    /// <summary>
    /// AiActions, AiAutomation, AiCopilotActions, ChatbotActions, KnowledgeActions and Webhooks
    /// resolve here.
    /// </summary>
    private static readonly PlanFeature AiActions = new("ai_actions", "AI actions",
        "Tools the chatbot and bot flows may call (webhooks, order look-ups), with visitor or agent approval.",
        PlanTier.Premium);
    /// <summary>
    /// Only PaidFeature.AutomationRules resolves here. PaidFeature.Automation goes to Macros
    /// instead, so the two similar names are refused under different labels.
    /// </summary>
    private static readonly PlanFeature AutomationRules = new("automation_rules", "Automation rules",
        "Rules that label, assign, reply to or close conversations when something happens.",
        PlanTier.Premium);
    /// <summary>
    /// Reached from PaidFeature.Automation. Its refusal reads "Macros is part of SelriTo Premium;
    /// this installation's edition does not include it."
    /// </summary>
    private static readonly PlanFeature Macros = new("macros", "Macros",
        "Saved sequences of actions an agent runs on a conversation with one click.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from PaidFeature.IntelligentAssignment. The key stays auto_assignment even
    /// though the label says Intelligent assignment.
    /// </summary>
    private static readonly PlanFeature AutoAssignment = new("auto_assignment", "Intelligent assignment",
        "Auto-assigning incoming chats by method, team and department overrides.",
        PlanTier.Premium);
    /// <summary>
    /// ActiveLimits, AgentCapacity, AgentOverrides and PerAgentCapacity all resolve here.
    /// </summary>
    private static readonly PlanFeature AgentCapacity = new("agent_capacity", "Per-agent capacity",
        "A chat limit of its own for each agent, beside the global limit.",
        PlanTier.Premium);
    /// <summary>
    /// One of the two Enterprise entries. AdvancedAutomation, ConversationSlasPro and
    /// ReportingAdvanced resolve here, so RefusalCode for any of them gives requires_enterprise.
    /// </summary>
    private static readonly PlanFeature AdvancedSla = new("advanced_sla", "Advanced SLAs",
        "SLA policies per priority and channel, breach records and the SLA resolution report.",
        PlanTier.Enterprise);
    /// <summary>
    /// Channels and MultipleChannels resolve here.
    /// </summary>
    private static readonly PlanFeature ExtraChannels = new("extra_channels", "More channels",
        "Replying through Telegram, WhatsApp, SMS, Messenger, Instagram, LINE and API inboxes; e-mail inboxes stay free.",
        PlanTier.Premium);
    /// <summary>
    /// BulkMessaging and Campaigns resolve here, although the key says sms while the label is
    /// Campaigns.
    /// </summary>
    private static readonly PlanFeature SmsCampaigns = new("sms_campaigns", "Campaigns",
        "Bulk outbound messages to contact segments over the messaging channels.",
        PlanTier.Premium);
    /// <summary>
    /// Only VoiceChannels resolves here.
    /// </summary>
    private static readonly PlanFeature Voice = new("voice", "Voice",
        "Incoming and outbound calls through voice inboxes, in the browser.",
        PlanTier.Premium);
    /// <summary>
    /// MultiBrandWidget and MultiSite resolve here.
    /// </summary>
    private static readonly PlanFeature MultiBrand = new("multi_brand", "Multi-brand widget",
        "A look of its own for each widget site.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from WhiteLabel. The escaped quotes keep the footer text quoted inside the
    /// description.
    /// </summary>
    private static readonly PlanFeature BrandingRemoval = new("branding_removal", "Branding removal",
        "Hiding the \"Powered by SelriTo\" footer in the widget.",
        PlanTier.Premium);
    /// <summary>
    /// ConversationAttributes and CustomerAttributes resolve here.
    /// </summary>
    private static readonly PlanFeature RequiredAttributes = new("required_attributes", "Required attributes",
        "Conversation attributes that must be filled in before a conversation is resolved.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from CsatReviewCapture.
    /// </summary>
    private static readonly PlanFeature CsatReviewNotes = new("csat_review_notes", "CSAT review notes",
        "Reviewing ratings and writing review notes on them.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from PaidFeature.AgentBots.
    /// </summary>
    private static readonly PlanFeature AgentBots = new("agent_bots", "Agent bots",
        "Outside bots that take part in conversations through the bot API.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from CommerceTriggers.
    /// </summary>
    private static readonly PlanFeature EcommerceTriggers = new("ecommerce_triggers", "E-commerce triggers",
        "Offers and discount codes shown to visitors on shop events.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from PaidFeature.Linear.
    /// </summary>
    private static readonly PlanFeature LinearIntegration = new("linear_integration", "Linear",
        "Creating and linking Linear issues from conversations.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from PaidFeature.ShopifyIntegration.
    /// </summary>
    private static readonly PlanFeature ShopifyIntegration = new("shopify_integration", "Shopify",
        "The contact's Shopify orders and products beside the conversation.",
        PlanTier.Premium);
    /// <summary>
    /// Reached only from PaidFeature.SlackIntegration.
    /// </summary>
    private static readonly PlanFeature SlackIntegration = new("slack_integration", "Slack",
        "Posting conversations to Slack and replying from Slack threads.",
        PlanTier.Premium);
    /// <summary>
    /// RbacCustomRoles and RoleManagement resolve here.
    /// </summary>
    private static readonly PlanFeature CustomRoles = new("custom_roles", "Custom roles",
        "Roles with their own permissions, given to agents.",
        PlanTier.Premium);
    /// <summary>
    /// Sso and SsoOidc resolve here, and the key is the short sso.
    /// </summary>
    private static readonly PlanFeature SingleSignOn = new("sso", "Single sign-on",
        "Signing in through an OpenID Connect or SAML identity provider.",
        PlanTier.Premium);
    /// <summary>
    /// The other Enterprise entry, reached only from AdvancedSecurity. For example,
    /// RefusalCode(PaidFeature.AdvancedSecurity) takes the name Enterprise from TierName and lowers
    /// it, giving requires_enterprise.
    /// </summary>
    private static readonly PlanFeature IpAllowlist = new("ip_allowlist", "IP allow-list",
        "Limiting agent and administrator sign-in to listed addresses.",
        PlanTier.Enterprise);

    /// <summary>Every advertised paid feature, in the order the plan page lists them.</summary>
    public static IReadOnlyList<PlanFeature> All { get; } =
    [
        AiAssistant, AiActions, AutomationRules, Macros, AutoAssignment, AgentCapacity, AdvancedSla,
        ExtraChannels, SmsCampaigns, Voice, MultiBrand, BrandingRemoval, RequiredAttributes,
        CsatReviewNotes, AgentBots, EcommerceTriggers, LinearIntegration, ShopifyIntegration,
        SlackIntegration, CustomRoles, SingleSignOn, IpAllowlist,
    ];

    /// <summary>The catalogue entry a gated feature belongs to.</summary>
    public static PlanFeature Get(PaidFeature feature) => feature switch
    {
        PaidFeature.AiAssistant or PaidFeature.AiChatbot or PaidFeature.AiCopilot or PaidFeature.AiKnowledgeBase
            or PaidFeature.AiResponses or PaidFeature.AiSuggest or PaidFeature.Bot or PaidFeature.BotFlows
            or PaidFeature.BotResolutionReport or PaidFeature.Chatbot or PaidFeature.CopilotAssistant
            or PaidFeature.KnowledgeBase or PaidFeature.AuditExport => AiAssistant,
        PaidFeature.AiActions or PaidFeature.AiAutomation or PaidFeature.AiCopilotActions
            or PaidFeature.ChatbotActions or PaidFeature.KnowledgeActions or PaidFeature.Webhooks => AiActions,
        PaidFeature.Automation => Macros,
        PaidFeature.AutomationRules => AutomationRules,
        PaidFeature.IntelligentAssignment => AutoAssignment,
        PaidFeature.ActiveLimits or PaidFeature.AgentCapacity or PaidFeature.AgentOverrides
            or PaidFeature.PerAgentCapacity => AgentCapacity,
        PaidFeature.AdvancedAutomation or PaidFeature.ConversationSlasPro or PaidFeature.ReportingAdvanced => AdvancedSla,
        PaidFeature.Channels or PaidFeature.MultipleChannels => ExtraChannels,
        PaidFeature.BulkMessaging or PaidFeature.Campaigns => SmsCampaigns,
        PaidFeature.VoiceChannels => Voice,
        PaidFeature.MultiBrandWidget or PaidFeature.MultiSite => MultiBrand,
        PaidFeature.WhiteLabel => BrandingRemoval,
        PaidFeature.ConversationAttributes or PaidFeature.CustomerAttributes => RequiredAttributes,
        PaidFeature.CsatReviewCapture => CsatReviewNotes,
        PaidFeature.AgentBots => AgentBots,
        PaidFeature.CommerceTriggers => EcommerceTriggers,
        PaidFeature.Linear => LinearIntegration,
        PaidFeature.ShopifyIntegration => ShopifyIntegration,
        PaidFeature.SlackIntegration => SlackIntegration,
        PaidFeature.RbacCustomRoles or PaidFeature.RoleManagement => CustomRoles,
        PaidFeature.Sso or PaidFeature.SsoOidc => SingleSignOn,
        PaidFeature.AdvancedSecurity => IpAllowlist,
        _ => throw new ArgumentOutOfRangeException(nameof(feature), feature, "Unknown paid feature."),
    };

    /// <summary>The lowest tier that includes the feature.</summary>
    public static PlanTier RequiredTier(PaidFeature feature) => Get(feature).Tier;

    /// <summary>The display name of a tier; the free tier is the Community edition.</summary>
    public static string TierName(PlanTier tier) => tier switch
    {
        PlanTier.Free => "Community",
        PlanTier.Freelancer => "Freelancer",
        PlanTier.Premium => "Premium",
        PlanTier.Enterprise => "Enterprise",
        _ => tier.ToString(),
    };

    /// <summary>The sentence shown when a feature is refused on this edition.</summary>
    public static string RefusalMessage(PaidFeature feature)
    {
        // Get throws ArgumentOutOfRangeException for any enum value outside the named members,
        // such as a cast integer, so no message is built for one.
        var entry = Get(feature);
        // Example: PaidFeature.SsoOidc maps to Single sign-on at Premium, giving "Single sign-on
        // is part of SelriTo Premium; this installation's edition does not include it."
        return $"{entry.Label} is part of SelriTo {TierName(entry.Tier)}; this installation's edition does not include it.";
    }

    /// <summary>The machine-readable code of a refusal, e.g. <c>requires_premium</c>.</summary>
    public static string RefusalCode(PaidFeature feature) =>
        "requires_" + TierName(RequiredTier(feature)).ToLowerInvariant();
}
