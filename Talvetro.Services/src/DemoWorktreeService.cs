/*
 * Simulates git worktrees for the demo trees. The main worktree and its branch come from
 * DemoTrees, and added worktrees are kept in a list that lives as long as the service. The list
 * and the sequence counter are guarded by one lock. Listing, adding and removing read and change
 * only that list, and prune does nothing.
 */
namespace Talvetro.Services;

/// <summary>
/// Worktrees added here exist only in memory; nothing is created on disk.
/// </summary>
public sealed class DemoWorktreeService : IWorktreeService
{
    private readonly object gate = new();
    private readonly List<WorktreeInfo> added = [];
    private int seq;

    public Task<string?> GetRepoRootAsync(string? folder, CancellationToken ct = default)
    {
        // Returns the folder itself only when its demo tree lists no repos (a null list counts as
        // zero); a folder with repos, or a null or empty folder, gives null.
        var root = !string.IsNullOrEmpty(folder) && (DemoTrees.ForFolder(folder!).Repos?.Count ?? 0) <= 0
            ? folder
            : null;
        return Task.FromResult(root);
    }

    public Task<string?> GetCurrentBranchAsync(string repoRoot, CancellationToken ct = default) =>
        Task.FromResult<string?>(DemoTrees.ForFolder(repoRoot).Branch);

    public Task<IReadOnlyList<WorktreeInfo>> ListAsync(string repoRoot, CancellationToken ct = default)
    {
        lock (gate)
        {
            // The main worktree entry is built on every call, so the listing always begins with
            // repoRoot followed by the added worktrees for that root, in the order they were
            // added.
            var main = new WorktreeInfo(repoRoot, DemoTrees.ForFolder(repoRoot).Branch, repoRoot, true, false, false);

            var result = new[] { main }
                .Concat(added.Where(w => string.Equals(w.RepoRoot, repoRoot, StringComparison.Ordinal)))
                .ToArray();

            return Task.FromResult<IReadOnlyList<WorktreeInfo>>(result);
        }
    }

    public Task<WorktreeInfo> AddAsync(string repoRoot, string agentId, CancellationToken ct = default)
    {
        lock (gate)
        {
            // The counter is shared by all roots and shown as four hex digits, e.g. the 26th add
            // gives "001a".
            var id = (++seq).ToString("x4");

            // Keeps only letters and digits, e.g. "Agent-7" becomes "agent7"; a null id or one
            // with none left falls back to "agent".
            var slug = new string((agentId ?? "agent").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (slug.Length == 0) slug = "agent";

            var branch = "talvetro/" + slug + "-" + id;
            // For root "/src/app" and slug "bot" on the first add, the path is
            // "/src/app/.talvetro/worktrees/app/bot-0001" and the branch "talvetro/bot-0001".
            var path = Path.Combine(
                repoRoot,
                ".talvetro",
                "worktrees",
                Path.GetFileName(repoRoot),
                slug + "-" + id);

            var info = new WorktreeInfo(path, branch, repoRoot, false, true, false);
            added.Add(info);

            return Task.FromResult(info);
        }
    }

    public Task<WorktreeRemoveResult> RemoveAsync(
        string repoRoot,
        string worktreePath,
        bool force,
        bool deleteBranch,
        CancellationToken ct = default)
    {
        lock (gate)
        {
            added.RemoveAll(w => string.Equals(w.Path, worktreePath, StringComparison.Ordinal));
            // The same result comes back whether or not any entry matched the path, with
            // deleteBranch echoed back.
            return Task.FromResult(new WorktreeRemoveResult(true, false, false, deleteBranch, null));
        }
    }

    public Task PruneAsync(string repoRoot, CancellationToken ct = default) => Task.CompletedTask;
}
