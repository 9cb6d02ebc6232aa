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

public sealed record RenameAvailability(bool Available, string? Reason = null);

public sealed record RenameTarget(string Type, string Field, string NewName, string? File);

public sealed record RenamePlan(int Count, IReadOnlyList<RenameTarget> Targets, string? Error = null);

public sealed record RenameApplyResult(int Renamed, int Failed, VerifyReport? Verify, string? Error = null);

/// <summary>What a build and a shadow scan found after a rename was applied.</summary>
public sealed record VerifyReport(bool BuildOk, IReadOnlyList<RenameDiagnostic> Diagnostics, IReadOnlyList<ShadowSite> ShadowSites);

public sealed record RenameDiagnostic(string Code, string File, int Line, string Message);

/// <summary>A method where a local or parameter hides a field of the same name.</summary>
public sealed record ShadowSite(string File, int Line, string Type, string Method, string Field);
