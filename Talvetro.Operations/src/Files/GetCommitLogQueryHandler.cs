/*
 * Fetches a folder's commit log, capped by the query's limit, by passing straight through to the
 * git service without awaiting.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetCommitLogQueryHandler : IQueryHandler<GetCommitLogQuery, CommitLog>
{
    private readonly IGitService _git;

    public GetCommitLogQueryHandler(IGitService git)
    {
        _git = git;
    }

    public Task<CommitLog> HandleAsync(GetCommitLogQuery query, CancellationToken ct = default) =>
        _git.GetLogAsync(query.Folder, query.Limit, ct);
}
