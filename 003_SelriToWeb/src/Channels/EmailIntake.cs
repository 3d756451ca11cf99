using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Web.Channels;

/// <summary>
/// Where an accepted inbound email is filed when it is not a channel conversation: a reply to a
/// web-chat follow-up joins that conversation, a reply to an earlier missed-chat email is appended
/// to it, anything else becomes a new missed chat.
/// </summary>
public static class EmailIntake
{
    /// <summary>What the intake did: the conversation it joined, or the missed chat it stored or extended.</summary>
    public sealed record Result(int? SessionId, int? MissChatId, bool Threaded);

    public static async Task<Result> StoreAsync(IServiceProvider services, IMissChatRepository missChats,
        InboundEmailFields fields, ILogger logger, CancellationToken ct)
    {
        if (services.GetService<WebConversationService>() is { } web
            && await web.TryThreadInboundEmailAsync(fields, ct) is { } sessionId)
            return new Result(sessionId, null, false);

        var unverified = fields.Verification == SenderVerification.Fail;
        // A reply joins the missed chat its headers point at, but only from the same address and
        // never for a sender that failed verification.
        if (!unverified && fields.ThreadCandidates.Count > 0
            && await missChats.FindByEmailMessageIdAsync(fields.ThreadCandidates, ct) is { } earlier
            && string.Equals(earlier.Email, fields.FromAddress, StringComparison.OrdinalIgnoreCase))
        {
            earlier.Question = InboundEmail.AppendReply(earlier.Question, fields.Subject, fields.Body);
            await missChats.UpdateAsync(earlier, ct);
            logger.LogInformation("Inbound email threaded onto missed chat {MissChatId}", earlier.MissChatId);
            return new Result(null, earlier.MissChatId, true);
        }

        var text = InboundEmail.AppendReply(null, fields.Subject, fields.Body);
        var miss = new SupportMissChat
        {
            BeginTime = DateTime.UtcNow,
            CustomerId = ("email:" + fields.FromAddress) is var customer && customer.Length > 100 ? customer[..100] : customer,
            DisplayName = fields.DisplayName,
            Email = fields.FromAddress,
            Question = unverified ? InboundEmail.UnverifiedWarning(fields) + "\n\n" + text : text,
            Platform = "Email",
            AgentUserId = string.Empty,
            EmailMessageId = unverified ? null : fields.MessageId,
        };
        await missChats.AddAsync(miss, ct);
        return new Result(null, miss.MissChatId, false);
    }
}
