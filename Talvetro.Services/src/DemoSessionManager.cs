/*
 * Keeps demo sessions in a concurrent map keyed by session id, each tagged with a sequence number,
 * so lookups and listings follow start order. Every start method builds a DemoPtySession under one
 * lock and registers it through Add. For agent sessions, Add restores a saved description from the
 * state store. Sessions stay in the map after they exit and leave it only through StopAsync, which
 * removes, flags and disposes them. Listings work out activity from each session's last output
 * time at the moment of the call.
 */
using System.Collections.Concurrent;

namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="ISessionManager"/>: the same bookkeeping as <see cref="SessionManager"/>,
/// but every session is a <see cref="DemoPtySession"/>, so nothing is spawned. A demo session
/// counts as Working for a moment after it last printed.
/// </summary>
public sealed class DemoSessionManager : ISessionManager
{
    /// <summary>
    /// A session that printed within the last second is Working: output 0.4 s ago reads Working,
    /// 1.2 s ago reads Idle.
    /// </summary>
    private static readonly TimeSpan WorkingFor = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Seq records creation order, which the dictionary itself does not keep.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Seq, DemoPtySession Session)> sessions = new(StringComparer.Ordinal);
    private readonly IStateStore state;
    /// <summary>
    /// Serializes starts, so two concurrent GetOrStartAsync calls for the same agent can't both
    /// create a session; it also keeps seq increments in order.
    /// </summary>
    private readonly object gate = new();
    private long seq;

    public DemoSessionManager(IStateStore state) => this.state = state;

    /// <summary>
    /// A null worktree makes the session run in the folder itself.
    /// </summary>
    public Task<SessionStartResult> GetOrStartAsync(string folder, string agentId, string exec, CancellationToken ct = default) =>
        GetOrStartAsync(folder, agentId, exec, worktreePath: null!, repoRoot: null!, ct);

    public Task<SessionStartResult> GetOrStartAsync(string folder, string agentId, string exec, string worktreePath, string repoRoot, CancellationToken ct = default)
    {
        // An empty worktree falls back to the folder, so the match below compares against the
        // directory the session actually uses.
        var cwd = string.IsNullOrEmpty(worktreePath) ? folder : worktreePath;
        lock (gate)
        {
            // Reuses the oldest live agent session with the same folder, directory and agent id,
            // skipping exited ones; a reused session comes back with the flag true.
            var running = Ordered().FirstOrDefault(s =>
                s.Kind == SessionKind.Agent && !s.HasExited &&
                s.Folder == folder && s.WorktreePath == cwd && s.AgentId == agentId);
            return Task.FromResult(running is not null
                ? new SessionStartResult(running, true)
                : new SessionStartResult(Add(new DemoPtySession(folder, agentId, cwd, repoRoot)), false));
        }
    }

    public Task<IPtySession> StartAsync(string folder, string agentId, string exec, CancellationToken ct = default) =>
        StartAsync(folder, agentId, exec, worktreePath: null!, repoRoot: null!, ct);

    public Task<IPtySession> StartAsync(string folder, string agentId, string exec, string worktreePath, string repoRoot, CancellationToken ct = default)
    {
        var cwd = string.IsNullOrEmpty(worktreePath) ? folder : worktreePath;
        lock (gate) return Task.FromResult<IPtySession>(Add(new DemoPtySession(folder, agentId, cwd, repoRoot)));
    }

    public Task<IPtySession> StartCommandAsync(string folder, string exec, IReadOnlyList<string> args, string label, string target, string? cwd, string? repoRoot, CancellationToken ct = default)
    {
        var dir = string.IsNullOrEmpty(cwd) ? folder : cwd;
        lock (gate)
        {
            return Task.FromResult<IPtySession>(Add(new DemoPtySession(
                folder, exec, dir, repoRoot, SessionKind.Command, label, target, args)));
        }
    }

    /// <summary>
    /// Unlike GetOrStartAsync, this ignores the directory and may return an exited session.
    /// </summary>
    public IPtySession? Get(string folder, string agentId) =>
        Ordered().FirstOrDefault(s => s.Kind == SessionKind.Agent && s.Folder == folder && s.AgentId == agentId);

    /// <summary>
    /// The null check avoids ConcurrentDictionary's exception on a null key.
    /// </summary>
    public IPtySession? Get(string sessionId) =>
        sessionId is not null && sessions.TryGetValue(sessionId, out var entry) ? entry.Session : null;

    public Task<bool> StopAsync(string folder, string agentId, CancellationToken ct = default) =>
        Get(folder, agentId) is { } session ? StopAsync(session.Id, ct) : Task.FromResult(false);

    public async Task<bool> StopAsync(string sessionId, CancellationToken ct = default)
    {
        // Removing first means only one caller gets true and disposes; the stop flag is set before
        // exit code -1 is recorded.
        if (sessionId is null || !sessions.TryRemove(sessionId, out var entry)) return false;
        entry.Session.RequestStop();
        await entry.Session.DisposeAsync().ConfigureAwait(false);
        return true;
    }

    public IReadOnlyList<RunningSession> ListRunning() => Rows(_ => true);

    public IReadOnlyList<RunningSession> ListForFolder(string folder) => Rows(s => s.Folder == folder);

    /// <summary>
    /// Sessions without a repo root never match, even for a null argument.
    /// </summary>
    public IReadOnlyList<RunningSession> ListForRepo(string repoRoot) => Rows(s => s.RepoRoot is not null && s.RepoRoot == repoRoot);

    private DemoPtySession Add(DemoPtySession session)
    {
        // Looked up by the session's directory and agent id; command sessions never get a
        // description.
        if (session.Kind == SessionKind.Agent && state.GetSessionDescription(session.WorktreePath, session.AgentId) is { } description)
            session.SetDescription(description);
        // seq changes only here, and every caller of Add holds gate.
        sessions[session.Id] = (++seq, session);
        return session;
    }

    private IEnumerable<DemoPtySession> Ordered() => sessions.Values.OrderBy(e => e.Seq).Select(e => e.Session);

    private IReadOnlyList<RunningSession> Rows(Func<DemoPtySession, bool> filter)
    {
        var now = DateTimeOffset.UtcNow;
        // Exit code and activity are read per row at call time; exited sessions always report
        // Idle.
        return Ordered().Where(filter).Select(s => new RunningSession(
            s.Id, s.Folder, s.AgentId, s.WorktreePath, s.RepoRoot, s.Kind, s.CommandLabel, s.CommandTarget,
            s.Description, s.ExitCode,
            !s.HasExited && now - s.LastOutputUtc < WorkingFor ? SessionActivity.Working : SessionActivity.Idle)).ToArray();
    }
}
