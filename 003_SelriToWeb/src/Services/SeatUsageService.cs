using SelriTo.Core.Domain;
using SelriTo.Core.Licensing;
using SelriTo.Core.Portal;
using SelriTo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SelriTo.Web.Services
{
    /// <summary>
    /// Counts AGENTS ACTIVE IN THE LAST 30 DAYS for the Settings → License seat display, so the
    /// admin sees their true count.
    ///
    /// ONLY the count matters here: this returns an aggregate number and exposes no per-agent
    /// identifiers to the UI.
    /// </summary>
    public sealed class SeatUsageService
    {
        private readonly IServiceProvider _services;
        private readonly ILicenseService _license;
        private readonly IFeatureGate _gate;
        private readonly ILogger<SeatUsageService> _logger;

        public SeatUsageService(IServiceProvider services, ILicenseService license, IFeatureGate gate,
            ILogger<SeatUsageService> logger)
        {
            _services = services;
            _license = license;
            _gate = gate;
            _logger = logger;
        }

        /// <summary>
        /// Null when it can't be computed (no data access, query failure) — the UI then omits the
        /// "Active agents this month" line rather than showing a wrong number. Never throws.
        ///
        /// Computed on demand: the agent list plus three small DISTINCT queries, bounded by the
        /// 30-day lookback.
        /// </summary>
        public async Task<SeatUsage?> GetAsync(CancellationToken ct = default)
        {
            // The window is the last 30 days from one UtcNow reading, and the same instant feeds
            // the license coverage check so both agree.
            var now = DateTime.UtcNow;
            var since = now.AddDays(-30);
            try
            {
                // A fresh scope per call because the DbContext is scoped and this service may be
                // resolved outside a request.
                using var scope = _services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<SelriToDbContext>();

                // An agent is identified by LoginName, falling back to NickName when it is null;
                // the policy matches sign-ins and sessions against these strings.
                var agents = await db.SampleUsers.AsNoTracking().Select(u => u.LoginName ?? u.NickName).ToListAsync(ct);
                var signInActions = SeatUsagePolicy.SignInActions.ToList();    // EF can't translate IReadOnlySet.Contains
                var signedIn = await db.AuditLogs.AsNoTracking()
                    .Where(a => a.At >= since && signInActions.Contains(a.Action) && a.Target != null)
                    .Select(a => a.Target!).Distinct().ToListAsync(ct);
                // A session counts if it was active or begun inside the window; empty AgentUserId
                // values are excluded so they never match an agent.
                var handledAgent = await db.SupportSessions.AsNoTracking()
                    .Where(s => (s.ActiveTime >= since || s.BeginTime >= since) && s.AgentUserId != "")
                    .Select(s => s.AgentUserId).Distinct().ToListAsync(ct);
                // Assignees are gathered separately because a conversation can be assigned to
                // someone other than the agent who handled it.
                var handledAssignee = await db.SupportSessions.AsNoTracking()
                    .Where(s => (s.ActiveTime >= since || s.BeginTime >= since)
                                && s.AssigneeId != null && s.AssigneeId != "")
                    .Select(s => s.AssigneeId!).Distinct().ToListAsync(ct);

                // Handled sets may overlap; the two lists are concatenated and left to CountActive
                // to de-duplicate.
                var active = SeatUsagePolicy.CountActive(agents, signedIn, handledAgent.Concat(handledAssignee));
                var covered = SeatUsagePolicy.CoveredAgents(_license.GetCurrentLicense(), now);
                return new SeatUsage(active, covered, _gate.CurrentTier, 30);
            }
            catch (Exception ex)
            {
                // A display-only helper: never fail the License page over it.
                _logger.LogWarning(ex, "Could not count active agents for the seat display");
                return null;
            }
        }
    }
}
