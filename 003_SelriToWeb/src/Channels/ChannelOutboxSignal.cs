namespace SelriTo.Web.Channels;

/// <summary>
/// Wake-up signal for the channel outbox worker. <see cref="Wake"/> can be rung any number of times; at most
/// one wake is held until consumed. <see cref="WaitAsync"/> returns on a wake, on timeout or on cancellation.
/// </summary>
public sealed class ChannelOutboxSignal
{
    /// <summary>
    /// Max count 1 makes repeated Wake calls collapse into one pending wake.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Releasing an already full semaphore throws; swallowing it turns extra wakes into no-ops.
    /// </summary>
    public void Wake() { try { _wake.Release(); } catch (SemaphoreFullException) { } }
    public async Task WaitAsync(TimeSpan maxWait, CancellationToken ct)
    {
        // Cancellation returns normally, so callers must check the token themselves.
        try { await _wake.WaitAsync(maxWait, ct); } catch (OperationCanceledException) { }
    }
}
