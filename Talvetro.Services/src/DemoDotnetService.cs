namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IDotnetService"/>: a plausible C#/mixed workspace for the demo backend
/// (<see cref="DotnetFolder"/>). Every folder outside it resolves to non-.NET, which drives the
/// browser exactly as a Python/Node/Rust folder would.
/// </summary>
public sealed class DemoDotnetService : IDotnetService
{
    /// <summary>The folder the demo backend reports as a C# workspace.</summary>
    public const string DotnetFolder = "/workspace/atlas-api";

    /// <summary>
    /// The same path appears as the only entry in Candidates.
    /// </summary>
    private const string SolutionPath = DotnetFolder + "/Atlas.Api.sln";

    private static readonly DotnetWorkspace Workspace = new(
        SolutionPath: SolutionPath,
        SolutionName: "Atlas.Api.sln",
        Projects:
        [
            new("Atlas.Api", DotnetFolder + "/src/Atlas.Api/Atlas.Api.csproj",
                DotnetProjectKind.Runnable, UserSecretsId: "8f3a1c6e-1d47-4a2b-9c05-b2f7e1d3a940", IsLegacy: false),
            new("Atlas.Worker", DotnetFolder + "/src/Atlas.Worker/Atlas.Worker.csproj", DotnetProjectKind.Runnable, null, false),
            new("Atlas.Domain", DotnetFolder + "/src/Atlas.Domain/Atlas.Domain.csproj", DotnetProjectKind.Library, null, false),
            new("Atlas.Infrastructure", DotnetFolder + "/src/Atlas.Infrastructure/Atlas.Infrastructure.csproj", DotnetProjectKind.Library, null, false),
            new("Atlas.Api.Tests", DotnetFolder + "/tests/Atlas.Api.Tests/Atlas.Api.Tests.csproj", DotnetProjectKind.Test, null, false),
        ],
        Configurations: ["Debug", "Release", "Release-Portable", "CI"],
        Candidates:
        [
            new(DotnetFolder + "/Atlas.Api.sln", "Atlas.Api.sln", "Atlas.Api.sln"),
        ]);

    public bool IsDotnetWorkspace(string folder) => IsDotnetFolder(folder);

    public Task<DotnetWorkspace> GetWorkspaceAsync(string folder, string? preferredSolution = null, CancellationToken ct = default)
        => Task.FromResult(IsDotnetFolder(folder) ? Workspace : DotnetWorkspace.None);

    /// <summary>
    /// Any path containing "/atlas-api" counts, so subfolders and lookalikes such as
    /// "/x/atlas-api-old" also resolve as C#.
    /// </summary>
    private static bool IsDotnetFolder(string folder)
        => folder is not null
           && (string.Equals(folder, DotnetFolder, StringComparison.Ordinal)
               || folder.Contains("/atlas-api", StringComparison.Ordinal));
}
