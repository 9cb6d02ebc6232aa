/*
 * Sets a session's description in memory and persists it keyed by worktree path and agent id; an
 * unknown session id does nothing.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Sessions;

public sealed class SetSessionDescriptionCommandHandler(ISessionManager sessions, IStateStore state) : ICommandHandler<SetSessionDescriptionCommand>
{
    public Task HandleAsync(SetSessionDescriptionCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var session = sessions.Get(command.SessionId);
        if (session is null)
            return Task.CompletedTask;

        // Blank or whitespace-only text clears the description to null; other text is stored
        // trimmed.
        var description = string.IsNullOrWhiteSpace(command.Description) ? null : command.Description.Trim();
        session.SetDescription(description);
        state.SetSessionDescription(session.WorktreePath, session.AgentId, description);
        return Task.CompletedTask;
    }
}
