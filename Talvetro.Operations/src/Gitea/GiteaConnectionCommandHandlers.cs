/*
 * Runs the same connect flow for a Gitea server: check the URL and token, fetch the login, probe
 * repository access, then save one connection. That connection is shared by the disconnect, lookup
 * and repo-list handlers. Clone requests go straight to the clone service with their URL,
 * destination and branch, and do not touch the stored connection.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Gitea;

public sealed class ConnectGiteaCommandHandler(IGiteaClient client, IGiteaConnectionStore store) : ICommandHandler<ConnectGiteaCommand, GiteaConnectResult>
{
    public async Task<GiteaConnectResult> HandleAsync(ConnectGiteaCommand command, CancellationToken ct = default)
    {
        // Null values become empty strings so bad input produces a message. A bare host such as
        // gitea.example.com, with no scheme, is not an absolute URI and is rejected.
        var server = command.ServerUrl?.Trim() ?? "";
        var token = command.Token?.Trim() ?? "";
        if (string.IsNullOrEmpty(server) || !Uri.TryCreate(server, UriKind.Absolute, out _))
            return new GiteaConnectResult(false, null, "Enter a valid server URL (e.g. https://gitea.example.com).");
        // The length check runs on the trimmed token, so a 10-character value padded with spaces
        // still passes.
        if (token.Length < 8)
            return new GiteaConnectResult(false, null, "Enter an access token.");
        try
        {
            // Both calls receive the URL exactly as trimmed, so a trailing slash still reaches the
            // client. It is removed only for the stored and returned value.
            var login = await client.GetLoginAsync(server, token, ct).ConfigureAwait(false);
            await client.ProbeRepoAccessAsync(server, token, ct).ConfigureAwait(false);
            // This line is reached only when the login lookup and the access probe both complete,
            // so a rejected token never replaces the saved connection.
            store.Save(new GiteaConnection(server.TrimEnd('/'), login, token));
            return new GiteaConnectResult(true, new GiteaConnectionInfo(server.TrimEnd('/'), login), null);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation among them, is reported as a failed result with the
            // exception message prefixed.
            return new GiteaConnectResult(false, null, $"Auth failed: {ex.Message}");
        }
    }
}

public sealed class DisconnectGiteaCommandHandler(IGiteaConnectionStore store) : ICommandHandler<DisconnectGiteaCommand>
{
    public Task HandleAsync(DisconnectGiteaCommand command, CancellationToken ct = default)
    {
        store.Clear();
        return Task.CompletedTask;
    }
}

public sealed class GetGiteaConnectionQueryHandler(IGiteaConnectionStore store) : IQueryHandler<GetGiteaConnectionQuery, GiteaConnectionInfo?>
{
    public Task<GiteaConnectionInfo?> HandleAsync(GetGiteaConnectionQuery query, CancellationToken ct = default)
    {
        var connection = store.Get();
        // The returned info holds the server URL and login only; the token is not exposed.
        return Task.FromResult(connection is null ? null : new GiteaConnectionInfo(connection.ServerUrl, connection.Login));
    }
}

public sealed class CloneRepoCommandHandler(IGitCloneService clone) : ICommandHandler<CloneRepoCommand, CloneResult>
{
    /// <summary>
    /// The clone result and any exception come directly from the clone service, and the token is
    /// passed through for cancellation.
    /// </summary>
    public Task<CloneResult> HandleAsync(CloneRepoCommand c, CancellationToken ct = default) =>
        clone.CloneAsync(c.CloneUrl, c.Dest, c.Branch, ct);
}

public sealed class ListGiteaReposQueryHandler(IGiteaClient client, IGiteaConnectionStore store) : IQueryHandler<ListGiteaReposQuery, IReadOnlyList<GiteaRepo>>
{
    public async Task<IReadOnlyList<GiteaRepo>> HandleAsync(ListGiteaReposQuery query, CancellationToken ct = default)
    {
        var connection = store.Get();
        // Listing without a saved connection returns an empty list instead of failing.
        if (connection is null)
            return [];
        return await client.ListReposAsync(connection.ServerUrl, connection.Token, ct).ConfigureAwait(false);
    }
}
