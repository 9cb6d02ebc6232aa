/*
 * Serves the demo forge's repos, issues, action runs and jobs as GitLab records, ignoring the
 * server URL and token and building web links from DemoForge.ServerUrl. A project path is split at
 * its last slash into owner and repo name, which select the demo data. Gitea-style run and job
 * statuses and events are translated into GitLab's words on the way out.
 */
namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IGitLabClient"/>: the same demo forge as <see cref="DemoGiteaClient"/>,
/// seen through GitLab's shapes — projects, "opened"/"closed" issues, pipelines and their jobs.
/// Read-only, like the contract.
/// </summary>
public sealed class DemoGitLabClient : IGitLabClient
{
    public Task<string> GetLoginAsync(string serverUrl, string token, CancellationToken ct = default) =>
        Task.FromResult(DemoForge.Login);

    public Task<IReadOnlyList<GitLabRepo>> ListReposAsync(string serverUrl, string token, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GitLabRepo>>(DemoForge.Repos
            .Select(r => new GitLabRepo(r.Owner, r.Name, r.OwnerIsOrg, false, r.Description, "main", DemoForge.CloneUrl(r.Owner, r.Name)))
            .ToArray());

    /// <summary>
    /// The access probe has nothing to check and always completes.
    /// </summary>
    public Task ProbeRepoAccessAsync(string serverUrl, string token, CancellationToken ct = default) => Task.CompletedTask;

    public Task<IReadOnlyList<GitLabIssue>> ListIssuesAsync(string serverUrl, string token, string projectPath, string state, CancellationToken ct = default)
    {
        // Any state other than "closed", compared case-insensitively and including an empty one,
        // selects the open issues.
        var open = !string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase);
        // Issues are looked up by repo name alone, so the owner part of the path has no effect;
        // label colors gain a leading "#", and the assignee becomes a list of zero or one.
        return Task.FromResult<IReadOnlyList<GitLabIssue>>(DemoForge.Issues(RepoOf(projectPath))
            .Where(i => i.Open == open)
            .Select(i => new GitLabIssue(
                i.Number, i.Title, i.Open ? "opened" : "closed", i.Body, i.Author,
                i.Assignee is null ? [] : [i.Assignee],
                i.Labels.Select(l => new GitLabLabel(l.Name, "#" + l.Color)).ToArray(),
                i.CreatedAt, i.Comments, $"{DemoForge.ServerUrl}/{projectPath}/-/issues/{i.Number}"))
            .ToArray());
    }

    /// <summary>
    /// A run with no completion time reports its start time as its finish.
    /// </summary>
    public Task<IReadOnlyList<GitLabPipeline>> ListPipelinesAsync(string serverUrl, string token, string projectPath, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GitLabPipeline>>(RunsOf(projectPath)
            .Select(r => new GitLabPipeline(r.Id, r.WorkflowName, r.HeadBranch, r.HeadSha, Source(r.Event), StatusOf(r.Status, r.Conclusion),
                r.StartedAt, r.CompletedAt ?? r.StartedAt, $"{DemoForge.ServerUrl}/{projectPath}/-/pipelines/{r.Id}"))
            .ToArray());

    public Task<GitLabPipelineDetail> GetPipelineAsync(string serverUrl, string token, string projectPath, long pipelineId, CancellationToken ct = default)
    {
        // An unknown pipeline id throws with a GitLab-style 404 message, whereas the job listing
        // below returns an empty list for the same id.
        var run = RunsOf(projectPath).FirstOrDefault(r => r.Id == pipelineId)
            ?? throw new InvalidOperationException($"GitLab pipeline lookup failed (404): 404 Not found");
        return Task.FromResult(new GitLabPipelineDetail(run.Id, run.Actor, run.StartedAt, run.CompletedAt, Seconds(run.StartedAt, run.CompletedAt)));
    }

    public Task<IReadOnlyList<GitLabJob>> ListPipelineJobsAsync(string serverUrl, string token, string projectPath, long pipelineId, CancellationToken ct = default)
    {
        var run = RunsOf(projectPath).FirstOrDefault(r => r.Id == pipelineId);
        // Only a job named "build" is placed in the "build" stage; every other job goes to "test".
        return Task.FromResult<IReadOnlyList<GitLabJob>>(run is null ? [] : DemoForge.JobsOf(run)
            .Select(j => new GitLabJob(j.Id, j.Name, j.Name == "build" ? "build" : "test", StatusOf(j.Status, j.Conclusion),
                j.StartedAt, j.CompletedAt, Seconds(j.StartedAt, j.CompletedAt), j.RunnerName))
            .ToArray());
    }

    private static IEnumerable<GiteaActionRun> RunsOf(string projectPath)
    {
        // For "group/sub/app" the owner is "group/sub" and the repo "app"; with no slash, or only
        // a leading one, the owner falls back to DemoForge.Login.
        var cut = projectPath.LastIndexOf('/');
        return DemoForge.Runs(cut > 0 ? projectPath[..cut] : DemoForge.Login, RepoOf(projectPath));
    }

    /// <summary>
    /// With no slash LastIndexOf gives -1, so the slice starts at 0 and the whole path is the repo
    /// name.
    /// </summary>
    private static string RepoOf(string projectPath) => projectPath[(projectPath.LastIndexOf('/') + 1)..];

    // Gitea's status and conclusion folded onto GitLab's single status word.
    private static string StatusOf(string status, string? conclusion) => status switch
    {
        "completed" => conclusion switch { "success" => "success", "failure" => "failed", "cancelled" => "canceled", _ => "skipped" },
        "running" => "running",
        _ => "pending",
    };

    /// <summary>
    /// Pull request runs become "merge_request_event", manual dispatches become "web", and any
    /// other event such as "push" passes through unchanged.
    /// </summary>
    private static string Source(string giteaEvent) => giteaEvent switch
    {
        "pull_request" => "merge_request_event",
        "workflow_dispatch" => "web",
        var other => other,
    };

    /// <summary>
    /// Null when either end is missing, as for a running job; a job from 09:00:00 to 09:02:30 gives
    /// 150.
    /// </summary>
    private static double? Seconds(DateTimeOffset? from, DateTimeOffset? to) =>
        from is { } f && to is { } t ? (t - f).TotalSeconds : null;
}
