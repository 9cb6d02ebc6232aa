namespace Talvetro.Services;

/// <summary>
/// Where the running host lives and what its installer relaunches.
/// </summary>
internal sealed record InstallLayout(
    string InstallTarget,
    string StagedPayload,
    string RelaunchExe,
    string RelaunchArg,
    bool IsMacApp);
