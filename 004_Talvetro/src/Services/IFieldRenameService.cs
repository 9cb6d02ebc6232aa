namespace Talvetro.Services;

/// <summary>Probes, plans and applies field renames in a folder.</summary>
public interface IFieldRenameService
{
    /// <summary>
    /// Takes no folder, unlike PlanAsync and ApplyAsync, so availability does not depend on one.
    /// </summary>
    Task<RenameAvailability> ProbeAsync(CancellationToken ct = default);

    Task<RenamePlan> PlanAsync(string folder, CancellationToken ct = default);

    Task<RenameApplyResult> ApplyAsync(string folder, CancellationToken ct = default);
}
