using System.Net.Http.Headers;
using System.Text.Json;
using static Talvetro.Services.GiteaClient; // the JSON readers Str, NullableStr, Int64, When

namespace Talvetro.Services;

/// <summary>
/// Real <see cref="IGitLabClient"/> — a thin HttpClient wrapper over GitLab's REST /api/v4.
/// The token is applied per request (cross-host), so the registered client carries none.
/// Failures come back the way <see cref="GiteaClient"/> reports them: an
/// <see cref="InvalidOperationException"/> whose text is "prefix (status): message".
/// </summary>
public sealed class GitLabClient : IGitLabClient
{
    // Bounds on the project pull: never more than 20 pages, always asking for 100 per page.
    private const int MaxRepoPages = 20;
    private const int RequestedPageSize = 100;

    // Bounds on the everyday listings the Repo panel asks for each project.
    private const int PipelineLimit = 20;
    private const int JobLimit = 100;
    private const int IssueLimit = 50;

    private readonly HttpClient http;

    public GitLabClient(HttpClient http) => this.http = http;

    public async Task<string> GetLoginAsync(string serverUrl, string token, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync(serverUrl, token, "/api/v4/user", "GitLab auth failed", ct).ConfigureAwait(false);
        // A missing or null username comes back as "" rather than as an exception.
        return Str(doc.RootElement, "username");
    }

    public async Task<IReadOnlyList<GitLabRepo>> ListReposAsync(string serverUrl, string token,
        CancellationToken ct = default)
    {
        // Membership projects only: what the user works in, not every public project on the
        // instance. GitLab names the following page in X-Next-Page and leaves it empty on the last
        // one; an empty page also ends the pull, and 20 pages is the hard cap.
        var repos = new List<GitLabRepo>();
        for (var page = 1; page <= MaxRepoPages; page++)
        {
            var pagePath = $"/api/v4/projects?membership=true&per_page={RequestedPageSize}&page={page}";
            using var resp = await SendAsync(serverUrl, token, pagePath, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(await FailureMessageAsync("GitLab project listing failed", resp, ct).ConfigureAwait(false));

            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
            var pageCount = 0;
            foreach (var p in doc.RootElement.EnumerateArray())
            {
                repos.Add(MapRepo(p));
                pageCount++;
            }

            var next = resp.Headers.TryGetValues("X-Next-Page", out var values) ? values.FirstOrDefault() : null;
            if (pageCount == 0 || string.IsNullOrWhiteSpace(next)) break;
        }
        return repos;
    }

    public async Task ProbeRepoAccessAsync(string serverUrl, string token, CancellationToken ct = default)
    {
        // One cheap call against the lister's own endpoint, for the connect-time check.
        using var resp = await SendAsync(serverUrl, token, "/api/v4/projects?membership=true&per_page=1", ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync("GitLab project listing failed", resp, ct).ConfigureAwait(false));
    }

    private static GitLabRepo MapRepo(JsonElement p)
    {
        // The namespace's full path is the owner, so a project in a subgroup keeps "group/sub".
        var ns = p.TryGetProperty("namespace", out var n) && n.ValueKind == JsonValueKind.Object ? n : default;
        var owner = ns.ValueKind == JsonValueKind.Object ? Str(ns, "full_path") : "";
        var isGroup = ns.ValueKind == JsonValueKind.Object && string.Equals(Str(ns, "kind"), "group", StringComparison.OrdinalIgnoreCase);
        var isPrivate = string.Equals(Str(p, "visibility"), "private", StringComparison.OrdinalIgnoreCase);
        var defaultBranch = Str(p, "default_branch");
        // A missing default branch is reported as "main", as for Gitea. Missing text fields become "".
        return new GitLabRepo(owner, Str(p, "path"), isGroup, isPrivate, Str(p, "description"),
            defaultBranch.Length > 0 ? defaultBranch : "main", Str(p, "http_url_to_repo"));
    }

    public async Task<IReadOnlyList<GitLabIssue>> ListIssuesAsync(string serverUrl, string token,
        string projectPath, string state, CancellationToken ct = default)
    {
        // GitLab names the open state "opened"; "open" is accepted for it too.
        var wanted = string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase) ? "closed" : "opened";
        var path = $"{ProjectBase(projectPath)}/issues?state={wanted}&per_page={IssueLimit}&with_labels_details=true";
        using var doc = await GetJsonAsync(serverUrl, token, path, "GitLab issue listing failed", ct).ConfigureAwait(false);
        var issues = new List<GitLabIssue>();
        foreach (var i in doc.RootElement.EnumerateArray())
            issues.Add(MapIssue(i, wanted));
        return issues;
    }

    private static GitLabIssue MapIssue(JsonElement i, string fallbackState)
    {
        var labels = new List<GitLabLabel>();
        // With label details each label is an object; without them GitLab sends bare names.
        if (i.TryGetProperty("labels", out var ls) && ls.ValueKind == JsonValueKind.Array)
            foreach (var l in ls.EnumerateArray())
                labels.Add(l.ValueKind == JsonValueKind.String
                    ? new GitLabLabel(l.GetString() ?? "", "")
                    : new GitLabLabel(Str(l, "name"), Str(l, "color")));

        var assignees = new List<string>();
        if (i.TryGetProperty("assignees", out var az) && az.ValueKind == JsonValueKind.Array)
            foreach (var a in az.EnumerateArray())
            {
                var name = a.ValueKind == JsonValueKind.Object ? Str(a, "username") : "";
                if (name.Length > 0) assignees.Add(name);
            }

        var state = Str(i, "state");
        return new GitLabIssue(
            Int64(i, "iid"),
            Str(i, "title"),
            state.Length > 0 ? state : fallbackState,
            Str(i, "description"),
            Username(i, "author"),
            assignees,
            labels,
            When(i, "created_at") ?? default,
            (int)Int64(i, "user_notes_count"),
            NullableStr(i, "web_url"));
    }

    public async Task<IReadOnlyList<GitLabPipeline>> ListPipelinesAsync(string serverUrl, string token,
        string projectPath, CancellationToken ct = default)
    {
        // Only the first page of at most 20 pipelines is fetched, newest first.
        var path = $"{ProjectBase(projectPath)}/pipelines?per_page={PipelineLimit}";
        using var doc = await GetJsonAsync(serverUrl, token, path, "GitLab pipeline listing failed", ct).ConfigureAwait(false);
        var pipelines = new List<GitLabPipeline>();
        foreach (var p in doc.RootElement.EnumerateArray())
            pipelines.Add(new GitLabPipeline(
                Int64(p, "id"),
                NullableStr(p, "name"),
                Str(p, "ref"),
                Str(p, "sha"),
                Str(p, "source"),
                Str(p, "status"),
                When(p, "created_at"),
                When(p, "updated_at"),
                Str(p, "web_url")));
        return pipelines;
    }

    public async Task<GitLabPipelineDetail> GetPipelineAsync(string serverUrl, string token,
        string projectPath, long pipelineId, CancellationToken ct = default)
    {
        var path = $"{ProjectBase(projectPath)}/pipelines/{pipelineId}";
        using var doc = await GetJsonAsync(serverUrl, token, path, "GitLab pipeline lookup failed", ct).ConfigureAwait(false);
        var p = doc.RootElement;
        var actor = Username(p, "user");
        return new GitLabPipelineDetail(
            Int64(p, "id"),
            actor.Length > 0 ? actor : null,
            When(p, "started_at"),
            When(p, "finished_at"),
            Seconds(p, "duration"));
    }

    public async Task<IReadOnlyList<GitLabJob>> ListPipelineJobsAsync(string serverUrl, string token,
        string projectPath, long pipelineId, CancellationToken ct = default)
    {
        var path = $"{ProjectBase(projectPath)}/pipelines/{pipelineId}/jobs?per_page={JobLimit}";
        using var doc = await GetJsonAsync(serverUrl, token, path, "GitLab job listing failed", ct).ConfigureAwait(false);
        var jobs = new List<GitLabJob>();
        foreach (var j in doc.RootElement.EnumerateArray())
        {
            // The runner is an object (or null before one picks the job up); its description is
            // the name an admin gave it.
            var runner = j.TryGetProperty("runner", out var r) && r.ValueKind == JsonValueKind.Object ? NullableStr(r, "description") : null;
            jobs.Add(new GitLabJob(
                Int64(j, "id"),
                Str(j, "name"),
                NullableStr(j, "stage"),
                Str(j, "status"),
                When(j, "started_at"),
                When(j, "finished_at"),
                Seconds(j, "duration"),
                runner));
        }
        return jobs;
    }

    // GitLab addresses a project by its URL-encoded full path: "group/repo" → "group%2Frepo".
    private static string ProjectBase(string projectPath) =>
        "/api/v4/projects/" + Uri.EscapeDataString(projectPath);

    private async Task<JsonDocument> GetJsonAsync(string serverUrl, string token, string path, string failurePrefix, CancellationToken ct)
    {
        using var resp = await SendAsync(serverUrl, token, path, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(await FailureMessageAsync(failurePrefix, resp, ct).ConfigureAwait(false));
        return await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
    }

    // GitLab sends durations as numbers of seconds, sometimes fractional; null while unknown.
    private static double? Seconds(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    private static string Username(JsonElement e, string property)
    {
        // GitLab writes a user *object* whose `username` is the handle.
        if (!e.TryGetProperty(property, out var v) || v.ValueKind != JsonValueKind.Object) return "";
        return Str(v, "username");
    }

    private static async Task<string> FailureMessageAsync(string prefix, HttpResponseMessage resp, CancellationToken ct)
    {
        // Keep the HTTP status at the front of the message, ahead of any body text.
        var status = $"{prefix} ({(int)resp.StatusCode})";
        string body;
        try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { return status + "."; }

        if (string.IsNullOrWhiteSpace(body)) return status + ".";

        // GitLab answers errors with JSON: `message` (a string, or an object of field errors),
        // or OAuth's `error` / `error_description` for a refused token.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("message", out var message))
                    body = message.ValueKind == JsonValueKind.String ? message.GetString() ?? body : message.GetRawText();
                else if (NullableStr(root, "error_description") is { } description)
                    body = description;
                else if (NullableStr(root, "error") is { } error)
                    body = error;
            }
        }
        catch (JsonException) { /* not JSON — show the raw body */ }

        // The text is capped at 500 characters after trimming, as GiteaClient caps it.
        return status + ": " + GiteaClient.Trunc(body);
    }

    // The token rides on every request, not on the client: a typed client is shared across
    // hosts, and a default-headered token would leak to a redirect target.
    private Task<HttpResponseMessage> SendAsync(string serverUrl, string token, string path, CancellationToken ct)
    {
        var url = serverUrl.TrimEnd('/') + path;
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("PRIVATE-TOKEN", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
    }
}
