using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>
/// Open + closed issues — dual query.
/// Gitea and GitLab share one method and one result shape; they differ only in the
/// client call, the connection read, and the repo key the REST API wants.
/// </summary>
public sealed class ListRepoIssuesQueryHandler(
    IGiteaClient gitea, IGiteaConnectionStore giteaStore, IGitLabClient gitlab, IGitLabConnectionStore gitlabStore)
    : IQueryHandler<ListRepoIssuesQuery, RepoIssuesResult>
{
    /// <summary>
    /// Never throws except on cancellation; an empty owner or repo, a disabled or unknown provider,
    /// or a missing connection all give the empty result.
    /// </summary>
    public async Task<RepoIssuesResult> HandleAsync(ListRepoIssuesQuery query, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query.Owner) || string.IsNullOrWhiteSpace(query.Repo))
        {
            return RepoIssuesResult.Empty;
        }
        // Belt-and-suspenders: a disabled provider shows nothing even if a stale
        // client still asks for its issues.
        if (!RepoProviders.IsPanelEnabled(query.Provider))
        {
            return RepoIssuesResult.Empty;
        }
        try
        {
            switch (query.Provider)
            {
                case "gitea":
                {
                    var connection = giteaStore.Get();
                    if (connection is null) return RepoIssuesResult.Empty;
                    // Gitea supports the true state filter → one call per state.
                    var openTask = gitea.ListIssuesAsync(connection.ServerUrl, connection.Token, query.Owner, query.Repo, "open", ct);
                    // Both state requests start before either is awaited, so they run in parallel.
                    var closedTask = gitea.ListIssuesAsync(connection.ServerUrl, connection.Token, query.Owner, query.Repo, "closed", ct);
                    // WhenAll before reading results: if either call fails, the exception reaches
                    // the catch below and no partial list is returned.
                    await Task.WhenAll(openTask, closedTask).ConfigureAwait(false);
                    return new RepoIssuesResult(
                        (await openTask.ConfigureAwait(false)).Select(i => RepoProjection.FromGitea(i, connection.ServerUrl, query.Owner, query.Repo)).ToArray(),
                        (await closedTask.ConfigureAwait(false)).Select(i => RepoProjection.FromGitea(i, connection.ServerUrl, query.Owner, query.Repo)).ToArray());
                }
                // GitLab issues are projected without server URL, owner or repo, unlike Gitea
                // issues.
                case "gitlab":
                {
                    var connection = gitlabStore.Get();
                    if (connection is null) return RepoIssuesResult.Empty;
                    // GitLab names the open state "opened": one call per state.
                    var path = ProjectPath(query.Owner, query.Repo);
                    var openTask = gitlab.ListIssuesAsync(connection.ServerUrl, connection.Token, path, "opened", ct);
                    var closedTask = gitlab.ListIssuesAsync(connection.ServerUrl, connection.Token, path, "closed", ct);
                    await Task.WhenAll(openTask, closedTask).ConfigureAwait(false);
                    var open = (await openTask.ConfigureAwait(false)).Select(RepoProjection.FromGitLab).ToArray();
                    var closed = (await closedTask.ConfigureAwait(false)).Select(RepoProjection.FromGitLab).ToArray();
                    return new RepoIssuesResult(open, closed);
                }
                default:
                    return RepoIssuesResult.Empty;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failure is reported on the result rather than thrown.
            return new RepoIssuesResult(Array.Empty<RepoIssue>(), Array.Empty<RepoIssue>(), ex.Message);
        }
    }

    /// <summary>GitLab project path: <c>owner/repo</c>.</summary>
    internal static string ProjectPath(string owner, string repo) => owner + "/" + repo;
}
