using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.IdentityModel.Tokens;
using SelriTo.Core.Licensing;
using SelriTo.Infrastructure;
using SelriTo.Infrastructure.AI;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.Auth;
using SelriTo.Web.Auth.Sso;
using SelriTo.Web.BotFlows;
using SelriTo.Web.Channels;
using SelriTo.Web.Controllers;
using SelriTo.Web.HelpCenter;
using SelriTo.Web.Hubs;
using SelriTo.Web.Import;
using SelriTo.Web.Integrations.DashboardApps;
using SelriTo.Web.Integrations.Linear;
using SelriTo.Web.Integrations.Shopify;
using SelriTo.Web.Integrations.Slack;
using SelriTo.Web.Legacy;
using SelriTo.Web.Middleware;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Ai;
using SelriTo.Web.Services.Knowledge;
using SelriTo.Web.Util;
using SelriTo.Web.Voice;

// PostgreSQL stands in for SQL Server here; this keeps DateTime as SQL Server's datetime2 does
// (no time zone, any Kind).
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);
// The dashboard's files come from its project's build output when not published.
builder.WebHost.UseStaticWebAssets();
var services = builder.Services;
var config = builder.Configuration;
var allowPrivate = config.GetValue<bool>("Webhooks:AllowPrivateTargets");

services.AddSelriToInfrastructure(config.GetConnectionString("DefaultConnection")
    ?? throw new InvalidOperationException("ConnectionStrings:DefaultConnection is not set."));

// No licence file or key ships: without a verifiable selrito.lic in the content root the install is
// unlicensed and at the Free tier.
services.AddSingleton<ILicenseService>(sp => new LicenseService(sp.GetRequiredService<IHostEnvironment>().ContentRootPath));
services.AddSingleton<IFeatureGate, FeatureGate>();

// ---- sign-in: the JWT signing key is configured, or generated once and kept in App_Data
var jwtKey = JwtSigningKey.Resolve(config["Jwt:SecretKey"], Path.Combine(builder.Environment.ContentRootPath, "App_Data"));
// Both checks run before the host is built, so a rejected key stops startup. The production flag
// is passed in to each check.
AuthConfigurationGuard.ValidateJwtSecret(jwtKey, builder.Environment.IsProduction());
AuthConfigurationGuard.ValidateWebhookSigningKey(config["ChatApiKey"], config["ChatApiNotificationUrl"], builder.Environment.IsProduction());
services.Configure<JwtSettings>(config.GetSection(JwtSettings.SectionName));
// Overwrites the configured SecretKey with the resolved one, so TokenService signs with the same
// key the bearer handler validates against.
services.PostConfigure<JwtSettings>(s => s.SecretKey = jwtKey);
services.AddSingleton<TokenService>();
// Bound straight from configuration because it is needed before the host is built. Its SecretKey
// is not used; jwtKey is used instead.
var jwt = config.GetSection(JwtSettings.SectionName).Get<JwtSettings>() ?? new JwtSettings();

services.AddAuthentication(o => { o.DefaultScheme = "bearer"; o.DefaultChallengeScheme = "bearer"; })
    // A bearer value starting zat_ is an API access token; anything else is a session JWT.
    .AddPolicyScheme("bearer", "Bearer", o => o.ForwardDefaultSelector = ctx =>
        AccessTokens.IsAccessTokenRequest(ctx.Request) ? AccessTokens.Scheme : JwtBearerDefaults.AuthenticationScheme)
    .AddScheme<AuthenticationSchemeOptions, AccessTokenAuthenticationHandler>(AccessTokens.Scheme, null)
    .AddJwtBearer(o =>
    {
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuers = jwt.AcceptedIssuers,
            ValidAudiences = jwt.AcceptedAudiences,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)),
            ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
        };
        o.Events = new JwtBearerEvents
        {
            // The hub's clients send the token in the query string.
            OnMessageReceived = ctx =>
            {
                // Only hub paths read the query string, and only when no Authorization header
                // supplied a token.
                if (ctx.HttpContext.Request.Path.StartsWithSegments("/hubs") && string.IsNullOrEmpty(ctx.Token))
                    ctx.Token = ctx.Request.Query["access_token"];
                return Task.CompletedTask;
            },
            // A token issued before a password change (pv) is refused; rights come from the account now.
            OnTokenValidated = async ctx =>
            {
                var identity = ctx.Principal?.Identity as ClaimsIdentity;
                var login = identity?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                // A token without a NameIdentifier claim is refused before any account lookup.
                if (identity is null || string.IsNullOrEmpty(login)) { ctx.Fail("No account."); return; }
                var state = await SessionBinding.GetStateAsync(ctx.HttpContext.RequestServices, login, ctx.HttpContext.RequestAborted);
                // A null stored hash also fails, so an account without a password never keeps a
                // session.
                if (state.PasswordHash is null || !PasswordFingerprint.Matches(identity.FindFirst("pv")?.Value, state.PasswordHash))
                {
                    ctx.Fail("The session has ended.");
                    return;
                }
                // Rights on the identity are replaced from the stored account, so a role change
                // takes effect without a new token.
                SessionBinding.ApplyCurrentRights(identity, state);
            },
        };
    });
services.AddAuthorization(o =>
{
    // Registers one policy per permission. A policy needs both an authenticated user and User.Can
    // for that name.
    foreach (var (name, _, _) in Permissions.All)
        o.AddPolicy(Permissions.Policy(name), p => p.RequireAuthenticatedUser().RequireAssertion(c => c.User.Can(name)));
});
// Any-origin CORS exists only as the named "Widget" policy. UseCors() with no name applies it only
// where an endpoint asks for it.
services.AddCors(o => o.AddPolicy("Widget", p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
// Non-nullable reference properties in request bodies are not made implicitly required.
services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
services.AddSignalR();
services.AddDataProtection();
services.AddSingleton(TimeProvider.System);

// ---- accounts, audit, settings
services.AddSingleton<AuditLogService>();
services.AddSingleton<SeatUsageService>();
services.AddSingleton(IpAllowlistAuditThrottle.Shared);
services.AddHostedService<ConversationRetentionService>();

// ---- live chat and conversations
services.AddSingleton<ChatPortalService>();
services.AddSingleton<SignalRPushSignal>();
services.AddHostedService<SignalRPushService>();
services.AddHostedService<PortalMaintenanceService>();
services.AddSingleton<ConversationRealtime>();
services.AddSingleton<SelriTo.Core.Conversations.TypingPreviewGate>();
services.AddSingleton<WidgetOriginPolicy>();
services.AddSingleton<WidgetKeyStore>();
services.AddSingleton<WidgetSiteDirectory>();
services.AddSingleton(new TranscriptEmailLimiter());
services.AddSingleton<TranscriptEmailService>();
services.AddScoped<ConversationService>();
services.AddScoped<SelriTo.Core.Conversations.IConversationLifecycle>(sp => sp.GetRequiredService<ConversationService>());
services.AddScoped<ConversationMergeService>();
services.AddScoped<WebConversationService>();
services.AddScoped<ConversationAttributeService>();
services.AddHostedService<MissedChatDigestService>();
services.AddHostedService<SnoozeWakeService>();
services.AddHostedService<UploadSweepService>();

// ---- contacts and companies
services.AddScoped<ContactService>();
services.AddScoped<SelriTo.Core.Contacts.IContactLinker>(sp => sp.GetRequiredService<ContactService>());
services.AddScoped<CompanyService>();
services.AddHostedService<ContactBackfillService>();

// ---- automation, SLA, campaigns, webhooks, reports, bot flows
services.AddSingleton<ChatApiNotificationService>();
services.AddSingleton<AutomationRuleCache>();
services.AddSingleton<ReportEmailStatus>();
services.AddSingleton<IReportEmailTransport, SmtpReportEmailTransport>();
services.AddSingleton<BotFlowRuntime>();
services.AddScoped<AutomationRuleEngine>();
services.AddScoped<AutomationActionExecutor>();
services.AddScoped<AutomationValidation>();
services.AddScoped<AwayResponder>();
services.AddScoped<SlaService>();
services.AddScoped<CampaignService>();
services.AddScoped<CommerceService>();
services.AddScoped<ReportEmailBuilder>();
services.AddScoped<BotFlowService>();
services.AddScoped<SelriTo.Core.BotFlows.IBotFlowHandoffApplier, BotFlowHandoffApplier>();
services.AddSingleton<AutoAssignmentService>();
// Registered as a singleton first, then as a hosted service through the factory, so the injected
// instance is the one that runs. SmsCampaignSender, ChannelOutboxWorker, KnowledgeSyncService,
// WebPushService and ImportRunner use the same pattern.
services.AddHostedService(sp => sp.GetRequiredService<AutoAssignmentService>());
services.AddHostedService<WebhookOutboxDispatcher>();
services.AddHostedService<SlaMonitorService>();
services.AddHostedService<ReportEmailService>();
services.AddHostedService<VisitorEventRetentionService>();
// Outbound webhook, crawler, AI tool and import clients all use the pinned handler. Private
// targets are allowed only when Webhooks:AllowPrivateTargets is true.
services.AddHttpClient("webhooks").ConfigurePrimaryHttpMessageHandler(() => WebhookTarget.CreatePinnedHandler(allowPrivate));

// ---- channels and voice
services.AddSingleton<IEmailReplySender, SmtpEmailReplySender>();
services.AddSingleton<ChannelSecretProtector>();
services.AddSingleton<ChannelOutboxSignal>();
services.AddSingleton<ChannelMediaStore>();
services.AddScoped<ChannelService>();
services.AddScoped<ChannelSurveyService>();
services.AddScoped<SmsCampaignService>();
services.AddSingleton<SmsCampaignSender>();
services.AddHostedService(sp => sp.GetRequiredService<SmsCampaignSender>());
services.AddSingleton<ChannelOutboxWorker>();
services.AddHostedService(sp => sp.GetRequiredService<ChannelOutboxWorker>());
services.AddSingleton<VoiceRegistry>();
services.AddScoped<VoiceService>();
// Both channel clients share a 30-second timeout and a handler built from configuration.
foreach (var name in new[] { ChannelService.HttpClientName, ChannelService.MediaClientName })
    services.AddHttpClient(name, c => c.Timeout = TimeSpan.FromSeconds(30))
        .ConfigurePrimaryHttpMessageHandler(sp => ChannelService.CreateHandler(sp.GetRequiredService<IConfiguration>()));

// ---- help center, knowledge, AI
services.AddHelpCenter();
services.AddSingleton(sp => new KnowledgeFileStore(Path.Combine(builder.Environment.ContentRootPath, "App_Data", "knowledge-files")));
services.AddScoped<KnowledgeIngestionService>();
services.AddSingleton<KnowledgeSyncService>();
services.AddHostedService(sp => sp.GetRequiredService<KnowledgeSyncService>());
services.AddSingleton<BotTestBench>();
services.AddHttpClient(WebsiteCrawler.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(30))
    .ConfigurePrimaryHttpMessageHandler(() => WebhookTarget.CreatePinnedHandler(allowPrivate));
services.AddSelriToAi(config);
services.AddSingleton(sp => new AgentAiRateLimiter(
    config.GetValue("Copilot:PerMinute", AgentAiRateLimiter.DefaultPerMinute),
    config.GetValue("Copilot:PerDay", AgentAiRateLimiter.DefaultPerDay)));
services.AddSingleton<AiToolService>();
services.AddSingleton<SelriTo.Core.AI.IAiToolProvider>(sp => sp.GetRequiredService<AiToolService>());
services.AddHttpClient(AiToolService.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => AiToolService.CreateHandler(allowPrivate));
services.AddSingleton<AiTriageService>();
services.AddScoped<FaqGenerationService>();
services.AddScoped<AgentBotService>();
services.AddHostedService<AgentBotTimeoutService>();

// ---- integrations and sign-on
services.AddSingleton(_ => new SsoStateStore());
services.AddSingleton<OidcClient>();
services.AddScoped<SsoAccounts>();
services.AddHttpClient(OidcClient.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(15));
services.AddHttpClient("sso-metadata");
services.AddHttpClient(LinearApi.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(30));
services.AddScoped<LinearApi>();
services.AddHttpClient(ShopifyApi.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(30));
services.AddScoped<ShopifyApi>();
services.AddSingleton(new ShopifyLookupLimiter(ShopifyController.LookupsPerMinute));
services.AddSingleton(new ShopifyOrderCache(TimeSpan.FromMinutes(5)));
services.AddHttpClient(SlackApi.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(15));
services.AddSingleton<SlackApi>();
services.AddHostedService<SlackRelay>();
services.AddSingleton<DashboardAppOrigins>();
services.AddHttpClient(WebPushService.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(15))
    .ConfigurePrimaryHttpMessageHandler(() => WebhookTarget.CreatePinnedHandler(config.GetValue<bool>("Push:AllowPrivateEndpoints")));
services.AddSingleton<WebPushService>();
services.AddHostedService(sp => sp.GetRequiredService<WebPushService>());
services.AddChatwootImportClient(() => WebhookTarget.CreatePinnedHandler(allowPrivate));
services.AddScoped<ImportService>();
services.AddSingleton<ImportRunner>();
services.AddHostedService(sp => sp.GetRequiredService<ImportRunner>());

var app = builder.Build();

// Runs first, so later middleware and IpAllowlist see the forwarded client address and scheme. By
// default only loopback proxies are trusted.
app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto });
app.UseMiddleware<HelpCenterHostMiddleware>();
app.UseMiddleware<WidgetOriginGuard>();
app.UseMiddleware<WidgetRateLimitMiddleware>();
app.UseLegacyChatAjax();
app.UseMiddleware<SupportCustomerMiddleware>();
// The dashboard (Blazor WebAssembly) is served under /dashboard/.
app.UseBlazorFrameworkFiles("/dashboard");
app.UseStaticFiles();
app.UseRouting();
app.UseCors();
// Authentication must precede the four gates below, which act on the signed-in user, and all of
// them must precede UseAuthorization.
app.UseAuthentication();
app.Use(IpAllowlist.InvokeAsync);
app.Use(PasswordChangeGate.InvokeAsync);
app.Use(TwoFactorEnrolmentGate.InvokeAsync);
app.Use(AccessTokens.EnforceLimits);
app.UseAuthorization();
app.MapHub<ChatHub>("/hubs/chat");
app.MapHelpCenter();
app.MapControllers();
// The nonfile constraint keeps paths with a file extension from falling back to index.html.
app.MapFallbackToFile("dashboard/{*path:nonfile}", "dashboard/index.html");

// The chatbot's settings rows are read once the schema exists (the hosted services have started).
app.Lifetime.ApplicationStarted.Register(() => ChatbotSettings.LoadAsync(app.Services).GetAwaiter().GetResult());
app.Lifetime.ApplicationStopping.Register(() =>
{
    // Waits at most 5 seconds for the flush so shutdown is not held up.
    try { app.Services.GetRequiredService<SelriTo.Core.AI.AiUsageRecorder>().FlushAsync().Wait(TimeSpan.FromSeconds(5)); }
    catch (Exception) { /* usage of the last minute is lost, as on a crash */ }
});

app.Run();

/// <summary>The program's entry point, public so the tests can host it.</summary>
public partial class Program;
