/*
 * Answers a query for a folder's stored .NET preferences by reading them synchronously from the
 * state store and handing the result back as an already completed task.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Dotnet;

public sealed class GetDotnetPrefsQueryHandler : IQueryHandler<GetDotnetPrefsQuery, DotnetPrefs>
{
    private readonly IStateStore state;

    public GetDotnetPrefsQueryHandler(IStateStore state)
    {
        this.state = state;
    }

    public Task<DotnetPrefs> HandleAsync(GetDotnetPrefsQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        return Task.FromResult(this.state.GetWorkspaceDotnetPrefs(query.Folder));
    }
}
