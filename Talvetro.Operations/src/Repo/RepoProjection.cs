namespace Talvetro.Operations.Repo;

using System.Globalization;
using Talvetro.Services;


/// <summary>
/// Maps one forge's wire models onto the repo domain records. Dates are already
/// <see cref="DateTimeOffset"/>; statuses are folded onto one outcome grammar.
/// </summary>
public static class RepoProjection {
  /// <summary>
  /// The issue's page on a Gitea forge, built from the server URL and the identity the target
  /// names. The wire model carries none of this, so the projection is the only place it can meet.
  /// `null` when any part is missing — the screen treats that as "no link" rather than a guess.
  /// </summary>
  public static string? GiteaIssueUrl(string? serverUrl, string? owner, string? repo, long number) {
    if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repo)) {
      return null;
    }

    return $"{serverUrl!.TrimEnd('/')}/{Uri.EscapeDataString(owner!)}/{Uri.EscapeDataString(repo!)}/issues/{number}";
  }

  public static RepoIssue FromGitea(GiteaIssue i, string? serverUrl = null, string? owner = null, string? repo = null) =>
    new(
      i.Number,
      i.Title,
      i.State,
      i.Body,
      i.Author,
      i.Assignee is not null && i.Assignee.Length > 0 ? new[] { i.Assignee } : Array.Empty<string>(),
      i.Labels.Select(static l => new RepoLabel(l.Name, l.Color)).ToArray(),
      i.CreatedAt,
      i.Comments,
      GiteaIssueUrl(serverUrl, owner, repo, i.Number));

  public static RepoRun FromGitea(GiteaActionRun r) {
    var completed = string.Equals(r.Status, "completed", StringComparison.OrdinalIgnoreCase);
    var running = string.Equals(r.Status, "running", StringComparison.OrdinalIgnoreCase);
    // Anything not completed counts as active; a completed run with an unrecognised conclusion is
    // neutral.
    var outcome = !completed ? RepoRunOutcome.InFlight : r.Conclusion switch {
      "success" => RepoRunOutcome.Passed,
      "failure" => RepoRunOutcome.Failed,
      _ => RepoRunOutcome.Quiet,
    };
    var label = !completed ? (running ? "Running" : "Queued") : r.Conclusion switch {
      "success" => "Passed",
      "failure" => "Failed",
      null or "" => "Done",
      var other => Capitalise(other),
    };
    return new RepoRun(
      r.Id, r.RunNumber, r.WorkflowName, r.DisplayTitle, r.HeadBranch, r.Event, r.HeadSha, r.Actor,
      outcome, running, label, outcome == RepoRunOutcome.Quiet ? r.Conclusion : null,
      r.StartedAt, r.CompletedAt, r.HtmlUrl);
  }

  public static RepoWorkflow FromGitea(GiteaWorkflow w) {
    // With no path, the file falls back to the id; id and name in turn fall back to the file.
    var file = FileOf(w.Path, w.Id);
    return new RepoWorkflow(
      w.Id is { Length: > 0 } id ? id : file,
      w.Name is { Length: > 0 } name ? name : file,
      file,
      w.HtmlUrl is { Length: > 0 } url ? url : null,
      w.Path ?? "");
  }

  /// <summary>The file part of a workflow path or id, never the display name.</summary>
  private static string FileOf(string? path, string? id) {
    if (!string.IsNullOrWhiteSpace(path)) {
      var cut = path!.LastIndexOfAny(new[] { '/', '\\' });
      // A path ending in a separator keeps the whole path instead of an empty name, e.g. "a/b.yml"
      // gives "b.yml" and "a/" stays "a/".
      return cut >= 0 && cut < path.Length - 1 ? path[(cut + 1)..] : path;
    }

    return id!;
  }

  public static RepoJob FromGitea(GiteaActionJob j) {
    var completed = string.Equals(j.Status, "completed", StringComparison.OrdinalIgnoreCase);
    var running = string.Equals(j.Status, "running", StringComparison.OrdinalIgnoreCase);
    var outcome = !completed ? RepoRunOutcome.InFlight : j.Conclusion switch {
      "success" => RepoRunOutcome.Passed,
      "failure" => RepoRunOutcome.Failed,
      _ => RepoRunOutcome.Quiet,
    };
    var label = !completed ? (running ? "Running" : "Queued") : j.Conclusion switch {
      "success" => "Passed",
      "failure" => "Failed",
      null or "" => "Done",
      var other => Capitalise(other),
    };
    return new RepoJob(j.Id, j.Name, null, outcome, running, label, j.StartedAt, j.CompletedAt, j.RunnerName);
  }

  public static RepoIssue FromGitLab(GitLabIssue i) => new(
    i.Iid,
    i.Title,
    string.Equals(i.State, "opened", StringComparison.OrdinalIgnoreCase) ? "open" : i.State,
    i.Body,
    i.Author,
    i.Assignees,
    i.Labels.Select(static l => new RepoLabel(l.Name, l.Color)).ToArray(),
    i.CreatedAt,
    i.Comments,
    i.WebUrl is { Length: > 0 } url ? url : null);

  public static RepoRun FromGitLab(GitLabPipeline p) {
    var (outcome, running, label, note) = MapPipelineStatus(p.Status);
    return new RepoRun(
      p.Id, p.Id, p.Name, "", p.Ref, p.Source, p.Sha, "",
      outcome, running, label, note, p.CreatedAt, outcome != RepoRunOutcome.InFlight ? p.UpdatedAt : null, p.WebUrl);
  }

  public static RepoJob FromGitLab(GitLabJob j) {
    var (outcome, running, label, _) = MapPipelineStatus(j.Status);
    return new RepoJob(
      j.Id,
      j.Name,
      j.Stage is { Length: > 0 } stage ? stage : null,
      outcome,
      running,
      label,
      j.StartedAt,
      j.FinishedAt ?? (j.StartedAt is { } s && j.Duration is { } d ? s.AddSeconds(d) : null),
      j.RunnerName);
  }

  /// <summary>
  /// A run with the detail-enrichment merged in: the actor the detail knows and the span the
  /// list lacked. Both optional — a missing source leaves the shell's own values.
  /// </summary>
  public static RepoRun WithDetail(RepoRun run, GitLabPipelineDetail detail) => run with {
    Actor = detail.Actor ?? run.Actor,
    StartedAt = detail.StartedAt ?? run.StartedAt,
    CompletedAt = detail.FinishedAt
      ?? (detail.StartedAt is { } s && detail.Duration is { } d ? s.AddSeconds(d) : run.CompletedAt),
  };

  /// <summary>
  /// GitLab's fixed status enum folded onto the grammar every row uses. The raw value doubles as
  /// the lifecycle note for the awaiting-release / scheduled / stuck states — facts from the
  /// platform, rendered as-is rather than interpreted.
  /// </summary>
  private static (RepoRunOutcome Outcome, bool Running, string Label, string? Note) MapPipelineStatus(string? status) =>
    status?.ToLowerInvariant() switch {
      "created" or "pending" or "preparing" => (RepoRunOutcome.InFlight, false, "Pending", null),
      "running" => (RepoRunOutcome.InFlight, true, "Running", null),
      "success" => (RepoRunOutcome.Passed, false, "Passed", null),
      "failed" => (RepoRunOutcome.Failed, false, "Failed", null),
      "canceled" => (RepoRunOutcome.Quiet, false, "Canceled", "canceled"),
      "skipped" => (RepoRunOutcome.Quiet, false, "Skipped", "skipped"),
      "manual" => (RepoRunOutcome.Quiet, false, "Manual", "awaiting release"),
      "scheduled" => (RepoRunOutcome.Quiet, false, "Scheduled", "scheduled"),
      "waiting_for_resource" => (RepoRunOutcome.Quiet, false, "Waiting", "waiting for capacity"),
      null or "" => (RepoRunOutcome.Quiet, false, "Unknown", null),
      var other => (RepoRunOutcome.Quiet, false, Capitalise(other), other),
    };

  /// <summary>
  /// Only the first character is upper-cased with invariant rules, e.g. "timed_out" becomes
  /// "Timed_out".
  /// </summary>
  private static string Capitalise(string s) => s.Length == 0
    ? s
    : char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..];
}
