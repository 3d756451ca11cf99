/*
 * Stores a conversation and two messages through the repository interfaces resolved from the
 * running program, then reads them back by customer id and by session id. The visitor id is new on
 * each run, so GetLastByCustomerIdAsync can only find this test's session even though the database
 * is shared.
 */
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Tests;

[Collection(ProgramCollection.Name)]
public class DataLayerTests(ProgramFactory factory)
{
    [Fact]
    public async Task A_conversation_and_its_messages_are_stored_and_read_back()
    {
        _ = factory.Server; // starts the program, which creates the schema
        using var scope = factory.Services.CreateScope();
        var sessions = scope.ServiceProvider.GetRequiredService<ISessionRepository>();
        var messages = scope.ServiceProvider.GetRequiredService<IMessageRepository>();

        // "v_" plus the first twelve hex digits of a new GUID gives an id that no other run or
        // test uses.
        var visitor = "v_" + Guid.NewGuid().ToString("N")[..12];
        var session = new SupportSession { CustomerId = visitor, DisplayName = "Ada", BeginTime = DateTime.UtcNow, ActiveTime = DateTime.UtcNow, Status = "open" };
        // CreateAsync fills in the generated SessionId on the same object, which both messages
        // then refer to.
        await sessions.CreateAsync(session);
        await messages.LogSupportMessageAsync(new SupportMessage { SessionId = session.SessionId, SenderId = visitor, Sender = "Ada", Text = "Hello", MsgTime = DateTime.UtcNow });
        // The second message is one second later, so the thread is expected to come back oldest
        // first: "Hello", then "Hi Ada".
        await messages.LogSupportMessageAsync(new SupportMessage { SessionId = session.SessionId, SenderId = "agent", Sender = "Bo", Text = "Hi Ada", MsgTime = DateTime.UtcNow.AddSeconds(1) });

        var stored = await sessions.GetLastByCustomerIdAsync(visitor);
        Assert.NotNull(stored);
        Assert.Equal("Ada", stored.DisplayName);
        var thread = await messages.GetBySessionIdAsync(stored.SessionId);
        Assert.Equal(new[] { "Hello", "Hi Ada" }, thread.Select(m => m.Text));
    }
}
