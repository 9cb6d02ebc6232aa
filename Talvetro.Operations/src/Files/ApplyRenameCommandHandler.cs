using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

/// <summary>
/// Handled as a query handler so the result of applying the rename comes back
/// to the caller.
/// </summary>
public sealed class ApplyRenameCommandHandler : IQueryHandler<ApplyRenameCommand, RenameApplyResult>
{
    private readonly IFieldRenameService rename;

    public ApplyRenameCommandHandler(IFieldRenameService rename)
    {
        this.rename = rename;
    }

    /// <summary>
    /// The folder is the only input; which fields get renamed is decided by the service.
    /// </summary>
    public Task<RenameApplyResult> HandleAsync(ApplyRenameCommand command, CancellationToken ct = default)
    {
        // Null is rejected before any rename work starts.
        ArgumentNullException.ThrowIfNull(command);
        return this.rename.ApplyAsync(command.Folder, ct);
    }
}
