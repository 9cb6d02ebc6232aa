using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>
/// One run's jobs. Gitea's job list carries no run metadata, so no run header is
/// returned for it; GitLab's pipeline DETAIL carries one, so its run arrives from
/// the detail call.
/// </summary>
public sealed class ListRepoRunJobsQueryHandler(
    IGiteaClient gitea, IGiteaConnectionStore giteaStore, IGitLabClient gitlab, IGitLabConnectionStore gitlabStore)
    : IQueryHandler<ListRepoRunJobsQuery, RepoRunJobsResult>
{
    public async Task<RepoRunJobsResult> HandleAsync(ListRepoRunJobsQuery query, CancellationToken ct = default)
    {
        // A run id of zero or less is rejected up front, before any connection is read.
        if (string.IsNullOrWhiteSpace(query.Owner) || string.IsNullOrWhiteSpace(query.Repo) || query.RunId <= 0 || !RepoProviders.IsPanelEnabled(query.Provider))
        {
            return RepoRunJobsResult.Empty;
        }
        try
        {
            switch (query.Provider)
            {
                case "gitea":
                {
                    var connection = giteaStore.Get();
                    if (connection is null) return RepoRunJobsResult.Empty;
                    // Gitea returns jobs only, so the result has no run header.
                    var jobs = await gitea.ListActionJobsAsync(connection.ServerUrl, connection.Token, query.Owner, query.Repo, query.RunId, ct).ConfigureAwait(false);
                    return new RepoRunJobsResult(jobs.Select(RepoProjection.FromGitea).ToArray());
                }
                case "gitlab":
                {
                    var connection = gitlabStore.Get();
                    if (connection is null) return RepoRunJobsResult.Empty;
                    var path = ListRepoIssuesQueryHandler.ProjectPath(query.Owner, query.Repo);
                    // Jobs and pipeline detail are fetched in parallel; a failure in either drops
                    // both into the error result.
                    var jobsTask = gitlab.ListPipelineJobsAsync(connection.ServerUrl, connection.Token, path, query.RunId, ct);
                    var detailTask = gitlab.GetPipelineAsync(connection.ServerUrl, connection.Token, path, query.RunId, ct);
                    await Task.WhenAll(jobsTask, detailTask).ConfigureAwait(false);
                    var jobs = (await jobsTask.ConfigureAwait(false)).Select(RepoProjection.FromGitLab).ToArray();
                    return new RepoRunJobsResult(jobs, DetailRun(await detailTask.ConfigureAwait(false)));
                }
                default:
                    return RepoRunJobsResult.Empty;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new RepoRunJobsResult(Array.Empty<RepoJob>(), null, ex.Message);
        }
    }

    /// <summary>The GitLab pipeline DETAIL as a run header; fields the detail lacks
    /// stay empty. CompletedAt falls back to start+duration for a finished run whose
    /// detail omits finished_at.</summary>
    private static RepoRun? DetailRun(GitLabPipelineDetail? detail) => detail is null ? null : new RepoRun(
        detail.Id, detail.Id, null, "", "", "", "", detail.Actor ?? "",
        RepoRunOutcome.Quiet, false, "", null,
        detail.StartedAt,
        detail.FinishedAt ?? (detail.Duration is { } seconds ? detail.StartedAt?.AddSeconds(seconds) : null),
        "");
}
