/*
 * Keeps one JSON state file in the configured state directory. It holds recent workspace folders
 * with their per-workspace environment variables and dotnet preferences, git worktree records,
 * per-session descriptions, and the MCP on/off flag and grants. Every public member works on a
 * single in-memory StateModel under one lock, and each mutator calls Save before releasing it, so
 * each write puts a whole snapshot to disk. The constructor must load, migrate and then clear
 * running markers, in that order, before any caller sees the data. All lookups compare paths
 * ordinally, so paths that differ only in case or by a trailing separator are separate rows.
 */
using System.Text.Json;
using Talvetro.Configuration;
using Microsoft.Extensions.Options;

namespace Talvetro.Services;

public sealed class StateStore : IStateStore
{
    // File format version. <=3 predates the unified workspace registry; missing
    // keys read as null, so older files load transparently and the migration
    // below only needs to run once (stamping Version persists it).
    private const int CurrentVersion = 4;

    /// <summary>
    /// The path is taken once, from CurrentValue at construction, so a later change to StateDir
    /// does not move the file.
    /// </summary>
    private readonly string stateFile;
    /// <summary>
    /// Every public member that reads or writes state locks this object. Load and Migrate run
    /// without it because only the constructor reaches them.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Load replaces this object as a whole, and ReorderRecents and Migrate swap in new lists.
    /// Callers only ever get records or copied dictionaries built from it.
    /// </summary>
    private StateModel state = new();

    public StateStore(IOptionsMonitor<TalvetroOptions> options)
    {
        stateFile = Path.Combine(options.CurrentValue.StateDir, "state.json");
        Load();
        // This runs after Load, so the emptied Running list is saved on top of the migrated model.
        ClearStaleRunningMarkers();
    }

    public IReadOnlyList<RecentFolder> GetRecents()
    {
        lock (gate)
        {
            // Exists is checked against the disk on every call, so folders that are now missing
            // are still listed but flagged. Rows come back in stored order: new paths sit at the
            // front, and ReorderRecents can rearrange them.
            return state.Workspaces
                .Select(w => new RecentFolder(w.Path, w.LastUsed, w.LastAgentId, Exists: Directory.Exists(w.Path)))
                .ToArray();
        }
    }

    public RecentFolder? GetLastUsed()
    {
        lock (gate)
        {
            // LastUsed holds only a path. If no workspace row matches it, the result is null
            // rather than a record with gaps.
            if (state.LastUsed is null)
                return null;
            // Resolved against the workspace entry, not a separately-stored fragment.
            WorkspaceEntry? entry = state.Workspaces.FirstOrDefault(w => SamePath(w, state.LastUsed));
            return entry is null
                ? null
                : new RecentFolder(entry.Path, entry.LastUsed, entry.LastAgentId, Exists: Directory.Exists(entry.Path));
        }
    }

    public void RecordUsed(string path, string? agentId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (gate)
        {
            WorkspaceEntry? existing = state.Workspaces.FirstOrDefault(w => SamePath(w, path));
            // A row that already exists keeps its place in the list, and only its timestamp and
            // agent change. A null agentId overwrites the stored agent with null.
            if (existing is not null)
            {
                existing.LastUsed = DateTimeOffset.UtcNow;
                existing.LastAgentId = agentId;
            }
            else
            {
                // New paths are inserted at index 0, so first use puts a folder at the top of the
                // list.
                state.Workspaces.Insert(0, new WorkspaceEntry
                {
                    Path     = path,
                    LastUsed = DateTimeOffset.UtcNow,
                    LastAgentId = agentId,
                });
            }
            // LastUsed is set whether the row is new or reused.
            state.LastUsed = path;
            Save();
        }
    }

    public void RelinkRecent(string oldPath, string newPath, string? agentId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(newPath);
        lock (gate)
        {
            WorkspaceEntry? entry = state.Workspaces.FirstOrDefault(w => SamePath(w, oldPath));
            // An unknown oldPath changes nothing and skips the save.
            if (entry is null)
                return;

            // The row is renamed in place, so it keeps its position, Env and Dotnet preferences.
            entry.Path = newPath;
            entry.LastUsed = DateTimeOffset.UtcNow;
            // If newPath already had its own row, that row is dropped. For example, with rows [A,
            // B], relinking A to B leaves one row B in A's old slot, carrying A's settings.
            state.Workspaces.RemoveAll(w => w != entry && SamePath(w, newPath));
            // LastUsed follows the rename only when it pointed at oldPath.
            if (string.Equals(state.LastUsed, oldPath, StringComparison.Ordinal))
                state.LastUsed = newPath;
            Save();
        }
    }

    public void ReorderRecents(IReadOnlyList<RecentKey> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        lock (gate)
        {
            // Matched rows are taken out of remaining, so unknown or repeated keys are skipped.
            // Rows not named keep their relative order at the end. For example, rows [A, B, C]
            // with order [C, X, C] become [C, A, B]. The result is saved even when nothing moved.
            List<WorkspaceEntry> remaining = new(state.Workspaces);
            List<WorkspaceEntry> reordered = new(remaining.Count);
            foreach (RecentKey key in order)
            {
                int index = remaining.FindIndex(w => SamePath(w, key.Path));
                if (index < 0)
                    continue;
                reordered.Add(remaining[index]);
                remaining.RemoveAt(index);
            }
            reordered.AddRange(remaining);
            state.Workspaces = reordered;
            Save();
        }
    }

    public void RemoveRecent(string path, string? agentId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (gate)
        {
            // Every row with this exact path is removed. If the removed path was LastUsed, it
            // falls back to the first remaining row, or to null when the list is empty.
            int removed = state.Workspaces.RemoveAll(w => SamePath(w, path));
            if (string.Equals(state.LastUsed, path, StringComparison.Ordinal))
                state.LastUsed = state.Workspaces.FirstOrDefault()?.Path;
            if (removed > 0)
                Save();
        }
    }

    // Path matching stays ordinal — lossless round-trip for stored values.
    private static bool SamePath(WorkspaceEntry w, string path) => string.Equals(w.Path, path, StringComparison.Ordinal);

    public void ClearStaleRunningMarkers()
    {
        lock (gate)
        {
            if (state.Running.Count == 0)
                return;
            state.Running.Clear();
            Save();
        }
    }

    public void RecordWorktree(string repoRoot, string worktreePath, string branch, string agentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(repoRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
        lock (gate)
        {
            // Worktrees are keyed by path alone. Recording an existing path again can move it to
            // another repo root while keeping its CreatedUtc and position.
            WorktreeEntry? existing = state.Worktrees.FirstOrDefault(w =>
                string.Equals(w.Path, worktreePath, StringComparison.Ordinal));
            if (existing is not null)
            {
                existing.RepoRoot = repoRoot;
                existing.Branch = branch;
                existing.AgentId = agentId;
            }
            else
            {
                state.Worktrees.Insert(0, new WorktreeEntry
                {
                    RepoRoot = repoRoot,
                    Path = worktreePath,
                    Branch = branch,
                    AgentId = agentId,
                    CreatedUtc = DateTimeOffset.UtcNow,
                });
            }
            Save();
        }
    }

    public void RemoveWorktree(string worktreePath)
    {
        // A blank path is ignored here, whereas the workspace mutators throw.
        if (string.IsNullOrWhiteSpace(worktreePath))
            return;
        lock (gate)
        {
            if (state.Worktrees.RemoveAll(w => string.Equals(w.Path, worktreePath, StringComparison.Ordinal)) > 0)
                Save();
        }
    }

    public IReadOnlyList<WorktreeRecord> GetWorktrees(string repoRoot)
    {
        if (string.IsNullOrWhiteSpace(repoRoot))
            return [];
        lock (gate)
        {
            // Only rows with exactly this repo root are returned, newest first. OrderByDescending
            // is stable, so rows with equal timestamps keep their list order.
            return state.Worktrees
                .Where(w => string.Equals(w.RepoRoot, repoRoot, StringComparison.Ordinal))
                .OrderByDescending(w => w.CreatedUtc)
                .Select(w => new WorktreeRecord(w.RepoRoot, w.Path, w.Branch, w.AgentId, w.CreatedUtc))
                .ToArray();
        }
    }

    public void SetSessionDescription(string workingDir, string agentId, string? description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDir);
        ArgumentNullException.ThrowIfNull(agentId);
        // The text is trimmed. Null or whitespace means delete the description.
        string? text = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        lock (gate)
        {
            // Descriptions are keyed by the pair (workingDir, agentId) and live apart from
            // workspace rows, so removing a recent folder leaves its descriptions in place.
            SessionDescriptionEntry? existing = state.Descriptions.FirstOrDefault(d => SameSession(d, workingDir, agentId));
            if (text is null)
            {
                if (existing is not null)
                {
                    state.Descriptions.Remove(existing);
                    Save();
                }
                return;
            }
            if (existing is not null)
                existing.Description = text;
            else
                state.Descriptions.Add(new SessionDescriptionEntry { Path = workingDir, AgentId = agentId, Description = text });
            Save();
        }
    }

    public string? GetSessionDescription(string workingDir, string agentId)
    {
        // A null agentId returns null here, whereas the setter throws.
        if (string.IsNullOrWhiteSpace(workingDir) || agentId is null)
            return null;
        lock (gate)
        {
            return state.Descriptions.FirstOrDefault(d => SameSession(d, workingDir, agentId))?.Description;
        }
    }

    private static bool SameSession(SessionDescriptionEntry d, string workingDir, string agentId) =>
        string.Equals(d.Path, workingDir, StringComparison.Ordinal) &&
        string.Equals(d.AgentId, agentId, StringComparison.Ordinal);

    public bool GetMcpEnabled()
    {
        lock (gate)
        {
            return state.McpEnabled;
        }
    }

    public void SetMcpEnabled(bool enabled)
    {
        lock (gate)
        {
            // An unchanged value skips the disk write.
            if (state.McpEnabled == enabled)
                return;
            state.McpEnabled = enabled;
            Save();
        }
    }

    public bool GetMcpGrant(McpCapabilityId capability, McpTier tier)
    {
        lock (gate)
        {
            // A missing key reads as not granted.
            return state.McpGrants.TryGetValue(McpGrantKey.For(capability, tier), out bool granted) && granted;
        }
    }

    public void SetMcpGrant(McpCapabilityId capability, McpTier tier, bool granted)
    {
        lock (gate)
        {
            string key = McpGrantKey.For(capability, tier);
            // An explicit false is stored rather than removed, so the key stays in the file once
            // set.
            if (state.McpGrants.TryGetValue(key, out bool current) && current == granted)
                return;
            state.McpGrants[key] = granted;
            Save();
        }
    }

    /// <summary>
    /// One shared empty instance is returned for every case with no variables.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyEnv =
        new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> GetWorkspaceEnv(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return EmptyEnv;
        lock (gate)
        {
            Dictionary<string, string>? env = state.Workspaces.FirstOrDefault(w => SamePath(w, path))?.Env;
            // A fresh ordinal copy is returned, so changes on either side do not show through to
            // the other.
            return env is { Count: > 0 }
                ? new Dictionary<string, string>(env, StringComparer.Ordinal)
                : EmptyEnv;
        }
    }

    public void SetWorkspaceEnv(string path, IReadOnlyDictionary<string, string>? env)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (gate)
        {
            WorkspaceEntry? entry = state.Workspaces.FirstOrDefault(w => SamePath(w, path));
            if (entry is null)
                return; // no row to attach to — never mint one from an env write
            // A null or empty map clears the stored one. The file is saved only if there was
            // something to clear.
            if (env is null || env.Count <= 0)
            {
                if (entry.Env is { Count: > 0 })
                {
                    entry.Env = null;
                    Save();
                }
                return;
            }
            // The new map replaces the old one whole; it is not merged with it.
            entry.Env = new Dictionary<string, string>(env, StringComparer.Ordinal);
            Save();
        }
    }

    public DotnetPrefs? GetWorkspaceDotnetPrefs(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        lock (gate)
        {
            DotnetPrefsEntry? d = state.Workspaces.FirstOrDefault(w => SamePath(w, path))?.Dotnet;
            return d is null
                ? null
                : new DotnetPrefs(d.Configuration, d.RunProjectPath, d.BuildProjectPath, d.SolutionPath, d.RunArgs);
        }
    }

    public void SetWorkspaceDotnetPrefs(string path, DotnetPrefs? prefs)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (gate)
        {
            WorkspaceEntry? entry = state.Workspaces.FirstOrDefault(w => SamePath(w, path));
            if (entry is null)
                return; // no row to attach to — never mint one from a prefs write
            // Preferences with every path field null and blank RunArgs count as empty and clear
            // the stored entry. When any other field is set, RunArgs is kept exactly as given.
            if (prefs is null || (prefs.Configuration is null && prefs.RunProjectPath is null
                && prefs.BuildProjectPath is null && prefs.SolutionPath is null
                && string.IsNullOrWhiteSpace(prefs.RunArgs)))
            {
                if (entry.Dotnet is not null)
                {
                    entry.Dotnet = null;
                    Save();
                }
                return;
            }
            // The stored entry is rebuilt whole, so a field left null in prefs erases the value
            // stored before.
            entry.Dotnet = new DotnetPrefsEntry
            {
                Configuration = prefs.Configuration,
                RunProjectPath = prefs.RunProjectPath,
                BuildProjectPath = prefs.BuildProjectPath,
                SolutionPath = prefs.SolutionPath,
                RunArgs = prefs.RunArgs,
            };
            Save();
        }
    }

    private void Load()
    {
        try
        {
            // With no file, the default model (Version 0) goes on to Migrate, which stamps the
            // version and saves. So the first start writes the file.
            if (File.Exists(stateFile))
            {
                string json = File.ReadAllText(stateFile);
                // A JSON literal null parses to null and leaves the default model. I/O errors are
                // not caught here and propagate out of the constructor.
                StateModel? parsed = JsonSerializer.Deserialize<StateModel>(json);
                if (parsed is not null)
                    state = parsed;
            }
        }
        catch (JsonException)
        {
            // Corrupted state — start fresh
            state = new StateModel();
        }

        // Migrate also runs after a corrupt file was reset, so the fresh model is saved over the
        // bad file.
        Migrate();
    }

    // One-shot fold of v3 `recents[]` (+ `lastUsedAgentId`) into the unified `workspaces[]`.
    // A path listed more than once collapses to one row (most recent LastUsed wins); the
    // last-used agent migrates onto the last-used path's row. Gated on Version>=4, so a
    // file already on the new shape (empty recents) is never disturbed.
    private void Migrate()
    {
        if (state.Version >= CurrentVersion)
            return;

        // The fold runs only when Workspaces is empty. If a file has both shapes, the old recents
        // are dropped below without merging. For example, recents [P at t1 with a, Q at t2 with b,
        // P at t3 with c], where t3 is later than t1, become rows [P at t3 with c, Q at t2 with
        // b]. P keeps the slot where it was first seen.
        if (state.Workspaces.Count == 0 && state.Recents is { Count: > 0 } recents)
        {
            Dictionary<string, WorkspaceEntry> byPath = new(StringComparer.Ordinal);
            List<WorkspaceEntry> merged = [];
            foreach (RecentEntry r in recents)
            {
                if (byPath.TryGetValue(r.Path, out WorkspaceEntry? existing))
                {
                    if (r.LastUsed > existing.LastUsed)
                    {
                        existing.LastUsed = r.LastUsed;
                        existing.LastAgentId = r.AgentId;
                    }
                    continue;
                }
                WorkspaceEntry e = new() { Path = r.Path, LastUsed = r.LastUsed, LastAgentId = r.AgentId };
                byPath[r.Path] = e;
                merged.Add(e);
            }
            // v3 stored the last-used agent in a separate field from the path; attach it
            // to the row of the last-used path.
            if (state.LastUsed is { } lastPath && byPath.TryGetValue(lastPath, out WorkspaceEntry? last))
                last!.LastAgentId = state.LastUsedAgentId;
            state.Workspaces = merged;
        }

        // Because nulls are omitted when writing, these keys disappear from the file on this save.
        state.Recents = null;
        state.LastUsedAgentId = null;
        state.Version = CurrentVersion;
        Save();
    }

    private void Save()
    {
        try
        {
            string? dir = Path.GetDirectoryName(stateFile);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string json = JsonSerializer.Serialize(state, JsonOpts);
            string tmpFile = stateFile + ".tmp";
            // Writing to a temp file and then swapping it in means an interrupted write leaves the
            // previous file whole. When a write fails, memory stays ahead of disk until the next
            // successful Save, which writes the whole model.
            File.WriteAllText(tmpFile, json);
            if (File.Exists(stateFile))
            {
                File.Replace(tmpFile, stateFile, null);
            }
            else
            {
                File.Move(tmpFile, stateFile);
            }
        }
        catch
        {
            // Best-effort persistence — swallow
        }
    }

    /// <summary>
    /// Null properties, such as unset Env or Dotnet and the cleared v3 fields, are left out of the
    /// written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class StateModel
    {
        // 0 = pre-versioned (possible v3 migration input); Migrate stamps CurrentVersion.
        public int Version { get; set; }
        public string? LastUsed { get; set; }
        public List<WorkspaceEntry> Workspaces { get; set; } = [];
        /// <summary>
        /// Nothing in this class adds to this list; it is only emptied at startup.
        /// </summary>
        public List<string> Running { get; set; } = [];
        public List<WorktreeEntry> Worktrees { get; set; } = [];
        public List<SessionDescriptionEntry> Descriptions { get; set; } = [];
        public bool McpEnabled { get; set; }
        public Dictionary<string, bool> McpGrants { get; set; } = new(StringComparer.Ordinal);
        // v3 source shapes, read once by Migrate and never written again (Migrate nulls them).
        public List<RecentEntry>? Recents { get; set; }
        public string? LastUsedAgentId { get; set; }
    }

    /// <summary>
    /// Holds one row per ordinal path. Env and Dotnet stay null until set, and then stay off the
    /// file.
    /// </summary>
    private sealed class WorkspaceEntry
    {
        public string Path { get; set; } = string.Empty;
        public DateTimeOffset LastUsed { get; set; }
        public string? LastAgentId { get; set; }
        public Dictionary<string, string>? Env { get; set; }
        public DotnetPrefsEntry? Dotnet { get; set; }
    }

    /// <summary>
    /// This is the stored form of DotnetPrefs. Set and Get copy field by field between the two.
    /// </summary>
    private sealed class DotnetPrefsEntry
    {
        public string? Configuration { get; set; }
        public string? RunProjectPath { get; set; }
        public string? BuildProjectPath { get; set; }
        public string? SolutionPath { get; set; }
        public string? RunArgs { get; set; }
    }

    private sealed class WorktreeEntry
    {
        public string RepoRoot { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Branch { get; set; } = string.Empty;
        public string? AgentId { get; set; }
        /// <summary>
        /// This is set only on first record and is the sort key for GetWorktrees.
        /// </summary>
        public DateTimeOffset CreatedUtc { get; set; }
    }

    // v3 recent-folder shape, read only by Migrate.
    private sealed class RecentEntry
    {
        public string Path { get; set; } = string.Empty;
        public DateTimeOffset LastUsed { get; set; }
        public string? AgentId { get; set; }
    }

    /// <summary>
    /// A row is identified by Path together with AgentId. Description is never stored blank,
    /// because blank input deletes the row.
    /// </summary>
    private sealed class SessionDescriptionEntry
    {
        public string Path { get; set; } = string.Empty;
        public string AgentId { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
