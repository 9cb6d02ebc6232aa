using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Gitea;

/// <summary>Checks the token against the server and saves the connection.</summary>
public sealed record ConnectGiteaCommand(string? ServerUrl, string? Token) : IRequest<GiteaConnectResult>;

public sealed record DisconnectGiteaCommand;

/// <summary>The saved connection, or null.</summary>
public sealed record GetGiteaConnectionQuery : IRequest<GiteaConnectionInfo?>;

public sealed record ListGiteaReposQuery : IRequest<IReadOnlyList<GiteaRepo>>;

/// <summary>Clones a repository into <c>Dest</c>; an empty branch takes the remote's default.</summary>
public sealed record CloneRepoCommand(string CloneUrl, string Dest, string Branch) : IRequest<CloneResult>;

public sealed record GiteaConnectResult(bool Ok, GiteaConnectionInfo? Info, string? Error);

public sealed record GiteaConnectionInfo(string ServerUrl, string Login);
