using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Talvetro.Services;

/// <summary>
/// Detects the .NET workspace of the editor folder: lists its solutions, the projects inside
/// the chosen one (<c>dotnet sln list</c>, with a file-scan fallback), each project's kind
/// (<see cref="DotnetProjectKind"/>) and any Visual Studio solution configurations. Everything
/// here is best-effort: the editor also works without a .NET project, so an unreadable folder
/// just yields an empty <see cref="DotnetWorkspace"/> and a failing <c>dotnet</c> CLI falls
/// back to a file scan.
/// </summary>
public sealed partial class DotnetService : IDotnetService
{
    private readonly ILogger<DotnetService> logger;

    public DotnetService(ILogger<DotnetService> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Bounds how long the dotnet CLI may run before the file-scan fallback takes over.
    /// </summary>
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Output cap for <c>dotnet sln list</c>: plenty for any real solution, still a ceiling
    /// if the CLI ever prints something long.
    /// </summary>
    private const int MaxListOutputChars = 256 * 1024;

    /// <summary>
    /// How deep below the folder a solution may sit and still be found: covers the
    /// conventional <c>src/&lt;Group&gt;/&lt;Project&gt;</c> layout without turning a large
    /// tree into a full walk.
    /// </summary>
    private const int MaxSolutionDepth = 3;

    /// <summary>
    /// Hard cap on the directories the solution walk visits, so a folder with a huge tree
    /// costs bounded work.
    /// </summary>
    private const int MaxSolutionDirs = 400;

    /// <summary>A monorepo folder carrying many solutions has bounded picker entries too.</summary>
    private const int MaxSolutions = 20;

    private static readonly string[] SkipDirs =
        { "bin", "obj", "node_modules", "artifacts", ".git" };

    internal static IReadOnlyList<string> DefaultConfigurations { get; } =
        new[] { "Debug", "Release" };

    public bool IsDotnetWorkspace(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return false;
        }

        try
        {
            // Any IO or permission failure while probing means "not a .NET workspace" rather than
            // an exception.
            return AnySolution(folder) || EnumerateProjects(folder).Any();
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public async Task<DotnetWorkspace> GetWorkspaceAsync(string folder,
        string? preferredSolution = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return DotnetWorkspace.None;
        }

        IReadOnlyList<string> solutions;
        try
        {
            // An unreadable root folder yields an empty workspace instead of an error.
            solutions = EnumerateSolutions(folder);
        }
        catch (IOException) { return DotnetWorkspace.None; }
        catch (UnauthorizedAccessException) { return DotnetWorkspace.None; }

        if (solutions.Count == 0)
        {
            // With no solution, only .csproj files directly in the folder count. They get the
            // default configurations and no solution list.
            var loose = EnumerateProjects(folder).Select(Classify).ToArray();
            return loose.Length == 0
                ? DotnetWorkspace.None
                : new DotnetWorkspace(null, null, loose, DefaultConfigurations, []);
        }

        // The preferred solution must match a found path exactly, with ordinal case. Otherwise the
        // first entry in scan order is used, which is also the case when no preference is given.
        var active = solutions.FirstOrDefault(
            s => string.Equals(s, preferredSolution, StringComparison.Ordinal)
        ) ?? solutions[0];

        var refs = solutions.Select(s => ToSolutionRef(s, folder)).ToArray();
        var projectPaths = await ListProjectsAsync(folder, active, ct).ConfigureAwait(false);
        // Listed projects that no longer exist on disk are dropped after classification, and the
        // rest are sorted by name ignoring case.
        var projects = projectPaths.Select(Classify)
            .Where(p => File.Exists(p.Path))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var configs = ReadConfigurations(active);
        return new DotnetWorkspace(
            active,
            Path.GetFileName(active),
            projects,
            configs.Count > 0 ? configs : DefaultConfigurations,
            refs);
    }

    private static DotnetSolutionRef ToSolutionRef(string solutionPath, string folder)
    {
        var name = Path.GetFileName(solutionPath);
        string display;
        try
        {
            display = Path.GetRelativePath(folder, solutionPath);
        }
        catch (ArgumentException)
        {
            display = name;
        }

        // The display path always uses '/', for example "src\App\App.sln" becomes
        // "src/App/App.sln" on Windows. If a relative path cannot be computed, the bare file name
        // is shown.
        return new DotnetSolutionRef(solutionPath, name, display.Replace(Path.DirectorySeparatorChar, '/'));
    }

    /// <summary>
    /// Any dot-prefixed directory is skipped, not only .git, and the names in SkipDirs are matched
    /// ignoring case.
    /// </summary>
    private static bool IsSkipped(string directoryName) =>
        directoryName.StartsWith('.')
        || SkipDirs.Contains(directoryName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Scan order, bounded the same way <see cref="AnySolution"/> is: breadth-first from the
    /// folder (depth 0) down to <see cref="MaxSolutionDepth"/>, visiting at most
    /// <see cref="MaxSolutionDirs"/> directories, honoring build/VCS skips. The picker shows at
    /// most 20, so results are ordered shallowest first, <c>.slnx</c> ahead of classic
    /// <c>.sln</c> within a depth, then ordinally by path.
    /// </summary>
    internal static IReadOnlyList<string> EnumerateSolutions(string folder) =>
        WalkSolutions(folder)
            .Take(MaxSolutions)
            .OrderBy(s => s.Depth)
            .ThenBy(s => s.Path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(s => s.Path, StringComparer.Ordinal)
            .Select(s => s.Path)
            .ToArray();

    private static bool AnySolution(string folder) =>
        WalkSolutions(folder).Any();

    private static IEnumerable<(string Path, int Depth)> WalkSolutions(string folder)
    {
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((folder, 0));
        var visited = 0;
        // The visited counter counts every dequeued directory, including ones whose listing fails,
        // so the walk stops after 400 directories however deep the limit would allow. Because this
        // is a lazy iterator, AnySolution stops at the first solution it finds without walking the
        // rest.
        while (queue.Count > 0 && visited < MaxSolutionDirs)
        {
            var (dir, depth) = queue.Dequeue();
            visited++;

            string[] slns;
            try
            {
                // The "*.sln*" pattern can also match other extensions that start with .sln, so
                // IsSolutionFile keeps only exact .sln and .slnx endings.
                slns = Directory.EnumerateFiles(dir, "*.sln*", SearchOption.TopDirectoryOnly)
                    .Where(IsSolutionFile)
                    .ToArray();
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var sln in slns)
            {
                yield return (sln, depth);
            }

            // Solutions at the maximum depth are still yielded above; only their subdirectories
            // are left unqueued, so depth 3 is the deepest level searched.
            if (depth >= MaxSolutionDepth)
            {
                continue;
            }

            string[] subdirs;
            try
            {
                subdirs = Directory.EnumerateDirectories(dir).ToArray();
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var sub in subdirs)
            {
                if (!IsSkipped(Path.GetFileName(sub)))
                {
                    queue.Enqueue((sub, depth + 1));
                }
            }
        }
    }

    internal static bool IsSolutionFile(string path) =>
        path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string> EnumerateProjects(string folder) =>
        Directory.EnumerateFiles(folder, "*.csproj", SearchOption.TopDirectoryOnly);

    private async Task<IReadOnlyList<string>> ListProjectsAsync(
        string folder, string solution, CancellationToken ct)
    {
        try
        {
            var result = await ProcessRunner
                .RunBoundedAsync("dotnet", folder, ListTimeout, MaxListOutputChars, ct,
                    "sln", solution, "list")
                .ConfigureAwait(false);
            if (result.ExitCode == 0)
            {
                // dotnet sln list prints paths relative to the solution's own directory, not the
                // editor folder, so a solution found in a subdirectory resolves correctly.
                var listed = ParseSlnList(result.StdOut, Path.GetDirectoryName(solution) ?? folder);
                // An empty listing is treated like a failure and falls through to the file scan,
                // so a solution with no listed projects still shows the projects on disk.
                if (listed.Count > 0)
                {
                    return listed;
                }
            }

            logger.LogDebug("dotnet sln list failed for {Solution} (exit {Exit}); falling back to a file scan",
                solution, result.ExitCode);
        }
        // Cancellation (folder switch / app exit) is not a CLI failure and must not degrade
        // the project list to a full recursive scan.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "dotnet sln list threw for {Solution}; falling back to a file scan", solution);
        }

        // This fallback scans the whole folder tree, not only the chosen solution's projects.
        return ScanProjects(folder);
    }

    /// <summary>
    /// Parses <c>dotnet sln list</c> output: every line ending in <c>.csproj</c> is a project
    /// path relative to the solution directory, with either slash as separator.
    /// </summary>
    internal static IReadOnlyList<string> ParseSlnList(string? stdout, string solutionDir)
    {
        if (string.IsNullOrWhiteSpace(stdout))
        {
            return Array.Empty<string>();
        }

        var projects = new List<string>();
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim().Trim('\r');
            if (line.Length == 0 || !line.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Both slash styles are mapped to the platform separator so Windows-style CLI output
            // also combines correctly on other systems.
            var normalized = line.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            projects.Add(Path.GetFullPath(Path.Combine(solutionDir, normalized)));
        }

        return projects;
    }

    internal static IReadOnlyList<string> ScanProjects(string folder)
    {
        var found = new List<string>();
        var stack = new Stack<string>();
        stack.Push(folder);
        // The 200 cap is checked before each directory, so one directory holding many projects can
        // push the result past 200. The scan is depth-first with no depth limit and is bounded
        // only by this cap and the skipped directories.
        while (stack.Count > 0 && found.Count < 200)
        {
            var dir = stack.Pop();
            try
            {
                found.AddRange(Directory.EnumerateFiles(dir, "*.csproj", SearchOption.TopDirectoryOnly));
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    if (!IsSkipped(Path.GetFileName(sub)))
                    {
                        stack.Push(sub);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return found;
    }

    internal static DotnetProject Classify(string projectPath)
    {
        var name = Path.GetFileNameWithoutExtension(projectPath);
        string text;
        try
        {
            text = File.ReadAllText(projectPath);
        }
        catch (IOException)
        {
            // An unreadable project is still listed, as Library with no secrets id and not legacy.
            return new DotnetProject(name, projectPath, DotnetProjectKind.Library, null, false);
        }
        catch (UnauthorizedAccessException)
        {
            return new DotnetProject(name, projectPath, DotnetProjectKind.Library, null, false);
        }

        return new DotnetProject(
            name,
            projectPath,
            ClassifyText(text),
            ReadUserSecretsId(text),
            IsLegacyProjectText(text));
    }

    /// <summary>
    /// Legacy .NET Framework project: a classic <c>&lt;TargetFrameworkVersion&gt;</c> element,
    /// or no SDK declared at all.
    /// </summary>
    internal static bool IsLegacyProjectText(string? projectText)
    {
        if (string.IsNullOrWhiteSpace(projectText))
        {
            return false;
        }

        // A TargetFrameworkVersion element marks the project legacy even when an SDK is also
        // declared, so this check must come before the SDK test.
        if (projectText.Contains("<TargetFrameworkVersion", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Text with no SDK declaration in any of the three recognized forms counts as legacy.
        return !SdkDeclarationPattern().IsMatch(projectText);
    }

    /// <summary>
    /// The <c>&lt;UserSecretsId&gt;</c> declared in a project, when its value passes the
    /// <see cref="UserSecretsIdRules.IsWellFormed"/> guard (project reads are untrusted).
    /// Null when absent or malformed: no secrets to manage for that project.
    /// </summary>
    internal static string? ReadUserSecretsId(string? projectText)
    {
        if (string.IsNullOrWhiteSpace(projectText))
        {
            return null;
        }

        var match = UserSecretsIdPattern().Match(projectText);
        if (!match.Success)
        {
            return null;
        }

        // Whitespace around the id inside the element is ignored before the well-formedness check.
        var id = match.Groups["id"].Value.Trim();
        if (!UserSecretsIdRules.IsWellFormed(id))
        {
            return null;
        }

        return id;
    }

    /// <summary>
    /// Classifies project text. Tests win over everything (a test project is often
    /// <c>Microsoft.NET.Sdk</c> too but is not an application entry); a Web, Worker or
    /// BlazorWebAssembly SDK or an <c>Exe</c>/<c>WinExe</c> output type makes an application.
    /// </summary>
    internal static DotnetProjectKind ClassifyText(string? projectText)
    {
        if (string.IsNullOrWhiteSpace(projectText))
        {
            return DotnetProjectKind.Library;
        }

        // The test markers are checked first, so a test project with OutputType Exe or a Web SDK
        // still classifies as Test.
        if (projectText.Contains("<IsTestProject>true", StringComparison.OrdinalIgnoreCase)
            || projectText.Contains("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase))
        {
            return DotnetProjectKind.Test;
        }

        // Plain Microsoft.NET.Sdk without an Exe or WinExe output type stays Library.
        if (WebSdkPattern().IsMatch(projectText)
            || projectText.Contains("<OutputType>Exe", StringComparison.OrdinalIgnoreCase)
            || projectText.Contains("<OutputType>WinExe", StringComparison.OrdinalIgnoreCase))
        {
            return DotnetProjectKind.Runnable;
        }

        return DotnetProjectKind.Library;
    }

    /// <summary>
    /// Reads the configuration names of a solution. Classic <c>.sln</c> files carry
    /// <c>GlobalSection(SolutionConfigurationPlatforms)</c> with lines like
    /// <c>Debug|Any CPU = Debug|Any CPU</c>; <c>.slnx</c> carries
    /// <c>&lt;Configuration Name="Debug" /&gt;</c>. Returns empty on any read failure so the
    /// caller falls back to <see cref="DefaultConfigurations"/>.
    /// </summary>
    internal static IReadOnlyList<string> ReadConfigurations(string solutionPath)
    {
        try
        {
            return ParseConfigurations(File.ReadAllText(solutionPath));
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    internal static IReadOnlyList<string> ParseConfigurations(string? solutionText)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(solutionText))
        {
            return names;
        }

        var inSection = false;
        foreach (var raw in solutionText.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("GlobalSection(SolutionConfigurationPlatforms)", StringComparison.OrdinalIgnoreCase))
            {
                inSection = true;
                continue;
            }

            if (!inSection)
            {
                continue;
            }

            if (line.StartsWith("EndGlobalSection", StringComparison.OrdinalIgnoreCase))
            {
                // Parsing stops at the first EndGlobalSection after the configuration section, so
                // any later sections are never read.
                break;
            }

            // "Debug|Any CPU = Debug|Any CPU": <configuration>|<platform> = ...
            var eq = line.IndexOf('=');
            // For "Release|x64 = Release|x64", everything before '=' is "Release|x64 " and
            // everything before '|' is "Release ". Trimming inside AddConfiguration then gives
            // "Release".
            var pair = eq >= 0 ? line[..eq] : line;
            var pipe = pair.IndexOf('|');
            var configuration = pipe >= 0 ? pair[..pipe] : pair;
            AddConfiguration(names, configuration);
        }

        // The .slnx pattern is used only when no classic section produced names, so a .sln file
        // never mixes in matches from both formats.
        if (names.Count > 0)
        {
            return names;
        }

        foreach (Match match in SlnxConfigurationPattern().Matches(solutionText))
        {
            AddConfiguration(names, match.Groups["name"].Value);
        }

        return names;
    }

    private static void AddConfiguration(List<string> names, string name)
    {
        name = name.Trim();
        // Duplicates are dropped ignoring case and the first spelling is kept. "Debug|Any CPU" and
        // "Debug|x64" therefore yield a single "Debug".
        if (name.Length > 0 && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            names.Add(name);
        }
    }

    [GeneratedRegex(@"Sdk\s*=\s*""Microsoft\.NET\.Sdk\.(Web|Worker|BlazorWebAssembly)""",
        RegexOptions.IgnoreCase)]
    private static partial Regex WebSdkPattern();

    [GeneratedRegex(@"<Configuration\s+Name\s*=\s*""(?<name>[^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex SlnxConfigurationPattern();

    [GeneratedRegex(@"<UserSecretsId\s*>(?<id>[^<]*)</UserSecretsId\s*>",
        RegexOptions.IgnoreCase)]
    private static partial Regex UserSecretsIdPattern();

    // An SDK declared on the <Project> element, as an <Sdk Name=...> element or on an
    // <Import Sdk=...> makes a project SDK-style.
    [GeneratedRegex(@"<Project\b[^>]*\bSdk\s*=|<Sdk\b[^>]*\bName\s*=|<Import\b[^>]*\bSdk\s*=",
        RegexOptions.IgnoreCase)]
    private static partial Regex SdkDeclarationPattern();
}
