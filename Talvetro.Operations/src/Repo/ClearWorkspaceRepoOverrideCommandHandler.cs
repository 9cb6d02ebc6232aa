/*
 * Handles the clear-override command by removing the folder's stored binding from the shared
 * binding store, synchronously.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>Removes a folder's repo binding override.</summary>
public sealed class ClearWorkspaceRepoOverrideCommandHandler(IRepoBindingStore bindings) : ICommandHandler<ClearWorkspaceRepoOverrideCommand>
{
    public Task HandleAsync(ClearWorkspaceRepoOverrideCommand command, CancellationToken ct = default)
    {
        bindings.Clear(command.Folder);
        // Nothing is awaited, so an already-completed task is returned.
        return Task.CompletedTask;
    }
}
