using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>Why a repo's remote could not be bound, or <see cref="None"/> when it could.</summary>
public enum RepoUnresolvedReason { None, NoRemote, UnknownHost, OtherForge, UnknownProvider }

/// <summary>Where a bound repo row's owner/repo pair came from.</summary>
public enum RepoBindingSource { None, Derived, Override }

/// <summary>A run's outcome.</summary>
public enum RepoRunOutcome { InFlight, Passed, Failed, Quiet }

/// <summary>A coarse classification of a repo write failure.</summary>
public enum RepoWriteFailureKind
{
    /// <summary>
    /// Values follow declaration order, so append new kinds at the end to keep existing numeric
    /// values stable.
    /// </summary>
    ScopeRefused, RepoRoleRefused, Unauthorized, Gone, ForgeError, Network,
    NotDispatchable, NeedsInputs, RefGone, Unsupported,

    /// <summary>The request itself was incomplete (a blank title, a missing field).</summary>
    Invalid,
}

/// <summary>The forge providers the repo dock knows.</summary>
public static class RepoProviders
{
    public static bool IsKnown(string? provider) => provider is "gitea" or "gitlab";

    /// <summary>Whether the provider's panel is on; both known providers have one.</summary>
    public static bool IsPanelEnabled(string? provider) => IsKnown(provider);

    public static string PanelTitle(string? provider) => provider switch
    {
        "gitea" => "Gitea",
        "gitlab" => "GitLab",
        _ => "Repository",
    };
}

/// <summary>A git remote URL split into its host (lower-cased), owner and repository name.</summary>
public sealed record GitRemote(string Host, string Owner, string Name);

/// <summary>
/// A folder's repository: the binding and where it came from, or the reason it has none, with
/// which forges are connected.
/// </summary>
public sealed record WorkspaceRepoResolution(
    RepoBinding? Binding, RepoBindingSource Source, string? RemoteUrl, string? Host, bool IsConfigured,
    RepoUnresolvedReason Reason, string? RemoteProvider, bool GiteaConnected, bool GitLabConnected)
{
    /// <summary>No forge is connected (or no folder was given).</summary>
    public static WorkspaceRepoResolution NotConnected { get; } =
        new(null, RepoBindingSource.None, null, null, false, RepoUnresolvedReason.None, null, false, false);

    public bool Connected => GiteaConnected || GitLabConnected;

    public bool BothConnected => GiteaConnected && GitLabConnected;
}

public sealed record RepoLabel(string Name, string Color);

public sealed record RepoIssue(
    long Number, string Title, string State, string? Body, string? Author, IReadOnlyList<string> Assignees,
    IReadOnlyList<RepoLabel> Labels, DateTimeOffset CreatedAt, int Comments, string? HtmlUrl)
{
    public bool IsOpen => string.Equals(State, "open", StringComparison.OrdinalIgnoreCase);

    public string? PrimaryAssignee => Assignees.Count > 0 ? Assignees[0] : null;

    /// <summary>How many assignees there are beyond the first.</summary>
    public int ExtraAssignees => Math.Max(0, Assignees.Count - 1);
}

/// <summary>An Actions run or a pipeline, on one outcome grammar.</summary>
public sealed record RepoRun(
    long Id, long Number, string? Name, string Title, string Ref, string Source, string Sha, string Actor,
    RepoRunOutcome Outcome, bool IsRunning, string StatusWord, string? ParkedReason, DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt, string? HtmlUrl)
{
    public bool IsInFlight => Outcome == RepoRunOutcome.InFlight;
}

public sealed record RepoJob(
    long Id, string Name, string? Stage, RepoRunOutcome Outcome, bool IsRunning, string StatusWord,
    DateTimeOffset? StartedAt, DateTimeOffset? CompletedAt, string? RunnerName);

/// <summary>A workflow: its id, display name, file name, page and path in the repository.</summary>
public sealed record RepoWorkflow(string Id, string Name, string File, string? HtmlUrl, string Path);

public sealed record RepoRef(string Name, bool IsDefault, bool IsCheckedOut);

public sealed record RepoIssuesResult(IReadOnlyList<RepoIssue> Open, IReadOnlyList<RepoIssue> Closed, string? Error = null)
{
    public static RepoIssuesResult Empty { get; } = new([], []);
}

public sealed record RepoActionRunsResult(IReadOnlyList<RepoRun> Runs, string? Error = null)
{
    public static RepoActionRunsResult Empty { get; } = new([]);
}

/// <summary>A run's jobs, with the run's header where the forge gave one.</summary>
public sealed record RepoRunJobsResult(IReadOnlyList<RepoJob> Jobs, RepoRun? Run = null, string? Error = null)
{
    public static RepoRunJobsResult Empty { get; } = new([]);
}

public sealed record RepoWorkflowsResult(IReadOnlyList<RepoWorkflow> Workflows, string? Error = null)
{
    public static RepoWorkflowsResult Empty { get; } = new([]);
}

public sealed record RepoRefsResult(IReadOnlyList<RepoRef> Refs, string? Error = null)
{
    public static RepoRefsResult Empty { get; } = new([]);
}

/// <summary>Why a write to the forge failed, with the forge's own message when it gave one.</summary>
public sealed record RepoWriteFailure(RepoWriteFailureKind Kind, string? ForgeMessage)
{
    /// <summary>The token or the account lacks the right: fixed in settings, not by retrying.</summary>
    public bool IsConfiguration => Kind is RepoWriteFailureKind.ScopeRefused or RepoWriteFailureKind.RepoRoleRefused;

    /// <summary>A fact learned about the workflow rather than an error.</summary>
    public bool IsQuiet => Kind is RepoWriteFailureKind.NotDispatchable or RepoWriteFailureKind.NeedsInputs;
}

public sealed record RepoIssueWriteResult(RepoIssue? Issue, RepoWriteFailure? Failure)
{
    public static RepoIssueWriteResult Ok(RepoIssue issue) => new(issue, null);

    public static RepoIssueWriteResult Failed(RepoWriteFailureKind kind, string? message = null) => new(null, new RepoWriteFailure(kind, message));
}

public sealed record RepoDispatchResult(bool Started, RepoWriteFailure? Failure)
{
    public static RepoDispatchResult Ok { get; } = new(true, null);

    public static RepoDispatchResult Failed(RepoWriteFailureKind kind, string? message = null) => new(false, new RepoWriteFailure(kind, message));
}
