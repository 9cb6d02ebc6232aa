using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Sessions;

/// <summary>
/// Starts (or finds) an agent session in a folder: <c>New</c> always starts another, <c>Worktree</c>
/// starts it in a fresh git worktree, <c>WorktreePath</c> reattaches to an existing one.
/// </summary>
public sealed record StartSessionCommand(string Folder, string? AgentId, bool New, bool Worktree, string? WorktreePath)
    : IRequest<SessionHandle>;

public sealed record StopSessionCommand(string SessionId);

public sealed record SetSessionDescriptionCommand(string SessionId, string? Description);

public sealed record ListFolderSessionsQuery(string Folder) : IRequest<IReadOnlyList<RunningSession>>;

public sealed record ListRunningSessionsQuery : IRequest<IReadOnlyList<RunningSession>>;

public sealed record ListWorktreesQuery(string Folder) : IRequest<WorktreesResult>;

public sealed record RemoveWorktreeCommand(string RepoRoot, string WorktreePath, bool Force, bool DeleteBranch)
    : IRequest<WorktreeRemoveResult>;

/// <summary>The session a start returned, with its agent and worktree.</summary>
public sealed record SessionHandle(
    string SessionId, string Folder, string AgentId, string AgentName, string AgentExec, bool WasAlreadyRunning,
    bool DarkOnly, string? WorktreePath, string? RepoRoot, string? Branch, string? Description);

/// <summary>The worktrees this tool created under a folder's repository.</summary>
public sealed record WorktreesResult(string? RepoRoot, IReadOnlyList<WorktreeView> Worktrees);

public sealed record WorktreeView(string Path, string Branch, string? AgentId, bool HasChanges);
