/*
 * Tests repository issues through the "gitea" and "gitlab" providers against the shared forge.
 * Each test uses its own Workbench and connects before it reads or writes. For Gitea, the first
 * test lists the seeded open and closed issues, then creates, edits, closes and reopens one. The
 * second test shows that blank titles fail as Invalid before any request, and that write and list
 * failures are classified. For GitLab, issues are listed and writes come back Unsupported.
 */
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;
using Talvetro.Operations.Repo;
using Talvetro.Services;

namespace Talvetro.Tests.Repo;

[Collection(ForgeCollection.Name)]
public sealed class RepoIssueTests(ForgeStubServer forge)
{
    [Fact]
    public async Task Gitea_issues_are_listed_created_edited_closed_and_reopened()
    {
        using var app = new Workbench(forge);
        Assert.True((await app.Send(new ConnectGiteaCommand(forge.Url, ForgeStubServer.GiteaToken))).Ok);

        var listed = await app.Send(new ListRepoIssuesQuery("gitea", "alice", "demo"));
        Assert.Null(listed.Error);
        var bug = Assert.Single(listed.Open, i => i.Number == 1);
        // These values come from the seed: author bob, first assignee alice, one "bug" label and a
        // count of 2 comments.
        Assert.Equal(("bob", "alice", "bug", 2), (bug.Author, bug.PrimaryAssignee, bug.Labels.Single().Name, bug.Comments));
        // Gitea issue links take the form "<url>/<owner>/<repo>/issues/<number>".
        Assert.Equal(forge.Url + "/alice/demo/issues/1", bug.HtmlUrl);
        Assert.Contains(listed.Closed, i => i.Number == 2 && !i.IsOpen);

        // The title is given with surrounding spaces and comes back trimmed; Issue is non-null on
        // success.
        var created = (await app.Send(new CreateRepoIssueCommand("gitea", "alice", "demo", "  Flaky upload test ", "Fails one run in ten."))).Issue!;
        Assert.Equal(("Flaky upload test", "Fails one run in ten.", "alice", true), (created.Title, created.Body, created.Author, created.IsOpen));

        var edited = await app.Send(new UpdateRepoIssueCommand("gitea", "alice", "demo", created.Number, "Flaky upload test on CI", "Seen twice."));
        Assert.Equal(("Flaky upload test on CI", "Seen twice."), (edited.Issue?.Title, edited.Issue?.Body));

        // Issue state is passed and returned as the strings "closed" and "open".
        var closed = await app.Send(new SetRepoIssueStateCommand("gitea", "alice", "demo", created.Number, "closed"));
        Assert.Equal("closed", closed.Issue?.State);
        Assert.Contains((await app.Send(new ListRepoIssuesQuery("gitea", "alice", "demo"))).Closed, i => i.Number == created.Number);

        var reopened = await app.Send(new SetRepoIssueStateCommand("gitea", "alice", "demo", created.Number, "open"));
        Assert.True(reopened.Issue?.IsOpen);
        Assert.Contains((await app.Send(new ListRepoIssuesQuery("gitea", "alice", "demo"))).Open, i => i.Title == "Flaky upload test on CI");
    }

    [Fact]
    public async Task A_blank_title_is_refused_before_any_request_and_forge_failures_are_classified()
    {
        using var app = new Workbench(forge);
        // Nothing listens on port 1: a request would fail as unreachable, not as invalid.
        app.Provider.GetRequiredService<IGiteaConnectionStore>().Save(new GiteaConnection("http://127.0.0.1:1", "alice", ForgeStubServer.GiteaToken));

        // Empty, whitespace and null titles all give Invalid rather than Network, which proves the
        // check runs before any request.
        foreach (var blank in new[] { "", "   ", null })
        {
            Assert.Equal(RepoWriteFailureKind.Invalid, (await app.Send(new CreateRepoIssueCommand("gitea", "alice", "demo", blank, "body"))).Failure?.Kind);
            Assert.Equal(RepoWriteFailureKind.Invalid, (await app.Send(new UpdateRepoIssueCommand("gitea", "alice", "demo", 1, blank, "body"))).Failure?.Kind);
        }
        // A real title with an empty body passes validation and reaches the dead port, so an empty
        // body is allowed.
        Assert.Equal(RepoWriteFailureKind.Network, (await app.Send(new CreateRepoIssueCommand("gitea", "alice", "demo", "Title", ""))).Failure?.Kind);

        // Connecting to the real stub replaces the saved port-1 connection.
        Assert.True((await app.Send(new ConnectGiteaCommand(forge.Url, ForgeStubServer.GiteaToken))).Ok);
        var missing = await app.Send(new SetRepoIssueStateCommand("gitea", "alice", "demo", 999, "closed"));
        // Issue 999 is not in the seed; the result is Gone with the forge's message.
        Assert.Equal(new RepoWriteFailure(RepoWriteFailureKind.Gone, "issue does not exist"), missing.Failure);
        var unknownRepo = await app.Send(new ListRepoIssuesQuery("gitea", "alice", "nope"));
        // Listing failures come back as an Error string carrying the forge status, not as a
        // RepoWriteFailure.
        Assert.Equal("Gitea issue listing failed (404): The target couldn't be found.", unknownRepo.Error);
    }

    [Fact]
    public async Task GitLab_issues_are_listed_open_and_closed_and_writes_are_unsupported()
    {
        using var app = new Workbench(forge);
        Assert.True((await app.Send(new ConnectGitLabCommand(forge.Url, ForgeStubServer.GitLabToken))).Ok);

        var listed = await app.Send(new ListRepoIssuesQuery("gitlab", "alice", "demo"));
        Assert.Null(listed.Error);
        var bug = Assert.Single(listed.Open, i => i.Number == 1);
        // The seed color "d73a4a" comes back as "#d73a4a" for GitLab, and GitLab issue links use
        // "/-/issues/".
        Assert.Equal(("open", "alice", "#d73a4a", forge.Url + "/alice/demo/-/issues/1"), (bug.State, bug.PrimaryAssignee, bug.Labels.Single().Color, bug.HtmlUrl));
        Assert.Contains(listed.Closed, i => i.Number == 2);

        var write = await app.Send(new CreateRepoIssueCommand("gitlab", "alice", "demo", "Title", ""));
        // Creating an issue through "gitlab" is refused as Unsupported.
        Assert.Equal(RepoWriteFailureKind.Unsupported, write.Failure?.Kind);
    }
}
