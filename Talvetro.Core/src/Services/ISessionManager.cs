using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talvetro.Services;

public interface ISessionManager
{
    /// <summary>
    /// Each start and get-or-start method has a second overload that also takes worktreePath and
    /// repoRoot.
    /// </summary>
    Task<SessionStartResult> GetOrStartAsync(string folder, string agentId, string exec, CancellationToken ct = default);
    Task<SessionStartResult> GetOrStartAsync(string folder, string agentId, string exec, string worktreePath, string repoRoot, CancellationToken ct = default);
    Task<IPtySession> StartAsync(string folder, string agentId, string exec, CancellationToken ct = default);
    Task<IPtySession> StartAsync(string folder, string agentId, string exec, string worktreePath, string repoRoot, CancellationToken ct = default);
    /// Launches a one-shot command (not an agent) in a normal pty session.
    /// <paramref name="cwd"/> overrides the working directory.
    Task<IPtySession> StartCommandAsync(string folder, string exec, System.Collections.Generic.IReadOnlyList<string> args, string label, string target, string? cwd, string? repoRoot, CancellationToken ct = default);
    /// <summary>
    /// Sessions can be looked up and stopped either by folder plus agent id or by session id alone.
    /// </summary>
    IPtySession? Get(string folder, string agentId);
    /// <summary>
    /// The nullable return means callers must handle a missing session.
    /// </summary>
    IPtySession? Get(string sessionId);
    Task<bool> StopAsync(string folder, string agentId, CancellationToken ct = default);
    Task<bool> StopAsync(string sessionId, CancellationToken ct = default);
    /// <summary>
    /// There are three views of sessions: all sessions, those for one folder, and those for one
    /// repo root.
    /// </summary>
    IReadOnlyList<RunningSession> ListRunning();
    IReadOnlyList<RunningSession> ListForFolder(string folder);
    IReadOnlyList<RunningSession> ListForRepo(string repoRoot);
}

/// <summary>A live session as the lists show it.</summary>
public sealed record RunningSession(
    string SessionId, string Folder, string AgentId, string WorktreePath, string? RepoRoot, SessionKind Kind,
    string? CommandLabel, string? CommandTarget, string? Description, int? ExitCode, SessionActivity Activity);

/// <summary>The session a start returned, and whether it was already running.</summary>
public sealed record SessionStartResult(IPtySession Session, bool WasAlreadyRunning);
