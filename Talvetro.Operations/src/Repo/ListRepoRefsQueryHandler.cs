namespace Talvetro.Operations.Repo;

using Talvetro.Cqrs;
using Talvetro.Services;


/// <summary>
/// Lists the branches a repo offers to dispatch a workflow on, plus which one is checked out in
/// its local clone so the trigger dialog can default to it. Reads from the ACTIVE panel's forge
/// only; the clone detection is a local-`git` status read.
///
/// The local read is best-effort: a folder that is gone, fresh, or mid-rebase simply means no
/// row is pre-marked, never an error.
/// </summary>
public sealed class ListRepoRefsQueryHandler(IGiteaClient gitea, IGiteaConnectionStore giteaStore, IGitService git)
    : IQueryHandler<ListRepoRefsQuery, RepoRefsResult> {
  private readonly IGiteaClient gitea = gitea;
  private readonly IGiteaConnectionStore giteaStore = giteaStore;
  private readonly IGitService git = git;

  /// <summary>
  /// Same gate as the workflow list: a missing owner or repo, or any provider other than an enabled
  /// Gitea panel, gives an empty result.
  /// </summary>
  public async Task<RepoRefsResult> HandleAsync(ListRepoRefsQuery query, CancellationToken ct = default) {
    if (string.IsNullOrWhiteSpace(query.Owner) ||
        string.IsNullOrWhiteSpace(query.Repo) ||
        !RepoProviders.IsPanelEnabled(query.Provider!) ||
        query.Provider != "gitea") {
      return RepoRefsResult.Empty;
    }

    var connection = this.giteaStore.Get();
    if (connection is null) {
      return RepoRefsResult.Empty;
    }

    try {
      var branches = await this.gitea.ListBranchesAsync(
        connection.ServerUrl, connection.Token, query.Owner, query.Repo, ct).ConfigureAwait(false);
      // The default branch is fetched separately because the branch list only carries names.
      var defaultBranch = await this.gitea.GetDefaultBranchAsync(
        connection.ServerUrl, connection.Token, query.Owner, query.Repo, ct).ConfigureAwait(false);
      // The local checkout is read after both forge calls; it never throws except on cancellation,
      // so it cannot turn a good forge read into a failure.
      var local = await this.CheckedOutBranchAsync(query.Folder, ct).ConfigureAwait(false);

      // The default branch first, the local checkout ahead of it: for a trigger dialog the two
      // defaults are the ones most likely to be right.
      var refs = branches
        .Select(b => new RepoRef(
          b,
          string.Equals(b, defaultBranch, StringComparison.Ordinal),
          local is not null && string.Equals(b, local, StringComparison.Ordinal)))
        .OrderByDescending(static r => r.IsCheckedOut)
        .ThenByDescending(static r => r.IsDefault)
        .ToArray();
      return new RepoRefsResult(refs);
    } catch (OperationCanceledException) {
      throw;
    } catch (Exception ex) {
      return new RepoRefsResult(Array.Empty<RepoRef>(), ex.Message);
    }
  }

  /// <summary>
  /// Null or empty folder means no local clone to inspect, so nothing is pre-marked.
  /// </summary>
  private async Task<string?> CheckedOutBranchAsync(string? folder, CancellationToken ct) {
    if (string.IsNullOrEmpty(folder)) {
      return null;
    }

    try {
      // A detached HEAD reports its own name, which matches no branch and so marks nothing.
      var branch = (await this.git.GetStatusAsync(folder!, ct).ConfigureAwait(false))?.Branch;
      // An empty branch name is treated like no branch, so it cannot match an unnamed row.
      return branch is { Length: > 0 } ? branch : null;
    } catch (OperationCanceledException) {
      throw;
    } catch {
      return null;
    }
  }
}
