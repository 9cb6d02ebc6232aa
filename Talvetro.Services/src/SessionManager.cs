using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// Owns every live <see cref="PtySession"/> of this server. Agent sessions are keyed by folder (or
/// worktree) and agent, so reopening a workspace re-attaches instead of spawning a second process;
/// command sessions (the .NET dock's builds and runs) are always fresh.
///
/// An agent session that exits on its own leaves the registry; a command session stays until it is
/// stopped, so its tab can still show the exit code. When the host stops, every PTY is disposed.
/// </summary>
public sealed class SessionManager : ISessionManager, IHostedService
{
    private readonly ConcurrentDictionary<string, PtySession> sessions = new(StringComparer.Ordinal);
    private readonly IOptionsMonitor<TalvetroOptions> options;
    private readonly IStateStore state;
    private readonly ISessionEnvProvider envProvider;
    private readonly ILogger<PtySession> ptyLogger;
    private readonly ILogger<SessionManager> logger;
    // Serializes starts, so two get-or-starts for the same folder and agent never spawn two PTYs.
    private readonly SemaphoreSlim startGate = new(1, 1);

    public SessionManager(
        IOptionsMonitor<TalvetroOptions> options,
        IStateStore state,
        ISessionEnvProvider envProvider,
        ILogger<PtySession> ptyLogger,
        ILogger<SessionManager> logger)
    {
        this.options = options;
        this.state = state;
        this.envProvider = envProvider;
        this.ptyLogger = ptyLogger;
        this.logger = logger;
    }

    public Task<SessionStartResult> GetOrStartAsync(string folder, string agentId, string exec, CancellationToken ct = default) =>
        GetOrStartAsync(folder, agentId, exec, worktreePath: null!, repoRoot: null!, ct);

    /// <summary>
    /// Reuses the running agent session whose working directory (the worktree, or the folder when
    /// none is given) and agent match; otherwise starts one.
    /// </summary>
    public async Task<SessionStartResult> GetOrStartAsync(string folder, string agentId, string exec, string worktreePath, string repoRoot, CancellationToken ct = default)
    {
        var cwd = string.IsNullOrEmpty(worktreePath) ? folder : worktreePath;
        await startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var running = Ordered().FirstOrDefault(s =>
                s.Kind == SessionKind.Agent &&
                string.Equals(s.Folder, folder, StringComparison.Ordinal) &&
                string.Equals(s.WorktreePath, cwd, StringComparison.Ordinal) &&
                string.Equals(s.AgentId, agentId, StringComparison.Ordinal));
            if (running is not null)
            {
                return new SessionStartResult(running, true);
            }

            var started = await SpawnAsync(folder, agentId, exec, worktreePath, repoRoot, null, SessionKind.Agent, null, null, ct).ConfigureAwait(false);
            return new SessionStartResult(started, false);
        }
        finally
        {
            startGate.Release();
        }
    }

    public Task<IPtySession> StartAsync(string folder, string agentId, string exec, CancellationToken ct = default) =>
        StartAsync(folder, agentId, exec, worktreePath: null!, repoRoot: null!, ct);

    public async Task<IPtySession> StartAsync(string folder, string agentId, string exec, string worktreePath, string repoRoot, CancellationToken ct = default) =>
        await SpawnAsync(folder, agentId, exec, worktreePath, repoRoot, null, SessionKind.Agent, null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// The command's own args replace the configured shell args. Its agent id is the executable,
    /// which is what the session page shows as the tab's exec.
    /// </summary>
    public async Task<IPtySession> StartCommandAsync(string folder, string exec, IReadOnlyList<string> args, string label, string target, string? cwd, string? repoRoot, CancellationToken ct = default) =>
        await SpawnAsync(folder, exec, exec, cwd, repoRoot, args ?? [], SessionKind.Command, label, target, ct).ConfigureAwait(false);

    /// <summary>The running agent session for this folder and agent, the oldest first.</summary>
    public IPtySession? Get(string folder, string agentId) =>
        Ordered().FirstOrDefault(s =>
            s.Kind == SessionKind.Agent &&
            string.Equals(s.Folder, folder, StringComparison.Ordinal) &&
            string.Equals(s.AgentId, agentId, StringComparison.Ordinal));

    public IPtySession? Get(string sessionId) =>
        sessionId is not null && sessions.TryGetValue(sessionId, out var session) ? session : null;

    public Task<bool> StopAsync(string folder, string agentId, CancellationToken ct = default) =>
        Get(folder, agentId) is { } session ? StopAsync(session.Id, ct) : Task.FromResult(false);

    /// <summary>Marks the session stopped, drops it and kills its process; false for an unknown id.</summary>
    public async Task<bool> StopAsync(string sessionId, CancellationToken ct = default)
    {
        if (sessionId is null || !sessions.TryRemove(sessionId, out var session))
        {
            return false;
        }

        session.RequestStop();
        await session.DisposeAsync().ConfigureAwait(false);
        return true;
    }

    public IReadOnlyList<RunningSession> ListRunning() => Rows(_ => true);

    public IReadOnlyList<RunningSession> ListForFolder(string folder) =>
        Rows(s => string.Equals(s.Folder, folder, StringComparison.Ordinal));

    public IReadOnlyList<RunningSession> ListForRepo(string repoRoot) =>
        Rows(s => s.RepoRoot is not null && string.Equals(s.RepoRoot, repoRoot, StringComparison.Ordinal));

    Task IHostedService.StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Host shutdown: no PTY outlives the server.</summary>
    async Task IHostedService.StopAsync(CancellationToken cancellationToken)
    {
        foreach (var id in sessions.Keys.ToArray())
        {
            try
            {
                await StopAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Disposing session {Id} on shutdown failed", id);
            }
        }
    }

    private async Task<PtySession> SpawnAsync(
        string folder, string agentId, string exec, string? worktreePath, string? repoRoot,
        IReadOnlyList<string>? commandArgs, SessionKind kind, string? label, string? target, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(exec);

        var session = await PtySession.CreateAsync(
            folder, agentId, exec, options.CurrentValue, ptyLogger, ct,
            worktreePath, repoRoot, envProvider, state.GetWorkspaceEnv(folder),
            commandArgs, kind, label, target).ConfigureAwait(false);

        // The description the last session in this directory was given comes back with the next.
        if (kind == SessionKind.Agent && state.GetSessionDescription(session.WorktreePath, agentId) is { } description)
        {
            session.SetDescription(description);
        }

        sessions[session.Id] = session;
        if (kind == SessionKind.Agent)
        {
            // An agent that ends on its own is dropped and its PTY released; a stopped one is already gone.
            _ = session.ExitedAsync.ContinueWith(
                _ => sessions.TryRemove(new KeyValuePair<string, PtySession>(session.Id, session)) ? session.DisposeAsync().AsTask() : Task.CompletedTask,
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        return session;
    }

    /// <summary>In start order; an agent that has ended is left out even before it is dropped.</summary>
    private IEnumerable<PtySession> Ordered() =>
        sessions.Values.Where(s => s.Kind == SessionKind.Command || !s.HasExited).OrderBy(s => s.Seq);

    private IReadOnlyList<RunningSession> Rows(Func<PtySession, bool> filter)
    {
        var o = options.CurrentValue;
        var now = DateTimeOffset.UtcNow;
        return Ordered().Where(filter).Select(s => new RunningSession(
            s.Id, s.Folder, s.AgentId, s.WorktreePath, s.RepoRoot, s.Kind, s.CommandLabel, s.CommandTarget,
            s.Description, s.ExitCode, ActivityOf(s, now, o))).ToArray();
    }

    /// <summary>
    /// Working while output is still arriving (the last chunk is younger than ActivityIdleMs) and
    /// the current round of output has lasted ActivityRiseMs, so a keystroke's echo stays Idle.
    /// </summary>
    private static SessionActivity ActivityOf(PtySession s, DateTimeOffset now, TalvetroOptions o)
    {
        if (s.HasExited)
        {
            return SessionActivity.Idle;
        }

        var last = s.LastOutputUtc;
        var recent = now - last < TimeSpan.FromMilliseconds(Math.Max(0, o.ActivityIdleMs));
        var sustained = last - s.WorkingSinceUtc >= TimeSpan.FromMilliseconds(Math.Max(0, o.ActivityRiseMs));
        return recent && sustained ? SessionActivity.Working : SessionActivity.Idle;
    }
}
