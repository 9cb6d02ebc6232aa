namespace Talvetro.Services;

/// <summary>
/// Gitea integration. Every call here is a single round trip, stateless beyond the base URL + token it's handed.
/// </summary>
public interface IGiteaClient
{
    /// <returns>The authenticated user's login name.</returns>
    Task<string> GetLoginAsync(string serverUrl, string token, CancellationToken ct = default);

    /// <returns>Repos the authenticated user can access.</returns>
    Task<IReadOnlyList<GiteaRepo>> ListReposAsync(string serverUrl, string token, CancellationToken ct = default);

    /// <summary>Confirms the token can reach the repo's resources.</summary>
    Task ProbeRepoAccessAsync(string serverUrl, string token, CancellationToken ct = default);

    /// <returns>Issues for one owner/repo in the given state.</returns>
    Task<IReadOnlyList<GiteaIssue>> ListIssuesAsync(string serverUrl, string token, string owner, string repo, string state, CancellationToken ct = default);

    /// <returns>Actions runs for one owner/repo.</returns>
    Task<IReadOnlyList<GiteaActionRun>> ListActionRunsAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default);

    /// <returns>The jobs of one Actions run.</returns>
    Task<IReadOnlyList<GiteaActionJob>> ListActionJobsAsync(string serverUrl, string token, string owner, string repo, long runId, CancellationToken ct = default);

    /// <returns>The repo's workflows.</returns>
    Task<IReadOnlyList<GiteaWorkflow>> ListWorkflowsAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default);

    /// <returns>Branch names.</returns>
    Task<IReadOnlyList<string>> ListBranchesAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default);

    /// <returns>The repo's default branch.</returns>
    Task<string> GetDefaultBranchAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default);

    /// <returns>A file's text at a ref.</returns>
    Task<string> GetFileTextAsync(string serverUrl, string token, string owner, string repo, string path, string reference, CancellationToken ct = default);

    /// <summary>Dispatches a workflow run at a ref.</summary>
    Task DispatchWorkflowAsync(string serverUrl, string token, string owner, string repo, string workflowId, string reference, CancellationToken ct = default);

    /// <returns>The newly created issue.</returns>
    Task<GiteaIssue> CreateIssueAsync(string serverUrl, string token, string owner, string repo, string title, string body, CancellationToken ct = default);

    /// <returns>The updated issue.</returns>
    Task<GiteaIssue> UpdateIssueAsync(string serverUrl, string token, string owner, string repo, int number, string? title, string? body, string? state, CancellationToken ct = default);
}
