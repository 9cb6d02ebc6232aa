/*
 * Reports whether a folder is a .NET workspace by asking the .NET service synchronously and
 * returning its answer as an already completed task.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Dotnet;

public sealed class IsDotnetWorkspaceQueryHandler : IQueryHandler<IsDotnetWorkspaceQuery, bool>
{
    private readonly IDotnetService dotnet;

    public IsDotnetWorkspaceQueryHandler(IDotnetService dotnet)
    {
        this.dotnet = dotnet;
    }

    public Task<bool> HandleAsync(IsDotnetWorkspaceQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        return Task.FromResult(this.dotnet.IsDotnetWorkspace(query.Folder));
    }
}
