using SelriTo.Core.Portal;
using SelriTo.Core.Portal.LiveSupport;
using SelriTo.Web.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace SelriTo.Web.Services
{
    /// <summary>
    /// Wake-up signal for <see cref="SignalRPushService"/>: a kick ends the current wait so the
    /// next flush runs immediately instead of at the next interval tick.
    /// </summary>
    public sealed class SignalRPushSignal
    {
        /// <summary>
        /// Initial count 0 and max 1: a waiter blocks until kicked, and at most one kick is
        /// remembered.
        /// </summary>
        private readonly SemaphoreSlim _signal = new(0, 1);

        // Idempotent: extra kicks while one is already pending are swallowed.
        public void Kick()
        {
            try
            {
                _signal.Release();
            }
            catch (SemaphoreFullException)
            {
                // MaxCount 1: a kick that arrived before the waiter got there is exactly
                // as good as one that was about to.
            }
        }

        /// <summary>True when a kick arrived before the timeout elapsed.</summary>
        public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
            => _signal.WaitAsync(timeout, ct);
    }

    /// <summary>
    /// Background service that periodically flushes pending SignalR messages from the
    /// chat portal to all connected SelriTo clients.
    /// </summary>
    public class SignalRPushService : BackgroundService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(200);

        private readonly ChatPortalService _portalService;
        private readonly IHubContext<ChatHub> _hubContext;
        private readonly ILogger<SignalRPushService> _logger;
        private readonly SignalRPushSignal? _signal;

        // Optional: without a signal the loop simply sleeps for Interval between flushes.
        public SignalRPushService(
            ChatPortalService portalService,
            IHubContext<ChatHub> hubContext,
            ILogger<SignalRPushService> logger,
            SignalRPushSignal? signal = null)
        {
            _portalService = portalService;
            _hubContext = hubContext;
            _logger = logger;
            _signal = signal;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("SignalR push service started");

            // Cancellation surfaces as an exception from the wait or delay, ending ExecuteAsync;
            // the flush itself takes no token.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A failed flush is logged and the loop keeps ticking, so one error does not
                    // stop delivery for everyone.
                    await FlushAllSignalRMessages();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error flushing SignalR messages");
                }

                // Tick at Interval, but wake early when the signal is kicked.
                if (_signal != null)
                {
                    // The bool result is ignored: a kick and a timeout both lead to the next
                    // flush.
                    await _signal.WaitAsync(Interval, stoppingToken);
                }
                else
                {
                    await Task.Delay(Interval, stoppingToken);
                }
            }
        }

        private async Task FlushAllSignalRMessages()
        {
            // Fan every connection's drain out CONCURRENTLY: one push per connection, so one
            // slow or unreachable websocket client does not hold up the others.
            List<Task>? pushes = null;
            foreach (var place in _portalService.Portal.GetAllPlaces())
            {
                bool isSessionChannel = place is SupportSessionChannel;
                foreach (var conn in place.GetAllConnections())
                {
                    // Only SignalR connections with an assigned connection id are pushed here;
                    // others are left undrained.
                    if (conn.Transport != TransportType.SignalR || conn.SignalRConnectionId == null)
                        continue;

                    // Draining removes the messages, so a failed push below loses them rather than
                    // retrying on the next tick.
                    var messages = conn.DrainMessages();
                    if (messages.Count == 0)
                        continue;

                    (pushes ??= new List<Task>()).Add(PushAsync(conn.SignalRConnectionId, place.PlaceName,
                        isSessionChannel, messages));
                }
            }

            // No list is allocated when nothing is pending, which is the common case every 200 ms.
            if (pushes == null)
                return;

            await Task.WhenAll(pushes);
        }

        // Sends to one connection are awaited one after another, preserving message order.
        private async Task PushAsync(string connectionId, string placeName, bool isSessionChannel,
            IReadOnlyList<string> messages)
        {
            // A failure ends the rest of this connection's batch but never affects other
            // connections in WhenAll.
            try
            {
                var client = _hubContext.Clients.Client(connectionId);
                foreach (var message in messages)
                {
                    // Session channels carry the place name so SelriTo can route the message
                    // to the right SupportSessionChannel proxy; portal-level chat uses the
                    // plain event name.
                    if (isSessionChannel)
                        await client.SendAsync("SessionMessage", placeName, message);
                    else
                        await client.SendAsync("Message", message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to push messages to SignalR client {ConnectionId}", connectionId);
            }
        }
    }
}
