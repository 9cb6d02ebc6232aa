/*
 * Tests ResolveWorkspaceRepoQuery against the fixture's workspace. Before any connection the
 * result is NotConnected. With a Gitea connection, the binding is derived from an origin remote on
 * the connected host. A stored override wins and survives a restart, and clearing it brings back
 * the derived binding. Other workspaces report NoRemote or OtherForge.
 */
using Talvetro.Operations.Gitea;
using Talvetro.Operations.Repo;
using Talvetro.Services;

namespace Talvetro.Tests.Repo;

[Collection(ForgeCollection.Name)]
public sealed class RepoResolutionTests(ForgeStubServer forge)
{
    [Fact]
    public async Task Workspace_repo_comes_from_the_git_remote_until_overridden_and_back_when_cleared()
    {
        using var app = new Workbench(forge);
        // Before any forge is connected, resolution stops at NotConnected, even though the
        // workspace has a remote.
        Assert.Equal(WorkspaceRepoResolution.NotConnected, await app.Send(new ResolveWorkspaceRepoQuery(forge.Workspace)));
        Assert.True((await app.Send(new ConnectGiteaCommand(forge.Url, ForgeStubServer.GiteaToken))).Ok);

        var derived = await app.Send(new ResolveWorkspaceRepoQuery(forge.Workspace));
        Assert.Equal(new RepoBinding("gitea", "alice", "demo"), derived.Binding);
        // Host is the host of the remote URL without its port, compared against the connected
        // forge.
        Assert.Equal((RepoBindingSource.Derived, RepoUnresolvedReason.None, "127.0.0.1"), (derived.Source, derived.Reason, derived.Host));
        Assert.Equal(forge.Url + "/alice/demo.git", derived.RemoteUrl);

        // The provider is passed as null, yet the resolved binding names "gitea", the connected
        // forge.
        await app.Send(new SetWorkspaceRepoOverrideCommand(forge.Workspace, null, "acme", "shop"));
        // The chosen repository is kept under the state folder, so it outlives a restart.
        app.Restart();
        var chosen = await app.Send(new ResolveWorkspaceRepoQuery(forge.Workspace));
        Assert.Equal(new RepoBinding("gitea", "acme", "shop"), chosen.Binding);
        Assert.Equal(RepoBindingSource.Override, chosen.Source);

        await app.Send(new ClearWorkspaceRepoOverrideCommand(forge.Workspace));
        var cleared = await app.Send(new ResolveWorkspaceRepoQuery(forge.Workspace));
        Assert.Equal((RepoBindingSource.Derived, "demo"), (cleared.Source, cleared.Binding?.Name));
    }

    [Fact]
    public async Task A_remote_on_another_host_or_none_is_unresolved_with_its_reason()
    {
        using var app = new Workbench(forge);
        using var other = new Support.TempDir();
        // A fresh repository with no remote at all.
        Support.GitWorkspace.Git(other.Path, "init", "-q");
        Assert.True((await app.Send(new ConnectGiteaCommand(forge.Url, ForgeStubServer.GiteaToken))).Ok);

        Assert.Equal(RepoUnresolvedReason.NoRemote, (await app.Send(new ResolveWorkspaceRepoQuery(other.Path))).Reason);

        // An SSH remote on a host that is not the connected forge is left unresolved, with no
        // binding; its provider is still reported as "gitlab".
        Support.GitWorkspace.Git(other.Path, "remote", "add", "origin", "git@gitlab.example.com:team/app.git");
        var offHost = await app.Send(new ResolveWorkspaceRepoQuery(other.Path));
        Assert.Equal((RepoUnresolvedReason.OtherForge, "gitlab", null), (offHost.Reason, offHost.RemoteProvider, offHost.Binding));
    }
}
