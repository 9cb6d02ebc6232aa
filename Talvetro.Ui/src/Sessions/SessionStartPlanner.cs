namespace Talvetro.Ui.Sessions;

/// <summary>
/// Decides whether the shell should auto-launch the default agent when an
/// agent page loads. A dormant-but-resumable session also counts as an
/// existing process, otherwise leaving the default agent idle and
/// re-selecting it would start a second agent alongside the dormant one.
/// </summary>
public static class SessionStartPlanner
{
    /// <summary>
    /// True when no work is running — <paramref name="liveAgentSessionCount"/>
    /// counts live sessions, and <paramref name="dormantWorktreeCount"/>
    /// counts dormant-but-resumable conversations. Either being > 0 blocks
    /// the agent-page auto-start.
    /// </summary>
    public static bool ShouldAutoStart(int liveAgentSessionCount, int dormantWorktreeCount) =>
        liveAgentSessionCount == 0 && dormantWorktreeCount == 0;
}
