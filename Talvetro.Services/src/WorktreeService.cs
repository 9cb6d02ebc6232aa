using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// Git worktrees over the command line. A worktree added here gets its own branch,
/// <c>talvetro/&lt;agent&gt;-&lt;hex&gt;</c>, which marks it as ours when listed.
/// </summary>
public sealed class WorktreeService : IWorktreeService
{
    private const string BranchPrefix = "talvetro/";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    private const int MaxOutputChars = 1024 * 1024;

    private readonly IOptionsMonitor<TalvetroOptions> options;

    public WorktreeService(IOptionsMonitor<TalvetroOptions> options)
    {
        this.options = options;
    }

    public async Task<string?> GetRepoRootAsync(string folder, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return null;
        var result = await Git(folder, ct, "rev-parse", "--show-toplevel").ConfigureAwait(false);
        return result.ExitCode == 0 ? Path.GetFullPath(result.StdOut.Trim()) : null;
    }

    public async Task<string?> GetCurrentBranchAsync(string repoRoot, CancellationToken ct = default)
    {
        var result = await Git(repoRoot, ct, "rev-parse", "--abbrev-ref", "HEAD").ConfigureAwait(false);
        return result.ExitCode == 0 ? result.StdOut.Trim() : null;
    }

    /// <summary>The main worktree first, as git lists it.</summary>
    public async Task<IReadOnlyList<WorktreeInfo>> ListAsync(string repoRoot, CancellationToken ct = default)
    {
        var result = await Git(repoRoot, ct, "worktree", "list", "--porcelain").ConfigureAwait(false);
        if (result.ExitCode != 0)
            return [];
        var list = new List<WorktreeInfo>();
        foreach (var block in result.StdOut.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            var path = lines.FirstOrDefault(l => l.StartsWith("worktree ", StringComparison.Ordinal))?["worktree ".Length..];
            if (path is null) continue;
            // A detached worktree has no branch line.
            var branch = lines.FirstOrDefault(l => l.StartsWith("branch ", StringComparison.Ordinal))?["branch ".Length..] ?? "";
            if (branch.StartsWith("refs/heads/", StringComparison.Ordinal)) branch = branch["refs/heads/".Length..];
            // A worktree whose folder is gone (prunable) has no changes to report.
            var hasChanges = Directory.Exists(path)
                && (await Git(path, ct, "status", "--porcelain").ConfigureAwait(false)).StdOut.Trim().Length > 0;
            list.Add(new WorktreeInfo(Path.GetFullPath(path), branch, repoRoot, list.Count == 0,
                branch.StartsWith(BranchPrefix, StringComparison.Ordinal), hasChanges));
        }
        return list;
    }

    /// <summary>
    /// Adds a worktree on a new branch from HEAD, in <c>WorktreesDir</c> (or <c>StateDir</c>/worktrees
    /// when that is empty) under the repository's name.
    /// </summary>
    public async Task<WorktreeInfo> AddAsync(string repoRoot, string agentId, CancellationToken ct = default)
    {
        // Lowercase letters, digits and dashes, so "My Agent" becomes "myagent"; ListWorktrees takes
        // the agent back as everything before the last dash.
        var slug = new string((agentId ?? "").ToLowerInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray()).Trim('-');
        if (slug.Length == 0) slug = "agent";
        var name = slug + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(2));
        var branch = BranchPrefix + name;

        var opts = options.CurrentValue;
        var baseDir = string.IsNullOrWhiteSpace(opts.WorktreesDir) ? Path.Combine(opts.StateDir, "worktrees") : opts.WorktreesDir;
        var path = Path.GetFullPath(Path.Combine(baseDir, Path.GetFileName(repoRoot.TrimEnd('/', '\\')), name));

        var result = await Git(repoRoot, ct, "worktree", "add", "-b", branch, path).ConfigureAwait(false);
        if (result.ExitCode != 0)
            throw new InvalidOperationException("git worktree add failed: " + result.StdErr.Trim());
        return new WorktreeInfo(path, branch, repoRoot, false, true, false);
    }

    /// <summary>
    /// Removes the worktree (git refuses one with changes unless forced), then, when asked, its
    /// branch: <c>-D</c> when forced, else <c>-d</c>, which keeps a branch with unmerged commits.
    /// </summary>
    public async Task<WorktreeRemoveResult> RemoveAsync(
        string repoRoot,
        string worktreePath,
        bool force,
        bool deleteBranch,
        CancellationToken ct = default)
    {
        var full = Path.GetFullPath(worktreePath);
        var info = (await ListAsync(repoRoot, ct).ConfigureAwait(false))
            .FirstOrDefault(w => string.Equals(w.Path, full, StringComparison.Ordinal));
        var hadChanges = info?.HasChanges ?? false;

        var remove = await Git(repoRoot, ct, force ? ["worktree", "remove", "--force", full] : ["worktree", "remove", full]).ConfigureAwait(false);
        if (remove.ExitCode != 0)
            return new WorktreeRemoveResult(false, hadChanges, false, false, remove.StdErr.Trim());

        if (!deleteBranch || string.IsNullOrEmpty(info?.Branch))
            return new WorktreeRemoveResult(true, hadChanges, false, false);
        var branchDeletion = await Git(repoRoot, ct, "branch", force ? "-D" : "-d", info.Branch).ConfigureAwait(false);
        var deleted = branchDeletion.ExitCode == 0;
        return new WorktreeRemoveResult(true, hadChanges, HadUnmerged: !deleted && !force, BranchDeleted: deleted);
    }

    public Task PruneAsync(string repoRoot, CancellationToken ct = default) =>
        Git(repoRoot, ct, "worktree", "prune");

    private static Task<ProcessResult> Git(string cwd, CancellationToken ct, params string[] args) =>
        ProcessRunner.RunBoundedAsync("git", cwd, Timeout, MaxOutputChars, ct, args);
}
