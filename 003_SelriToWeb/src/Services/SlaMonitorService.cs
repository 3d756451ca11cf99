using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Util;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.Services
{
    /// <summary>
    /// The SLA clock: walks the assigned candidate sessions, finds the ones whose first-response /
    /// resolution deadline has passed, and records one BREACH per (session, kind) — plus the
    /// session's breach flag, an audit entry, the "SLA_BREACHED" notification and an agent alert.
    ///
    /// Idempotent: TryAddBreachAsync reports a duplicate breach as not new, so each breach is
    /// alerted only once.
    /// </summary>
    public sealed class SlaMonitorService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopes;
        private readonly ILogger<SlaMonitorService> _logger;
        private readonly TimeSpan _interval;      // how often to sweep
        private readonly TimeSpan _lookback;      // how far back to look (bounds the scan)

        public SlaMonitorService(IServiceScopeFactory scopes, ILogger<SlaMonitorService> logger,
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _scopes = scopes;
            _logger = logger;
            // Clamped to 1 second through 1 hour; a config value of 0 becomes 1 second.
            _interval = TimeSpan.FromSeconds(Math.Clamp(
                configuration.GetValue("Automation:SlaSweepSeconds", 60), 1, 3600));
            // Clamped to 1 through 365 days; sessions older than this are never checked.
            _lookback = TimeSpan.FromDays(Math.Clamp(
                configuration.GetValue("Automation:SlaLookbackDays", 30), 1, 365));
        }

        // One bounded batch per sweep.
        private const int MaxCandidates = 2000;

        // The automation run log is pruned at most once a day, not on every sweep.
        private DateTime _lastPrune = DateTime.MinValue;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Cancellation during the startup delay exits quietly instead of faulting the host.
            try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }     // let the app settle
            catch (OperationCanceledException) { return; }
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var found = await SweepAsync(DateTime.UtcNow, stoppingToken);
                    if (found > 0)
                        _logger.LogInformation("Recorded {Count} SLA breach(es)", found);

                    await PruneRunLogAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex) { _logger.LogWarning(ex, "SLA sweep failed; will retry"); }
                try { await Task.Delay(_interval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task PruneRunLogAsync(CancellationToken ct)
        {
            // Compared against MinValue on first pass, so the first sweep always prunes, then at
            // most daily.
            if (DateTime.UtcNow - _lastPrune < TimeSpan.FromDays(1)) return;
            // Stamped before the prune runs, so a failing prune waits a day rather than retrying
            // every sweep.
            _lastPrune = DateTime.UtcNow;
            using var scope = _scopes.CreateScope();
            var removed = await scope.ServiceProvider.GetRequiredService<IAutomationRepository>()
                .PruneRunsAsync(DateTime.UtcNow.AddDays(-90), ct);
            if (removed > 0)
                _logger.LogInformation("Pruned {Count} automation run log entries older than 90 days", removed);
        }

        /// <summary>One detection pass at [nowUtc]. Returns how many NEW breaches were recorded.</summary>
        public async Task<int> SweepAsync(DateTime nowUtc, CancellationToken ct = default)
        {
            using var scope = _scopes.CreateScope();
            var sp = scope.ServiceProvider;
            // Without the advanced automation feature this is a zero pass — no queries, no alerts,
            // no webhooks.
            if (sp.GetService<IFeatureGate>()?.IsEnabled(PaidFeature.AdvancedAutomation) != true) return 0;
            var settings = sp.GetRequiredService<ISettingsRepository>();
            var policies = SlaPolicies.Parse(await settings.LoadSettingAsync("Sla.Policies", ct));
            var effective = SlaPolicies.Effective(policies,
                SlaService.ParseTargetMinutes(await settings.LoadSettingAsync("Sla.FirstResponseMinutes", ct)), true);
            // No effective policy means nothing can breach, so skip all further queries.
            if (effective.Count == 0) return 0;
            var businessHours = await BusinessHours.SlaResolverAsync(settings,
                sp.GetService<IChannelRepository>(), ct);
            var automation = sp.GetRequiredService<IAutomationRepository>();
            var sessions = sp.GetRequiredService<ISessionRepository>();
            var conversations = sp.GetRequiredService<ConversationService>();
            var audit = sp.GetRequiredService<AuditLogService>();
            var notifier = sp.GetService<ChatApiNotificationService>();

            var found = 0;
            // Bounded: a backlogged tenant recovers over a few passes instead of one spike.
            foreach (var session in await automation.GetSlaCandidatesAsync(nowUtc - _lookback,
                         MaxCandidates, ct))
            {
                var policy = SlaPolicies.Select(effective, session);
                if (policy == null) continue;
                var schedule = policy.BusinessHoursOnly
                    ? businessHours(session)
                    : SlaSchedule.AlwaysOpen();   // 24/7: the deadline runs through nights and weekends

                foreach (var target in SlaPolicies.Evaluate(session, policy, schedule, nowUtc))
                {
                    // Only breached targets with a known due time are recorded; other states are
                    // reconsidered next sweep.
                    if (target.State != SlaState.Breached || target.DueUtc is not { } due) continue;
                    var assignee = ConversationState.EffectiveAssignee(session);

                    // Bounded column: a long policy name is cut to 100 characters.
                    bool isNew = await automation.TryAddBreachAsync(new SlaBreach
                    {
                        SessionId = session.SessionId,
                        Kind = target.Kind,
                        DueAt = due,
                        DetectedAt = nowUtc,
                        PolicyName = policy.Name.Length > 100 ? policy.Name[..100] : policy.Name,
                        AssigneeId = assignee
                    }, ct);
                    // Everything below runs once per (session, kind), since the duplicate is
                    // refused before any side effect.
                    if (!isNew) continue;   // already recorded and alerted

                    found++;
                    // Set the conversation's breach flag unless it already carries this kind.
                    await sessions.PatchAsync(session.SessionId, row =>
                    {
                        var flags = SlaPolicies.AddBreachKind(row.SlaBreaches, target.Kind);
                        // Returning false tells PatchAsync nothing changed, so an already-flagged
                        // row is not rewritten.
                        if (flags == row.SlaBreaches) return false;
                        row.SlaBreaches = flags;
                        return true;
                    }, ct);
                    // Rounded and floored at zero, e.g. 90.4 minutes late logs 90; a due time in
                    // the future logs 0.
                    var minutesLate = (int)Math.Max(0, Math.Round((nowUtc - due).TotalMinutes));
                    await audit.RecordAsync("system", "sla.breach",
                        session.SessionId.ToString(), $"{target.Kind} ({policy.Name}) due {due:u}, {minutesLate} min late", null, ct);

                    if (notifier != null)
                    {
                        // A webhook failure is logged and the agent alert still goes out; the
                        // breach stays recorded either way.
                        try
                        {
                            // camelCase property names for the webhook payload.
                            await notifier.NotifyAsync("SLA_BREACHED",
                                new
                                {
                                    conversationId = session.SessionId,
                                    kind = target.Kind,
                                    policy = policy.Name,
                                    minutes = target.Minutes,
                                    dueAt = due,
                                    assigneeId = assignee,
                                    subject = session.DisplayName,
                                    status = ConversationState.EffectiveStatus(session),
                                    priority = ConversationState.EffectivePriority(session)
                                }, allowRetry: true);
                        }
                        catch (Exception whEx)
                        {
                            _logger.LogWarning(whEx, "SLA webhook failed for session {SessionId}", session.SessionId);
                        }
                    }

                    // Unassigned or muted conversations get no agent alert, though the breach,
                    // audit and webhook are still produced.
                    if (assignee != null && session.Muted != true)
                        await conversations.PushToAgentAsync(assignee, "SlaBreached",
                            new { sessionId = session.SessionId, displayName = session.DisplayName,
                                  kind = target.Kind, policy = policy.Name });
                }
            }
            return found;
        }
    }
}
