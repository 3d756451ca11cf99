/*
 * Calls the portal's Maintain method every five seconds until the host stops. A failed pass is
 * logged as an error and swallowed, so the next pass still runs.
 */
namespace SelriTo.Web.Services;

public class PortalMaintenanceService : BackgroundService
{
    private readonly ChatPortalService _portalService;
    private readonly ILogger<PortalMaintenanceService> _logger;

    public PortalMaintenanceService(
        ChatPortalService portalService,
        ILogger<PortalMaintenanceService> logger)
    {
        _portalService = portalService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Portal maintenance service started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Maintenance logic is inside the portal
                _portalService.Portal.Maintain();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during portal maintenance");
            }

            // The stopping token is passed to the delay, so shutdown cuts the five-second wait
            // short instead of letting it run out.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }

        _logger.LogInformation("Portal maintenance service stopped");
    }
}
