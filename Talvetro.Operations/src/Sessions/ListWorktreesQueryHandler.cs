/*
 * Lists the worktrees of the repository that contains the query's folder, keeping only non-primary
 * ones with IsTalvetroOwned set, and tags each with an agent id parsed from its branch. A folder
 * outside any repository yields a null root and an empty list, and ListAsync is not called.
 */
using Talvetro.Cqrs;
using Talvetro.Services;
using System.Linq;

namespace Talvetro.Operations.Sessions;

public sealed class ListWorktreesQueryHandler(IWorktreeService worktrees) : IQueryHandler<ListWorktreesQuery, WorktreesResult>
{
    public async Task<WorktreesResult> HandleAsync(ListWorktreesQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var root = await worktrees.GetRepoRootAsync(query.Folder, ct).ConfigureAwait(false);
        if (root is null)
            return new WorktreesResult(null, Array.Empty<WorktreeView>());

        var list = await worktrees.ListAsync(root, ct).ConfigureAwait(false);
        // Null entries are skipped before the projection dereferences them.
        var views = list.Where(w => w is not null && !w.IsPrimary && w.IsTalvetroOwned)
            .Select(w => new WorktreeView(w.Path, w.Branch, AgentFromBranch(w.Branch), w.HasChanges))
            .ToArray();
        return new WorktreesResult(root, views);
    }

    private static string? AgentFromBranch(string branch)
    {
        // Branches without the "talvetro/" prefix carry no agent and give null.
        if (!branch.StartsWith("talvetro/", StringComparison.Ordinal)) return null;
        var rest = branch["talvetro/".Length..];
        var dash = rest.LastIndexOf('-');
        // Strips the final dash suffix, so "talvetro/my-agent-3f2a" gives "my-agent"; a branch
        // without a dash after the prefix returns the whole rest.
        return dash > 0 ? rest[..dash] : rest;
    }
}
