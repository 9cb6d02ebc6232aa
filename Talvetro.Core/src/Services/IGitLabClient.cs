namespace Talvetro.Services;

/// <summary>
/// GitLab integration. Every method reads; no dispatch or rerun methods exist on the contract.
/// </summary>
public interface IGitLabClient
{
    /// <returns>The authenticated user's username.</returns>
    Task<string> GetLoginAsync(string serverUrl, string token, CancellationToken ct = default);

    /// <returns>Repos the authenticated user can see.</returns>
    Task<IReadOnlyList<GitLabRepo>> ListReposAsync(string serverUrl, string token, CancellationToken ct = default);

    /// <summary>Read-only access probe.</summary>
    Task ProbeRepoAccessAsync(string serverUrl, string token, CancellationToken ct = default);

    /// <returns>Issues for one project in the given state.</returns>
    Task<IReadOnlyList<GitLabIssue>> ListIssuesAsync(string serverUrl, string token, string projectPath, string state, CancellationToken ct = default);

    /// <returns>Pipelines for one project.</returns>
    Task<IReadOnlyList<GitLabPipeline>> ListPipelinesAsync(string serverUrl, string token, string projectPath, CancellationToken ct = default);

    /// <returns>One pipeline's details.</returns>
    Task<GitLabPipelineDetail> GetPipelineAsync(string serverUrl, string token, string projectPath, long pipelineId, CancellationToken ct = default);

    /// <returns>A pipeline's jobs.</returns>
    Task<IReadOnlyList<GitLabJob>> ListPipelineJobsAsync(string serverUrl, string token, string projectPath, long pipelineId, CancellationToken ct = default);
}
