using SelriTo.Core.Licensing;
using SelriTo.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Unauthenticated orchestrator probes — <c>/health/live</c> (process alive) and
/// <c>/health/ready</c> (can serve traffic: DB reachable + license usable).
/// A failed <c>ready</c> surfaces expired / unlicensed so a host can pull the
/// instance out of rotation instead of serving 401s blind.
/// </summary>
[ApiController]
[Route("health")]
[AllowAnonymous] // orchestrator probe — no user token
public class HealthController : ControllerBase
{
    private readonly SelriToDbContext _db;
    private readonly ILicenseService _license;
    private readonly ILogger<HealthController> _logger;
    private readonly SchemaBootstrapState? _schema;

    public HealthController(
        SelriToDbContext db,
        ILicenseService license,
        ILogger<HealthController> logger,
        SchemaBootstrapState? schema = null)
    {
        _db = db;
        _license = license;
        _logger = logger;
        _schema = schema;
    }

    /// <summary>Liveness — the process is up and the pipeline responds. No dependency checks.</summary>
    [HttpGet("live")]
    public IActionResult Live() => Ok(new { status = "live" });

    /// <summary>Readiness — DB reachable and a usable (non-expired) license.</summary>
    [HttpGet("ready")]
    public async Task<IActionResult> Ready(CancellationToken ct)
    {
        // Starts false so any exception from the probe, including cancellation, leaves the
        // database reported as down.
        bool dbOk = false;
        try
        {
            // A trivial round-trip only proves connectivity, not that the schema or any table is
            // usable.
            await _db.Database.ExecuteSqlRawAsync("SELECT 1", ct);
            dbOk = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health/ready: database probe failed");
        }

        // Fetched before the licence check so the InvalidReason can be reported when the instance
        // is unlicensed.
        var license = _license.GetCurrentLicense();
        bool licenseOk = _license.IsLicensed;
        // Schema state is reported but never affects readiness; only the database and the licence
        // decide 200 versus 503.
        bool ready = dbOk && licenseOk;

        var body = new
        {
            status = ready ? "ready" : "not-ready",
            database = new { ok = dbOk, reason = dbOk ? (string?)null : "unavailable" },
            license = new { ok = licenseOk, reason = licenseOk ? (string?)null : license.InvalidReason },
            // Background schema work state, surfaced so an operator sees any
            // failed step instead of it dying silently at startup.
            schema = new
            {
                ok = _schema?.IsHealthy ?? true,
                complete = _schema?.Completed ?? false,
                count = _schema?.SucceededCount ?? 0,
                failedSteps = (_schema is null || _schema.Failures.Count == 0) ? (string[]?)null
                    : _schema.Failures.Keys.OrderBy(k => k).ToArray(),
            }
        };
        // 503 keeps the same body, so a probe that only checks status still pulls the instance,
        // while an operator can read the reasons.
        return ready ? Ok(body) : StatusCode(StatusCodes.Status503ServiceUnavailable, body);
    }
}
