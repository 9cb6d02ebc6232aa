using Talvetro.Services;

namespace Talvetro.Operations.Dotnet;

/// <summary>
/// Resolves a .NET workspace read model: explicit <c>preferredSolution</c> wins, otherwise use the folder's
/// remembered solution preference, otherwise root detection.
/// </summary>
public sealed class DotnetWorkspaceReader
{
    /// <summary>
    /// The explicit choice passed to ReadAsync is never written back here; only the stored
    /// preference is read.
    /// </summary>
    private readonly IDotnetService dotnet;
    private readonly IStateStore state;

    public DotnetWorkspaceReader(IDotnetService dotnet, IStateStore state)
    {
        this.dotnet = dotnet;
        this.state = state;
    }

    /// <param name="preferredSolution">An explicit solution path from the client (the picker). Wins over the stored preference.</param>
    public Task<DotnetWorkspace> ReadAsync(string folder, string? preferredSolution = null, CancellationToken ct = default)
    {
        // The caller's explicit choice (the solution picker) wins; otherwise this folder's remembered choice.
        var wanted = preferredSolution ?? Remembered(folder);
        return dotnet.GetWorkspaceAsync(folder, wanted, ct);
    }

    /// <summary>
    /// Returns null on a blank folder or when the state store throws an I/O or access error, so
    /// detection falls back to the root instead of failing the read.
    /// </summary>
    private string? Remembered(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try { return state.GetWorkspaceDotnetPrefs(folder)?.SolutionPath; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
