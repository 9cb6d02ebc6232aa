/*
 * Keeps recent folders, worktree records, session descriptions, MCP settings and per-workspace
 * environment variables and dotnet preferences in plain collections, all guarded by one lock.
 * Recents are seeded with the construction time, and list and dictionary reads hand back new
 * collections, so later changes don't show through them. Keys compare strings ordinally, and a new
 * instance always starts from the seed data.
 */
namespace Talvetro.Services;

/// <summary>In-memory stand-in for demo runs. RecordUsed mutates so gestures feel real; nothing persists.</summary>
public sealed class DemoStateStore : IStateStore
{
    private readonly List<RecentFolder> recents;
    /// <summary>
    /// Every member that reads or writes the collections or the MCP flag takes this single lock.
    /// </summary>
    private readonly object gate = new();
    private readonly List<WorktreeRecord> worktrees = [];
    private readonly Dictionary<string, string> descriptions = new(StringComparer.Ordinal);
    private bool mcpEnabled;
    private readonly Dictionary<string, bool> mcpGrants = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, string>> workspaceEnv = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DotnetPrefs> dotnetPrefs = new(StringComparer.Ordinal);

    public DemoStateStore() => recents = [.. DemoData.Recents(DateTimeOffset.Now)];

    public IReadOnlyList<RecentFolder> GetRecents()
    {
        lock (gate) return [.. recents];
    }

    public RecentFolder? GetLastUsed()
    {
        // Returns the front entry. RecordUsed only puts new paths there, and ReorderRecents can
        // change which entry is first.
        lock (gate) return recents.Count > 0 ? recents[0] : null;
    }

    public void RecordUsed(string path, string? agentId = null)
    {
        lock (gate)
        {
            var index = recents.FindIndex(r => r.Path == path);
            // A known path keeps its position, and only its timestamp is refreshed. A null agentId
            // keeps the stored agent, while a new path goes to the front with the flag set to
            // true.
            if (index >= 0)
                recents[index] = recents[index] with { LastUsed = DateTimeOffset.Now, AgentId = agentId ?? recents[index].AgentId };
            else
                recents.Insert(0, new RecentFolder(path, DateTimeOffset.Now, agentId, true));
        }
    }

    public void RemoveRecent(string path, string? agentId = null)
    {
        lock (gate) recents.RemoveAll(r => r.Path == path);
    }

    public void RelinkRecent(string oldPath, string newPath, string? agentId = null)
    {
        lock (gate)
        {
            var index = recents.FindIndex(r => r.Path == oldPath);
            if (index < 0) return;
            var relinked = recents[index] with { Path = newPath };
            recents.RemoveAt(index);
            // Other entries already holding newPath are dropped, and those ahead of the old slot
            // shift the insert point. For example, relinking C to A in [A,B,C,D] gives [B,A',D].
            var removedBefore = recents.Take(index).Count(r => r.Path == newPath);
            recents.RemoveAll(r => r.Path == newPath);
            recents.Insert(index - removedBefore, relinked);
        }
    }

    public void ReorderRecents(IReadOnlyList<RecentKey> order)
    {
        lock (gate)
        {
            var reordered = new List<RecentFolder>();
            foreach (var key in order)
            {
                var match = recents.FirstOrDefault(r => r.Path == key.Path);
                // Keys match on path only. Unknown paths and repeated keys are skipped, and the
                // first match wins when paths are duplicated.
                if (match is not null && !reordered.Contains(match)) reordered.Add(match);
            }
            // Entries the caller didn't name follow the named ones in their previous relative
            // order.
            foreach (var f in recents) if (!reordered.Contains(f)) reordered.Add(f);
            recents.Clear();
            recents.AddRange(reordered);
        }
    }

    /// <summary>
    /// Left empty because this store keeps no running markers.
    /// </summary>
    public void ClearStaleRunningMarkers() { }

    public void RecordWorktree(string repoRoot, string worktreePath, string branch, string agentId)
    {
        lock (gate)
        {
            // Recording an existing worktree path replaces its record and moves it to the front.
            worktrees.RemoveAll(w => w.Path == worktreePath);
            worktrees.Insert(0, new WorktreeRecord(repoRoot, worktreePath, branch, agentId, DateTimeOffset.Now));
        }
    }

    public void RemoveWorktree(string worktreePath)
    {
        lock (gate) worktrees.RemoveAll(w => w.Path == worktreePath);
    }

    public IReadOnlyList<WorktreeRecord> GetWorktrees(string repoRoot)
    {
        lock (gate) return [.. worktrees.Where(w => w.RepoRoot == repoRoot)];
    }

    /// <summary>
    /// The NUL separator keeps pairs such as ("a","bc") and ("ab","c") from producing the same key.
    /// </summary>
    private static string DescKey(string workingDir, string agentId) => workingDir + "\0" + agentId;

    public void SetSessionDescription(string workingDir, string agentId, string? description)
    {
        lock (gate)
        {
            var key = DescKey(workingDir, agentId);
            // A null or whitespace description deletes the entry, and any other text is stored
            // trimmed.
            var value = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
            if (value is null) descriptions.Remove(key);
            else descriptions[key] = value;
        }
    }

    public string? GetSessionDescription(string workingDir, string agentId)
    {
        lock (gate) return descriptions.GetValueOrDefault(DescKey(workingDir, agentId));
    }

    public bool GetMcpEnabled() { lock (gate) return mcpEnabled; }
    public void SetMcpEnabled(bool enabled) { lock (gate) mcpEnabled = enabled; }

    public bool GetMcpGrant(McpCapabilityId capability, McpTier tier)
    {
        // A capability and tier that were never set read as not granted.
        lock (gate) return mcpGrants.TryGetValue(McpGrantKey.For(capability, tier), out var granted) && granted;
    }

    public void SetMcpGrant(McpCapabilityId capability, McpTier tier, bool granted)
    {
        lock (gate) mcpGrants[McpGrantKey.For(capability, tier)] = granted;
    }

    public IReadOnlyDictionary<string, string> GetWorkspaceEnv(string path)
    {
        // A blank path yields an empty dictionary without locking, whereas SetWorkspaceEnv throws
        // on a blank path.
        if (string.IsNullOrWhiteSpace(path)) return new Dictionary<string, string>();
        lock (gate)
        {
            return workspaceEnv.TryGetValue(path, out var vars)
                ? new Dictionary<string, string>(vars, StringComparer.Ordinal)
                : new Dictionary<string, string>();
        }
    }

    public void SetWorkspaceEnv(string path, IReadOnlyDictionary<string, string>? env)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (gate)
        {
            // A null or empty map removes the entry, and later reads return an empty dictionary. A
            // non-empty map is copied, so later edits by the caller don't reach the store.
            if (env is null || env.Count == 0) workspaceEnv.Remove(path);
            else workspaceEnv[path] = new Dictionary<string, string>(env, StringComparer.Ordinal);
        }
    }

    public DotnetPrefs? GetWorkspaceDotnetPrefs(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        lock (gate) return dotnetPrefs.GetValueOrDefault(path);
    }

    public void SetWorkspaceDotnetPrefs(string path, DotnetPrefs? prefs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (gate)
        {
            // Passing null clears the stored preferences, so GetWorkspaceDotnetPrefs returns null
            // again.
            if (prefs is null) dotnetPrefs.Remove(path);
            else dotnetPrefs[path] = prefs;
        }
    }
}
