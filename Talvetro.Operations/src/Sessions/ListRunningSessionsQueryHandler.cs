/*
 * Two query handlers that forward to the session manager, one for a folder's sessions and one for
 * all running sessions, each wrapping the synchronous result in a completed task and ignoring the
 * token.
 */
using Talvetro.Cqrs;
using Talvetro.Services;
using System.Collections.Generic;

namespace Talvetro.Operations.Sessions;

public sealed class ListFolderSessionsQueryHandler(ISessionManager sessions) : IQueryHandler<ListFolderSessionsQuery, IReadOnlyList<RunningSession>>
{
    public Task<IReadOnlyList<RunningSession>> HandleAsync(ListFolderSessionsQuery query, CancellationToken ct = default)
        => Task.FromResult(sessions.ListForFolder(query.Folder));
}

public sealed class ListRunningSessionsQueryHandler(ISessionManager sessions) : IQueryHandler<ListRunningSessionsQuery, IReadOnlyList<RunningSession>>
{
    public Task<IReadOnlyList<RunningSession>> HandleAsync(ListRunningSessionsQuery query, CancellationToken ct = default)
        => Task.FromResult(sessions.ListRunning());
}
