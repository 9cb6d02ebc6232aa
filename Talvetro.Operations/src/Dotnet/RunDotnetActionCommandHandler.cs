/*
 * Turns a build, run, test, clean, restore or watch request into a started command session. The
 * handler reads the workspace again, asks PlanRun for argv, a display label and a toolchain, and
 * swaps the default dotnet executable for a located MSBuild when the plan calls for it. PlanRun is
 * static and works only from the workspace snapshot and request values: it picks the
 * configuration, the run and build projects and a fallback target, then either refuses actions the
 * MSBuild toolchain can't serve or builds dotnet CLI or MSBuild arguments. Every project or
 * solution path it puts on the command line is first checked with Confined against the working
 * directory. Failures come back as failed results, not exceptions.
 */
namespace Talvetro.Operations.Dotnet;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Talvetro.Cqrs;
using Talvetro.Services;

/// <summary>
/// Handles a single action request from workspace read through to a started session, returning the
/// session id on success.
/// </summary>
public sealed class RunDotnetActionCommandHandler : ICommandHandler<RunDotnetActionCommand, DotnetRunResult>
{
    private readonly DotnetWorkspaceReader workspaces;
    private readonly ISessionManager sessions;
    private readonly IWorktreeService worktrees;
    private readonly IMsBuildLocator msbuild;

    public RunDotnetActionCommandHandler(
        DotnetWorkspaceReader workspaces,
        ISessionManager sessions,
        IWorktreeService worktrees,
        IMsBuildLocator msbuild)
    {
        this.workspaces = workspaces;
        this.sessions = sessions;
        this.worktrees = worktrees;
        this.msbuild = msbuild;
    }

    public async Task<DotnetRunResult> HandleAsync(RunDotnetActionCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        // A blank or whitespace Cwd falls back to Folder. The resulting cwd is the root for the
        // workspace read, the confinement check and the session's working directory. Folder still
        // identifies the session owner and is the starting point for the repo-root lookup.
        var cwd = string.IsNullOrWhiteSpace(command.Cwd) ? command.Folder : command.Cwd;
        var workspace = await this.workspaces.ReadAsync(cwd, command.SolutionPath, ct).ConfigureAwait(false);
        // Guards against a workspace that no longer holds a .NET solution or project since the
        // caller last looked.
        if (!workspace.IsDotnet)
        {
            return DotnetRunResult.Failed("No .NET solution or project in this workspace any more.");
        }

        var plan = RunDotnetActionCommandHandler.PlanRun(
            workspace,
            cwd,
            command.Action,
            command.Configuration,
            command.RunProjectPath,
            command.BuildProjectPath,
            command.RunArgs);
        if (plan.Error is not null)
        {
            return DotnetRunResult.Failed(plan.Error);
        }

        // The bare name is resolved by the session when it starts the process; only MSBuild plans
        // replace it with a full path.
        string executable = "dotnet";
        if (plan.Toolchain == DotnetToolchain.MsBuild)
        {
            // MSBuild is located only for plans that need it, so SDK-only workspaces never pay for
            // the search.
            var msbuildPath = await this.msbuild.FindAsync(ct).ConfigureAwait(false);
            if (msbuildPath is null)
            {
                return DotnetRunResult.Failed(RunDotnetActionCommandHandler.MsBuildMissing);
            }

            executable = msbuildPath;
        }

        var repo = await this.worktrees.GetRepoRootAsync(command.Folder, ct).ConfigureAwait(false);
        var session = await this.sessions.StartCommandAsync(
            command.Folder,
            executable,
            plan.Args,
            command.Action.ToString(),
            plan.TargetLabel,
            cwd,
            repo,
            ct).ConfigureAwait(false);

        return new DotnetRunResult(session.Id);
    }

    /// <summary>
    /// The advice differs by OS because the lookup looks for Visual Studio or Build Tools on
    /// Windows and for a PATH entry elsewhere.
    /// </summary>
    private static string MsBuildMissing => OperatingSystem.IsWindows()
        ? "This solution needs MSBuild (it has .NET Framework projects) and none was found. Install Visual Studio or the Build Tools."
        : "This solution needs MSBuild (it has .NET Framework projects) and none is on PATH. Install Mono's msbuild, or build it on Windows.";

    /// <summary>
    /// The argv, target label and toolchain for a build, run, test, clean, restore or watch, with every
    /// project or solution file kept inside the workspace folder.
    /// </summary>
    internal static RunPlan PlanRun(
        DotnetWorkspace workspace,
        string root,
        DotnetAction action,
        string? configuration,
        string? runProjectPath,
        string? buildProjectPath,
        string? runArgs = null)
    {
        // The requested configuration must match a listed one exactly, comparing case-sensitively;
        // otherwise the first listed one is used, or null if none are listed. For example,
        // "release" against ["Debug", "Release"] picks "Debug".
        var config = configuration is not null && workspace.Configurations.Contains(configuration, StringComparer.Ordinal)
            ? configuration
            : workspace.Configurations.FirstOrDefault();

        // A run path that matches no runnable project falls back to the first runnable project instead of
        // failing.
        var runProject = workspace.Projects.FirstOrDefault(p => p.Kind == DotnetProjectKind.Runnable && string.Equals(p.Path, runProjectPath, StringComparison.Ordinal))
            ?? workspace.Projects.FirstOrDefault(p => p.Kind == DotnetProjectKind.Runnable);
        // An unmatched build path gives null as well, so Build and Clean then fall back to the
        // solution target.
        var buildProject = buildProjectPath is null
            ? null
            : workspace.Projects.FirstOrDefault(p => string.Equals(p.Path, buildProjectPath, StringComparison.Ordinal));
        // With no solution file, a workspace of exactly one project uses that project file as its
        // solution-level target; otherwise there is no target.
        var solution = workspace.SolutionPath ?? (workspace.Projects.Count == 1 ? workspace.Projects[0].Path : null);

        // The toolchain comes from the project the action will actually use. A Build or Clean of a
        // picked legacy project, or a Run or Watch of a legacy runnable project, needs MSBuild.
        // Test, Restore, and Build or Clean with no picked project follow the workspace-wide flag.
        // A Run with no runnable project stays on the SDK and fails further down.
        var toolchain = (action, buildProject, runProject) switch
        {
            (DotnetAction.Build or DotnetAction.Clean, var p, _) when p is not null => p.IsLegacy ? DotnetToolchain.MsBuild : DotnetToolchain.Sdk,
            (DotnetAction.Run or DotnetAction.Watch, _, var p) => p?.IsLegacy == true ? DotnetToolchain.MsBuild : DotnetToolchain.Sdk,
            _ => workspace.RequiresMsBuild ? DotnetToolchain.MsBuild : DotnetToolchain.Sdk
        };
        if (toolchain == DotnetToolchain.MsBuild)
        {
            // The Run/Watch arm above yields MsBuild only when runProject is non-null and legacy,
            // so the null-forgiving operator here never sees null.
            return action switch
            {
                DotnetAction.Run => RunPlan.Failed(runProject!.Name + " is a .NET Framework project — `dotnet run` can't run it. Build it and start the output yourself."),
                DotnetAction.Watch => RunPlan.Failed(runProject!.Name + " is a .NET Framework project — `dotnet watch` doesn't support it."),
                DotnetAction.Test => RunPlan.Failed("This solution has .NET Framework projects — `dotnet test` can't run their tests. Use vstest.console from your Visual Studio install."),
                _ => PlanMsBuild(workspace, root, action, config, buildProject, solution)
            };
        }

        // The verb is the lowercased enum name, for example Build becomes "build".
        var args = new List<string> { action.ToString().ToLowerInvariant() };
        string label;
        switch (action)
        {
            case DotnetAction.Run:
            case DotnetAction.Watch:
                if (runProject is null)
                {
                    return RunPlan.Failed("This solution has no runnable project to run.");
                }

                if (!RunDotnetActionCommandHandler.Confined(runProject.Path, root))
                {
                    return RunPlan.Failed("That project is outside the workspace.");
                }

                // Watch puts "run" after the project option so that dotnet watch runs the project
                // and restarts it on changes.
                if (action == DotnetAction.Watch)
                {
                    args.Add("--project");
                    args.Add(runProject.Path);
                    args.Add("run");
                }
                else
                {
                    args.Add("--project");
                    args.Add(runProject.Path);
                }

                label = runProject.Name;
                break;

            case DotnetAction.Build:
            case DotnetAction.Clean:
                // A null target adds no path, so the dotnet command names no project or solution
                // file and runs in the working directory.
                var target = buildProject?.Path ?? solution;
                if (target is not null && !RunDotnetActionCommandHandler.Confined(target, root))
                {
                    return RunPlan.Failed("That build target is outside the workspace.");
                }

                if (target is not null)
                {
                    args.Add(target);
                }

                label = buildProject?.Name ?? RunDotnetActionCommandHandler.SolutionLabel(workspace, root);
                break;

            // Covers Test, Restore and any other action, all of which target the solution when
            // there is one.
            default:
                if (solution is not null && !RunDotnetActionCommandHandler.Confined(solution, root))
                {
                    return RunPlan.Failed("That solution is outside the workspace.");
                }

                if (solution is not null)
                {
                    args.Add(solution);
                }

                label = RunDotnetActionCommandHandler.SolutionLabel(workspace, root);
                break;
        }

        // Restore takes no configuration option, so -c is left off for it.
        if (action != DotnetAction.Restore && config is not null)
        {
            args.Add("-c");
            args.Add(config);
        }

        // Extra arguments go after "--" so they reach the launched app rather than the dotnet CLI.
        // For example, Run with config Debug gives ["run", "--project", path, "-c", "Debug", "--",
        // then the split run args].
        if (action is DotnetAction.Run or DotnetAction.Watch)
        {
            var extra = DotnetRunArgs.Split(runArgs);
            if (extra.Count > 0)
            {
                args.Add("--");
                args.AddRange(extra);
            }
        }

        // Toolchain is left at its default of Sdk here.
        return new RunPlan(args, label, null);
    }

    private static RunPlan PlanMsBuild(
        DotnetWorkspace workspace,
        string root,
        DotnetAction action,
        string? config,
        DotnetProject? buildProject,
        string? solution)
    {
        // Only Build and Clean can target a picked project; Restore always targets the solution or
        // single project.
        var target = action is DotnetAction.Build or DotnetAction.Clean
            ? buildProject?.Path ?? solution
            : solution;
        if (target is null)
        {
            return RunPlan.Failed("Nothing to build — this workspace has no solution or single project.");
        }

        if (!RunDotnetActionCommandHandler.Confined(target, root))
        {
            return RunPlan.Failed("That build target is outside the workspace.");
        }

        // The target comes first and is followed by the target switch; Build is also used for any
        // action not listed here.
        var args = new List<string> { target, action switch
        {
            DotnetAction.Clean => "/t:Clean",
            DotnetAction.Restore => "/t:Restore",
            _ => "/t:Build"
        }};
        if (action != DotnetAction.Restore && config is not null)
        {
            args.Add("/p:Configuration=" + config);
        }

        // Keeps MSBuild's console output at minimal verbosity.
        args.Add("/v:m");

        // The pattern "Build or Clean" binds to the action alone, so the project name is used only
        // when a build project was picked for one of those two actions.
        var label = buildProject is not null && action is DotnetAction.Build or DotnetAction.Clean
            ? buildProject.Name
            : RunDotnetActionCommandHandler.SolutionLabel(workspace, root);
        return new RunPlan(args, label, null, DotnetToolchain.MsBuild);
    }

    /// <summary>
    /// Falls back from the solution name to the only project's name, then to the root folder's name
    /// after a trailing separator is trimmed, so "/src/app/" gives "app".
    /// </summary>
    private static string SolutionLabel(DotnetWorkspace workspace, string root) =>
        workspace.SolutionName ?? (workspace.Projects.Count == 1 ? workspace.Projects[0].Name : Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)));

    /// <summary>
    /// Both paths are made absolute before comparing, and relative inputs are resolved against the
    /// process's current directory. The root gets exactly one trailing separator, so "/work/app"
    /// does not admit "/work/app2/x", and the root itself does not count as inside. The comparison
    /// is ordinal and so case-sensitive. Blank input is always rejected.
    /// </summary>
    internal static bool Confined(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.Ordinal);
    }

    /// <summary>
    /// When Error is set, the handler returns it straight away and never reads the other fields;
    /// Failed leaves the argv empty, the label blank and the toolchain at Sdk.
    /// </summary>
    internal sealed record RunPlan(IReadOnlyList<string> Args, string TargetLabel, string? Error, DotnetToolchain Toolchain = DotnetToolchain.Sdk)
    {
        public static RunPlan Failed(string error) => new(Array.Empty<string>(), string.Empty, error);
    }
}
