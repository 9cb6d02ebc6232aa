/*
 * Handles one saved GitLab connection: connecting checks the input, asks the client for the login,
 * probes repository access and only then saves to the store. The other handlers clear that stored
 * connection, read its public part, or use its server URL and token to list repositories.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.GitLab;

public sealed class ConnectGitLabCommandHandler(IGitLabClient client, IGitLabConnectionStore store) : ICommandHandler<ConnectGitLabCommand, GitLabConnectResult>
{
    public async Task<GitLabConnectResult> HandleAsync(ConnectGitLabCommand command, CancellationToken ct = default)
    {
        // A null URL or token becomes an empty string, so the checks below return a message
        // instead of throwing. A value without a scheme, such as gitlab.com, fails the
        // absolute-URI check.
        var server = command.ServerUrl?.Trim() ?? "";
        var token = command.Token?.Trim() ?? "";
        if (string.IsNullOrEmpty(server) || !Uri.TryCreate(server, UriKind.Absolute, out _))
            return new GitLabConnectResult(false, null, "Enter a valid server URL (e.g. https://gitlab.com).");
        // After trimming, a token shorter than 8 characters gets the same message as an empty one.
        if (token.Length < 8)
            return new GitLabConnectResult(false, null, "Enter an access token.");
        try
        {
            var login = await client.GetLoginAsync(server, token, ct).ConfigureAwait(false);
            await client.ProbeRepoAccessAsync(server, token, ct).ConfigureAwait(false);
            // Saving happens only after both client calls return without throwing, so a failed
            // check leaves any earlier saved connection as it was.
            store.Save(new GitLabConnection(server.TrimEnd('/'), login, token));
            return new GitLabConnectResult(true, new GitLabConnectionInfo(server.TrimEnd('/'), login), null);
        }
        catch (Exception ex)
        {
            // Any exception from the client or the store, cancellation included, becomes a failed
            // result that carries its message instead of propagating.
            return new GitLabConnectResult(false, null, $"Auth failed: {ex.Message}");
        }
    }
}

public sealed class DisconnectGitLabCommandHandler(IGitLabConnectionStore store) : ICommandHandler<DisconnectGitLabCommand>
{
    public Task HandleAsync(DisconnectGitLabCommand command, CancellationToken ct = default)
    {
        store.Clear();
        return Task.CompletedTask;
    }
}

public sealed class GetGitLabConnectionQueryHandler(IGitLabConnectionStore store) : IQueryHandler<GetGitLabConnectionQuery, GitLabConnectionInfo?>
{
    public Task<GitLabConnectionInfo?> HandleAsync(GetGitLabConnectionQuery query, CancellationToken ct = default)
    {
        var connection = store.Get();
        // Only the server URL and login are returned here; the stored token stays in the store.
        return Task.FromResult(connection is null ? null : new GitLabConnectionInfo(connection.ServerUrl, connection.Login));
    }
}

public sealed class ListGitLabReposQueryHandler(IGitLabClient client, IGitLabConnectionStore store) : IQueryHandler<ListGitLabReposQuery, IReadOnlyList<GitLabRepo>>
{
    public async Task<IReadOnlyList<GitLabRepo>> HandleAsync(ListGitLabReposQuery query, CancellationToken ct = default)
    {
        var connection = store.Get();
        // With no saved connection, the result is an empty list rather than an error.
        if (connection is null)
            return [];
        return await client.ListReposAsync(connection.ServerUrl, connection.Token, ct).ConfigureAwait(false);
    }
}
