/*
 * Answers a workspace query by delegating to the workspace reader for the query's folder, passing
 * the cancellation token through and returning the reader's task directly.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Dotnet;

public sealed class GetDotnetWorkspaceQueryHandler : IQueryHandler<GetDotnetWorkspaceQuery, DotnetWorkspace>
{
    private readonly DotnetWorkspaceReader workspaces;

    public GetDotnetWorkspaceQueryHandler(DotnetWorkspaceReader workspaces)
    {
        this.workspaces = workspaces;
    }

    public Task<DotnetWorkspace> HandleAsync(GetDotnetWorkspaceQuery query, CancellationToken ct = default)
    {
        // A null query throws ArgumentNullException before the reader is touched.
        ArgumentNullException.ThrowIfNull(query);

        // A null preferred solution leaves the choice of solution to the reader.
        return this.workspaces.ReadAsync(query.Folder, preferredSolution: null, ct);
    }
}
