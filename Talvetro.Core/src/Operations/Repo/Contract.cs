using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Repo;

// Provider is "gitea" or "gitlab"; Owner/Repo name the repository on that forge.

/// <summary>Which forge repository a workspace folder is bound to, or why none is.</summary>
public sealed record ResolveWorkspaceRepoQuery(string? Folder) : IRequest<WorkspaceRepoResolution>;

/// <summary>Binds a folder to a chosen repository, overriding its git remote.</summary>
public sealed record SetWorkspaceRepoOverrideCommand(string Folder, string? Provider, string Owner, string Repo);

public sealed record ClearWorkspaceRepoOverrideCommand(string Folder);

public sealed record ListRepoIssuesQuery(string? Provider, string? Owner, string? Repo) : IRequest<RepoIssuesResult>;

public sealed record ListRepoActionRunsQuery(string? Provider, string? Owner, string? Repo) : IRequest<RepoActionRunsResult>;

public sealed record ListRepoRunJobsQuery(string? Provider, string? Owner, string? Repo, long RunId) : IRequest<RepoRunJobsResult>;

public sealed record ListRepoWorkflowsQuery(string? Provider, string? Owner, string? Repo) : IRequest<RepoWorkflowsResult>;

/// <summary>The repository's branches; <c>Folder</c> tells which one is checked out locally.</summary>
public sealed record ListRepoRefsQuery(string? Provider, string? Owner, string? Repo, string? Folder) : IRequest<RepoRefsResult>;

public sealed record DispatchRepoWorkflowCommand(
    string? Provider, string? Owner, string? Repo, string? WorkflowId, string? Ref, string? WorkflowPath) : IRequest<RepoDispatchResult>;

public sealed record CreateRepoIssueCommand(string? Provider, string? Owner, string? Repo, string? Title, string? Body)
    : IRequest<RepoIssueWriteResult>;

public sealed record UpdateRepoIssueCommand(string? Provider, string? Owner, string? Repo, long Number, string? Title, string? Body)
    : IRequest<RepoIssueWriteResult>;

/// <summary>Closes or reopens an issue; <c>State</c> is "open" or "closed".</summary>
public sealed record SetRepoIssueStateCommand(string? Provider, string? Owner, string? Repo, long Number, string State)
    : IRequest<RepoIssueWriteResult>;
