/*
 * Wires the data layer into dependency injection. One extension method registers a database
 * context, whose provider is chosen from the connection string, and a scoped repository for each
 * core interface. It also registers two singleton caches that outlive any single scope, and a
 * hosted schema-bootstrap service with its singleton state. Callers invoke it once at startup,
 * before the service provider is built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Domain;
using SelriTo.Infrastructure.Data;
using System.Collections.Generic;

namespace SelriTo.Infrastructure;

/// <summary>
/// Holds only the registration extension, so the host can add the whole infrastructure layer with
/// one call.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Adds registrations to the given collection and returns that same collection, so calls can be
    /// chained. Nothing here connects to a database. The connection string is only captured by the
    /// options lambda, so a bad or null value surfaces when a context is first resolved, not at
    /// registration.
    /// </summary>
    public static IServiceCollection AddSelriToInfrastructure(this IServiceCollection services, string connectionString)
    {
        // Options are scoped rather than the default singleton, so each request scope gets its own
        // options instance alongside its own context.
        // A PostgreSQL connection string (Host=...) selects Npgsql, which stands in for SQL Server
        // where SQL Server cannot run; any other string goes to UseSqlServer as given.
        services.AddDbContext<SelriToDbContext>(options =>
        {
            // The check is a plain, case-insensitive substring test. For example,
            // "host=db;Database=x" picks Npgsql, while a string without that key, such as one
            // using "Server=", goes to SQL Server.
            if (connectionString.Contains("Host=", StringComparison.OrdinalIgnoreCase)) options.UseNpgsql(connectionString);
            else options.UseSqlServer(connectionString);
        },
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        // Repositories are scoped to match the context's lifetime. A singleton here could not
        // safely depend on the scoped context.
        services.AddScoped<ISessionRepository, SessionRepository>();
        services.AddScoped<IMessageRepository, MessageRepository>();
        services.AddScoped<IDepartmentRepository, DepartmentRepository>();
        services.AddScoped<IFeedbackRepository, FeedbackRepository>();

        // Singleton so the in-memory cache survives across the
        // per-request DbContext lifetimes.
        services.AddSingleton<SettingsCache>(new SettingsCache());
        services.AddScoped<ISettingsRepository, SettingsRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IMissChatRepository, MissChatRepository>();
        services.AddScoped<ICannedResponseRepository, CannedResponseRepository>();
        // A single trigger-list cache instance is shared by every scope and reuses the settings
        // cache's default expiry. Changing that constant changes both caches.
        services.AddSingleton(new SnapshotCache<IReadOnlyList<ChatTrigger>>(SettingsCache.DefaultTtl));
        services.AddScoped<IChatTriggerRepository, ChatTriggerRepository>();
        services.AddScoped<IIpBlockRepository, IpBlockRepository>();
        services.AddScoped<IConversationRepository, ConversationRepository>();
        services.AddScoped<IContactRepository, ContactRepository>();
        services.AddScoped<ICompanyRepository, CompanyRepository>();
        services.AddScoped<IActivityTimelineRepository, ActivityTimelineRepository>();
        services.AddScoped<IAutomationRepository, AutomationRepository>();
        services.AddScoped<IChannelRepository, ChannelRepository>();
        services.AddScoped<IConversationViewRepository, ConversationViewRepository>();
        services.AddScoped<IAgentBotRepository, AgentBotRepository>();
        services.AddScoped<IWebFollowUpRepository, WebFollowUpRepository>();
        services.AddScoped<IHelpCenterRepository, HelpCenterRepository>();
        services.AddScoped<IAccessTokenRepository, AccessTokenRepository>();
        services.AddScoped<ICampaignRepository, CampaignRepository>();
        services.AddScoped<IVisitorEventRepository, VisitorEventRepository>();
        services.AddScoped<ICommerceTriggerRepository, CommerceTriggerRepository>();
        services.AddScoped<IImportRepository, ImportRepository>();
        services.AddScoped<IBotFlowRepository, BotFlowRepository>();
        services.AddScoped<IReportRepository, ReportRepository>();
        services.AddScoped<IPushSubscriptionRepository, PushSubscriptionRepository>();
        services.AddScoped<ISlackThreadRepository, SlackThreadRepository>();
        services.AddScoped<IVoiceCallRepository, VoiceCallRepository>();
        services.AddScoped<IPrivacyRepository, PrivacyRepository>();
        services.AddScoped<IConversationRetentionRepository, ConversationRetentionRepository>();
        services.AddScoped<IAiCopilotRepository, AiCopilotRepository>();
        services.AddScoped<ILinearIssueRepository, LinearIssueRepository>();
        services.AddScoped<ITeamRepository, TeamRepository>();
        services.AddScoped<IWidgetSiteRepository, WidgetSiteRepository>();
        services.AddScoped<IChannelCampaignRepository, ChannelCampaignRepository>();
        services.AddScoped<IChannelSurveyRepository, ChannelSurveyRepository>();
        services.AddScoped<IReportEmailRepository, ReportEmailRepository>();
        services.AddScoped<IKnowledgeRepository, KnowledgeRepository>();

        // Schema-bootstrap state + the hosted service that runs at startup.
        // Singleton so the state survives across the per-request DbContext lifetimes.
        services.AddSingleton<SchemaBootstrapState>();
        // The host starts and stops this service itself rather than resolving it per request. The
        // bootstrap state it can use is the singleton registered just above.
        services.AddHostedService<SchemaBootstrapService>();
        // Returning the collection lets startup code chain further registrations.
        return services;
    }
}
