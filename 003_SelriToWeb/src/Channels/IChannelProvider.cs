namespace SelriTo.Web.Channels;

/// <summary>
/// The provider abstraction. Dispatch already keys on `channel_type`, so a new
/// medium is an IChannelProvider plus a registry entry — the pipeline, the
/// shared thread, the assignment queue and the hardening above it all run
/// unchanged.
/// </summary>
public interface IChannelProvider
{
    /// <summary>
    /// Dispatch keys on this value, so it must match the inbox's channel_type exactly.
    /// </summary>
    string ChannelType { get; }

    /// <summary>Authenticate the raw inbound request. Never trusts the body.</summary>
    bool Verify(ChannelInboundRequest request, InboxSettings settings, out string reason);

    /// <summary>Turn a verified inbound request into a focused, channel-neutral message.</summary>
    InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings);

    /// <summary>Deliver an agent reply over the channel.</summary>
    Task<ChannelSendResult> SendAsync(
        ChannelContext context, InboxSettings settings,
        OutboundChannelMessage message, CancellationToken ct);

    /// <summary>Download an inbound attachment for evidence retention.</summary>
    Task<FetchedMedia> FetchMediaAsync(
        ChannelContext context, InboxSettings settings,
        InboundMedia media, CancellationToken ct);
}

/// <summary>Sender names used for messages posted on the support session's behalf.</summary>
public static class SupportSessionSender
{
    /// <summary>
    /// Stored as the sender name, so changing it splits history between old and new values.
    /// </summary>
    public const string Automation = "automation";
}
