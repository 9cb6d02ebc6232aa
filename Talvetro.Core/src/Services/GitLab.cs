/*
 * Plain records for GitLab data: IGitLabConnectionStore keeps a GitLabConnection, and
 * IGitLabClient returns the repos, issues, pipelines, pipeline details and jobs.
 */
namespace Talvetro.Services;

public sealed record GitLabConnection(string ServerUrl, string Login, string Token);

public sealed record GitLabRepo(
    string Owner, string Name, bool OwnerIsOrg, bool Private, string Description, string DefaultBranch, string CloneUrl);

public sealed record GitLabLabel(string Name, string Color);

/// <summary>
/// Returned by ListIssuesAsync for one state; unlike RepoIssue, Body and Author here are not
/// nullable.
/// </summary>
public sealed record GitLabIssue(
    long Iid, string Title, string State, string Body, string Author, IReadOnlyList<string> Assignees,
    IReadOnlyList<GitLabLabel> Labels, DateTimeOffset CreatedAt, int Comments, string? WebUrl);

public sealed record GitLabPipeline(
    long Id, string? Name, string Ref, string Sha, string Source, string Status, DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt, string WebUrl);

/// <summary>
/// Returned by GetPipelineAsync for one pipeline; it carries the actor and the start, finish and
/// duration that GitLabPipeline does not.
/// </summary>
public sealed record GitLabPipelineDetail(
    long Id, string? Actor, DateTimeOffset? StartedAt, DateTimeOffset? FinishedAt, double? Duration);

public sealed record GitLabJob(
    long Id, string Name, string? Stage, string Status, DateTimeOffset? StartedAt, DateTimeOffset? FinishedAt,
    double? Duration, string? RunnerName);
