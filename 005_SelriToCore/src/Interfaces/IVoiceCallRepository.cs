using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IVoiceCallRepository
{
    /// <summary>Stores the call, or returns the row already stored under its CallSid.</summary>
    Task<VoiceCall> AddOrGetAsync(VoiceCall call, CancellationToken ct = default);
    Task<VoiceCall?> GetBySidAsync(string callSid, CancellationToken ct = default);
    /// <summary>Applies mutate to the stored call and saves it; null when no call has that CallSid.</summary>
    Task<VoiceCall?> PatchAsync(string callSid, Action<VoiceCall> mutate, CancellationToken ct = default);
    Task<VoiceCall?> GetAsync(int voiceCallId, CancellationToken ct = default);
    /// <summary>The calls started since <paramref name="sinceUtc"/>, newest first, at most <paramref name="max"/>.</summary>
    Task<IReadOnlyList<VoiceCall>> ListSinceAsync(DateTime sinceUtc, int max, CancellationToken ct = default);
}
