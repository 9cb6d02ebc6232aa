/*
 * Starts or reattaches an agent session for a folder and returns a handle describing it. The agent
 * is the requested one, or the default when no id is given or the id is unknown. Four paths are
 * tried in order: reattach to a given worktree, create a new worktree, force a new session, or
 * reuse a running one. Worktree paths record the worktree in state, and every path records the
 * folder and agent as used.
 */
using Talvetro.Cqrs;
using Talvetro.Configuration;
using Talvetro.Services;
using Microsoft.Extensions.Options;

namespace Talvetro.Operations.Sessions;

public sealed class StartSessionCommandHandler(
    ISessionManager sessions,
    IStateStore state,
    IAgentStore agents,
    IWorktreeService worktrees,
    IOptionsMonitor<TalvetroOptions> options) : ICommandHandler<StartSessionCommand, SessionHandle>
{
    public async Task<SessionHandle> HandleAsync(StartSessionCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var agent = command.AgentId is not null
            ? (agents.Get(command.AgentId) ?? agents.GetDefault())
            : agents.GetDefault();

        var repoRoot = await worktrees.GetRepoRootAsync(command.Folder, ct).ConfigureAwait(false);
        // A new worktree needs the command to ask for it, the option to be enabled, and the folder
        // to be inside a repository.
        var useWorktree = command.Worktree && options.CurrentValue.WorktreesEnabled && repoRoot is not null;

        string? worktreePath = null;
        string? branch = null;

        IPtySession session;
        bool alreadyRunning;

        var reattach = command.WorktreePath;
        // Reattach wins over useWorktree and works even with worktrees disabled, but is skipped
        // outside a repository.
        if (!string.IsNullOrEmpty(reattach) && repoRoot is not null)
        {
            worktreePath = reattach;
            // The branch comes from stored worktrees by exact path; an unrecorded path keeps a
            // null branch, which is recorded as an empty string.
            branch = state.GetWorktrees(repoRoot).FirstOrDefault(w => string.Equals(w.Path, reattach!, StringComparison.Ordinal))?.Branch;
            session = await sessions.StartAsync(command.Folder, agent.Id, agent.Exec, reattach!, repoRoot, ct).ConfigureAwait(false);
            alreadyRunning = false;
            state.RecordWorktree(repoRoot, reattach!, branch ?? string.Empty, agent.Id);
        }
        else if (useWorktree)
        {
            var wt = await worktrees.AddAsync(repoRoot!, agent.Id, ct).ConfigureAwait(false);
            worktreePath = wt.Path;
            branch = wt.Branch;
            session = await sessions.StartAsync(command.Folder, agent.Id, agent.Exec, wt.Path, repoRoot, ct).ConfigureAwait(false);
            alreadyRunning = false;
            state.RecordWorktree(repoRoot!, wt.Path, wt.Branch, agent.Id);
        }
        else if (command.New)
        {
            session = await sessions.StartAsync(command.Folder, agent.Id, agent.Exec, worktreePath: null, repoRoot, ct).ConfigureAwait(false);
            alreadyRunning = false;
        }
        else
        {
            var result = await sessions.GetOrStartAsync(command.Folder, agent.Id, agent.Exec, worktreePath: null, repoRoot, ct).ConfigureAwait(false);
            session = result.Session;
            // Only this path can find a running session; every other path started a new one.
            alreadyRunning = result.WasAlreadyRunning;
        }

        state.RecordUsed(command.Folder, agent.Id);
        return new SessionHandle(session.Id, command.Folder, agent.Id, agent.Name, agent.Exec, alreadyRunning, agent.DarkOnly, worktreePath, repoRoot, branch, session.Description);
    }
}
