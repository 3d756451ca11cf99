using System.Text.Json;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Services;

/// <summary>The retention policy: whether old conversations are purged, and after how many days.</summary>
public sealed record RetentionSettings(bool Enabled, int Days);

/// <summary>Outcome of one retention sweep (legal-held conversations are counted, never deleted).</summary>
public sealed record RetentionRunResult(
    int Conversations,
    int Messages,
    int Attachments,
    int Related,
    int Held,
    int Batches)
{
    public static readonly RetentionRunResult None = new(0, 0, 0, 0, 0, 0);
}

/// <summary>
/// The system-wide "maximum message retention" policy: it deletes whole CLOSED conversations once
/// they are older than the configured number of days — messages, attachments and the
/// conversation's related records. The settings key/value store (<see cref="ISettingsRepository"/>)
/// holds the policy, <see cref="IConversationRetentionRepository"/> finds the expired conversations,
/// <see cref="IPrivacyRepository"/> removes them, and the uploaded files are removed through
/// <see cref="ChannelMediaStore.DeleteLinkedFrom"/>.
/// </summary>
public static class ConversationRetention
{
    /// <summary>The settings-store key the policy is kept under (JSON: { "enabled": bool, "days": int }).</summary>
    public const string SettingName = "Security.Retention";

    /// <summary>Shortest and longest retention windows, in days.</summary>
    public const int MinDays = 30, MaxDays = 3650;

    /// <summary>Conversations removed per batch.</summary>
    public const int DefaultBatchSize = 200;

    /// <summary>A safety ceiling per run; the next run continues.</summary>
    public const int MaxPerRun = 20000;

    /// <summary>Read the policy; anything missing or malformed reads as disabled (keep everything).</summary>
    public static RetentionSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new RetentionSettings(false, 0);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new RetentionSettings(false, 0);
            // Only a JSON literal true enables the policy. The string "true" or the number 1 reads
            // as disabled.
            var enabled = root.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
            // A missing, fractional or out-of-Int32 "days" reads as 0. The range check below then
            // disables the policy. For example, 30.5 becomes 0, which is disabled.
            var days = root.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var n) ? n : 0;
            if (days is < MinDays or > MaxDays) enabled = false; // an out-of-range window switches the sweep off rather than deleting unsafely
            return new RetentionSettings(enabled, days);
        }
        catch (JsonException) { return new RetentionSettings(false, 0); }
    }

    /// <summary>Serialize the policy the way it is stored.</summary>
    public static string Serialize(RetentionSettings settings)
        => JsonSerializer.Serialize(new { enabled = settings.Enabled, days = settings.Days });

    /// <summary>Returns a user-facing reason the policy cannot be saved, or null when it is acceptable.</summary>
    public static string? Validate(bool enabled, int days)
    {
        // A disabled policy is accepted with any day count. Parse keeps that count but leaves the
        // policy off.
        if (!enabled) return null;
        if (days < MinDays) return $"Keep conversations for at least {MinDays} days.";
        if (days > MaxDays) return $"The longest period is {MaxDays} days (about ten years); switch the policy off to keep conversations indefinitely.";
        return null;
    }

    /// <summary>The UTC moment a conversation becomes eligible once it has been inactive this long.</summary>
    public static DateTime Cutoff(int days, DateTime nowUtc) => nowUtc.AddDays(-days);

    /// <summary>
    /// One full sweep. A disabled (or unconfigured) policy deletes nothing. Otherwise expired
    /// conversations older than the cutoff are removed in batches of <paramref name="batchSize"/>,
    /// up to <see cref="MaxPerRun"/> conversations per run; the uploaded files their messages
    /// referenced are removed afterwards. Legal-held conversations are counted, never deleted;
    /// an audit event (actor "system") records what the run removed, even when it removed nothing.
    /// </summary>
    public static async Task<RetentionRunResult> RunOnceAsync(
        IServiceProvider services,
        DateTime nowUtc,
        int batchSize,
        CancellationToken ct,
        TimeSpan? pauseBetweenBatches = null)
    {
        var settings = Parse(await services.GetRequiredService<ISettingsRepository>().LoadSettingAsync(SettingName, ct));
        // A disabled policy returns before the audit step, so it records no audit event. Only
        // enabled runs are audited, even when they remove nothing.
        if (!settings.Enabled) return RetentionRunResult.None;

        // With 90 days, the cutoff is nowUtc minus 90 days at the same time of day.
        var cutoff = Cutoff(settings.Days, nowUtc);
        var repo = services.GetRequiredService<IConversationRetentionRepository>();
        var privacy = services.GetRequiredService<IPrivacyRepository>();
        // This is optional. Without a media store, message content is never read, no files are
        // removed and the attachment count stays 0.
        var media = services.GetService<ChannelMediaStore>();
        // The batch size is bounded to 1..1000. A caller's 0 or negative becomes 1, and 5000
        // becomes 1000.
        batchSize = Math.Clamp(batchSize, 1, 1000);

        int conversations = 0, messages = 0, attachments = 0, related = 0, batches = 0;
        // Held conversations are counted once, before any deletion, against the same cutoff as the
        // batches.
        var held = await repo.CountHeldExpiredAsync(cutoff, ct);
        while (conversations < MaxPerRun)
        {
            // Math.Min keeps the run at MaxPerRun exactly. With batch 200 and 19,900 already
            // removed, it asks for only 100.
            var ids = await repo.FindExpiredAsync(cutoff, Math.Min(batchSize, MaxPerRun - conversations), ct);
            if (ids.Count == 0) break;

            // The content references are read before the deletion so the files behind a batch can
            // be weighed once the whole batch is gone.
            var content = media is null
                ? (IReadOnlyList<string>)Array.Empty<string>()
                : await repo.GetMessageContentAsync(ids, ct);

            var counts = await privacy.PurgeConversationsAsync(ids, ct);
            if (media is not null) attachments += media.DeleteLinkedFrom(content);
            conversations += counts.Conversations;
            messages += counts.Messages;
            related += counts.Related;
            batches++;
            if (counts.Conversations == 0) break; // the whole batch lost a delete race; avoid spinning on it
            // A cancelled pause throws OperationCanceledException, which ends the run without an
            // audit event.
            if (pauseBetweenBatches is { } pause && pause > TimeSpan.Zero) await Task.Delay(pause, ct);
        }

        var result = new RetentionRunResult(conversations, messages, attachments, related, held, batches);
        var audit = services.GetService<AuditLogService>();
        if (audit is not null)
            await audit.RecordAsync("system", "retention.run", null,
                $"days={settings.Days},conversations={conversations},messages={messages},attachments={attachments},related={related},held={held},batches={batches}",
                null, ct);
        return result;
    }
}

/// <summary>
/// The runner for the policy above. Sweeps run once a day, starting 10 minutes after startup;
/// failures are logged, never fatal.
/// </summary>
public sealed class ConversationRetentionService : BackgroundService
{
    private static readonly TimeSpan FirstRunAfter = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    private static readonly TimeSpan PauseBetweenBatches = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ConversationRetentionService> _logger;

    public ConversationRetentionService(IServiceScopeFactory scopes, ILogger<ConversationRetentionService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Shutdown during the initial delay exits without running a sweep.
        try { await Task.Delay(FirstRunAfter, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each run gets a fresh scope, so scoped repositories are created and disposed per
                // sweep.
                using var scope = _scopes.CreateScope();
                var result = await ConversationRetention.RunOnceAsync(
                    scope.ServiceProvider, DateTime.UtcNow, ConversationRetention.DefaultBatchSize,
                    stoppingToken, PauseBetweenBatches);
                // Only runs that deleted something are logged. A run that only found held
                // conversations appears in the audit log alone.
                if (result.Conversations > 0)
                    _logger.LogInformation(
                        "Retention deleted {Count} closed conversations ({Messages} messages, {Files} files); {Held} kept on legal hold",
                        result.Conversations, result.Messages, result.Attachments, result.Held);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // A failed run does not stop the loop. The next attempt waits the full interval.
                _logger.LogWarning(ex, "Conversation retention run failed");
            }

            // The interval starts after a run finishes, so each start drifts later by the run's
            // duration.
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
