/*
 * Declares the persisted application state: recent folders, recorded worktrees, per-agent session
 * descriptions, MCP capability grants, and per-workspace environment variables and dotnet
 * preferences. Most members take a folder path as the key, and several also take an agent id, so
 * callers address entries either by path alone or by path plus agent.
 */
using System.Collections.Generic;

namespace Talvetro.Services;

public interface IStateStore
{
    IReadOnlyList<RecentFolder> GetRecents();
    RecentFolder? GetLastUsed();
    void RecordUsed(string path, string? agentId = null);
    void RemoveRecent(string path, string? agentId = null);
    void RelinkRecent(string oldPath, string newPath, string? agentId = null);
    /// <summary>
    /// The desired order is given as RecentKey pairs of path and optional agent id, the same pair
    /// that RecordUsed, RemoveRecent and RelinkRecent accept.
    /// </summary>
    void ReorderRecents(IReadOnlyList<RecentKey> order);
    void ClearStaleRunningMarkers();

    // Worktrees
    void RecordWorktree(string repoRoot, string worktreePath, string branch, string agentId);
    void RemoveWorktree(string worktreePath);
    IReadOnlyList<WorktreeRecord> GetWorktrees(string repoRoot);

    // Session descriptions (persistent subtitle per agent session, keyed by working dir + agent)
    void SetSessionDescription(string workingDir, string agentId, string description);
    string? GetSessionDescription(string workingDir, string agentId);

    // MCP server capability grants
    bool GetMcpEnabled();
    void SetMcpEnabled(bool enabled);
    /// <summary>
    /// Grants are addressed by a capability and tier pair, so Db and Rename each have separate Read
    /// and Write flags.
    /// </summary>
    bool GetMcpGrant(McpCapabilityId capability, McpTier tier);
    void SetMcpGrant(McpCapabilityId capability, McpTier tier, bool granted);

    // Per-workspace env vars injected into agent/command sessions
    System.Collections.Generic.IReadOnlyDictionary<string, string> GetWorkspaceEnv(string path);
    void SetWorkspaceEnv(string path, System.Collections.Generic.IReadOnlyDictionary<string, string> env);
    DotnetPrefs GetWorkspaceDotnetPrefs(string path);
    void SetWorkspaceDotnetPrefs(string path, DotnetPrefs prefs);
}

public sealed record RecentFolder(string Path, DateTimeOffset LastUsed, string? AgentId, bool Exists);

public sealed record RecentKey(string Path, string? AgentId);

public sealed record WorktreeRecord(string RepoRoot, string Path, string Branch, string? AgentId, DateTimeOffset CreatedUtc);
