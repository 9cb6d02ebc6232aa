namespace Talvetro.Services;

/// <summary>What one project file builds into.</summary>
public enum DotnetProjectKind { Runnable, Test, Library }

/// <summary>Which toolchain a <see cref="DotnetWorkspace"/> resolved to.</summary>
public enum DotnetToolchain { Sdk, MsBuild }

/// <summary>A .NET workspace: the chosen solution (if any), its projects and configurations.</summary>
public sealed record DotnetWorkspace(
    string? SolutionPath, string? SolutionName, IReadOnlyList<DotnetProject> Projects,
    IReadOnlyList<string> Configurations, IReadOnlyList<DotnetSolutionRef> Candidates)
{
    public static DotnetWorkspace None { get; } = new(null, null, [], [], []);

    public bool IsDotnet => Projects.Count > 0;

    public bool RequiresMsBuild => Projects.Any(p => p.IsLegacy);
}

public sealed record DotnetProject(string Name, string Path, DotnetProjectKind Kind, string? UserSecretsId, bool IsLegacy);

public sealed record DotnetSolutionRef(string Path, string Name, string RelPath);

/// <summary>Per-workspace .NET dock choices.</summary>
public sealed record DotnetPrefs(
    string? Configuration, string? RunProjectPath, string? BuildProjectPath, string? SolutionPath, string? RunArgs);
