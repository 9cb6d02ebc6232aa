/*
 * Handles the set-override command by storing the folder's binding, which the workspace resolver
 * checks before any git remote.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>Stores a folder's repo binding override.</summary>
public sealed class SetWorkspaceRepoOverrideCommandHandler(IRepoBindingStore bindings)
    : ICommandHandler<SetWorkspaceRepoOverrideCommand>
{
    public Task HandleAsync(SetWorkspaceRepoOverrideCommand command, CancellationToken ct = default)
    {
        // A blank or whitespace provider is stored as "gitea"; owner and repo are stored as given.
        bindings.Set(command.Folder, new RepoBinding(string.IsNullOrWhiteSpace(command.Provider) ? "gitea" : command.Provider, command.Owner, command.Repo));
        return Task.CompletedTask;
    }
}
