/*
 * Removes a worktree through the service, optionally forced and with its branch deleted, and drops
 * the stored record only when the result says it was removed; the result is returned unchanged.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Sessions;

public sealed class RemoveWorktreeCommandHandler(IWorktreeService worktrees, IStateStore state) : ICommandHandler<RemoveWorktreeCommand, WorktreeRemoveResult>
{
    public async Task<WorktreeRemoveResult> HandleAsync(RemoveWorktreeCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var result = await worktrees.RemoveAsync(command.RepoRoot, command.WorktreePath, command.Force, command.DeleteBranch, ct)
                                    .ConfigureAwait(false);
        if (result.Removed)
            state.RemoveWorktree(command.WorktreePath);
        return result;
    }
}
