/*
 * Helpers for tests that need a real git repository. Git runs the git command line and fails the
 * test on a non-zero exit code. Init builds a repository with one commit. Services builds a
 * provider with the git, workspace, worktree, clone, preview and state services, plus the handlers
 * registered by AddCqrs.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Tests.Support;

/// <summary>A temporary git repository and the real services over it, reached through the handlers.</summary>
internal static class GitWorkspace
{
    public static string Git(string cwd, params string[] args)
    {
        // Each argument goes into ArgumentList separately, so values with spaces reach git as
        // single arguments.
        var psi = new ProcessStartInfo("git") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stdout is read asynchronously while stderr is read to its end. Draining both pipes at
        // once keeps either one from filling up and stalling git.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // The assertion message carries the command and its stderr, so a failing git call explains
        // itself.
        Assert.True(p.ExitCode == 0, $"git {string.Join(' ', args)}: {stderr}");
        // Result waits for the stdout read started before the exit wait and returns the full
        // output.
        return stdout.Result;
    }

    /// <summary>A repository in <paramref name="dir"/> on branch main whose first commit holds <paramref name="files"/>.</summary>
    public static string Init(string dir, params (string Path, string Text)[] files)
    {
        Directory.CreateDirectory(dir);
        // -b main fixes the branch name regardless of the machine's default. The local user
        // settings let the commit run without a global identity.
        Git(dir, "init", "-q", "-b", "main");
        Git(dir, "config", "user.name", "Test");
        Git(dir, "config", "user.email", "test@example.com");
        foreach (var (path, text) in files)
        {
            // Parent folders are created first, so file paths in the tuple may include subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        Git(dir, "add", "-A");
        Git(dir, "commit", "-q", "-m", "initial");
        return dir;
    }

    public static ServiceProvider Services(string stateDir, string worktreesDir = "")
    {
        var services = new ServiceCollection();
        services.Configure<TalvetroOptions>(o => { o.StateDir = stateDir; o.WorktreesDir = worktreesDir; });
        services.AddSingleton<IGitService, GitService>();
        services.AddSingleton<IWorkspaceFiles, WorkspaceFiles>();
        services.AddSingleton<IWorkspaceWatcher, WorkspaceWatcher>();
        services.AddSingleton<IWorkspaceSnapshotCache, WorkspaceSnapshotCache>();
        services.AddSingleton<IWorktreeService, WorktreeService>();
        services.AddSingleton<IGitCloneService, GitCloneService>();
        services.AddSingleton<IHighlighter, TextMateHighlighter>();
        services.AddSingleton<IPreviewRenderer, PreviewRenderer>();
        services.AddSingleton<IStateStore, StateStore>();
        // AddCqrs registers handlers from the assembly containing StartSessionCommandHandler;
        // Dispatcher below resolves the dispatcher from this provider.
        services.AddCqrs(typeof(Talvetro.Operations.Sessions.StartSessionCommandHandler).Assembly);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Extension method, so a test can write provider.Dispatcher() to reach the root provider's
    /// dispatcher.
    /// </summary>
    public static IDispatcher Dispatcher(this ServiceProvider sp) => sp.GetRequiredService<IDispatcher>();
}
