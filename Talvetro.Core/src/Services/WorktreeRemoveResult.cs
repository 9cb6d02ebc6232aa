namespace Talvetro.Services;

/// <summary>Outcome of "remove worktree".</summary>
/// <param name="Removed">Whether the worktree folder was actually removed.</param>
/// <param name="HadChanges">Whether the worktree had on-disk changes.</param>
/// <param name="HadUnmerged">Whether the worktree's branch carried unmerged commits.</param>
/// <param name="BranchDeleted">Whether the branch was deleted.</param>
/// <param name="Error">A failure message when the removal failed; otherwise null.</param>
public sealed record WorktreeRemoveResult(
    bool Removed,
    bool HadChanges,
    bool HadUnmerged,
    bool BranchDeleted,
    string? Error = null);
