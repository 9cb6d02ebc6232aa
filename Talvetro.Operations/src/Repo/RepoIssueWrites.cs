using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>
/// The shared write ceremony: scope guard → credentials → one attempt → projection,
/// with the forge's own reason mapped to a closed <see cref="RepoWriteFailureKind"/>.
/// Gitea-only: the GitLab issue write surface is not implemented, so a write against
/// GitLab fails SAFELY (Unsupported) — never a crash.
/// </summary>
internal static class RepoIssueWrites
{
    /// <summary>
    /// Only a Gitea write with a non-blank owner and repo reaches the network; it is tried once,
    /// with no retry.
    /// </summary>
    internal static async Task<RepoIssueWriteResult> RunAsync(
        IGiteaClient gitea,
        IGiteaConnectionStore giteaStore,
        string provider,
        string owner,
        string repo,
        Func<IGiteaClient, GiteaConnection, Task<GiteaIssue>> write,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repo))
        {
            // A blank owner or repo is reported with the same kind as an unsupported provider.
            return RepoIssueWriteResult.Failed(RepoWriteFailureKind.Unsupported);
        }
        // Gitea-only: GitLab writes are not implemented; others aren't known.
        if (!RepoProviders.IsPanelEnabled(provider) || provider != "gitea")
        {
            return RepoIssueWriteResult.Failed(RepoWriteFailureKind.Unsupported);
        }
        var connection = giteaStore.Get();
        if (connection is null)
        {
            // A missing connection is reported as Unauthorized, the same kind as an HTTP 401.
            return RepoIssueWriteResult.Failed(RepoWriteFailureKind.Unauthorized);
        }
        try
        {
            var issue = await write(gitea, connection).ConfigureAwait(false);
            return RepoIssueWriteResult.Ok(RepoProjection.FromGitea(issue, connection.ServerUrl, owner, repo));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (GiteaApiException forgeError)
        {
            // The forge's own message is passed through alongside the classified kind.
            return new RepoIssueWriteResult(null, new RepoWriteFailure(Classify(forgeError), forgeError.ForgeMessage));
        }
        catch (HttpRequestException httpError)
        {
            // Every HttpRequestException means the forge could not be reached.
            return RepoIssueWriteResult.Failed(RepoWriteFailureKind.Network, httpError.Message);
        }
        catch (Exception unknown)
        {
            return RepoIssueWriteResult.Failed(RepoWriteFailureKind.ForgeError, unknown.Message);
        }
    }

    /// <summary>HTTP status → closed failure kind: 401 auth; 403 with a forge reason
    /// that doesn't mention "scope" is an access decision on a correctly-scoped token,
    /// any other 403 means the token was refused; 404/410 not-found; everything else
    /// generic.</summary>
    internal static RepoWriteFailureKind Classify(GiteaApiException ex) => ex.StatusCode switch
    {
        401 => RepoWriteFailureKind.Unauthorized,
        403 when ex.ForgeMessage is { } message && !message.Contains("scope", StringComparison.OrdinalIgnoreCase)
            => RepoWriteFailureKind.RepoRoleRefused,
        403 => RepoWriteFailureKind.ScopeRefused,
        404 or 410 => RepoWriteFailureKind.Gone,
        _ => RepoWriteFailureKind.ForgeError,
    };
}
