namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IFieldRenameService"/>: a couple of plausible targets, and an apply that
/// succeeds while reporting one shadowed site — so both success and receipt states are reachable.
/// </summary>
public sealed class DemoFieldRenameService : IFieldRenameService
{
    private static readonly RenameTarget[] Targets =
    [
        new("SessionManager", "_sessions", "sessions", "src/Talvetro.Infrastructure/Sessions/SessionManager.cs"),
        new("SessionManager", "_gate", "gate", "src/Talvetro.Infrastructure/Sessions/SessionManager.cs"),
        new("PtySession", "_buffer", "buffer", "src/Talvetro.Infrastructure/Sessions/PtySession.cs"),
    ];

    public Task<RenameAvailability> ProbeAsync(CancellationToken ct = default)
        => Task.FromResult(new RenameAvailability(true));

    public Task<RenamePlan> PlanAsync(string folder, CancellationToken ct = default)
        => Task.FromResult(new RenamePlan(Targets.Length, Targets));

    /// <summary>
    /// Every target is counted as renamed with 0 failures. The verify report passes but lists one
    /// shadow site, so the receipt view has content.
    /// </summary>
    public Task<RenameApplyResult> ApplyAsync(string folder, CancellationToken ct = default)
        => Task.FromResult(new RenameApplyResult(Targets.Length, 0,
            new VerifyReport(true, [], [
                new ShadowSite("src/Talvetro.Infrastructure/Sessions/SessionManager.cs", 118,
                    "SessionManager", "SpawnAsync", "sessions")])));
}
