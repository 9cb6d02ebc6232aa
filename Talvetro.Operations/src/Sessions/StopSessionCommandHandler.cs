/*
 * Stops the session with the command's id by awaiting the session manager, passing the
 * cancellation token through.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Sessions;

public sealed class StopSessionCommandHandler(ISessionManager sessions) : ICommandHandler<StopSessionCommand>
{
    public async Task HandleAsync(StopSessionCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        await sessions.StopAsync(command.SessionId, ct);
    }
}
