/*
 * Talks to a Gitea server's /api/v1 over one injected HttpClient, turning JSON replies into the
 * program's repo, issue, action-run, job, workflow and branch records, and failed replies into
 * exceptions. Each public call builds an escaped path, sends it through SendAsync for reads or
 * SendWriteAsync for JSON-bodied writes, checks the status, then parses. Read failures throw
 * InvalidOperationException with text from FailureMessageAsync, while dispatch and issue writes
 * throw GiteaApiException carrying the status and the text from ForgeMessageAsync. The static
 * readers Str, NullableStr, Int64, When and Login let the mapping code fall back to "", 0 or null
 * on missing or mistyped fields. The HttpClient is the only instance state, and no call depends on
 * another having run first.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Talvetro.Services;

/// <summary>
/// Real <see cref="IGiteaClient"/> — a thin HttpClient wrapper over Gitea's /api/v1.
/// The token is applied per request (cross-host), so the registered client carries none.
/// </summary>
public sealed class GiteaClient : IGiteaClient
{
    // Bounds on the repo pull: never more than 20 pages, always asking for 100 per page.
    private const int MaxRepoPages = 20;
    /// <summary>
    /// The loop below judges "full page" against the size of the first page actually returned, not
    /// this constant, so a server that caps limit lower still pages correctly.
    /// </summary>
    private const int RequestedPageSize = 100;

    // Bounded read for /continue: only the head of the file goes back to the client.
    private const int MaxFileTextBytes = 256 * 1024;

    // Bounds on the everyday listings the Repo panel asks for each repository.
    private const int RunLimit = 20;
    private const int BranchLimit = 100;
    private const int IssueLimit = 50;

    /// <summary>
    /// Holds no token of its own; every request made here gets its Authorization header from
    /// SendAsync or SendWriteAsync.
    /// </summary>
    private readonly HttpClient http;

    public GiteaClient(HttpClient http) => this.http = http;

    /// <summary>
    /// Returns the token owner's login, or "" when the reply has no login field, so callers must
    /// read "" as unknown rather than as a failure; a non-success status throws.
    /// </summary>
    public async Task<string> GetLoginAsync(string serverUrl, string token, CancellationToken ct = default)
    {
        using var resp = await SendAsync(serverUrl, token, "/api/v1/user", ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea auth failed", resp, ct).ConfigureAwait(false));
        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        return doc.RootElement.TryGetProperty("login", out var l) ? l.GetString() ?? "" : "";
    }

    public async Task<IReadOnlyList<GiteaRepo>> ListReposAsync(string serverUrl, string token,
        CancellationToken ct = default)
    {
        // Pull every page the server offers rather than parsing the first slice and
        // forgetting what was left. $page is 1-based. Keep pulling while a full page comes
        // back; stop on a short or empty page, or once the reported total is reached.
        // The hard cap of 20 pages keeps a lying header from looping forever.
        var repos = new List<GiteaRepo>();
        // Stays null until some page carries a parseable X-Total-Count; without it the loop stops
        // on page size alone.
        int? total = null;
        // Set from the first page's count and used as the full-page yardstick. Example: a server
        // capping at 50 gives 50, 50, 12, so pageSize is 50 and the 12 ends the loop.
        var pageSize = 0;
        for (var page = 1; page <= MaxRepoPages; page++)
        {
            var pagePath = $"/api/v1/user/repos?limit={RequestedPageSize}&page={page}";
            using var resp = await SendAsync(serverUrl, token, pagePath, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(await FailureMessageAsync("Gitea repo listing failed", resp, ct).ConfigureAwait(false));

            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
            var pageCount = 0;
            foreach (var r in doc.RootElement.EnumerateArray())
            {
                repos.Add(MapRepo(r));
                pageCount++;
            }

            // ??= keeps the first total found, so later pages cannot change it, but a total
            // missing on page 1 may still come from a later page.
            total ??= TotalCount(resp);
            if (page == 1) pageSize = pageCount;

            if (pageCount == 0) break;                          // nothing came back: stop
            // Example: total 200 with full pages of 100 stops after page 2 at 200 >= 200, without
            // fetching an empty page 3; total 230 stops after page 3, whose 30 is both short and
            // reaches the total.
            if ((total is { } t && repos.Count >= t) || pageCount < pageSize) break;  // last page
        }
        return repos;
    }

    /// <summary>
    /// Either returns quietly or throws with the same prefix as ListReposAsync; the body of a
    /// success is never read.
    /// </summary>
    public async Task ProbeRepoAccessAsync(string serverUrl, string token, CancellationToken ct = default)
    {
        // One cheap call against the lister's own endpoint, for the connect-time warning.
        using var resp = await SendAsync(serverUrl, token, "/api/v1/user/repos?limit=1", ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea repo listing failed", resp, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// owner, name and owner.login are read with GetProperty, so a repo object missing them throws
    /// instead of mapping; every other field falls back: "" description, "main" branch, "" clone
    /// URL, not private.
    /// </summary>
    private static GiteaRepo MapRepo(JsonElement r)
    {
        var owner = r.GetProperty("owner");
        var name = r.GetProperty("name").GetString() ?? "";
        var login = owner.GetProperty("login").GetString() ?? "";
        // True only when the owner's type is "Organization" in any letter case; a missing type
        // counts as a user.
        var isOrg = string.Equals(
            owner.TryGetProperty("type", out var kind) ? kind.GetString() : null,
            "Organization", StringComparison.OrdinalIgnoreCase);
        var isPrivate = r.TryGetProperty("private", out var p) && p.GetBoolean();
        var description = r.TryGetProperty("description", out var d) ? d.GetString() : null;
        var defaultBranch = r.TryGetProperty("default_branch", out var b) ? b.GetString() : null;
        var cloneUrl = r.TryGetProperty("clone_url", out var c) ? c.GetString() : null;
        return new GiteaRepo(login, name, isOrg, isPrivate, description ?? "", defaultBranch ?? "main", cloneUrl ?? "");
    }

    /// <summary>
    /// Takes only the first header value; a missing, non-numeric or negative count gives null.
    /// </summary>
    private static int? TotalCount(HttpResponseMessage resp)
    {
        if (resp.Headers.TryGetValues("X-Total-Count", out var values) &&
            int.TryParse(values.FirstOrDefault(), out var n) && n >= 0)
            return n;
        return null;
    }

    // MARK: the per-repository panel's reads

    public async Task<IReadOnlyList<GiteaIssue>> ListIssuesAsync(string serverUrl, string token,
        string owner, string repo, string state, CancellationToken ct = default)
    {
        // Only the tab's own half. The Gitea `type=issues` query already shuts the
        // pull requests out; the `pull_request` check below is the belt to that braces.
        var wanted = string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase) ? "closed" : "open";
        // Any state other than "closed" in any case, null included, asks for open issues. Owner
        // and repo are escaped so a slash or space in them cannot change the path's shape.
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/issues" +
                   $"?state={wanted}&type=issues&limit={IssueLimit}";
        using var resp = await SendAsync(serverUrl, token, path, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea issue listing failed", resp, ct).ConfigureAwait(false));

        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        var issues = new List<GiteaIssue>();
        foreach (var i in doc.RootElement.EnumerateArray())
        {
            // Gitea marks a pull request with a pull_request object; an explicit JSON null there
            // still counts as an issue.
            if (i.TryGetProperty("pull_request", out var pr) && pr.ValueKind != JsonValueKind.Null) continue;
            // wanted doubles as the fallback state, so an entry with no state is labelled by the
            // tab it was fetched for.
            issues.Add(MapIssue(i, wanted));
        }
        return issues;
    }

    /// <summary>
    /// Shared by the list and the write replies. Missing fields fall back: number 0, empty strings,
    /// default created time, zero comments; an empty assignee login becomes null, and labels are
    /// skipped unless they form an array.
    /// </summary>
    private static GiteaIssue MapIssue(JsonElement i, string fallbackState)
    {
        var labels = new List<GiteaLabel>();
        if (i.TryGetProperty("labels", out var ls) && ls.ValueKind == JsonValueKind.Array)
            foreach (var l in ls.EnumerateArray())
                labels.Add(new GiteaLabel(
                    l.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    l.TryGetProperty("color", out var c) ? c.GetString() ?? "" : ""));

        var number = i.TryGetProperty("number", out var num) && num.TryGetInt32(out var n2) ? n2 : 0;
        var title = i.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
        var state = i.TryGetProperty("state", out var st) ? st.GetString() ?? fallbackState : fallbackState;
        var body = i.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "";
        var author = Login(i, "user");
        var assignee = Login(i, "assignee");
        return new GiteaIssue(
            number,
            title,
            state,
            body,
            author,
            assignee.Length > 0 ? assignee : null,
            labels,
            i.TryGetProperty("created_at", out var c2) && c2.TryGetDateTimeOffset(out var cd) ? cd : default,
            i.TryGetProperty("comments", out var cm) && cm.TryGetInt32(out var cmn) ? cmn : 0);
    }

    /// <summary>
    /// Only the first page of at most RunLimit runs is fetched. The root must be an object with a
    /// workflow_runs array; otherwise an empty list comes back rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<GiteaActionRun>> ListActionRunsAsync(string serverUrl, string token,
        string owner, string repo, CancellationToken ct = default)
    {
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/actions/runs?page=1&limit={RunLimit}";
        using var resp = await SendAsync(serverUrl, token, path, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea run listing failed", resp, ct).ConfigureAwait(false));

        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        var runs = new List<GiteaActionRun>();
        if (!doc.RootElement.TryGetProperty("workflow_runs", out var list) || list.ValueKind != JsonValueKind.Array)
            return runs;
        foreach (var r in list.EnumerateArray())
        {
            var workflowPath = Str(r, "path");
            // trigger_actor is preferred; when it is absent or has no login, the run's actor is
            // used.
            var actor = Login(r, "trigger_actor");
            runs.Add(new GiteaActionRun(
                Int64(r, "id"),
                Int64(r, "run_number"),
                WorkflowNameOf(workflowPath),
                Str(r, "display_title"),
                Str(r, "head_branch"),
                Str(r, "event"),
                Str(r, "head_sha"),
                actor.Length > 0 ? actor : Login(r, "actor"),
                Str(r, "status"),
                NullableStr(r, "conclusion"),
                When(r, "started_at"),
                When(r, "completed_at"),
                Str(r, "html_url")));
        }
        return runs;
    }

    /// <summary>
    /// Lists the jobs of one run with no limit or paging; a reply without a jobs array yields an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<GiteaActionJob>> ListActionJobsAsync(string serverUrl, string token,
        string owner, string repo, long runId, CancellationToken ct = default)
    {
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/actions/runs/{runId}/jobs";
        using var resp = await SendAsync(serverUrl, token, path, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea job listing failed", resp, ct).ConfigureAwait(false));

        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        var jobs = new List<GiteaActionJob>();
        if (!doc.RootElement.TryGetProperty("jobs", out var list) || list.ValueKind != JsonValueKind.Array)
            return jobs;
        foreach (var j in list.EnumerateArray())
            jobs.Add(new GiteaActionJob(
                Int64(j, "id"),
                Str(j, "name"),
                Str(j, "status"),
                NullableStr(j, "conclusion"),
                When(j, "started_at"),
                When(j, "completed_at"),
                NullableStr(j, "runner_name")));
        return jobs;
    }

    public async Task<IReadOnlyList<GiteaWorkflow>> ListWorkflowsAsync(string serverUrl, string token,
        string owner, string repo, CancellationToken ct = default)
    {
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/actions/workflows";
        using var resp = await SendAsync(serverUrl, token, path, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea workflow listing failed", resp, ct).ConfigureAwait(false));

        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        var workflows = new List<GiteaWorkflow>();
        if (!doc.RootElement.TryGetProperty("workflows", out var list) || list.ValueKind != JsonValueKind.Array)
            return workflows;
        foreach (var w in list.EnumerateArray())
        {
            // A workflow with no string id gets its file name from the path instead, e.g.
            // ".gitea/workflows/ci.yml" becomes "ci.yml".
            var wPath = Str(w, "path");
            var file = Str(w, "id");
            workflows.Add(new GiteaWorkflow(
                file.Length > 0 ? file : WorkflowFileOf(wPath),
                Str(w, "name"),
                wPath,
                Str(w, "state"),
                NullableStr(w, "html_url")));
        }
        return workflows;
    }

    /// <summary>
    /// One page of up to BranchLimit branches; a non-array root yields an empty list, and entries
    /// without a string name are dropped.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListBranchesAsync(string serverUrl, string token,
        string owner, string repo, CancellationToken ct = default)
    {
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/branches?page=1&limit={BranchLimit}";
        using var resp = await SendAsync(serverUrl, token, path, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea branch listing failed", resp, ct).ConfigureAwait(false));

        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        var names = new List<string>();
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return names;
        foreach (var b in doc.RootElement.EnumerateArray())
        {
            var name = Str(b, "name");
            if (name.Length > 0) names.Add(name);
        }
        return names;
    }

    // MARK: the actions surface's follow-throughs

    public async Task<string?> GetDefaultBranchAsync(string serverUrl, string token,
        string owner, string repo, CancellationToken ct = default)
    {
        // Plain concatenation here, but escaped the same way as the interpolated paths elsewhere.
        var path = "/api/v1/repos/" + Uri.EscapeDataString(owner) + "/" + Uri.EscapeDataString(repo);
        using var resp = await SendAsync(serverUrl, token, path, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea repository lookup failed", resp, ct).ConfigureAwait(false));

        using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        // "" is not an answer, it is "couldn't work it out" — hand back null instead.
        var name = Str(doc.RootElement, "default_branch");
        return name.Length > 0 ? name : null;
    }

    public async Task<string?> GetFileTextAsync(string serverUrl, string token,
        string owner, string repo, string path, string reference, CancellationToken ct = default)
    {
        // A blank path returns null without any network call.
        if (string.IsNullOrWhiteSpace(path)) return null;

        // Escape each path segment but keep the slashes — escaping "/" itself would
        // turn ".gitea/workflows/x.yml" into one segment the forge reads as a name.
        var escaped = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        // The ref is escaped as a query value, so a branch like "feature/x" is sent as
        // "feature%2Fx".
        var requestPath = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}" +
                          $"/raw/{escaped}?ref={Uri.EscapeDataString(reference)}";
        using var resp = await SendAsync(serverUrl, token, requestPath, ct).ConfigureAwait(false);

        // A missing file is not a failure — the caller simply gets no text.
        if (resp.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("Gitea file fetch failed", resp, ct).ConfigureAwait(false));

        // Check the declared size before buffering the body — a 200 of a huge file
        // should not become a huge string only to be thrown away.
        var declared = resp.Content.Headers.ContentLength;
        // A reply with no Content-Length, such as a chunked one, skips this check and is bounded
        // only after reading.
        if (declared is { } len && len > MaxFileTextBytes) return null;

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // For a reply read whole, only the first MaxFileTextBytes characters of the decoded text
        // are kept.
        return text.Length <= MaxFileTextBytes ? text : text[..MaxFileTextBytes];
    }

    /// <summary>
    /// Success returns nothing. On failure the exception text carries only the status, while the
    /// forge's own message, possibly null, travels separately on the exception.
    /// </summary>
    public async Task DispatchWorkflowAsync(string serverUrl, string token,
        string owner, string repo, string workflowId, string reference, CancellationToken ct = default)
    {
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}" +
                   $"/actions/workflows/{Uri.EscapeDataString(workflowId)}/dispatches";
        // Serializes to a one-key JSON object whose "ref" holds the branch or tag to run against.
        var payload = new Dictionary<string, object> { ["ref"] = reference };
        using var resp = await SendWriteAsync(serverUrl, token, HttpMethod.Post, path, payload, ct).ConfigureAwait(false);
        if (resp.IsSuccessStatusCode) return;

        var status = (int)resp.StatusCode;
        var message = await ForgeMessageAsync(resp, ct).ConfigureAwait(false);
        throw new GiteaApiException($"Gitea workflow dispatch failed ({status}).", status, message);
    }

    // MARK: issue write-side

    public async Task<GiteaIssue> CreateIssueAsync(string serverUrl, string token,
        string owner, string repo, string title, string body, CancellationToken ct = default)
    {
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/issues";
        var payload = new Dictionary<string, object> { ["title"] = title, ["body"] = body };
        using var resp = await SendWriteAsync(serverUrl, token, HttpMethod.Post, path, payload, ct).ConfigureAwait(false);
        // "open" is the fallback because a new issue whose reply lacks a state was just opened.
        return await ReadIssueAsync("Gitea issue creation failed", resp, fallbackState: "open", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// null for title, body or state means "leave unchanged"; with all three null the body sent is
    /// an empty JSON object.
    /// </summary>
    public async Task<GiteaIssue> UpdateIssueAsync(string serverUrl, string token,
        string owner, string repo, int number, string? title, string? body, string? state,
        CancellationToken ct = default)
    {
        var path = $"/api/v1/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/issues/{number}";

        // Only the fields actually being changed go out — Gitea reads an absent field
        // as "leave it alone", so re-sending the whole issue would clobber an edit
        // someone else made in the meantime.
        var payload = new Dictionary<string, object>();
        if (title is not null) payload["title"] = title;
        if (body is not null) payload["body"] = body;
        if (state is not null) payload["state"] = state;

        using var resp = await SendWriteAsync(serverUrl, token, HttpMethod.Patch, path, payload, ct).ConfigureAwait(false);
        // The requested state, or "open", is only used when the reply carries no state of its own.
        return await ReadIssueAsync("Gitea issue update failed", resp, fallbackState: state ?? "open", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared tail of both issue writes. Example: a 422 whose JSON message is "title is empty"
    /// throws "Gitea issue creation failed (422): title is empty"; with no message it throws "...
    /// (422).".
    /// </summary>
    private static async Task<GiteaIssue> ReadIssueAsync(string prefix, HttpResponseMessage resp,
        string fallbackState, CancellationToken ct)
    {
        if (!resp.IsSuccessStatusCode)
        {
            var message = await ForgeMessageAsync(resp, ct).ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            throw new GiteaApiException(
                string.IsNullOrEmpty(message) ? $"{prefix} ({status})." : $"{prefix} ({status}): {message}",
                status, message);
        }

        using var doc = await JsonDocument.ParseAsync(
            await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        return MapIssue(doc.RootElement, fallbackState);
    }

    // Split a ref off the path first: Gitea names a scheduled-workflow row
    // `backup.yml@refs/heads/main`, where a blind dot strip would hand back "backup@refs/heads".
    internal static string WorkflowNameOf(string path)
    {
        // Examples: ".gitea/workflows/ci.yaml" gives "ci", ".env" keeps its leading dot because
        // dot is 0, and a blank path gives "workflow".
        var file = WorkflowFileOf(path);
        if (file.Length == 0) return "workflow";
        var dot = file.LastIndexOf('.');
        return dot <= 0 ? file : file[..dot];
    }

    internal static string WorkflowFileOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Split with a count of 2 keeps everything before the first '@', so later '@' signs in the
        // ref don't matter.
        var bare = path.Split('@', 2)[0].Trim();
        var slash = bare.LastIndexOfAny(new[] { '/', '\\' });
        // Both '/' and '\' count as separators; a path ending in a separator, like "dir/", is
        // returned whole because nothing follows the last slash.
        return slash >= 0 && slash < bare.Length - 1 ? bare[(slash + 1)..] : bare;
    }

    /// <summary>
    /// A number, null or missing property all read as "".
    /// </summary>
    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Like Str, but an empty string also becomes null, so optional fields never hold "".
    /// </summary>
    internal static string? NullableStr(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(v.GetString()) ? v.GetString() : null;

    /// <summary>
    /// A missing property, a non-number, or a number that is fractional or out of long range all
    /// read as 0.
    /// </summary>
    internal static long Int64(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// A value in year 1, the lowest DateTimeOffset year, is treated as unset and reads as null,
    /// the same as a missing or unparsable value.
    /// </summary>
    internal static DateTimeOffset? When(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            && v.TryGetDateTimeOffset(out var t) && t.Year > 1 ? t : null;

    /// <summary>
    /// Returns "" when the property is missing, null or not an object, or when the object has no
    /// login.
    /// </summary>
    private static string Login(JsonElement issue, string property)
    {
        // Gitea writes a user *object* whose `login` is the handle.
        if (!issue.TryGetProperty(property, out var v) || v.ValueKind != JsonValueKind.Object) return "";
        return v.TryGetProperty("login", out var l) ? l.GetString() ?? "" : "";
    }

    /// <summary>
    /// Example: a 401 with {"message":"token is required"} gives "Gitea auth failed (401): token is
    /// required"; a blank or unreadable body gives "Gitea auth failed (401).".
    /// </summary>
    private static async Task<string> FailureMessageAsync(string prefix, HttpResponseMessage resp, CancellationToken ct)
    {
        // Keep the HTTP status at the front of the message, ahead of any body text.
        var status = $"{prefix} ({(int)resp.StatusCode})";
        string body;
        // Any failure reading the body still yields the status-only message instead of hiding the
        // HTTP error behind a read error.
        try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { return status + "."; }

        if (string.IsNullOrWhiteSpace(body)) return status + ".";

        // Gitea answers every error with JSON; the `message` field is the human part.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
                body = message.GetString()!;
        }
        catch (JsonException) { /* not JSON — show the raw body */ }

        body = body.Trim();
        // Cuts to at most 500 characters after trimming, like Trunc, so a large HTML error page
        // cannot flood the message.
        if (body.Length > 500) body = body[..500];
        return status + ": " + body;
    }

    // The token rides on every request, not on the client: a named client is shared across
    // hosts, and a default-headered token would leak to a redirect target.
    private Task<HttpResponseMessage> SendAsync(string serverUrl, string token, string path, CancellationToken ct)
    {
        // TrimEnd drops a trailing slash on the server URL, since every path here starts with "/";
        // a URL with a sub-path keeps it.
        var url = serverUrl.TrimEnd('/') + path;
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("token", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // ResponseHeadersRead returns once headers arrive and leaves the body to be read later,
        // which lets GetFileTextAsync check Content-Length first; each caller disposes the
        // response with using.
        return http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    // Every write carries a JSON body; the method is the caller's choice.
    private Task<HttpResponseMessage> SendWriteAsync(string serverUrl, string token,
        HttpMethod method, string path, IReadOnlyDictionary<string, object> payload, CancellationToken ct)
    {
        var url = serverUrl.TrimEnd('/') + path;
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("token", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The dictionary is serialized with default options, so keys go out exactly as written,
        // e.g. {"title":"...","body":"..."}.
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        return http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    /// <summary>
    /// Unlike FailureMessageAsync this returns only the forge's text, with no status: null for an
    /// unreadable or blank body, else the JSON message field, else the raw body, in both cases
    /// through Trunc.
    /// </summary>
    private static async Task<string?> ForgeMessageAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        string body;
        try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { return null; }
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(m.GetString()))
                return Trunc(m.GetString()!);
        }
        catch (JsonException) { }
        return Trunc(body);
    }

    /// <summary>
    /// Trims first, then keeps at most 500 characters; shorter strings come back trimmed but
    /// otherwise whole.
    /// </summary>
    internal static string Trunc(string s)
    {
        s = s.Trim();
        return s.Length <= 500 ? s : s[..500];
    }
}
