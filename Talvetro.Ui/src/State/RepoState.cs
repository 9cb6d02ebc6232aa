using Talvetro.Operations.Repo;

namespace Talvetro.Ui.State;

// An open repo item (raw operations types): the issue/run to show and the provider context
// needed to re-fetch it (after a comment or a rerun). Records so the panel's loader re-keys
// when the selection changes.
public sealed record RepoOpenIssue(RepoIssue Issue, string Provider, string? Owner, string? Name, string? Host);
public sealed record RepoOpenRun(RepoRun Run, string Provider, string? Owner, string? Name, string? Host);

// Per-folder state for a repo checkout's Issues/Actions tool in the right dock: the selected
// tab, the issue/run filter, the item open in the tool's detail pane (or a dismissal of it,
// so switching away and back restores the issue list) and a cached count for the card meta.
// Open items are the raw operations types so the panel fetches fresh copies through the proxy.
// Session-scoped. Issue and run state are independent (both tools stay open side by side).
public sealed class RepoState
{
    private readonly Dictionary<string, RepoTab> tabs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> filters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RepoOpenIssue> selected = new(StringComparer.Ordinal);
    private readonly HashSet<string> dismissed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> openCounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RepoOpenRun> selectedRuns = new(StringComparer.Ordinal);
    private readonly HashSet<string> runDismissed = new(StringComparer.Ordinal);
    /// <summary>
    /// Nested map keyed folder, then workflow id; Reset drops a folder's inner map whole.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, RepoWorkflowMark>> workflowMarks = new(StringComparer.Ordinal);

    public event Action? Changed;
    public event Action? BindingChanged;

    // Fired from OnParametersSetAsync on every switch of the open folder, bound to it or not —
    // PageActions watches this, not Changed: the Issues/Actions toggles belong on every folder
    // page, not only logged-in ones, so the card must not exist only after a (re)login.
    public void NotifyBindingChanged() => BindingChanged?.Invoke();

    /// <summary>
    /// A folder with no stored tab defaults to Issues.
    /// </summary>
    public RepoTab Tab(string? folder) => folder is not null && tabs.TryGetValue(folder, out var t) ? t : RepoTab.Issues;

    public void SelectTab(string folder, RepoTab tab) { tabs[folder] = tab; Changed?.Invoke(); }

    /// <summary>
    /// An unset filter defaults to "open", one of the two values FollowIssueToState writes.
    /// </summary>
    public string Filter(string? folder) => folder is not null && filters.TryGetValue(folder, out var f) ? f : "open";

    public void SetFilter(string folder, string filter)
    {
        filters[folder] = filter;
        // A pane open on the previous filter is no longer part of the visible list.
        selected.Remove(folder);
        // The dismissal goes with the selection, so it never outlives the item it closed.
        dismissed.Remove(folder);
        Changed?.Invoke();
    }

    public RepoOpenIssue? SelectedIssue(string? folder) => folder is not null && selected.TryGetValue(folder, out var s) ? s : null;

    // The issue shown in the tool, honouring an explicit close of that selection.
    public RepoOpenIssue? OpenIssue(string? folder) =>
        folder is null || dismissed.Contains(folder) ? null : SelectedIssue(folder);

    public bool IsIssueOpen(string? folder) => OpenIssue(folder) is not null;

    public void OpenIssueFor(string folder, RepoOpenIssue issue)
    {
        selected[folder] = issue;
        dismissed.Remove(folder);
        Changed?.Invoke();
    }

    // Dismisses the detail view but keeps the selection, so the issue list restores its
    // highlight and re-opening shows the same item.
    public void CloseIssue(string folder)
    {
        // Only an existing selection can be dismissed; a repeat close is silent because
        // HashSet.Add returns false.
        if (selected.ContainsKey(folder) && dismissed.Add(folder)) Changed?.Invoke();
    }

    // The issue open in the tool was just written (comment/close/label/assignee) — the issues
    // panel replaces its local copy, and PageActions patches the `#25` references in docs/
    // open tabs so prose doesn't keep showing a stale state. Fires ApplyIssueWrite:
    // (ownerFolder, written issue) — the panel compares that folder's honoured selection to
    // tell a list row's write from the open detail's (a CloseIssue'd write still patches
    // through here).
    public event Action<string, RepoIssue>? IssueWritten;

    public void ApplyIssueWrite(string folder, RepoIssue issue)
    {
        // Only a selection with the same issue number is replaced; a write to another row keeps
        // the selection but still raises both events.
        if (selected.TryGetValue(folder, out var s) && s.Issue.Number == issue.Number)
            selected[folder] = s with { Issue = issue };
        // IssueWritten is raised before Changed, and also when no selection matched.
        IssueWritten?.Invoke(folder, issue);
        Changed?.Invoke();
    }

    // Follows a closed/reopened chip write to the filter that now shows the issue; without
    // this the detail pane stays open while its row vanishes from the list under it, and the
    // close button inside a filter that no longer lists the issue acts on the wrong row.
    public void FollowIssueToState(string folder, string state)
    {
        // Anything but "closed" in any case maps to "open"; e.g. "CLOSED" gives "closed", "merged"
        // gives "open".
        var wanted = string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase) ? "closed" : "open";
        // Already on the wanted filter: no write, no Changed. Unlike SetFilter, the selection and
        // its dismissal are kept.
        if (filters.TryGetValue(folder, out var current) && string.Equals(current, wanted, StringComparison.Ordinal))
            return;
        filters[folder] = wanted;
        Changed?.Invoke();
    }

    public RepoOpenRun? SelectedRun(string? folder) => folder is not null && selectedRuns.TryGetValue(folder, out var s) ? s : null;

    // The run shown in the tool, honouring an explicit close of that selection.
    public RepoOpenRun? OpenRun(string? folder) =>
        folder is null || runDismissed.Contains(folder) ? null : SelectedRun(folder);

    public bool IsRunOpen(string? folder) => OpenRun(folder) is not null;

    public void OpenRunFor(string folder, RepoOpenRun run)
    {
        selectedRuns[folder] = run;
        runDismissed.Remove(folder);
        Changed?.Invoke();
    }

    // Swaps in a freshly fetched run for the open selection (a rerun re-gets it) without
    // reopening; a run re-keyed by the panel owns a new pane, so the stale id is a no-op.
    public void UpdateSelectedRun(string folder, RepoRun run)
    {
        // Ignored when there is no selection or the run's Id differs from the selected one.
        if (!selectedRuns.TryGetValue(folder, out var current) || current.Run.Id != run.Id) return;
        if (current.Run == run) return;  // re-get returned the same state — nothing to render
        // with keeps the provider context, and runDismissed is untouched, so a closed pane stays
        // closed.
        selectedRuns[folder] = current with { Run = run };
        Changed?.Invoke();
    }

    public void CloseRun(string folder)
    {
        // As with CloseIssue: needs a selection, and a second close is silent.
        if (selectedRuns.ContainsKey(folder) && runDismissed.Add(folder)) Changed?.Invoke();
    }

    // The Actions column's dot colour for one workflow. Not session-scoped like the rest of
    // this class: these are states the user SAW (Review open at least once), so they persist
    // in the folder fact — hydrated through the UI event stream after login.
    public RepoWorkflowMark WorkflowMark(string? folder, string workflowId) =>
        folder is not null
        && workflowMarks.TryGetValue(folder, out var marks)
        && marks.TryGetValue(workflowId, out var mark) ? mark : RepoWorkflowMark.None;

    // Overwrites any mark, including Active→Ok/Bad once the run finishes while the review
    // tool is open (the user is watching it).
    public void MarkWorkflow(string folder, string workflowId, RepoWorkflowMark mark)
    {
        // A null or empty folder or workflow id is ignored, so no inner map is created under an
        // empty key.
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(workflowId)) return;
        if (!workflowMarks.TryGetValue(folder, out var marks))
            workflowMarks[folder] = marks = new Dictionary<string, RepoWorkflowMark>(StringComparer.Ordinal);
        // The same mark again raises no Changed, even if the inner map was just created.
        if (marks.TryGetValue(workflowId, out var current) && current == mark) return;
        marks[workflowId] = mark;
        Changed?.Invoke();
    }

    public int? OpenCount(string? folder) => folder is not null && openCounts.TryGetValue(folder, out var c) ? c : null;

    public void SetOpenCount(string folder, int count)
    {
        // An unchanged count is a no-op, so repeated identical refreshes raise no Changed.
        if (openCounts.TryGetValue(folder, out var current) && current == count) return;
        openCounts[folder] = count;
        Changed?.Invoke();
    }

    // Session-scoped: in-memory, re-read from the host after a (re)connect.
    public void Reset(string folder)
    {
        // The single | runs every Remove; Changed fires once, only if any collection held the
        // folder. The selected tab is not cleared here.
        if (selected.Remove(folder) | dismissed.Remove(folder) | openCounts.Remove(folder)
            | filters.Remove(folder) | selectedRuns.Remove(folder) | runDismissed.Remove(folder)
            | workflowMarks.Remove(folder)) Changed?.Invoke();
    }
}
