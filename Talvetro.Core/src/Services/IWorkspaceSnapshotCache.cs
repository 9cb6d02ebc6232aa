using System.Threading;
using System.Threading.Tasks;

namespace Talvetro.Services;

/// In-memory cache of the per-workspace snapshot, indexed by folder.
public interface IWorkspaceSnapshotCache
{
    // Last known value for this folder, or null if never computed.
    WorkspaceSnapshot? Peek(string folder);

    // Computes a fresh snapshot, swaps the entry, returns it.
    Task<WorkspaceSnapshot> RefreshAsync(string folder, bool force = false, CancellationToken ct = default);

    // Drops the entry (next RefreshAsync recomputes).
    void Invalidate(string folder);
}

/// The tree with ignored entries pruned, and the git status (null outside a repository).
public sealed record WorkspaceSnapshot(FileNode PrunedTree, GitStatus? Status);
