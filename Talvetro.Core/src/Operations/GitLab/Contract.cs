using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.GitLab;

/// <summary>Checks the token against the server and saves the connection.</summary>
public sealed record ConnectGitLabCommand(string? ServerUrl, string? Token) : IRequest<GitLabConnectResult>;

public sealed record DisconnectGitLabCommand;

/// <summary>The saved connection, or null.</summary>
public sealed record GetGitLabConnectionQuery : IRequest<GitLabConnectionInfo?>;

public sealed record ListGitLabReposQuery : IRequest<IReadOnlyList<GitLabRepo>>;

public sealed record GitLabConnectResult(bool Ok, GitLabConnectionInfo? Info, string? Error);

public sealed record GitLabConnectionInfo(string ServerUrl, string Login);
