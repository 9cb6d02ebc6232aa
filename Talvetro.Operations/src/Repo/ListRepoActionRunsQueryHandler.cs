using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>
/// Actions-run list. Per provider: Gitea projects its runs; GitLab its PIPELINES
/// into the same run read model — one Repo panel.
/// </summary>
public sealed class ListRepoActionRunsQueryHandler(
    IGiteaClient gitea, IGiteaConnectionStore giteaStore, IGitLabClient gitlab, IGitLabConnectionStore gitlabStore)
    : IQueryHandler<ListRepoActionRunsQuery, RepoActionRunsResult>
{
    /// <summary>
    /// Same soft-failure contract as the issues query: only cancellation propagates, every other
    /// failure becomes the error message on an empty result.
    /// </summary>
    public async Task<RepoActionRunsResult> HandleAsync(ListRepoActionRunsQuery query, CancellationToken ct = default)
    {
        // A disabled provider yields an EMPTY result — never an error — so a stale
        // client asking for a disabled provider's runs gets a quiet empty list.
        if (string.IsNullOrWhiteSpace(query.Owner) || string.IsNullOrWhiteSpace(query.Repo) || !RepoProviders.IsPanelEnabled(query.Provider))
        {
            return RepoActionRunsResult.Empty;
        }
        try
        {
            switch (query.Provider)
            {
                case "gitea":
                {
                    var connection = giteaStore.Get();
                    if (connection is null) return RepoActionRunsResult.Empty;
                    var runs = await gitea.ListActionRunsAsync(connection.ServerUrl, connection.Token, query.Owner, query.Repo, ct).ConfigureAwait(false);
                    return new RepoActionRunsResult(runs.Select(RepoProjection.FromGitea).ToArray());
                }
                case "gitlab":
                {
                    var connection = gitlabStore.Get();
                    if (connection is null) return RepoActionRunsResult.Empty;
                    // Pipelines are addressed by the same owner/repo project path as GitLab
                    // issues.
                    var pipelines = await gitlab.ListPipelinesAsync(connection.ServerUrl, connection.Token, ListRepoIssuesQueryHandler.ProjectPath(query.Owner, query.Repo), ct).ConfigureAwait(false);
                    return new RepoActionRunsResult(pipelines.Select(RepoProjection.FromGitLab).ToArray());
                }
                default:
                    return RepoActionRunsResult.Empty;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new RepoActionRunsResult(Array.Empty<RepoRun>(), ex.Message);
        }
    }
}
