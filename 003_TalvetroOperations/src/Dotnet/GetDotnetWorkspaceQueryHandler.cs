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
        ArgumentNullException.ThrowIfNull(query);

        // A null project file leaves the choice of project to the reader.
        return this.workspaces.ReadAsync(query.Folder, preferredSolution: null, ct);
    }
}
