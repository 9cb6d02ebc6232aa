/*
 * Tests listing runs, jobs, workflows and refs for Gitea, listing pipelines and their jobs for
 * GitLab, and dispatching workflows on Gitea. The data comes from the fixture seed: runs 7 and 8
 * of ci.yml, and jobs 71 and 72 under run 7. Dispatch checks compare run counts before and after,
 * and sort out refusals by workflow trigger, missing branch and forge reason.
 */
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;
using Talvetro.Operations.Repo;

namespace Talvetro.Tests.Repo;

[Collection(ForgeCollection.Name)]
public sealed class RepoRunTests(ForgeStubServer forge)
{
    [Fact]
    public async Task Gitea_runs_jobs_workflows_and_refs_are_listed()
    {
        using var app = new Workbench(forge);
        Assert.True((await app.Send(new ConnectGiteaCommand(forge.Url, ForgeStubServer.GiteaToken))).Ok);

        var runs = (await app.Send(new ListRepoActionRunsQuery("gitea", "alice", "demo"))).Runs;
        var passed = Assert.Single(runs, r => r.Id == 7);
        // Run 7 has no branch in the seed and comes back with Ref "main"; its Name reads "ci", and
        // the "success" conclusion maps to Passed.
        Assert.Equal(("ci", "Pin the SDK", "main", "alice", RepoRunOutcome.Passed, "Passed"), (passed.Name, passed.Title, passed.Ref, passed.Actor, passed.Outcome, passed.StatusWord));
        // Run 8 has status "running" and no conclusion, so it counts as in flight and running.
        Assert.True(runs.Single(r => r.Id == 8) is { IsInFlight: true, IsRunning: true, StatusWord: "Running" });

        var jobs = await app.Send(new ListRepoRunJobsQuery("gitea", "alice", "demo", 7));
        // The Gitea job listing carries no run details, unlike the GitLab one below.
        Assert.Null(jobs.Run);
        // Outcomes map from the seed conclusions "success" and "failure"; RunnerName is "runner-1"
        // for both jobs.
        Assert.Equal([("build", RepoRunOutcome.Passed, "runner-1"), ("test", RepoRunOutcome.Failed, "runner-1")],
            jobs.Jobs.Select(j => (j.Name, j.Outcome, j.RunnerName!)));

        // Only active workflows are offered; the disabled one is left out.
        var workflows = (await app.Send(new ListRepoWorkflowsQuery("gitea", "alice", "demo"))).Workflows;
        // The seeded release.yml is "disabled_manually" and is absent; Order makes the check
        // independent of the returned order.
        Assert.Equal(["ci.yml", "nightly.yml"], workflows.Select(w => w.Id).Order());
        Assert.Equal(".gitea/workflows/ci.yml", workflows.Single(w => w.Id == "ci.yml").Path);

        // The checked-out branch first, then the default one.
        var refs = (await app.Send(new ListRepoRefsQuery("gitea", "alice", "demo", forge.Workspace))).Refs;
        // "develop" is the branch the fixture checked out in the workspace, and "main" is the
        // repository default.
        Assert.Equal([new RepoRef("develop", false, true), new RepoRef("main", true, false)], refs);
    }

    [Fact]
    public async Task GitLab_pipelines_and_a_pipelines_jobs_are_listed()
    {
        using var app = new Workbench(forge);
        Assert.True((await app.Send(new ConnectGitLabCommand(forge.Url, ForgeStubServer.GitLabToken))).Ok);

        var pipelines = (await app.Send(new ListRepoActionRunsQuery("gitlab", "alice", "demo"))).Runs;
        // GitLab pipelines carry the workflow's display name "CI", while Gitea runs show "ci".
        Assert.True(pipelines.Single(p => p.Id == 7) is { Name: "CI", Ref: "main", Outcome: RepoRunOutcome.Passed, CompletedAt: not null });
        Assert.True(pipelines.Single(p => p.Id == 8) is { IsRunning: true, CompletedAt: null });

        var jobs = await app.Send(new ListRepoRunJobsQuery("gitlab", "alice", "demo", 7));
        Assert.Null(jobs.Error);
        // Job 72 has no stage in the seed, yet it is listed with stage "test".
        Assert.Equal([("build", "build", RepoRunOutcome.Passed), ("test", "test", RepoRunOutcome.Failed)],
            jobs.Jobs.Select(j => (j.Name, j.Stage, j.Outcome)));
        // For GitLab the jobs result also carries the pipeline, here with run 7's actor and
        // completedAt from the seed.
        Assert.Equal(("alice", DateTimeOffset.Parse("2026-12-01T10:09:30Z")), (jobs.Run?.Actor, jobs.Run?.CompletedAt));
    }

    [Fact]
    public async Task Dispatching_a_workflow_adds_a_run_and_one_without_a_manual_trigger_is_refused()
    {
        using var app = new Workbench(forge);
        Assert.True((await app.Send(new ConnectGiteaCommand(forge.Url, ForgeStubServer.GiteaToken))).Ok);
        // Counting first keeps the check relative, since the stub process is shared by the whole
        // collection.
        var before = (await app.Send(new ListRepoActionRunsQuery("gitea", "alice", "demo"))).Runs.Count;

        var started = await app.Send(new DispatchRepoWorkflowCommand("gitea", "alice", "demo", "ci.yml", "main", ".gitea/workflows/ci.yml"));
        Assert.Equal(RepoDispatchResult.Ok, started);
        var runs = (await app.Send(new ListRepoActionRunsQuery("gitea", "alice", "demo"))).Runs;
        Assert.Equal(before + 1, runs.Count);
        // The new run is listed first, queued, started by alice on main through workflow_dispatch.
        Assert.True(runs[0] is { Source: "workflow_dispatch", Ref: "main", Actor: "alice", IsInFlight: true, StatusWord: "Queued" });

        // Read from the branch first: the file names no workflow_dispatch, so nothing is sent.
        var checkedFirst = await app.Send(new DispatchRepoWorkflowCommand("gitea", "alice", "demo", "nightly.yml", "main", ".gitea/workflows/nightly.yml"));
        // With the workflow path given, the refusal is a bare NotDispatchable result, since no
        // request was sent.
        Assert.Equal(RepoDispatchResult.Failed(RepoWriteFailureKind.NotDispatchable), checkedFirst);
        // Without the path the forge itself refuses, and its reason is kept.
        var refused = await app.Send(new DispatchRepoWorkflowCommand("gitea", "alice", "demo", "nightly.yml", "main", null));
        // Without a path the request reaches the forge, and the forge's refusal text is kept in
        // the failure.
        Assert.Equal(new RepoWriteFailure(RepoWriteFailureKind.NotDispatchable, "workflow nightly.yml has no workflow_dispatch trigger"), refused.Failure);

        var noRef = await app.Send(new DispatchRepoWorkflowCommand("gitea", "alice", "demo", "ci.yml", "gone", null));
        // A branch that does not exist gives RefGone.
        Assert.Equal(RepoWriteFailureKind.RefGone, noRef.Failure?.Kind);
        // The count is still the count after the one successful dispatch, so none of the refused
        // dispatches added a run.
        Assert.Equal(before + 1, (await app.Send(new ListRepoActionRunsQuery("gitea", "alice", "demo"))).Runs.Count);
    }
}
