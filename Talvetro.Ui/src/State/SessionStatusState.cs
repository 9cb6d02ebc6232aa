namespace Talvetro.Ui.State;

// The SESSION status marker: whether the focused folder's toolbench
// running its claiming agent currently has a session that may still be answering — worked,
// or still idle (unanswered prompt). Fed by the client: AgentStatusHost's heartbeat for a
// live process, the managed-session open for a web session; Off when the bench is no longer
// focused or its session has ended. Deliberately NOT Os.AgentState connect/disconnect state.
// In-session only: the fact IS the running process / mounted web session.
public sealed class SessionStatusState
{
    public AgentStatus Status { get; private set; }

    // The focused folder the status belongs to; null while Off. Some shortcuts alternate between
    // this process and another worktree, so the owner is part of every state transition.
    public string? Folder { get; private set; }

    // "Where it's running" indicator for the session that owns this status: its defining
    // claiming agent's Name and executable. Set in the same
    // transition as the status — the chip and the dock swap in one notification, so the
    // indicator can never disagree with the status — and cleared with it on Off. The session
    // is a toolbench's one process (switching folders within a repo relaunches it), so the
    // agent is fixed for its whole lifetime; null while Off or defined by nobody.
    public string? AgentName { get; private set; }
    public string? AgentExec { get; private set; }

    public event Action? Changed;

    // Publish one complete session state. Folder/agent are always supplied so there is no
    // intermediate same-status/new-owner state when one owner stops and another starts.
    public void Set(AgentStatus status, string? folder = null, string? agentName = null, string? agentExec = null)
    {
        // All four fields are assigned before the single Changed, so a listener never sees a new
        // status with the previous owner.
        Status = status;
        // Omitted arguments default to null, so Set(status) alone also clears the folder and agent
        // fields.
        Folder = folder;
        AgentName = agentName;
        AgentExec = agentExec;
        // Raised on every call, even when nothing differs; listeners must tolerate repeats.
        Changed?.Invoke();
    }

    // Session gone or unfocused — the same transition for every reason.
    public void Reset() => Set(AgentStatus.Off, null, null, null);
}
