// ForgeStub — a test stand-in for a Gitea server and a GitLab server, in one small process. It is
// not a forge: it answers only the REST endpoints Talvetro's GiteaClient (/api/v1) and GitLabClient
// (/api/v4) call, from in-memory state seeded from a JSON file given at start. Creating and
// editing issues changes that state, a workflow dispatch adds a run, and file contents and branches
// come from a local git repository the seed names. A token not in the seed gets 401.
//
//   dotnet run --project stubs/ForgeStub -- --urls http://127.0.0.1:5087 --seed seed.json
using System.Diagnostics;
using System.Text.Json;

// Every seeded repository is listed for any valid token, whatever login it maps to; Gitea itself
// lists only the repositories the authenticated user can reach.
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var seedPath = builder.Configuration["seed"] ?? throw new ArgumentException("--seed <file.json> is required");
var forge = Forge.Load(seedPath);
var app = builder.Build();

// ---- Gitea: /api/v1, token in "Authorization: token <t>" ----
var gitea = app.MapGroup("/api/v1").AddEndpointFilter(async (ctx, next) =>
    forge.Authenticate(ctx.HttpContext) ? await next(ctx) : Results.Json(new { message = "invalid username, password or token" }, statusCode: 401));

gitea.MapGet("/user", (HttpContext ctx) => new { login = Forge.Login(ctx) });

gitea.MapGet("/user/repos", (HttpContext ctx, int? limit, int? page) =>
{
    var all = forge.Repos;
    ctx.Response.Headers["X-Total-Count"] = all.Count.ToString();
    return Page(all, page, limit ?? 30).Select(r => forge.GiteaRepo(ctx, r));
});

gitea.MapGet("/repos/{owner}/{repo}", (HttpContext ctx, string owner, string repo) =>
    forge.WithRepo(owner, repo, r => Results.Json(forge.GiteaRepo(ctx, r))));

gitea.MapGet("/repos/{owner}/{repo}/issues", (string owner, string repo, string? state, int? limit, int? page) =>
    forge.WithRepo(owner, repo, r => Results.Json(Page(r.Issues.Where(i => state is "all" || i.State == (state ?? "open"))
        .OrderByDescending(i => i.Number), page, limit ?? 30).Select(i => Forge.GiteaIssue(i)))));

gitea.MapPost("/repos/{owner}/{repo}/issues", (HttpContext ctx, string owner, string repo, IssueEdit edit) =>
    forge.WithRepo(owner, repo, r =>
    {
        if (string.IsNullOrWhiteSpace(edit.Title))
            return Results.Json(new { message = "[Title]: Required" }, statusCode: 422);
        var issue = new IssueSeed
        {
            Number = r.Issues.Select(i => i.Number).DefaultIfEmpty(0).Max() + 1, Title = edit.Title,
            Body = edit.Body ?? "", Author = Forge.Login(ctx), CreatedAt = DateTimeOffset.UtcNow,
        };
        r.Issues.Add(issue);
        return Results.Json(Forge.GiteaIssue(issue), statusCode: 201);
    }));

gitea.MapMethods("/repos/{owner}/{repo}/issues/{number:long}", ["PATCH"], (string owner, string repo, long number, IssueEdit edit) =>
    forge.WithRepo(owner, repo, r =>
    {
        if (r.Issues.FirstOrDefault(i => i.Number == number) is not { } issue)
            return Results.Json(new { message = "issue does not exist" }, statusCode: 404);
        if (edit.Title is { } title)
        {
            if (string.IsNullOrWhiteSpace(title)) return Results.Json(new { message = "[Title]: Required" }, statusCode: 422);
            issue.Title = title;
        }
        if (edit.Body is { } body) issue.Body = body;
        if (edit.State is "open" or "closed") issue.State = edit.State;
        return Results.Json(Forge.GiteaIssue(issue), statusCode: 201);
    }));

gitea.MapGet("/repos/{owner}/{repo}/actions/runs", (HttpContext ctx, string owner, string repo, int? page, int? limit) =>
    forge.WithRepo(owner, repo, r => Results.Json(new { workflow_runs = Page(r.Runs.OrderByDescending(x => x.Id), page, limit ?? 30).Select(x => forge.GiteaRun(ctx, r, x)) })));

gitea.MapGet("/repos/{owner}/{repo}/actions/runs/{id:long}/jobs", (string owner, string repo, long id) =>
    forge.WithRepo(owner, repo, r => r.Runs.FirstOrDefault(x => x.Id == id) is { } run
        ? Results.Json(new { jobs = run.Jobs.Select(j => new { id = j.Id, name = j.Name, status = j.Status, conclusion = j.Conclusion, started_at = j.StartedAt, completed_at = j.CompletedAt, runner_name = j.Runner }) })
        : Results.Json(new { message = "run not found" }, statusCode: 404)));

gitea.MapGet("/repos/{owner}/{repo}/actions/workflows", (HttpContext ctx, string owner, string repo) =>
    forge.WithRepo(owner, repo, r => Results.Json(new
    {
        workflows = r.Workflows.Select(w => new { id = w.Id, name = w.Name, path = w.Path, state = w.State, html_url = $"{Forge.Base(ctx)}/{r.Owner}/{r.Name}/actions?workflow={w.Id}" }),
    })));

gitea.MapPost("/repos/{owner}/{repo}/actions/workflows/{id}/dispatches", (HttpContext ctx, string owner, string repo, string id, DispatchBody body) =>
    forge.WithRepo(owner, repo, r => forge.Dispatch(r, id, body.Ref, Forge.Login(ctx))));

gitea.MapGet("/repos/{owner}/{repo}/branches", (string owner, string repo, int? page, int? limit) =>
    forge.WithRepo(owner, repo, r => Results.Json(Page(Forge.Branches(r), page, limit ?? 30)
        .Select(b => new { name = b }))));

gitea.MapGet("/repos/{owner}/{repo}/raw/{**path}", (string owner, string repo, string path, string? @ref) =>
    forge.WithRepo(owner, repo, r =>
    {
        var (code, text) = Forge.Git(r, "show", $"{@ref ?? r.DefaultBranch}:{path}");
        return code == 0 ? Results.Text(text, "text/plain; charset=utf-8") : Results.Json(new { message = "file not found" }, statusCode: 404);
    }));

// ---- GitLab: /api/v4, token in "PRIVATE-TOKEN: <t>" (or Bearer); projects addressed as "owner%2Frepo" ----
var gitlab = app.MapGroup("/api/v4").AddEndpointFilter(async (ctx, next) =>
    forge.Authenticate(ctx.HttpContext) ? await next(ctx) : Results.Json(new { message = "401 Unauthorized" }, statusCode: 401));

gitlab.MapGet("/user", (HttpContext ctx) => new { username = Forge.Login(ctx) });

gitlab.MapGet("/projects", (HttpContext ctx, int? per_page, int? page) =>
{
    var size = per_page ?? 20;
    var at = Math.Max(page ?? 1, 1);
    var more = forge.Repos.Count > at * size;
    ctx.Response.Headers["X-Next-Page"] = more ? (at + 1).ToString() : "";
    return Page(forge.Repos, at, size).Select(r => new
    {
        path = r.Name,
        @namespace = new { full_path = r.Owner, kind = r.OwnerIsOrg ? "group" : "user" },
        visibility = r.Private ? "private" : "public", description = r.Description, default_branch = r.DefaultBranch,
        http_url_to_repo = $"{Forge.Base(ctx)}/{r.Owner}/{r.Name}.git",
    });
});

// Only per_page is read here; the page argument GitLab accepts is not bound, so this always
// returns the newest issues (20 by default) and sends none of GitLab's paging headers.
gitlab.MapGet("/projects/{id}/issues", (HttpContext ctx, string id, string? state, int? per_page) =>
    forge.WithProject(id, r => Results.Json(r.Issues
        .Where(i => state is null or "all" || (state == "opened" ? "open" : state) == i.State)
        .OrderByDescending(i => i.Number).Take(per_page ?? 20)
        .Select(i => new
        {
            iid = i.Number, title = i.Title, description = i.Body, state = i.State == "open" ? "opened" : "closed",
            author = new { username = i.Author }, assignees = i.Assignees.Select(a => new { username = a }),
            labels = i.Labels.Select(l => new { name = l.Name, color = "#" + l.Color }), created_at = i.CreatedAt,
            user_notes_count = i.Comments, web_url = $"{Forge.Base(ctx)}/{r.Owner}/{r.Name}/-/issues/{i.Number}",
        }))));

// As with issues, page is not read, so only the newest per_page runs (20 by default) come back,
// where GitLab pages its pipeline list.
gitlab.MapGet("/projects/{id}/pipelines", (HttpContext ctx, string id, int? per_page) =>
    forge.WithProject(id, r => Results.Json(r.Runs.OrderByDescending(x => x.Id).Take(per_page ?? 20)
        .Select(x => forge.GitLabPipeline(ctx, r, x)))));

gitlab.MapGet("/projects/{id}/pipelines/{pid:long}", (HttpContext ctx, string id, long pid) =>
    forge.WithProject(id, r => r.Runs.FirstOrDefault(x => x.Id == pid) is { } run
        ? Results.Json(forge.GitLabPipeline(ctx, r, run))
        : Results.Json(new { message = "404 Not found" }, statusCode: 404)));

gitlab.MapGet("/projects/{id}/pipelines/{pid:long}/jobs", (string id, long pid) =>
    forge.WithProject(id, r => r.Runs.FirstOrDefault(x => x.Id == pid) is { } run
        ? Results.Json(run.Jobs.Select(j => new
        {
            id = j.Id, name = j.Name, stage = j.Stage ?? "test", status = Forge.GitLabStatus(j.Status, j.Conclusion),
            started_at = j.StartedAt, finished_at = j.CompletedAt, duration = Forge.Seconds(j.StartedAt, j.CompletedAt),
            runner = j.Runner is null ? null : new { description = j.Runner },
        }))
        : Results.Json(new { message = "404 Not found" }, statusCode: 404)));

app.Run();

static IEnumerable<T> Page<T>(IEnumerable<T> items, int? page, int size) =>
    items.Skip((Math.Max(page ?? 1, 1) - 1) * Math.Max(size, 1)).Take(Math.Max(size, 1));

/// <summary>The stub's whole state: the seed, mutated in place under one lock.</summary>
sealed class Forge
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object gate = new();
    private Seed seed = new();

    public List<RepoSeed> Repos => seed.Repos;

    public static Forge Load(string path)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json) ?? new Seed();
        // A relative git path is read from the seed file's folder.
        foreach (var r in seed.Repos.Where(r => r.Git is not null))
            r.Git = Path.GetFullPath(r.Git!, Path.GetDirectoryName(Path.GetFullPath(path))!);
        return new Forge { seed = seed };
    }

    /// <summary>Accepts "Authorization: token|Bearer t" or "PRIVATE-TOKEN: t"; remembers the login.</summary>
    public bool Authenticate(HttpContext ctx)
    {
        var token = ctx.Request.Headers["PRIVATE-TOKEN"].FirstOrDefault();
        var auth = ctx.Request.Headers.Authorization.FirstOrDefault() ?? "";
        var space = auth.IndexOf(' ');
        if (token is null && space > 0) token = auth[(space + 1)..].Trim();
        if (token is null || !seed.Tokens.TryGetValue(token, out var login)) return false;
        ctx.Items["login"] = login;
        return true;
    }

    public static string Login(HttpContext ctx) => (string)ctx.Items["login"]!;

    public static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    public IResult WithRepo(string owner, string name, Func<RepoSeed, IResult> answer, string notFound = "The target couldn't be found.")
    {
        lock (gate)
        {
            var repo = Repos.FirstOrDefault(r => string.Equals(r.Owner, owner, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            return repo is null ? Results.Json(new { message = notFound }, statusCode: 404) : answer(repo);
        }
    }

    public IResult WithProject(string id, Func<RepoSeed, IResult> answer)
    {
        const string notFound = "404 Project Not Found";
        // Only a URL-encoded "owner/repo" path is understood; a numeric project id, which GitLab
        // also accepts, has no slash and gets 404 here.
        var path = Uri.UnescapeDataString(id);
        var cut = path.LastIndexOf('/');
        return cut > 0 ? WithRepo(path[..cut], path[(cut + 1)..], answer, notFound) : Results.Json(new { message = notFound }, statusCode: 404);
    }

    public object GiteaRepo(HttpContext ctx, RepoSeed r) => new
    {
        name = r.Name,
        owner = new { login = r.Owner, type = r.OwnerIsOrg ? "Organization" : "User" },
        @private = r.Private, description = r.Description, default_branch = r.DefaultBranch,
        clone_url = $"{Base(ctx)}/{r.Owner}/{r.Name}.git",
    };

    public static object GiteaIssue(IssueSeed i) => new
    {
        number = i.Number, title = i.Title, body = i.Body, state = i.State,
        user = new { login = i.Author }, assignee = i.Assignees.Count > 0 ? new { login = i.Assignees[0] } : null,
        labels = i.Labels.Select(l => new { name = l.Name, color = l.Color }),
        created_at = i.CreatedAt, comments = i.Comments, pull_request = (object?)null,
    };

    public object GiteaRun(HttpContext ctx, RepoSeed r, RunSeed x) => new
    {
        id = x.Id, run_number = x.Number, path = $"{x.Workflow}@refs/heads/{x.Branch}", display_title = x.Title,
        head_branch = x.Branch, @event = x.Event, head_sha = x.Sha, trigger_actor = new { login = x.Actor },
        actor = new { login = x.Actor }, status = x.Status, conclusion = x.Conclusion, started_at = x.StartedAt,
        completed_at = x.CompletedAt, html_url = $"{Base(ctx)}/{r.Owner}/{r.Name}/actions/runs/{x.Number}",
    };

    public object GitLabPipeline(HttpContext ctx, RepoSeed r, RunSeed x) => new
    {
        id = x.Id, name = r.Workflows.FirstOrDefault(w => w.Id == x.Workflow)?.Name ?? x.Workflow,
        @ref = x.Branch, sha = x.Sha, source = x.Event == "workflow_dispatch" ? "web" : x.Event,
        status = GitLabStatus(x.Status, x.Conclusion), created_at = x.StartedAt, updated_at = x.CompletedAt ?? x.StartedAt,
        started_at = x.StartedAt, finished_at = x.CompletedAt, duration = Seconds(x.StartedAt, x.CompletedAt),
        user = new { username = x.Actor }, web_url = $"{Base(ctx)}/{r.Owner}/{r.Name}/-/pipelines/{x.Id}",
    };

    /// <summary>Runs are seeded the Gitea way (status + conclusion); GitLab has one status word.</summary>
    public static string GitLabStatus(string status, string? conclusion) => status switch
    {
        "completed" => conclusion switch { "success" => "success", "failure" => "failed", "cancelled" => "canceled", _ => "skipped" },
        "running" => "running",
        _ => "pending",
    };

    public static double? Seconds(DateTimeOffset? from, DateTimeOffset? to) =>
        from is { } f && to is { } t ? (t - f).TotalSeconds : null;

    /// <summary>
    /// A dispatch names an existing, active workflow and a branch, and the workflow file on that
    /// branch must declare workflow_dispatch; then a queued run is added.
    /// </summary>
    public IResult Dispatch(RepoSeed r, string workflowId, string? reference, string login)
    {
        var workflow = r.Workflows.FirstOrDefault(w => w.Id == workflowId);
        if (workflow is null)
            return Results.Json(new { message = $"workflow {workflowId} not found" }, statusCode: 404);
        if (workflow.State != "active")
            return Results.Json(new { message = $"workflow {workflowId} is disabled" }, statusCode: 403);
        if (string.IsNullOrWhiteSpace(reference) || !Branches(r).Contains(reference))
            return Results.Json(new { message = $"ref {reference} does not exist" }, statusCode: 422);
        var (code, yaml) = Git(r, "show", $"{reference}:{workflow.Path}");
        if (code != 0 || !yaml.Contains("workflow_dispatch", StringComparison.Ordinal))
            return Results.Json(new { message = $"workflow {workflowId} has no workflow_dispatch trigger" }, statusCode: 422);
        r.Runs.Add(new RunSeed
        {
            Id = Repos.SelectMany(x => x.Runs).Select(x => x.Id).DefaultIfEmpty(0).Max() + 1,
            Number = r.Runs.Select(x => x.Number).DefaultIfEmpty(0).Max() + 1,
            Workflow = workflow.Id, Title = workflow.Name, Branch = reference, Event = "workflow_dispatch",
            Sha = Git(r, "rev-parse", reference).Out.Trim(), Actor = login, Status = "queued",
        });
        return Results.NoContent();
    }

    public static List<string> Branches(RepoSeed r) =>
        r.Git is null ? [r.DefaultBranch]
            : Git(r, "for-each-ref", "--format=%(refname:short)", "refs/heads").Out
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>Runs git in the repository the seed names; (exit code, stdout).</summary>
    public static (int Code, string Out) Git(RepoSeed r, params string[] args)
    {
        if (r.Git is null) return (1, "");
        var psi = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("-C");
        psi.ArgumentList.Add(r.Git);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout);
    }
}

record IssueEdit(string? Title, string? Body, string? State);

record DispatchBody(string? Ref);

/// <summary>The seed file: tokens (token → login) and repositories.</summary>
sealed class Seed
{
    public Dictionary<string, string> Tokens { get; set; } = new();
    public List<RepoSeed> Repos { get; set; } = [];
}

sealed class RepoSeed
{
    public string Owner { get; set; } = "";
    public string Name { get; set; } = "";
    public bool OwnerIsOrg { get; set; }
    public bool Private { get; set; }
    public string Description { get; set; } = "";
    public string DefaultBranch { get; set; } = "main";
    /// <summary>A local git repository (absolute, or relative to the seed file) for branches and raw files.</summary>
    public string? Git { get; set; }
    public List<IssueSeed> Issues { get; set; } = [];
    public List<WorkflowSeed> Workflows { get; set; } = [];
    public List<RunSeed> Runs { get; set; } = [];
}

sealed class IssueSeed
{
    public long Number { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>"open" or "closed".</summary>
    public string State { get; set; } = "open";
    public string Author { get; set; } = "";
    public List<string> Assignees { get; set; } = [];
    public List<LabelSeed> Labels { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public int Comments { get; set; }
}

record LabelSeed(string Name, string Color);

sealed class WorkflowSeed
{
    /// <summary>The workflow's file name, e.g. "ci.yml"; also its id.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Path in the repository, e.g. ".gitea/workflows/ci.yml".</summary>
    public string Path { get; set; } = "";
    public string State { get; set; } = "active";
}

sealed class RunSeed
{
    public long Id { get; set; }
    public long Number { get; set; }
    /// <summary>The id of the workflow that ran.</summary>
    public string Workflow { get; set; } = "";
    public string Title { get; set; } = "";
    public string Branch { get; set; } = "main";
    public string Event { get; set; } = "push";
    public string Sha { get; set; } = "";
    public string Actor { get; set; } = "";
    /// <summary>Gitea's words: "queued", "running" or "completed" (then a conclusion).</summary>
    public string Status { get; set; } = "completed";
    public string? Conclusion { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public List<JobSeed> Jobs { get; set; } = [];
}

sealed class JobSeed
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Stage { get; set; }
    public string Status { get; set; } = "completed";
    public string? Conclusion { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? Runner { get; set; }
}
