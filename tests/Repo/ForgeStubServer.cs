/*
 * Runs the ForgeStub project as a child dotnet process on a free loopback port, fed by a seed file
 * of tokens, repositories, issues, workflows and runs. The constructor creates the git workspace
 * first, because the origin remote needs the chosen URL, then writes the seed, starts the process
 * and blocks until an authenticated call succeeds. ForgeCollection makes xUnit share one instance
 * across every class marked with the "forge" collection. Each test's Workbench gets its own state
 * folder and a container from Services, and Restart swaps in a new container on the same folder.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Repo;

/// <summary>
/// The stubs/ForgeStub stand-in, started once for the "forge" collection on a free 127.0.0.1 port,
/// seeded with alice's repositories; alice/demo's git data is a local repository whose origin
/// points back at the stand-in and whose checkout is on "develop".
/// </summary>
public sealed class ForgeStubServer : IDisposable
{
    /// <summary>
    /// The seed maps both tokens to the login "alice".
    /// </summary>
    public const string GiteaToken = "gitea-token-alice";
    public const string GitLabToken = "glpat-alice-0001";

    /// <summary>
    /// Holds the demo workspace and the seed file; it is deleted in Dispose after the process is
    /// stopped.
    /// </summary>
    private readonly TempDir dir = new();
    private readonly Process process;

    public string Url { get; }

    /// <summary>The workspace folder: the git repository behind alice/demo.</summary>
    public string Workspace { get; }

    public ForgeStubServer()
    {
        // The port is fixed here because both the origin remote and the seed use this URL.
        Url = $"http://127.0.0.1:{Support.Tools.FreePort()}";

        // ci.yml has a workflow_dispatch trigger and nightly.yml only a schedule; RepoRunTests
        // depends on this difference.
        Workspace = GitWorkspace.Init(Path.Combine(dir.Path, "demo"),
            (".gitea/workflows/ci.yml", "name: CI\non:\n  push:\n  workflow_dispatch:\njobs:\n  build:\n    runs-on: ubuntu-latest\n"),
            (".gitea/workflows/nightly.yml", "name: Nightly\non:\n  schedule:\n    - cron: '0 2 * * *'\n"));
        // Checking out "develop" makes the workspace branch differ from the default "main", which
        // the ref listing test relies on.
        GitWorkspace.Git(Workspace, "checkout", "-q", "-b", "develop");
        GitWorkspace.Git(Workspace, "remote", "add", "origin", $"{Url}/alice/demo.git");

        // With $$ in the raw string, single braces stay literal JSON and {{...}} inserts the token
        // constants. Run 7 has no branch, run 8 has no conclusion, and release.yml is disabled,
        // each used by later tests.
        var seed = dir.Write("seed.json", $$"""
        {
          "tokens": { "{{GiteaToken}}": "alice", "{{GitLabToken}}": "alice" },
          "repos": [
            { "owner": "alice", "name": "demo", "git": "demo",
              "issues": [
                { "number": 1, "title": "Build fails on a clean clone", "author": "bob", "assignees": ["alice"],
                  "labels": [ { "name": "bug", "color": "d73a4a" } ], "comments": 2 },
                { "number": 2, "title": "Rename the health endpoint", "state": "closed", "author": "bob" } ],
              "workflows": [
                { "id": "ci.yml", "name": "CI", "path": ".gitea/workflows/ci.yml" },
                { "id": "nightly.yml", "name": "Nightly", "path": ".gitea/workflows/nightly.yml" },
                { "id": "release.yml", "name": "Release", "path": ".gitea/workflows/release.yml", "state": "disabled_manually" } ],
              "runs": [
                { "id": 7, "number": 3, "workflow": "ci.yml", "title": "Pin the SDK", "sha": "0123abcd", "actor": "alice",
                  "conclusion": "success", "startedAt": "2026-12-01T10:05:00Z", "completedAt": "2026-12-01T10:09:30Z",
                  "jobs": [
                    { "id": 71, "name": "build", "stage": "build", "conclusion": "success", "runner": "runner-1",
                      "startedAt": "2026-12-01T10:05:00Z", "completedAt": "2026-12-01T10:07:00Z" },
                    { "id": 72, "name": "test", "conclusion": "failure", "runner": "runner-1",
                      "startedAt": "2026-12-01T10:07:00Z", "completedAt": "2026-12-01T10:09:30Z" } ] },
                { "id": 8, "number": 4, "workflow": "ci.yml", "title": "Retry uploads", "branch": "develop",
                  "actor": "alice", "status": "running", "startedAt": "2026-12-02T08:00:00Z" } ] },
            { "owner": "acme", "name": "shop", "ownerIsOrg": true, "private": true } ]
        }
        """);

        var stub = StubDll();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each value as its own argument, so paths with spaces need no
        // quoting.
        foreach (var a in new[] { stub, "--urls", Url, "--seed", seed }) psi.ArgumentList.Add(a);
        process = Process.Start(psi)!;
        // Both streams are redirected and drained with handlers that discard the lines, so the
        // child never stalls on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Blocks the fixture until the stub answers, so no test starts before it is reachable.
        WaitUntilUp();
    }

    /// <summary>A container as the host joins it: the 003 handlers, the real clients and stores, state in its own folder.</summary>
    public ServiceProvider Services(string stateDir)
    {
        var services = new ServiceCollection();
        // The dispatcher and the handlers are picked up from the assembly that holds
        // StartSessionCommandHandler.
        services.AddCqrs(typeof(Talvetro.Operations.Sessions.StartSessionCommandHandler).Assembly);
        services.Configure<TalvetroOptions>(o => o.StateDir = stateDir);
        // Keys are written under the state folder, so a new container on the same folder can
        // unprotect tokens sealed by the previous one.
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(stateDir, "keys")));
        services.AddHttpClient<IGiteaClient, GiteaClient>();
        services.AddHttpClient<IGitLabClient, GitLabClient>();
        services.AddSingleton<IGiteaConnectionStore, GiteaConnectionStore>();
        services.AddSingleton<IGitLabConnectionStore, GitLabConnectionStore>();
        services.AddSingleton<IRepoBindingStore, RepoBindingStore>();
        services.AddSingleton<IGitService, GitService>();
        return services.BuildServiceProvider();
    }

    // The stub project is built beside the tests (ProjectReference without its assembly), in the
    // same configuration and target framework.
    private static string StubDll()
    {
        // The trailing separator is trimmed so that Name is the last folder and Parent is the one
        // above it.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "Talvetro.slnx"))) root = root.Parent!;
        // For output ".../bin/Release/<framework>", this gives
        // "stubs/ForgeStub/bin/Release/<framework>/ForgeStub.dll" under the root that was found.
        return Path.Combine(root.FullName, "stubs", "ForgeStub", "bin", output.Parent!.Name, output.Name, "ForgeStub.dll");
    }

    private void WaitUntilUp()
    {
        using var http = new HttpClient();
        // At most 150 tries 200 ms apart, about 30 seconds of waiting, before the
        // TimeoutException.
        for (var i = 0; i < 150; i++)
        {
            // Stops at once if the child process has already exited, and reports its exit code.
            if (process.HasExited) throw new InvalidOperationException($"ForgeStub exited with {process.ExitCode}");
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Url + "/api/v1/user");
                // The user endpoint needs a known token, so a success status shows the seed has
                // been loaded as well as the port being open.
                req.Headers.Add("Authorization", "token " + GiteaToken);
                if (http.Send(req).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            Thread.Sleep(200);
        }
        throw new TimeoutException("ForgeStub did not start");
    }

    public void Dispose()
    {
        // Kills the whole process tree; exceptions are swallowed, as when the process has already
        // exited.
        try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch { }
        process.Dispose();
        dir.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class ForgeCollection : ICollectionFixture<ForgeStubServer>
{
    public const string Name = "forge";
}

/// <summary>One test's Talvetro: its own state folder and container, talking to the shared stand-in.</summary>
public sealed class Workbench : IDisposable
{
    private readonly TempDir state = new();

    /// <summary>
    /// Builds this test's container on its own state folder and takes the dispatcher from it.
    /// </summary>
    public Workbench(ForgeStubServer forge)
    {
        Forge = forge;
        Provider = forge.Services(state.Path);
        Dispatcher = Provider.GetRequiredService<IDispatcher>();
    }

    private ForgeStubServer Forge { get; }
    public ServiceProvider Provider { get; private set; }
    public IDispatcher Dispatcher { get; private set; }

    /// <summary>A new container on the same state folder, as after a restart.</summary>
    public void Restart()
    {
        // The old provider is disposed before the new one is built, so the new container rebuilds
        // its state only from what was written to the folder.
        Provider.Dispose();
        Provider = Forge.Services(state.Path);
        Dispatcher = Provider.GetRequiredService<IDispatcher>();
    }

    /// <summary>
    /// Requests with a typed response return that response; the object overload below sends
    /// commands that return nothing.
    /// </summary>
    public Task<TResponse> Send<TResponse>(IRequest<TResponse> request) => Dispatcher.SendAsync(request);

    public Task Send(object command) => Dispatcher.SendAsync(command);

    public void Dispose()
    {
        Provider.Dispose();
        state.Dispose();
    }
}
