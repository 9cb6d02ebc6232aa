/*
 * Stores a folder's .NET preferences in the state store; the write happens synchronously inside
 * HandleAsync, so the returned task is already complete when the caller receives it.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Dotnet;

public sealed class SetDotnetPrefsCommandHandler : ICommandHandler<SetDotnetPrefsCommand>
{
    private readonly IStateStore state;

    public SetDotnetPrefsCommandHandler(IStateStore state)
    {
        this.state = state;
    }

    public Task HandleAsync(SetDotnetPrefsCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        this.state.SetWorkspaceDotnetPrefs(command.Folder, command.Prefs);
        return Task.CompletedTask;
    }
}
