/*
 * Builds the "appContext" message for an embedded app as nested string-keyed dictionaries. It
 * draws on the session, its contact, the message list and the signed-in agent. The messages are
 * trimmed to the most recent slice and each is tagged as activity, incoming or outgoing. The
 * conversation's status, priority and assignee come from the ConversationState rules rather than
 * the session fields directly. Every timestamp is sent as Unix seconds.
 */
namespace SelriTo.Web.Integrations.DashboardApps;

/// <summary>
/// The message the dashboard sends an embedded app, carrying what the agent's own screen shows: the
/// conversation (a bounded slice of it), the customer, the agent, and the conversation's labels.
/// Nothing outside that.
/// </summary>
public static class DashboardAppContext
{
    /// <summary>
    /// This is the cap on messages sent per conversation. With 35 messages, only the 20 with the
    /// highest MessageId are included.
    /// </summary>
    public const int MaxMessages = 20;

    /// <summary>
    /// The <c>appContext</c> message, as pure data: the caller sends the built object as it is.
    /// </summary>
    public static object Build(SelriTo.Core.Domain.SupportSession session, SelriTo.Core.Domain.Contact contact,
        IEnumerable<SelriTo.Core.Domain.SupportMessage> messages, string agentId, string agentName, string agentEmail,
        string channel)
    {
        // The messages are sorted ascending before TakeLast, so the kept slice is the highest ids,
        // still in ascending order. For ids 1 to 35, ids 16 to 35 are sent with 16 first.
        var conversation = messages.OrderBy(m => m.MessageId).TakeLast(MaxMessages).Select(m =>
        {
            // A message with no Sender is treated as activity. Otherwise it counts as incoming
            // when MsgType is "customer" in any case, or when its SenderId equals a non-empty
            // session CustomerId. Anything else is outgoing. SpecifyKind only relabels the stored
            // time as UTC without shifting it before the Unix seconds are taken.
            var d = new Dictionary<string, object>
            {
                ["id"] = m.MessageId,
                ["content"] = m.Text,
                ["message_type"] = m.Sender is null
                    ? "activity"
                    : m.MsgType.Equals("customer", StringComparison.OrdinalIgnoreCase) ||
                      !string.IsNullOrEmpty(session.CustomerId) && m.SenderId == session.CustomerId
                        ? "incoming"
                        : "outgoing",
                ["sender"] = m.Sender,
                ["created_at"] = new DateTimeOffset(DateTime.SpecifyKind(m.MsgTime, DateTimeKind.Utc)).ToUnixTimeSeconds(),
            };
            // ToList runs the sort, trim and mapping once, here, rather than each time the payload
            // is enumerated.
            return d;
        }).ToList();

        // The meta sender's name and email come from the session, not the contact record. A null
        // contact is sent as a null "contact" entry. Both label lists are produced by
        // SessionTags.Split.
        return new Dictionary<string, object>
        {
            ["event"] = "appContext",
            ["data"] = new Dictionary<string, object>
            {
                ["conversation"] = new Dictionary<string, object>
                {
                    ["id"] = session.SessionId,
                    ["status"] = SelriTo.Core.Conversations.ConversationState.EffectiveStatus(session),
                    ["priority"] = SelriTo.Core.Conversations.ConversationState.EffectivePriority(session),
                    ["assignee"] = SelriTo.Core.Conversations.ConversationState.EffectiveAssignee(session),
                    ["channel"] = channel,
                    ["inbox_id"] = session.InboxId,
                    ["department_id"] = session.DepartmentId,
                    ["labels"] = Util.SessionTags.Split(session.Tags),
                    ["created_at"] = new DateTimeOffset(DateTime.SpecifyKind(session.BeginTime, DateTimeKind.Utc)).ToUnixTimeSeconds(),
                    // The contact block of a conversation payload.
                    ["meta"] = new Dictionary<string, object>
                    {
                        ["sender"] = new Dictionary<string, object>
                        {
                            ["name"] = session.DisplayName,
                            ["email"] = session.Email,
                        },
                    },
                    ["messages"] = conversation,
                },
                ["contact"] = contact is null ? null : new Dictionary<string, object>
                {
                    ["id"] = contact.ContactId,
                    ["name"] = contact.Name,
                    ["email"] = contact.Email,
                    ["phone_number"] = contact.Phone,
                    ["company"] = contact.Company,
                    ["location"] = contact.Location,
                    ["country"] = contact.Country,
                    ["labels"] = Util.SessionTags.Split(contact.Labels),
                },
                ["currentAgent"] = new Dictionary<string, object>
                {
                    ["id"] = agentId,
                    ["name"] = agentName,
                    ["email"] = agentEmail,
                },
            },
        };
    }
}
