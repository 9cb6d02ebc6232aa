namespace Talvetro.Ui.Sessions;

/// <summary>
/// Picks which session tab belongs in the center stage for the current route.
/// Pure function, isolated for testability.
///
/// Rule: the remembered last-interacted tab wins whenever it is still a live
/// session. Otherwise a session started for the current agent wins, else the
/// first live session; null when none.
/// </summary>
public static class ActiveTabPlanner
{
    public static string? Resolve(
        IReadOnlyList<(string Id, string AgentId)> sessions,
        string? rememberedSessionId,
        string? routeAgentId)
    {
        // Empty input returns before any lookup, so sessions[0] below is only read when at least
        // one session exists.
        if (sessions.Count == 0)
            return null;

        // 1. Remembered tab, while still open.
        if (rememberedSessionId is not null &&
            sessions.Any(s => string.Equals(s.Id, rememberedSessionId, StringComparison.Ordinal)))
        {
            // The remembered id wins even when it belongs to a different agent than the route.
            return rememberedSessionId;
        }

        // 2. Else a live session for the routed agent.
        foreach (var s in sessions)
        {
            // A null routeAgentId matches only a session whose AgentId is also null; when several
            // match, the earliest in list order wins.
            if (string.Equals(s.AgentId, routeAgentId, StringComparison.Ordinal))
                return s.Id;
        }

        // 3. Else the first live session.
        return sessions[0].Id;
    }
}
