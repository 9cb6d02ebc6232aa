/*
 * Detects .NET workspaces and loads one, optionally preferring a given solution.
 */
namespace Talvetro.Services;

/// <summary>Detects and reads .NET workspaces.</summary>
public interface IDotnetService
{
    bool IsDotnetWorkspace(string folder);

    Task<DotnetWorkspace> GetWorkspaceAsync(string folder, string? preferredSolution = null, CancellationToken ct = default);
}
