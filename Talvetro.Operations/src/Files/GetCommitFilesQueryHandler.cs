/*
 * Lists the file statuses of one commit by forwarding the query's folder and sha to the git
 * service and returning its task unchanged.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetCommitFilesQueryHandler : IQueryHandler<GetCommitFilesQuery, IReadOnlyList<GitFileStatus>>
{
    private readonly IGitService _git;

    public GetCommitFilesQueryHandler(IGitService git)
    {
        _git = git;
    }

    public Task<IReadOnlyList<GitFileStatus>> HandleAsync(GetCommitFilesQuery query, CancellationToken ct = default) =>
        _git.GetCommitFilesAsync(query.Folder, query.Sha, ct);
}
