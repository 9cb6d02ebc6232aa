using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

/// <summary>
/// Owns none of the planning — <see cref="IFieldRenameService"/> does. This is
/// pure routing.
/// </summary>
public sealed class GetRenamePlanQueryHandler : IQueryHandler<GetRenamePlanQuery, RenamePlan>
{
    private readonly IFieldRenameService rename;

    public GetRenamePlanQueryHandler(IFieldRenameService rename)
    {
        this.rename = rename;
    }

    public Task<RenamePlan> HandleAsync(GetRenamePlanQuery query, CancellationToken ct = default)
    {
        // A null query throws here instead of inside the rename service.
        ArgumentNullException.ThrowIfNull(query);
        return this.rename.PlanAsync(query.Folder, ct);
    }
}
