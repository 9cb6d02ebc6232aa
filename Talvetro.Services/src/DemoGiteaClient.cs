/*
 * Stands in for a Gitea server with fixed fixtures: DemoGiteaClient answers every call from
 * DemoForge and ignores the server URL and token. It keeps per-repository issue and run lists that
 * are copied from the fixtures on first use. Creating or updating issues and dispatching workflows
 * then change those lists in place. Reads of those lists take the gate lock and return array
 * snapshots, so later writes don't show through a result already handed out. Repositories,
 * branches and workflows are static, so they are read without the lock. DemoForge's timestamps are
 * offsets from the moment that type was first used, so the data always looks recent.
 */
namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IGiteaClient"/>: the demo forge at git.demo.example, signed in as
/// demo-user, answered from memory. Issue writes and workflow dispatches change that memory for
/// the life of the process; no request leaves the machine.
/// </summary>
public sealed class DemoGiteaClient : IGiteaClient
{
    /// <summary>
    /// Guards both dictionaries and every list inside them; all reads and writes of issue or run
    /// lists happen under it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by "owner/repo" case-insensitively, so "Acme/Acme-Store" and "acme/acme-store" share
    /// one list; filled lazily by IssuesOf.
    /// </summary>
    private readonly Dictionary<string, List<GiteaIssue>> issues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same keying as issues; filled lazily by RunsOf and kept newest first.
    /// </summary>
    private readonly Dictionary<string, List<GiteaActionRun>> runs = new(StringComparer.OrdinalIgnoreCase);

    public Task<string> GetLoginAsync(string serverUrl, string token, CancellationToken ct = default) =>
        Task.FromResult(DemoForge.Login);

    /// <summary>
    /// Every repository reports main as its default branch and gets its clone URL from CloneUrl.
    /// </summary>
    public Task<IReadOnlyList<GiteaRepo>> ListReposAsync(string serverUrl, string token, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GiteaRepo>>(DemoForge.Repos
            .Select(r => new GiteaRepo(r.Owner, r.Name, r.OwnerIsOrg, false, r.Description, "main", DemoForge.CloneUrl(r.Owner, r.Name)))
            .ToArray());

    public Task ProbeRepoAccessAsync(string serverUrl, string token, CancellationToken ct = default) => Task.CompletedTask;

    public Task<IReadOnlyList<GiteaIssue>> ListIssuesAsync(string serverUrl, string token, string owner, string repo, string state, CancellationToken ct = default)
    {
        // Any state other than "closed" in any letter case, including null or "all", is treated as
        // open.
        var wanted = string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase) ? "closed" : "open";
        lock (gate)
            return Task.FromResult<IReadOnlyList<GiteaIssue>>(IssuesOf(owner, repo).Where(i => i.State == wanted).ToArray());
    }

    public Task<IReadOnlyList<GiteaActionRun>> ListActionRunsAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default)
    {
        // Newest first: the seeded runs are ids 104 down to 101, and dispatched runs are inserted
        // at index 0.
        lock (gate) return Task.FromResult<IReadOnlyList<GiteaActionRun>>(RunsOf(owner, repo).ToArray());
    }

    public Task<IReadOnlyList<GiteaActionJob>> ListActionJobsAsync(string serverUrl, string token, string owner, string repo, long runId, CancellationToken ct = default)
    {
        lock (gate)
        {
            // An unknown run id yields an empty job list rather than an error.
            var run = RunsOf(owner, repo).FirstOrDefault(r => r.Id == runId);
            return Task.FromResult<IReadOnlyList<GiteaActionJob>>(run is null ? [] : DemoForge.JobsOf(run));
        }
    }

    /// <summary>
    /// Every repository shares the same two workflows; the owner and repo only go into each
    /// workflow's link.
    /// </summary>
    public Task<IReadOnlyList<GiteaWorkflow>> ListWorkflowsAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GiteaWorkflow>>(DemoForge.Workflows
            .Select(w => new GiteaWorkflow(w.File, w.Name, ".gitea/workflows/" + w.File, w.State,
                $"{DemoForge.ServerUrl}/{owner}/{repo}/actions?workflow={w.File}"))
            .ToArray());

    public Task<IReadOnlyList<string>> ListBranchesAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default) =>
        Task.FromResult(DemoForge.Branches);

    public Task<string> GetDefaultBranchAsync(string serverUrl, string token, string owner, string repo, CancellationToken ct = default) =>
        Task.FromResult("main");

    public Task<string?> GetFileTextAsync(string serverUrl, string token, string owner, string repo, string path, string reference, CancellationToken ct = default)
    {
        // Only the workflow files exist on the demo forge; any other path is missing (null).
        var workflow = DemoForge.Workflows.FirstOrDefault(w => path.EndsWith("/" + w.File, StringComparison.Ordinal));
        // When nothing matches, FirstOrDefault returns the default tuple, whose Yaml is null. The
        // reference is never consulted, so every branch sees the same files.
        return Task.FromResult<string?>(workflow.Yaml);
    }

    public Task DispatchWorkflowAsync(string serverUrl, string token, string owner, string repo, string workflowId, string reference, CancellationToken ct = default)
    {
        // A miss yields the default tuple, whose File is null; the id must equal a file name
        // exactly, e.g. "ci.yml".
        var workflow = DemoForge.Workflows.FirstOrDefault(w => w.File == workflowId);
        if (workflow.File is null)
            throw new GiteaApiException("Gitea workflow dispatch failed (404).", 404, "workflow not found");
        // nightly.yml stops here with 422, because its YAML declares only a schedule trigger.
        if (!workflow.Yaml.Contains("workflow_dispatch", StringComparison.Ordinal))
            throw new GiteaApiException("Gitea workflow dispatch failed (422).", 422, "workflow does not declare workflow_dispatch");
        // Refs compare case-sensitively against the three fixture branch names.
        if (!DemoForge.Branches.Contains(reference))
            throw new GiteaApiException("Gitea workflow dispatch failed (404).", 404, $"ref {reference} not found");
        // The checks above read only static fixtures, so only the list update needs the lock.
        lock (gate)
        {
            var list = RunsOf(owner, repo);
            // The list starts with four runs and only grows, so Max always has input. With seeded
            // ids 101–104 and run numbers 39–42, the first dispatch gets id 105 and run number 43.
            var id = list.Max(r => r.Id) + 1;
            var number = list.Max(r => r.RunNumber) + 1;
            // A dispatched run starts queued, at the top of the list.
            list.Insert(0, new GiteaActionRun(id, number, workflow.Name, workflow.Name, reference, "workflow_dispatch",
                DemoForge.Sha(number), DemoForge.Login, "queued", null, null, null,
                $"{DemoForge.ServerUrl}/{owner}/{repo}/actions/runs/{number}"));
        }
        return Task.CompletedTask;
    }

    public Task<GiteaIssue> CreateIssueAsync(string serverUrl, string token, string owner, string repo, string title, string body, CancellationToken ct = default)
    {
        lock (gate)
        {
            var list = IssuesOf(owner, repo);
            // Numbers continue from the highest in the list: the seeds top out at #14, so the
            // first new issue is #15. It is open, authored by demo-user, unassigned, unlabelled,
            // and has no comments.
            var issue = new GiteaIssue(list.Max(i => i.Number) + 1, title, "open", body, DemoForge.Login, null, [], DateTimeOffset.UtcNow, 0);
            list.Insert(0, issue);
            return Task.FromResult(issue);
        }
    }

    public Task<GiteaIssue> UpdateIssueAsync(string serverUrl, string token, string owner, string repo, int number, string? title, string? body, string? state, CancellationToken ct = default)
    {
        lock (gate)
        {
            var list = IssuesOf(owner, repo);
            var at = list.FindIndex(i => i.Number == number);
            if (at < 0)
                throw new GiteaApiException($"Gitea issue update failed (404): issue #{number} not found", 404, $"issue #{number} not found");
            // Only the fields given change, as on the real forge.
            var issue = list[at] with { Title = title ?? list[at].Title, Body = body ?? list[at].Body, State = state ?? list[at].State };
            // The records are immutable, so the edited copy replaces the old one at the same
            // index, which keeps the list order.
            list[at] = issue;
            return Task.FromResult(issue);
        }
    }

    private List<GiteaIssue> IssuesOf(string owner, string repo)
    {
        // Same "owner/repo" key as RunsOf; the owner matters only for the key, since the issue
        // fixtures take just the repo name.
        var key = owner + "/" + repo;
        // The first access copies the fixtures into a mutable list: Open becomes "open" or
        // "closed", and label tuples become GiteaLabel records.
        if (!issues.TryGetValue(key, out var list))
            issues[key] = list = DemoForge.Issues(repo).Select(i => new GiteaIssue(
                (int)i.Number, i.Title, i.Open ? "open" : "closed", i.Body, i.Author, i.Assignee,
                i.Labels.Select(l => new GiteaLabel(l.Name, l.Color)).ToList(), i.CreatedAt, i.Comments)).ToList();
        return list;
    }

    private List<GiteaActionRun> RunsOf(string owner, string repo)
    {
        var key = owner + "/" + repo;
        // Each repository gets its own copy, so a dispatch adds a run to that repository only.
        if (!runs.TryGetValue(key, out var list))
            runs[key] = list = DemoForge.Runs(owner, repo).ToList();
        return list;
    }
}

/// <summary>
/// The demo forge's fixtures, shared by <see cref="DemoGiteaClient"/> and
/// <see cref="DemoGitLabClient"/>: the repositories of the demo workspaces, and the issues, runs,
/// jobs and workflows every one of them starts with.
/// </summary>
internal static class DemoForge
{
    public const string ServerUrl = "https://git.demo.example";
    public const string Login = "demo-user";

    public sealed record DemoIssue(
        long Number, string Title, bool Open, string Body, string Author, string? Assignee,
        IReadOnlyList<(string Name, string Color)> Labels, DateTimeOffset CreatedAt, int Comments);

    /// <summary>One repository per demo workspace; the clients' two repos belong to the acme org.</summary>
    public static IReadOnlyList<(string Owner, string Name, bool OwnerIsOrg, string Description)> Repos { get; } =
    [
        (Login, "atlas-api", false, "Atlas HTTP API and background worker"),
        (Login, "flux-web", false, "Flux web front end"),
        (Login, "infra", false, "Terraform and Kubernetes manifests"),
        ("acme", "acme-store", true, "Acme storefront"),
        ("acme", "acme-admin", true, "Acme back office"),
    ];

    /// <summary>
    /// DispatchWorkflowAsync accepts only these names as refs.
    /// </summary>
    public static IReadOnlyList<string> Branches { get; } = ["main", "develop", "feat/dashboard"];

    /// <summary>ci.yml runs on demand too; nightly.yml only on its schedule, so it can't be dispatched.</summary>
    public static IReadOnlyList<(string File, string Name, string State, string Yaml)> Workflows { get; } =
    [
        ("ci.yml", "CI", "active", "name: CI\non:\n  push:\n    branches: [main]\n  workflow_dispatch:\njobs:\n  build:\n    runs-on: ubuntu-latest\n"),
        ("nightly.yml", "Nightly", "active", "name: Nightly\non:\n  schedule:\n    - cron: '0 2 * * *'\njobs:\n  e2e:\n    runs-on: ubuntu-latest\n"),
    ];

    /// <summary>
    /// Captured once when DemoForge is first initialized; every fixture time is an offset from it,
    /// e.g. issue #14 was created three hours before it.
    /// </summary>
    private static readonly DateTimeOffset Start = DateTimeOffset.UtcNow;

    public static string CloneUrl(string owner, string repo) => $"{ServerUrl}/{owner}/{repo}.git";

    /// <summary>
    /// Multiplies the seed, keeps the low 32 bits as eight hex digits and appends a fixed 32-digit
    /// tail. The result is a 40-character hex string that differs per run number.
    /// </summary>
    public static string Sha(long seed) => ((uint)(seed * 2654435761)).ToString("x8") + "3f9c2a1be07d5c4411a8e6b29d0f7c3e";

    /// <summary>
    /// Each call builds fresh records; only the body of #14 mentions the repo name.
    /// </summary>
    public static IEnumerable<DemoIssue> Issues(string repo) =>
    [
        new(14, "Retry transient failures when the queue is busy", true, $"Seen in {repo} under load: the first attempt times out.", Login, Login,
            [("bug", "d73a4a")], Start.AddHours(-3), 2),
        new(13, "Document the local setup", true, "The README skips the environment variables.", "mara", null,
            [("docs", "0075ca")], Start.AddDays(-1), 0),
        new(12, "Dark mode for the settings page", true, "", "jonas", "mara",
            [("enhancement", "a2eeef"), ("ui", "fbca04")], Start.AddDays(-4), 5),
        new(11, "Build fails on a clean clone", false, "Fixed by pinning the SDK.", Login, Login,
            [("bug", "d73a4a")], Start.AddDays(-9), 3),
        new(10, "Rename the health endpoint", false, "", "jonas", null, [], Start.AddDays(-15), 1),
    ];

    public static IEnumerable<GiteaActionRun> Runs(string owner, string repo)
    {
        // Links use the run number, not the id: run 104 links to runs/42.
        string Url(long n) => $"{ServerUrl}/{owner}/{repo}/actions/runs/{n}";
        return
        [
            new(104, 42, "CI", "Retry transient failures", "feat/dashboard", "push", Sha(42), Login, "running", null, Start.AddMinutes(-4), null, Url(42)),
            new(103, 41, "CI", "Pin the SDK", "main", "push", Sha(41), Login, "completed", "success", Start.AddHours(-2), Start.AddHours(-2).AddMinutes(6), Url(41)),
            new(102, 40, "Nightly", "Nightly", "main", "schedule", Sha(40), "mara", "completed", "failure", Start.AddHours(-20), Start.AddHours(-20).AddMinutes(14), Url(40)),
            new(101, 39, "CI", "Rename the health endpoint", "main", "pull_request", Sha(39), "jonas", "completed", "cancelled", Start.AddDays(-2), Start.AddDays(-2).AddMinutes(1), Url(39)),
        ];
    }

    /// <summary>A run's jobs follow its outcome: the last job carries the run's state.</summary>
    public static IReadOnlyList<GiteaActionJob> JobsOf(GiteaActionRun run)
    {
        // Fallback for a running or completed run with no start time; every seeded run has one.
        var begun = run.StartedAt ?? Start;
        var done = run.Status == "completed";
        // Job ids derive from the run id: run 104 has jobs 1041 and 1042. For a queued, dispatched
        // run, both jobs are queued with no result, times or runner. For running run 104, build
        // shows completed with success, and test shows running from two minutes after the run
        // began.
        return
        [
            new(run.Id * 10 + 1, "build", run.Status == "queued" ? "queued" : "completed", run.Status == "queued" ? null : "success",
                run.StartedAt, run.StartedAt?.AddMinutes(2), run.Status == "queued" ? null : "demo-runner-1"),
            new(run.Id * 10 + 2, "test", run.Status, run.Conclusion, done || run.Status == "running" ? begun.AddMinutes(2) : null,
                done ? run.CompletedAt : null, run.Status == "queued" ? null : "demo-runner-2"),
        ];
    }
}
