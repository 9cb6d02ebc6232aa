/*
 * Stores environment variables for a workspace path through the state store, passing an empty
 * dictionary when the command's map is null.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.State;

public sealed class SetWorkspaceEnvCommandHandler(IStateStore state) : ICommandHandler<SetWorkspaceEnvCommand>
{
    public Task HandleAsync(SetWorkspaceEnvCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        state.SetWorkspaceEnv(command.Path, command.Env ?? new Dictionary<string, string>());
        return Task.CompletedTask;
    }
}
