using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Repo;

/// <summary>
/// Resolution chain: stored <see cref="IRepoBindingStore"/> binding first, then a
/// remote URL whose host matches an enabled panel's connection host, then exactly one
/// typed <see cref="RepoUnresolvedReason"/>. A remote on a well-known forge whose
/// provider isn't configured (OtherForge) is told apart from a host nothing
/// recognises at all (UnknownHost). Well-known hosts come from <see cref="ForgeOfHost"/>.
/// </summary>
public sealed class ResolveWorkspaceRepoQueryHandler(
    IGiteaConnectionStore giteaConnections,
    IGitLabConnectionStore gitlabConnections,
    IRepoBindingStore bindings,
    IGitService git) : IQueryHandler<ResolveWorkspaceRepoQuery, WorkspaceRepoResolution>
{
    /// <summary>
    /// Returns NotConnected when no enabled provider has a connection or the folder is empty;
    /// otherwise exactly one result, resolved or carrying one unresolved reason.
    /// </summary>
    public async Task<WorkspaceRepoResolution> HandleAsync(ResolveWorkspaceRepoQuery query, CancellationToken ct = default)
    {
        // Per-provider availability is single-sourced in IsPanelEnabled; a
        // disabled provider acts disconnected regardless of whether it is configured.
        var giteaConnection = RepoProviders.IsPanelEnabled("gitea") ? giteaConnections.Get() : null;
        var gitlabConnection = RepoProviders.IsPanelEnabled("gitlab") ? gitlabConnections.Get() : null;
        var giteaHost = GitRemoteUrl.HostOf(giteaConnection?.ServerUrl);
        var gitlabHost = GitRemoteUrl.HostOf(gitlabConnection?.ServerUrl);

        // Comma-joined list of the connected hosts, skipping empty ones, used as the default host
        // on every unresolved result; with only Gitea connected it is just that host.
        var hosts = string.Join(", ", new[] { giteaHost, gitlabHost }.Where(h => !string.IsNullOrEmpty(h)));
        WorkspaceRepoResolution Unresolved(RepoUnresolvedReason reason, string remoteUrl, string? host = null, string? remoteProvider = null) =>
            new(null, RepoBindingSource.None, remoteUrl, host ?? hosts, IsConfigured: true, reason, remoteProvider, giteaConnection is not null, gitlabConnection is not null);

        // Gate on whether ANY panel forge is connected (per enabled provider).
        if (giteaConnection is null && gitlabConnection is null || string.IsNullOrEmpty(query.Folder))
        {
            return WorkspaceRepoResolution.NotConnected;
        }

        // A stored binding wins over the remote URL, even when the remote points at a different
        // host.
        var stored = bindings.GetForFolder(query.Folder);
        if (stored is not null)
        {
            // The remote URL is still read so unresolved and overridden results can show it next
            // to the binding.
            var remoteUrlRaw = await git.GetRemoteUrlAsync(query.Folder, ct).ConfigureAwait(false);
            // IsKnown runs first so an unknown provider name is reported as UnknownProvider
            // rather than falling through to the host lookup.
            if (!RepoProviders.IsKnown(stored.Provider) || !RepoProviders.IsPanelEnabled(stored.Provider))
            {
                // The binding survives (host-independent; clearing is the user's
                // deliberate act), but the provider panel can't use it.
                return Unresolved(RepoUnresolvedReason.UnknownProvider, remoteUrlRaw);
            }
            // Null here means the binding's provider is enabled but has no connection.
            var bindingHost = HostFor(stored.Provider, giteaHost, gitlabHost);
            if (bindingHost is null)
            {
                // Binding survives; its provider is enabled but NOT configured — say
                // nothing resolves rather than a plausible false answer.
                return Unresolved(RepoUnresolvedReason.OtherForge, remoteUrlRaw, remoteProvider: stored.Provider);
            }
            // RemoteProvider stays null on success; it is only filled in to name the forge of an
            // unconfigured remote.
            return new WorkspaceRepoResolution(
                stored, RepoBindingSource.Override, remoteUrlRaw, bindingHost, IsConfigured: true, RepoUnresolvedReason.None,
                RemoteProvider: null, GiteaConnected: giteaConnection is not null, GitLabConnected: gitlabConnection is not null);
        }

        var remoteUrl = await git.GetRemoteUrlAsync(query.Folder, ct).ConfigureAwait(false);
        // Null covers a missing origin as well as a URL that cannot be split into host, owner and
        // name.
        var remote = GitRemoteUrl.TryParse(remoteUrl);
        if (remote is null)
        {
            // No origin, or no readable URL.
            return Unresolved(RepoUnresolvedReason.NoRemote, remoteUrl);
        }
        // Host match is case-insensitive, so GitLab.Example.com matches gitlab.example.com; Gitea
        // is checked first, so if both connections share one host the remote binds to Gitea.
        if (giteaHost is not null && string.Equals(remote.Host, giteaHost, StringComparison.OrdinalIgnoreCase))
        {
            return new WorkspaceRepoResolution(
                new RepoBinding("gitea", remote.Owner, remote.Name), RepoBindingSource.Derived, remoteUrl, giteaHost, true, RepoUnresolvedReason.None,
                null, GiteaConnected: giteaConnection is not null, GitLabConnected: gitlabConnection is not null);
        }
        if (gitlabHost is not null && string.Equals(remote.Host, gitlabHost, StringComparison.OrdinalIgnoreCase))
        {
            return new WorkspaceRepoResolution(
                new RepoBinding("gitlab", remote.Owner, remote.Name), RepoBindingSource.Derived, remoteUrl, gitlabHost, true, RepoUnresolvedReason.None,
                null, GiteaConnected: giteaConnection is not null, GitLabConnected: gitlabConnection is not null);
        }

        // Connected panel(s) exist and the remote is known, but its host isn't this
        // workspace's connected/configured provider.
        var remoteForge = ForgeOfHost(remote.Host);
        // OtherForge is only reported for a well-known forge host whose provider has no
        // connection; any other host falls to UnknownHost.
        if (remoteForge is not null && HostFor(remoteForge, giteaHost, gitlabHost) is null)
        {
            return Unresolved(RepoUnresolvedReason.OtherForge, remoteUrl, remoteProvider: remoteForge);
        }
        return Unresolved(RepoUnresolvedReason.UnknownHost, remoteUrl);
    }

    /// <summary>The connected/configured host of <paramref name="provider"/> (a
    /// stored binding's provider), or null when not connected.</summary>
    private static string? HostFor(string provider, string? giteaHost, string? gitlabHost) => provider switch
    {
        "gitea" => giteaHost,
        "gitlab" => gitlabHost,
        _ => null,
    };

    /// <summary>The well-known forge of <paramref name="host"/>, or null when the host
    /// is not well known or that provider's panel is disabled.</summary>
    private static string? ForgeOfHost(string host)
    {
        // Table lookup by host name alone; a self-hosted forge on a host without a gitlab. or
        // gitea. prefix is not recognised.
        var forge = NamedForgeOfHost(host);
        // A disabled provider's host is treated as unknown, so its remote ends as UnknownHost rather
        // than OtherForge.
        if (!RepoProviders.IsPanelEnabled(forge))
        {
            return null;
        }
        return forge;
    }

    /// <summary>The well-known-forge-host table: <c>gitlab.com</c> or any
    /// <c>gitlab.</c> host, and <c>codeberg.org</c> or any <c>gitea.</c> host.</summary>
    private static string? NamedForgeOfHost(string host)
    {
        // Prefix match only: gitlab.example.com counts as GitLab, but ci.gitlab.example.com does
        // not.
        if (string.Equals(host, "gitlab.com", StringComparison.OrdinalIgnoreCase) || host.StartsWith("gitlab.", StringComparison.OrdinalIgnoreCase))
        {
            return "gitlab";
        }
        if (string.Equals(host, "codeberg.org", StringComparison.OrdinalIgnoreCase) || host.StartsWith("gitea.", StringComparison.OrdinalIgnoreCase))
        {
            return "gitea";
        }
        return null;
    }
}
