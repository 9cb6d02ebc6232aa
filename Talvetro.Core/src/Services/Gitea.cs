/*
 * Declares the records that carry Gitea data: a saved connection, repositories, issues with
 * labels, action runs and jobs, and workflows. It also declares the exception raised when a Gitea
 * call answers with a non-success status.
 */
namespace Talvetro.Services;

/// <summary>
/// Holds the token along with the server and login, unlike GiteaConnectionInfo in the operations
/// contract, which carries only the server and login.
/// </summary>
public sealed record GiteaConnection(string ServerUrl, string Login, string Token);

public sealed record GiteaRepo(
    string Owner, string Name, bool OwnerIsOrg, bool Private, string Description, string DefaultBranch, string CloneUrl);

public sealed record GiteaLabel(string Name, string Color);

public sealed record GiteaIssue(
    int Number, string Title, string State, string Body, string Author, string? Assignee,
    IReadOnlyList<GiteaLabel> Labels, DateTimeOffset CreatedAt, int Comments);

public sealed record GiteaActionRun(
    long Id, long RunNumber, string WorkflowName, string DisplayTitle, string HeadBranch, string Event,
    string HeadSha, string Actor, string Status, string? Conclusion, DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt, string HtmlUrl);

public sealed record GiteaActionJob(
    long Id, string Name, string Status, string? Conclusion, DateTimeOffset? StartedAt, DateTimeOffset? CompletedAt,
    string? RunnerName);

public sealed record GiteaWorkflow(string Id, string Name, string Path, string State, string? HtmlUrl);

/// <summary>A Gitea call that answered with a non-success status.</summary>
public sealed class GiteaApiException(string message, int statusCode, string? forgeMessage) : Exception(message)
{
    /// <summary>
    /// The HTTP status of the failed response; the exception's Message holds the text passed to the
    /// constructor.
    /// </summary>
    public int StatusCode { get; } = statusCode;

    /// <summary>The <c>message</c> field of the forge's error body, when it had one.</summary>
    public string? ForgeMessage { get; } = forgeMessage;
}
