namespace SelriTo.Web.Util;

public static class SeatCap
{
    // Seat plans are not enforced by this cap.
    public const int Unlimited = 0;

    // Subscription seats are not a live chat meter. Keep the method shape so
    // dashboard/API callers and tests continue to express the distinction.
    public static int LiveChatLimit(int licensedSeats) => Unlimited;

    // Allows the operator to keep an existing online session working
    // (heartbeat) while blocking only the warm-boot-from-offline
    // transition that would push the count over the cap.
    //
    // currentOnlineAgents is the count BEFORE this agent's heartbeat
    // would add them; agentAlreadyOnline short-circuits the comparison.
    public static bool Allows(int maxAgents, int currentOnlineAgents, bool agentAlreadyOnline)
    {
        // Zero or negative means no cap, which is what LiveChatLimit always returns today.
        if (maxAgents <= 0) return true;
        if (agentAlreadyOnline) return true;
        if (currentOnlineAgents < 0) currentOnlineAgents = 0;
        // Strictly less than: with a cap of 3 and 3 online, a fourth agent coming online is
        // refused.
        return currentOnlineAgents < maxAgents;
    }
}
