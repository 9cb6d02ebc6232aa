namespace Talvetro.Operations.Repo;

using Talvetro.Cqrs;
using Talvetro.Services;


/// <summary>
/// Lists the active workflows of a repo on the ACTIVE panel's forge, feeding the trigger
/// dialog's workflow picker. Only Gitea is read.
///
/// Absent configuration or a connection this is `Empty`; a failed read carries its message
/// instead of throwing.
/// </summary>
public sealed class ListRepoWorkflowsQueryHandler(IGiteaClient gitea, IGiteaConnectionStore giteaStore)
    : IQueryHandler<ListRepoWorkflowsQuery, RepoWorkflowsResult> {
  private readonly IGiteaClient gitea = gitea;
  private readonly IGiteaConnectionStore giteaStore = giteaStore;

  /// <summary>
  /// Owner, repo and a Gitea provider are required; any other provider, or one whose panel is off,
  /// yields the empty result without touching the store or the forge.
  /// </summary>
  public async Task<RepoWorkflowsResult> HandleAsync(ListRepoWorkflowsQuery query, CancellationToken ct = default) {
    if (string.IsNullOrWhiteSpace(query.Owner) ||
        string.IsNullOrWhiteSpace(query.Repo) ||
        !RepoProviders.IsPanelEnabled(query.Provider!) ||
        query.Provider != "gitea") {
      return RepoWorkflowsResult.Empty;
    }

    var connection = this.giteaStore.Get();
    if (connection is null) {
      return RepoWorkflowsResult.Empty;
    }

    try {
      var workflows = await this.gitea.ListWorkflowsAsync(
        connection.ServerUrl, connection.Token, query.Owner, query.Repo, ct).ConfigureAwait(false);

      // Only workflows whose state is "active" in any letter case are offered; disabled ones would
      // fail at dispatch.
      var mapped = workflows
        .Where(static w => string.Equals(w.State, "active", StringComparison.OrdinalIgnoreCase))
        .Select(RepoProjection.FromGitea)
        .ToArray();
      return new RepoWorkflowsResult(mapped);
    } catch (OperationCanceledException) {
      throw;
    } catch (Exception ex) {
      return new RepoWorkflowsResult(Array.Empty<RepoWorkflow>(), ex.Message);
    }
  }
}
