/*
 * Tests connecting Gitea and GitLab accounts against the shared forge process. A wrong token is
 * refused with an error that carries the forge's status and message. The known token connects as
 * alice, and the repositories are listed with owner, org flag, privacy, default branch and clone
 * URL. For Gitea, a restart on the same state folder keeps the connection. Disconnecting leaves no
 * connection and an empty list.
 */
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;

namespace Talvetro.Tests.Repo;

/// <summary>
/// Joining the "forge" collection gives these tests the single ForgeStubServer instance that xUnit
/// creates for the collection.
/// </summary>
[Collection(ForgeCollection.Name)]
public sealed class ForgeConnectionTests(ForgeStubServer forge)
{
    [Fact]
    public async Task Gitea_connects_with_a_token_lists_repositories_and_disconnects()
    {
        using var app = new Workbench(forge);

        var refused = await app.Send(new ConnectGiteaCommand(forge.Url, "not-a-known-token"));
        Assert.False(refused.Ok);
        // The message joins the handler's "Auth failed: " prefix, the client's status text and the
        // forge's own error message.
        Assert.Equal("Auth failed: Gitea auth failed (401): invalid username, password or token", refused.Error);
        // A refused connect saves nothing.
        Assert.Null(await app.Send(new GetGiteaConnectionQuery()));

        // The URL is given with a trailing slash; the stored Info below has none, so the URL is
        // normalised.
        var connected = await app.Send(new ConnectGiteaCommand(forge.Url + "/", ForgeStubServer.GiteaToken));
        Assert.True(connected.Ok, connected.Error);
        Assert.Equal(new GiteaConnectionInfo(forge.Url, "alice"), connected.Info);

        var repos = await app.Send(new ListGiteaReposQuery());
        var demo = Assert.Single(repos, r => r.Name == "demo");
        // The clone URL is built on the forge URL as "<url>/alice/demo.git".
        Assert.Equal(("alice", false, "main", forge.Url + "/alice/demo.git"), (demo.Owner, demo.OwnerIsOrg, demo.DefaultBranch, demo.CloneUrl));
        Assert.Contains(repos, r => r is { Owner: "acme", Name: "shop", OwnerIsOrg: true, Private: true });

        // The token is kept sealed under the state folder and comes back after a restart.
        app.Restart();
        Assert.Equal("alice", (await app.Send(new GetGiteaConnectionQuery()))?.Login);

        await app.Send(new DisconnectGiteaCommand());
        Assert.Null(await app.Send(new GetGiteaConnectionQuery()));
        // With no connection, listing returns an empty list instead of failing.
        Assert.Empty(await app.Send(new ListGiteaReposQuery()));
    }

    [Fact]
    public async Task GitLab_connects_with_a_token_lists_projects_and_disconnects()
    {
        using var app = new Workbench(forge);

        var refused = await app.Send(new ConnectGitLabCommand(forge.Url, "glpat-wrong-token"));
        Assert.False(refused.Ok);
        Assert.Equal("Auth failed: GitLab auth failed (401): 401 Unauthorized", refused.Error);

        var connected = await app.Send(new ConnectGitLabCommand(forge.Url, ForgeStubServer.GitLabToken));
        Assert.True(connected.Ok, connected.Error);
        Assert.Equal("alice", (await app.Send(new GetGitLabConnectionQuery()))?.Login);

        var repos = await app.Send(new ListGitLabReposQuery());
        Assert.Contains(repos, r => r is { Owner: "alice", Name: "demo", OwnerIsOrg: false, Private: false, DefaultBranch: "main" });
        Assert.Contains(repos, r => r is { Owner: "acme", Name: "shop", OwnerIsOrg: true, Private: true });

        await app.Send(new DisconnectGitLabCommand());
        Assert.Null(await app.Send(new GetGitLabConnectionQuery()));
        Assert.Empty(await app.Send(new ListGitLabReposQuery()));
    }
}
