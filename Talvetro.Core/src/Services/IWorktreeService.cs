/*
 * Declares git worktree operations: finding the repository root and current branch, and listing,
 * adding, removing and pruning worktrees. GetRepoRootAsync has a nullable result for a folder with
 * no root, and the other members take that root.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talvetro.Services;

public interface IWorktreeService
{
    Task<string?> GetRepoRootAsync(string folder, CancellationToken ct = default);
    Task<string?> GetCurrentBranchAsync(string repoRoot, CancellationToken ct = default);
    Task<IReadOnlyList<WorktreeInfo>> ListAsync(string repoRoot, CancellationToken ct = default);
    Task<WorktreeInfo> AddAsync(string repoRoot, string agentId, CancellationToken ct = default);
    Task<WorktreeRemoveResult> RemoveAsync(string repoRoot, string worktreePath, bool force, bool deleteBranch, CancellationToken ct = default);
    Task PruneAsync(string repoRoot, CancellationToken ct = default);
}

public sealed record WorktreeInfo(string Path, string Branch, string RepoRoot, bool IsPrimary, bool IsTalvetroOwned, bool HasChanges);
