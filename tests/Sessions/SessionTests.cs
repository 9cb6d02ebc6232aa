/*
 * Covers the session manager and its handlers, using a SessionHost with bash as the agent program.
 * The tests cover agent shells started in a folder, command sessions that run to an exit code,
 * worktree sessions, startup routing and shutdown. Starting the same folder and agent twice reuses
 * the running session. Once a session is stopped, or its process exits on its own, it leaves the
 * list and the next start is fresh. Stopped sessions report exit code -1, and a description set on
 * a session returns for the next session of that folder and agent. The last test runs the same
 * calls against DemoSessionManager.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Talvetro.Operations.Agents;
using Talvetro.Operations.Sessions;
using Talvetro.Operations.State;
using Talvetro.Services;

namespace Talvetro.Tests.Sessions;

public sealed class SessionTests
{
    [Fact]
    public async Task AgentSessionRunsBashIsReusedListedDescribedAndStopped()
    {
        await using var host = new SessionHost();
        var folder = host.Dir.Path;
        // New false asks for the running session of this folder and agent, if there is one. A null
        // agent id picks the default agent, which here runs bash.
        var start = new StartSessionCommand(folder, null, New: false, Worktree: false, WorktreePath: null);

        var handle = await host.Dispatcher.SendAsync(start);
        Assert.Equal("bash", handle.AgentExec);
        Assert.False(handle.WasAlreadyRunning);
        var session = host.Sessions.Get(handle.SessionId)!;
        // The reader is started before the write, so the echoed output is collected as it arrives.
        var output = SessionHost.ReadUntilAsync(session, "hello");
        // The quotes keep the typed line from containing the word the command prints.
        await session.WriteAsync(Encoding.UTF8.GetBytes("echo \"hel\"\"lo\"\r"));
        Assert.Contains("hello", await output);

        // Sending the same start again returns the same session id, now with WasAlreadyRunning
        // set.
        var again = await host.Dispatcher.SendAsync(start);
        Assert.Equal(handle.SessionId, again.SessionId);
        Assert.True(again.WasAlreadyRunning);

        Assert.Equal(handle.SessionId, Assert.Single(await host.Dispatcher.SendAsync(new ListFolderSessionsQuery(folder))).SessionId);
        Assert.Single(await host.Dispatcher.SendAsync(new ListRunningSessionsQuery()));
        // A path that only shares the folder's text as a prefix lists no sessions.
        Assert.Empty(await host.Dispatcher.SendAsync(new ListFolderSessionsQuery(folder + "-other")));

        // The description is trimmed of surrounding spaces before it is stored.
        await host.Dispatcher.SendAsync(new SetSessionDescriptionCommand(handle.SessionId, "  fix the build "));
        Assert.Equal("fix the build", Assert.Single(host.Sessions.ListForFolder(folder)).Description);

        await host.Dispatcher.SendAsync(new StopSessionCommand(handle.SessionId));
        Assert.True(session.Stopped);
        // A session ended by StopSessionCommand completes ExitedAsync with -1, not with the
        // shell's own exit code.
        Assert.Equal(-1, await session.ExitedAsync);
        Assert.Empty(await host.Dispatcher.SendAsync(new ListRunningSessionsQuery()));

        // The next session in the same folder for the same agent gets the saved description back.
        var next = await host.Dispatcher.SendAsync(start);
        // The new start gets a new session id but the same stored description.
        Assert.NotEqual(handle.SessionId, next.SessionId);
        Assert.Equal("fix the build", next.Description);
    }

    [Fact]
    public async Task StartupResumesTheLastFolderOnlyWhileASessionOfItRuns()
    {
        await using var host = new SessionHost();
        var folder = host.Dir.Path;
        var handle = await host.Dispatcher.SendAsync(new StartSessionCommand(folder, null, New: false, Worktree: false, WorktreePath: null));
        // While a session of the last folder runs, the initial route resumes it and names the
        // folder and the agent.
        Assert.Equal(new InitialRoute(true, folder, handle.AgentId), await host.Dispatcher.SendAsync(new ResolveInitialRouteQuery()));

        // Its last tab closed: the workspaces page shows, and no new shell starts.
        await host.Dispatcher.SendAsync(new StopSessionCommand(handle.SessionId));
        Assert.False((await host.Dispatcher.SendAsync(new ResolveInitialRouteQuery())).ResumeSession);
    }

    [Fact]
    public async Task RemovingARecentFolderStopsItsAgentsSessionsAndDropsOnlyThatRow()
    {
        await using var host = new SessionHost();
        var folder = Directory.CreateDirectory(System.IO.Path.Combine(host.Dir.Path, "a")).FullName;
        var other = Directory.CreateDirectory(System.IO.Path.Combine(host.Dir.Path, "b")).FullName;
        var first = await host.Dispatcher.SendAsync(new StartSessionCommand(folder, null, New: false, Worktree: false, WorktreePath: null));
        // New true starts a second session in the same folder, alongside the first.
        await host.Dispatcher.SendAsync(new StartSessionCommand(folder, null, New: true, Worktree: false, WorktreePath: null));
        var kept = await host.Dispatcher.SendAsync(new StartSessionCommand(other, null, New: false, Worktree: false, WorktreePath: null));
        var session = host.Sessions.Get(first.SessionId)!;

        // Removing the folder's recent row for that agent stops both of its sessions. The session
        // in the other folder keeps running, and its row stays in the recent list.
        await host.Dispatcher.SendAsync(new RemoveRecentFolderCommand(folder, first.AgentId));

        Assert.True(session.Stopped);
        Assert.Empty(host.Sessions.ListForFolder(folder));
        Assert.Equal(kept.SessionId, Assert.Single(host.Sessions.ListRunning()).SessionId);
        Assert.Equal([other], (await host.Dispatcher.SendAsync(new ListRecentFoldersQuery())).Select(r => r.Path));
    }

    [Fact]
    public async Task SessionStartsInANewWorktreeWhichIsListedAndRemovedWithItsBranch()
    {
        await using var host = new SessionHost();
        // Init makes a repository with one commit on main, giving the worktree a commit to branch
        // from.
        var repo = Support.GitWorkspace.Init(System.IO.Path.Combine(host.Dir.Path, "repo"), ("a.txt", "a\n"));

        // Worktree true with no WorktreePath lets the service choose the location and create a
        // branch under the talvetro/ prefix.
        var handle = await host.Dispatcher.SendAsync(new StartSessionCommand(repo, null, New: false, Worktree: true, WorktreePath: null));
        Assert.Equal(repo, handle.RepoRoot);
        Assert.StartsWith("talvetro/", handle.Branch);
        Assert.Equal(handle.WorktreePath, host.Sessions.Get(handle.SessionId)!.WorktreePath);
        var listed = Assert.Single((await host.Dispatcher.SendAsync(new ListWorktreesQuery(repo))).Worktrees);
        Assert.Equal((handle.WorktreePath, handle.Branch), (listed.Path, listed.Branch));

        // The session is stopped first. The worktree is then removed along with its branch, and
        // git branch --list confirms the branch is gone by printing nothing.
        await host.Dispatcher.SendAsync(new StopSessionCommand(handle.SessionId));
        var removed = await host.Dispatcher.SendAsync(new RemoveWorktreeCommand(repo, handle.WorktreePath!, false, true));
        Assert.True(removed.Removed && removed.BranchDeleted, removed.Error);
        Assert.Empty((await host.Dispatcher.SendAsync(new ListWorktreesQuery(repo))).Worktrees);
        Assert.Equal("", Support.GitWorkspace.Git(repo, "branch", "--list", handle.Branch!));
    }

    [Fact]
    public async Task AgentThatEndsOnItsOwnLeavesTheListAndTheNextStartIsFresh()
    {
        await using var host = new SessionHost();
        var folder = host.Dir.Path;
        // Calls the manager directly, without going through the dispatcher.
        var first = await host.Sessions.GetOrStartAsync(folder, "bash", "bash");
        await first.Session.WriteAsync(Encoding.UTF8.GetBytes("exit 0\r"));
        // An exit typed inside the shell completes ExitedAsync with the process's real code, 0
        // here, unlike a stop, which gives -1.
        Assert.Equal(0, await first.Session.ExitedAsync.WaitAsync(TimeSpan.FromSeconds(20)));

        // A session that ended on its own is already gone from the folder list, so the next
        // GetOrStartAsync reports a new, not-yet-running session.
        Assert.Empty(host.Sessions.ListForFolder(folder));
        var second = await host.Sessions.GetOrStartAsync(folder, "bash", "bash");
        Assert.False(second.WasAlreadyRunning);
        Assert.NotEqual(first.Session.Id, second.Session.Id);
    }

    [Fact]
    public async Task CommandSessionRunsToItsEndAndKeepsItsExitCodeUntilStopped()
    {
        await using var host = new SessionHost();
        var folder = host.Dir.Path;
        var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;

        // Runs bash -c with sub as the working directory, label Test and target "sub". pwd prints
        // the sub path and exit 3 sets the code.
        var command = await host.Sessions.StartCommandAsync(folder, "bash", ["-c", "pwd; exit 3"], "Test", "sub", sub, null);
        Assert.Contains(sub, await SessionHost.ReadUntilAsync(command, sub));
        Assert.Equal(3, await command.ExitedAsync.WaitAsync(TimeSpan.FromSeconds(20)));

        // Unlike an agent session, the ended command session stays listed with exit code 3 and
        // Idle activity. It is not returned by a lookup on folder and agent.
        var row = Assert.Single(host.Sessions.ListForFolder(folder));
        Assert.Equal((SessionKind.Command, "Test", "sub", 3, SessionActivity.Idle), (row.Kind, row.CommandLabel, row.CommandTarget, row.ExitCode, row.Activity));
        Assert.Null(host.Sessions.Get(folder, "bash"));
        // StopAsync returns true the first time and false on the second call, when nothing is left
        // to stop.
        Assert.True(await host.Sessions.StopAsync(command.Id));
        Assert.False(await host.Sessions.StopAsync(command.Id));
    }

    [Fact]
    public async Task HostShutdownEndsEverySession()
    {
        await using var host = new SessionHost();
        var agent = await host.Sessions.StartAsync(host.Dir.Path, "bash", "bash");
        // sleep 30 keeps the command running long enough for the shutdown to end it.
        var command = await host.Sessions.StartCommandAsync(host.Dir.Path, "sleep", ["30"], "Run", "x", null, null);

        // Stopping the hosted service ends both sessions with -1 and empties the running list.
        await host.Services.GetRequiredService<IHostedService>().StopAsync(CancellationToken.None);

        Assert.Equal(-1, await agent.ExitedAsync);
        Assert.Equal(-1, await command.ExitedAsync);
        Assert.Empty(host.Sessions.ListRunning());
    }

    [Fact]
    public async Task AgentWhoseProgramDoesNotExistFailsWithAMessageAndNothingElseBreaks()
    {
        await using var host = new SessionHost();
        var agent = await host.Dispatcher.SendAsync(new SaveAgentCommand(
            new AgentDefinition("", "Ghost", "no-such-agent-program", host.Dir.Path, false, false, false)));

        // Starting an agent whose program can't be found throws InvalidOperationException naming
        // the program, and leaves no running session.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.Dispatcher.SendAsync(new StartSessionCommand(host.Dir.Path, agent.Id, false, false, null)));
        Assert.Contains("no-such-agent-program", ex.Message);
        Assert.Empty(host.Sessions.ListRunning());

        // The default agent still starts afterwards.
        var ok = await host.Dispatcher.SendAsync(new StartSessionCommand(host.Dir.Path, null, false, false, null));
        Assert.NotNull(host.Sessions.Get(ok.SessionId));
    }

    [Fact]
    public async Task DemoSessionEchoesWritesAndDemoCommandEndsWithZero()
    {
        // The demo manager is built by hand over a DemoStateStore, with no service host.
        var demo = new DemoSessionManager(new DemoStateStore());
        var started = await demo.GetOrStartAsync("/workspace/atlas-api", "pi", "pi");
        Assert.True((await demo.GetOrStartAsync("/workspace/atlas-api", "pi", "pi")).WasAlreadyRunning);

        // Text written to the demo session comes back in its output, so the reader waits for the
        // typed command itself.
        var output = SessionHost.ReadUntilAsync(started.Session, "ls -la");
        await started.Session.WriteAsync(Encoding.UTF8.GetBytes("ls -la\r"));
        Assert.Contains("ls -la", await output);

        var build = await demo.StartCommandAsync("/workspace/atlas-api", "dotnet", ["build"], "Build", "Atlas.Api.sln", null, null);
        Assert.Equal(0, await build.ExitedAsync.WaitAsync(TimeSpan.FromSeconds(10)));
        // The folder list holds the agent session with no exit code and the finished build with
        // exit code 0.
        Assert.Equal(new int?[] { null, 0 }, demo.ListForFolder("/workspace/atlas-api").Select(r => r.ExitCode));

        // Stopping by folder and agent returns true and marks the demo session Stopped.
        Assert.True(await demo.StopAsync("/workspace/atlas-api", "pi"));
        Assert.True(started.Session.Stopped);
    }
}
