using SelriTo.Core.Domain;

using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// Every DbSet property calls Set&lt;T&gt;() on each access, so none needs assignment. Keys, unique
/// indexes and cascade deletes are set in OnModelCreating.
/// </summary>
public class SelriToDbContext : DbContext
{
    /// <summary>
    /// The provider and connection come from the options. The generic options type lets dependency
    /// injection build this context.
    /// </summary>
    public SelriToDbContext(DbContextOptions<SelriToDbContext> options) : base(options)
    {

    }

    public DbSet<SupportSession> SupportSessions => Set<SupportSession>();
    public DbSet<SupportMessage> SupportMessages => Set<SupportMessage>();
    public DbSet<SupportDepartment> SupportDepartments => Set<SupportDepartment>();
    public DbSet<SupportAgent> SupportAgents => Set<SupportAgent>();
    public DbSet<SupportFeedback> SupportFeedbacks => Set<SupportFeedback>();
    public DbSet<SupportMissChat> SupportMissChats => Set<SupportMissChat>();
    public DbSet<SupportCustomer> SupportCustomers => Set<SupportCustomer>();
    public DbSet<LogMessage> LogMessages => Set<LogMessage>();
    public DbSet<AgentOnline> AgentOnlines => Set<AgentOnline>();
    public DbSet<Rule> Rules => Set<Rule>();
    public DbSet<Portal> Portals => Set<Portal>();
    public DbSet<Setting> Settings => Set<Setting>();

    public DbSet<SampleUser> SampleUsers => Set<SampleUser>();
    public DbSet<User> Users => Set<User>();

    /// <summary>Saved replies / bot library grouped by category.</summary>
    public DbSet<CannedResponse> CannedResponses => Set<CannedResponse>();

    /// <summary>Proactive chat triggers.</summary>
    public DbSet<ChatTrigger> ChatTriggers => Set<ChatTrigger>();

    /// <summary>IP blocklist entries.</summary>
    public DbSet<IpBlock> IpBlocks => Set<IpBlock>();

    /// <summary>Audit log of destructive admin actions.</summary>
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    /// <summary>Webhook delivery outbox (at-least-once).</summary>
    public DbSet<WebhookOutbox> WebhookOutbox => Set<WebhookOutbox>();

    /// <summary>Private per-conversation notes (X3).</summary>
    public DbSet<ConversationNote> ConversationNotes => Set<ConversationNote>();

    /// <summary>@-mention records pushed to agents live (X3).</summary>
    public DbSet<AgentMention> AgentMentions => Set<AgentMention>();

    /// <summary>M2 pre-defined conversation labels (junction).</summary>
    public DbSet<ConversationLabel> ConversationLabels => Set<ConversationLabel>();

    /// <summary>M2 contact profiles + identity.</summary>
    public DbSet<Contact> Contacts => Set<Contact>();

    /// <summary>M2 contact attribute EAV rows.</summary>
    public DbSet<ContactAttribute> ContactAttributes => Set<ContactAttribute>();

    /// <summary>M2 contact notes.</summary>
    public DbSet<ContactNote> ContactNotes => Set<ContactNote>();

    /// <summary>M2 contact segments.</summary>
    public DbSet<ContactSegment> ContactSegments => Set<ContactSegment>();

    /// <summary>M2 automation rules.</summary>
    public DbSet<AutomationRule> AutomationRules => Set<AutomationRule>();

    /// <summary>M2 automation rule execution records.</summary>
    public DbSet<AutomationRuleRun> AutomationRuleRuns => Set<AutomationRuleRun>();

    /// <summary>M2 macros (multi-action scripts).</summary>
    public DbSet<Macro> Macros => Set<Macro>();

    /// <summary>M2 conversation custom attributes (EAV).</summary>
    public DbSet<ConversationAttribute> ConversationAttributes => Set<ConversationAttribute>();

    /// <summary>M2 SLA breach records.</summary>
    public DbSet<SlaBreach> SlaBreaches => Set<SlaBreach>();

    // ===== Stage 1.1 Omnichannel (M1-M4, X4) =====
    public DbSet<Inbox> Inboxes => Set<Inbox>();
    public DbSet<ContactChannelIdentity> ContactChannelIdentities => Set<ContactChannelIdentity>();
    public DbSet<ChannelOutbox> ChannelOutbox => Set<ChannelOutbox>();
    public DbSet<ChannelMessageReceipt> ChannelMessageReceipts => Set<ChannelMessageReceipt>();
    public DbSet<EmailThreadMessage> EmailThreadMessages => Set<EmailThreadMessage>();
    public DbSet<HelpCenterPortal> HelpCenterPortals => Set<HelpCenterPortal>();
    public DbSet<HelpCenterCategory> HelpCenterCategories => Set<HelpCenterCategory>();
    public DbSet<HelpCenterArticle> HelpCenterArticles => Set<HelpCenterArticle>();
    public DbSet<ApiAccessToken> ApiAccessTokens => Set<ApiAccessToken>();

    // ===== Stage 1.1 P2 增长互动 / 交易漏斗 (F12/F13/F-Comm) =====
    public DbSet<Campaign> Campaigns => Set<Campaign>();
    public DbSet<CampaignDelivery> CampaignDeliveries => Set<CampaignDelivery>();
    public DbSet<VisitorEvent> VisitorEvents => Set<VisitorEvent>();
    public DbSet<CommerceTrigger> CommerceTriggers => Set<CommerceTrigger>();
    public DbSet<CommerceOffer> CommerceOffers => Set<CommerceOffer>();
    public DbSet<CommerceDiscountCode> CommerceDiscountCodes => Set<CommerceDiscountCode>();

    // ===== Stage 1.1 P3 生态 / 合规 (F-P3) =====
    /// <summary>Bot 会话临时（复用 SupportSession，独立于工单的查询面）。</summary>
    public DbSet<BotConversation> BotConversations => Set<BotConversation>();
    /// <summary>W3C Push 订阅（F16）。</summary>
    public DbSet<PushSubscription> PushSubscriptions => Set<PushSubscription>();
    /// <summary>Slack 会话线程映射（F17）。</summary>
    public DbSet<SlackThread> SlackThreads => Set<SlackThread>();
    /// <summary>WhatsApp 已通过模板（Compliance Ledger 的"模板"用量，F18 / M8）。</summary>
    public DbSet<ChannelTemplate> ChannelTemplates => Set<ChannelTemplate>();

    // ===== Stage 1.1 升级版 · T4.A 旗舰 =====
    /// <summary>Voice Call Control 来电记录（F11 / 旗舰）。</summary>
    public DbSet<VoiceCall> VoiceCalls => Set<VoiceCall>();
    /// <summary>AI 用量按日聚合（选 B · Part 5）：ITokenUsageRecorder 累加 token，
    ///   GetDailyTrendAsync 读。按 (TenantId, Day, Model) 唯一。</summary>
    public DbSet<AiUsageDaily> AiUsageDaily => Set<AiUsageDaily>();

    /// <summary>A3 翻译缓存（消息/话单幂等缓存）。</summary>
    public DbSet<MessageTranslation> MessageTranslations => Set<MessageTranslation>();

    /// <summary>A3 会话语言快照。</summary>
    public DbSet<ConversationLanguage> ConversationLanguages => Set<ConversationLanguage>();

    /// <summary>C1：visitor 被拉黑的 AI 建议 FAQ 问题候选（待 agent 审阅）。</summary>
    public DbSet<FaqSuggestion> FaqSuggestions => Set<FaqSuggestion>();

    /// <summary>X1：AI 内容缺口（bot 无法作答的问题样本，低置信度人工答复自动捕获）。</summary>
    public DbSet<AiContentGap> AiContentGaps => Set<AiContentGap>();

    // ===== F1: AI Action Layer 工具/技能注册 + 执行审计 =====
    public DbSet<AiTool> AiTools => Set<AiTool>();
    public DbSet<AiToolCallLog> AiToolCallLogs => Set<AiToolCallLog>();

    // ===== DC-1: 受治理写工具 / 角色边界 / 审计一等公民 =====
    public DbSet<AiActionRun> AiActionRuns => Set<AiActionRun>();

    // ===== U2: 视角收藏夹（针对用户真实需求） =====
    public DbSet<ConversationView> ConversationViews => Set<ConversationView>();

    // ===== U13: 客服签名（F3 升级） =====
    public DbSet<AgentSignature> AgentSignatures => Set<AgentSignature>();

    // ===== U18: 客服偏好（F25 升级） =====
    public DbSet<AgentPreference> AgentPreferences => Set<AgentPreference>();

    // ===== U17: 客服专属机器人（F42 升级） =====
    public DbSet<AgentBot> AgentBots => Set<AgentBot>();
    public DbSet<AgentBotConversation> AgentBotConversations => Set<AgentBotConversation>();

    // ===== U14: 邮件退订表（F31 升级） =====
    public DbSet<VisitorEmailOptOut> VisitorEmailOptOuts => Set<VisitorEmailOptOut>();

    // ===== TR-1: Email Thread Reconciliation（论文 v3 § 7.4） =====
    /// <summary>订阅 TrackId → SessionId 映射（30 天 TTL），让客服回复邮件能跳回已有会话而非建新。</summary>
    public DbSet<WebChatEmailThread> WebChatEmailThreads => Set<WebChatEmailThread>();

    // ===== R2: Linear issue ↔ conversation 关联（A3 升级） =====
    public DbSet<LinearIssueLink> LinearIssueLinks => Set<LinearIssueLink>();

    // ===== U15: 团队级 routing（F7 升级） =====
    public DbSet<Team> Teams => Set<Team>();
    /// <summary>
    /// Rows are keyed by (TeamId, AgentUserId), as set in OnModelCreating, so an agent belongs to a
    /// team at most once.
    /// </summary>
    public DbSet<TeamMember> TeamMembers => Set<TeamMember>();

    // ===== F4 群发：营销/通知群发 + 退订 =====
    public DbSet<ChannelCampaign> ChannelCampaigns => Set<ChannelCampaign>();
    public DbSet<ChannelCampaignRecipient> ChannelCampaignRecipients => Set<ChannelCampaignRecipient>();
    public DbSet<ChannelOptOut> ChannelOptOuts => Set<ChannelOptOut>();
    public DbSet<KnowledgeSource> KnowledgeSources => Set<KnowledgeSource>();
    public DbSet<KnowledgeChunk> KnowledgeChunks => Set<KnowledgeChunk>();
    public DbSet<BotSourceUse> BotSourceUses => Set<BotSourceUse>();

    // ===== F5 Bot 测试集 =====
    public DbSet<BotTestCase> BotTestCases => Set<BotTestCase>();
    public DbSet<BotTestRun> BotTestRuns => Set<BotTestRun>();
    public DbSet<BotTestResult> BotTestResults => Set<BotTestResult>();

    // ===== F7 历史数据导入（迁移） =====
    public DbSet<ImportJob> ImportJobs => Set<ImportJob>();
    public DbSet<ImportItemError> ImportItemErrors => Set<ImportItemError>();
    public DbSet<ImportedRecord> ImportedRecords => Set<ImportedRecord>();

    // ===== F8 可视化机器人设计器 =====
    public DbSet<BotFlow> BotFlows => Set<BotFlow>();
    public DbSet<BotFlowVersion> BotFlowVersions => Set<BotFlowVersion>();
    public DbSet<BotFlowNodeStat> BotFlowNodeStats => Set<BotFlowNodeStat>();

    // ===== F9 合规法务：保留期 + 合法保全（GDPR 文件锁） =====
    public DbSet<ConversationLegalHold> ConversationLegalHolds => Set<ConversationLegalHold>();

    // ===== W1 ChatWidget v1 =====
    public DbSet<WidgetSite> WidgetSites => Set<WidgetSite>();

    // ===== S1 CSAT 滞后满意度（F27 升级） =====
    public DbSet<ChannelSurvey> ChannelSurveys => Set<ChannelSurvey>();

    // ===== N1/N2 Companies 账户聚合 + 报表邮件订阅 =====
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<CompanyDomain> CompanyDomains => Set<CompanyDomain>();
    public DbSet<CompanyAttribute> CompanyAttributes => Set<CompanyAttribute>();
    public DbSet<CompanyNote> CompanyNotes => Set<CompanyNote>();
    public DbSet<ReportEmailSubscription> ReportEmailSubscriptions => Set<ReportEmailSubscription>();
    public DbSet<ReportEmailSend> ReportEmailSends => Set<ReportEmailSend>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs before the configuration below, so every rule here is applied on top of what the
        // base model sets.
        base.OnModelCreating(modelBuilder);

        // 静默每日 KPI 邮件：每个 (客服, 周期) 至多一次的发送登记（幂等去重键）
        modelBuilder.Entity<ReportEmailSend>()
            .HasKey(s => new { s.AgentUserId, s.PeriodKey });

        // N1 Companies：Domain 唯一（C3 归属）；属性/笔记按 CompanyId 查
        modelBuilder.Entity<CompanyDomain>()
            .HasIndex(d => d.Domain).IsUnique();
        // Not unique, because a company may own several domains. The unique Domain index above
        // still ties each domain to one company.
        modelBuilder.Entity<CompanyDomain>()
            .HasIndex(d => d.CompanyId);
        // One value per attribute key per company. Saving a second row with the same key fails
        // with a unique violation, so an existing key must be updated, not re-added.
        modelBuilder.Entity<CompanyAttribute>()
            .HasIndex(a => new { a.CompanyId, a.AttrKey }).IsUnique();
        modelBuilder.Entity<CompanyNote>()
            .HasIndex(n => n.CompanyId);
        // Not unique; it supports listing the contacts of a company. A null CompanyId is allowed
        // by the index.
        modelBuilder.Entity<Contact>()
            .HasIndex(c => c.CompanyId);

        // W1 ChatWidget v1：siteKey 唯一（访客侧凭它定位站点）。
        modelBuilder.Entity<WidgetSite>()
            .HasIndex(s => s.SiteKey).IsUnique();

        // S1：每会话一行（SessionId 唯一）；按 ContactKeyHash+Kind+SentAt 访问
        modelBuilder.Entity<ChannelSurvey>()
            .HasIndex(s => s.SessionId).IsUnique();
        // The column order matters. ContactKeyHash leads the index, so lookups that filter by
        // contact hash, optionally by Kind, and then by a SentAt range can seek on it. A query
        // that filters only by SentAt or Kind cannot seek on this index.
        modelBuilder.Entity<ChannelSurvey>()
            .HasIndex(s => new { s.ContactKeyHash, s.Kind, s.SentAt });

        // TeamMember 复合主键
        modelBuilder.Entity<TeamMember>()
            .HasKey(m => new { m.TeamId, m.AgentUserId });

        // Cascade deletes: session messages go away when the session dies.
        modelBuilder.Entity<SupportMessage>()
            .HasOne(m => m.Session)
            .WithMany(s => s.Messages)
            .HasForeignKey(m => m.SessionId)
            .OnDelete(DeleteBehavior.Cascade);

        // 客服随所属部门级联删除。
        modelBuilder.Entity<SupportAgent>()
            .HasOne(a => a.Department)
            .WithMany(d => d.Agents)
            .HasForeignKey(a => a.DepartmentId)
            .OnDelete(DeleteBehavior.Cascade);

        // Portal / Setting are config-shaped, no need for surrogate IDs.
        modelBuilder.Entity<Portal>().HasKey(p => p.PortalName);
        // The setting name is the primary key. EF Core does not let a tracked entity change its
        // key, so renaming a setting means deleting and re-inserting it.
        modelBuilder.Entity<Setting>().HasKey(s => s.SettingName);

        // SupportCustomer.CustomerId is the ASP.NET user id — already unique.
        modelBuilder.Entity<SupportCustomer>().HasKey(c => c.CustomerId);

        // M2 indexes
        // The filter is T-SQL; other providers' unique indexes already let NULLs repeat.
        var emailIndex = modelBuilder.Entity<Contact>().HasIndex(c => c.EmailNormalized).IsUnique();
        if (Database.IsSqlServer()) emailIndex.HasFilter("[EmailNormalized] IS NOT NULL");
        // One value per attribute key per contact. Duplicate keys are rejected by the database.
        modelBuilder.Entity<ContactAttribute>()
            .HasIndex(a => new { a.ContactId, a.AttrKey }).IsUnique();
        // One value per attribute key per session. Duplicate keys are rejected by the database.
        modelBuilder.Entity<ConversationAttribute>()
            .HasIndex(a => new { a.SessionId, a.AttrKey }).IsUnique();
        // Unique on (SessionId, Kind, DueAt), so a given breach is recorded once. If the same
        // check runs again and inserts the same triple, the save fails with a unique violation. If
        // DueAt changes, a new row is allowed for the same session and kind.
        modelBuilder.Entity<SlaBreach>()
            .HasIndex(b => new { b.SessionId, b.Kind, b.DueAt }).IsUnique();

        // STAGE1.1 Omnichannel indexes
        modelBuilder.Entity<ContactChannelIdentity>()
            .HasIndex(i => new { i.Kind, i.Identifier }).IsUnique();
        // Not unique. The same HeaderMessageId may be stored more than once within an inbox.
        // Threading code that looks a message up by this pair must allow for several matches.
        modelBuilder.Entity<EmailThreadMessage>()
            .HasIndex(m => new { m.InboxId, m.HeaderMessageId });
        modelBuilder.Entity<EmailThreadMessage>()
            .HasIndex(m => m.SessionId);
        // One template per inbox, name and language. The same name may exist in several languages.
        modelBuilder.Entity<ChannelTemplate>()
            .HasIndex(t => new { t.InboxId, t.Name, t.Language }).IsUnique();
        // CallSid is unique, so every event for one call must resolve to the same row. Inserting a
        // second row for it fails.
        modelBuilder.Entity<VoiceCall>()
            .HasIndex(c => c.CallSid).IsUnique();
        modelBuilder.Entity<HelpCenterPortal>()
            .HasIndex(p => p.Slug).IsUnique();
        // A category slug is unique per portal and locale. The same slug may repeat across locales
        // or portals.
        modelBuilder.Entity<HelpCenterCategory>()
            .HasIndex(c => new { c.PortalId, c.Locale, c.Slug }).IsUnique();
        // Article slugs follow the same rule as category slugs: unique per (PortalId, Locale) and
        // free to repeat elsewhere.
        modelBuilder.Entity<HelpCenterArticle>()
            .HasIndex(a => new { a.PortalId, a.Locale, a.Slug }).IsUnique();
        // Tokens are found by hash. A presented token must be hashed the same way before lookup,
        // and two tokens with the same hash cannot both be stored.
        modelBuilder.Entity<ApiAccessToken>()
            .HasIndex(t => t.TokenHash).IsUnique();
        // Subscriptions are keyed by endpoint hash, so re-subscribing the same endpoint must
        // update the existing row instead of inserting a new one.
        modelBuilder.Entity<PushSubscription>()
            .HasIndex(p => p.EndpointHash).IsUnique();

        // STAGE1.1 P2 增长/交易 indexes
        modelBuilder.Entity<CampaignDelivery>()
            .HasIndex(d => new { d.CampaignId, d.VisitorId }).IsUnique();
        // At most one offer per trigger per visitor. A repeated offer to the same visitor under
        // the same trigger is rejected.
        modelBuilder.Entity<CommerceOffer>()
            .HasIndex(o => new { o.TriggerId, o.VisitorId }).IsUnique();
        // A code is unique only within its trigger. The same code string may exist under another
        // trigger.
        modelBuilder.Entity<CommerceDiscountCode>()
            .HasIndex(c => new { c.TriggerId, c.Code }).IsUnique();
        // Not unique, so several events may share a visitor and timestamp. The index serves
        // per-visitor timelines ordered or ranged by OccurredAt.
        modelBuilder.Entity<VisitorEvent>()
            .HasIndex(e => new { e.VisitorId, e.OccurredAt });

        // F7 迁移 indexes
        modelBuilder.Entity<ImportedRecord>()
            .HasIndex(r => new { r.SourceKey, r.Kind, r.ExternalId }).IsUnique();
        // Not unique; it supports listing all errors of one import job.
        modelBuilder.Entity<ImportItemError>()
            .HasIndex(e => e.ImportJobId);

        // F8 设计器 indexes
        modelBuilder.Entity<BotFlowVersion>()
            .HasIndex(v => new { v.BotFlowId, v.Version }).IsUnique();
        // Version is part of the key, so statistics for a node are kept apart per flow version.
        // The same NodeId in two versions yields two rows.
        modelBuilder.Entity<BotFlowNodeStat>()
            .HasIndex(s => new { s.BotFlowId, s.Version, s.NodeId }).IsUnique();

        // Legacy department membership: one row per agent and department.
        modelBuilder.Entity<SupportAgent>().HasKey(a => new { a.DepartmentId, a.AgentUserId });

        // Unique indexes the bootstrap DDL creates, which the code relies on for dedupe and upserts.
        modelBuilder.Entity<AgentBot>().HasIndex(b => b.TokenHash).IsUnique();
        modelBuilder.Entity<AiTool>().HasIndex(t => t.Name).IsUnique();
        modelBuilder.Entity<AiUsageDaily>().HasIndex(u => new { u.Day, u.Feature, u.Provider }).IsUnique();
        modelBuilder.Entity<ChannelCampaignRecipient>().HasIndex(r => new { r.CampaignId, r.ContactId }).IsUnique();
        modelBuilder.Entity<ContactSegment>().HasIndex(s => s.Name).IsUnique();
        modelBuilder.Entity<ConversationLabel>().HasIndex(l => l.Name).IsUnique();
        modelBuilder.Entity<LinearIssueLink>().HasIndex(l => new { l.SessionId, l.IssueId }).IsUnique();
        modelBuilder.Entity<Team>().HasIndex(t => t.Name).IsUnique();
    }
}
