/*
 * Reports whether field renaming is available by forwarding a probe to the rename service. The
 * query object itself is never read, so it is not null-checked.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

public sealed class GetRenameAvailabilityQueryHandler : IQueryHandler<GetRenameAvailabilityQuery, RenameAvailability>
{
    private readonly IFieldRenameService rename;

    public GetRenameAvailabilityQueryHandler(IFieldRenameService rename)
    {
        this.rename = rename;
    }

    public Task<RenameAvailability> HandleAsync(GetRenameAvailabilityQuery query, CancellationToken ct = default)
    {
        return this.rename.ProbeAsync(ct);
    }
}
