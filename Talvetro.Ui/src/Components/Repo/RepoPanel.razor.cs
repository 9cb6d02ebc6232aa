/*
 * Drives a dock that shows the issues and action runs of the repository bound to one workspace
 * folder. When the folder changes, the dock resolves the folder's binding through the dispatcher
 * and then loads its issues. Any reply that arrives after the folder has changed again is dropped.
 * Per-folder tab, filter and selection live in the shared RepoState, and its Changed event feeds
 * SyncPoll. SyncPoll keeps exactly one cancellable run-polling loop alive while the Actions tab is
 * showing and a binding exists. A new-issue form files issues through a command and routes the
 * created issue through the same OnIssueWritten path that handles RepoState's IssueWritten event.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Cqrs;
using Talvetro.Operations.Repo;
using Talvetro.Services;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Repo;

/// <summary>The repo-scoped dock: one repository at a time, its issues and its action runs.</summary>
public partial class RepoPanel : IDisposable
{
    /// <summary>
    /// Key for every per-folder call into RepoState; an empty value makes ReloadAsync clear
    /// Resolution and stop without dispatching anything.
    /// </summary>
    [Parameter] public string Folder { get; set; } = "";
    /// <summary>Raised after the folder's binding was chosen or cleared.</summary>
    [Parameter] public EventCallback OnBindingChanged { get; set; }

    [Inject] private SettingsState Settings { get; set; } = default!;
    [Inject] private RepoState Repo { get; set; } = default!;
    [Inject] private IDispatcher Dispatcher { get; set; } = default!;

    /// <summary>
    /// Result of ResolveWorkspaceRepoQuery, null before the first resolve or while Folder is empty;
    /// Binding, HostName and every title derived below read from it.
    /// </summary>
    private WorkspaceRepoResolution? Resolution;
    private RepoIssuesResult _issues = RepoIssuesResult.Empty;
    /// <summary>
    /// Visible runs, kept to RunPage by TrimRuns whenever new runs are prepended; _pending holds
    /// new runs while _pointerInList is true, and _changed holds ids to flash for 1.7 s.
    /// </summary>
    private readonly List<RepoRun> _runs = [];
    private readonly List<RepoRun> _pending = [];
    private readonly HashSet<long> _changed = [];
    private bool _loading, _loaded, _bindMenu, _pickOpen;
    private string? _loadedFolder;
    private bool _runsLoaded, _refreshing, _pointerInList;
    private string? _runsError;
    /// <summary>
    /// _lastPoll is the time of the last successful fetch, _nextFetch is when the loop fetches
    /// next, and _failures counts consecutive failed fetches to pick the backoff in NextInterval.
    /// </summary>
    private DateTimeOffset? _lastPoll;
    private DateTimeOffset _nextFetch;
    private int _failures;
    private bool _dispatchOpen;
    /// <summary>
    /// Non-null exactly while a poll loop is meant to run; SyncPoll compares its nullness with the
    /// wanted state, and the freshness texts read null as paused.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private const int RunPage = 20;

    /// <summary>Maximum characters of namespace shown before eliding from the left.</summary>
    private const int NamespaceBudget = 25;

    /// <summary>
    /// _niDiscard shows the discard question for a dirty draft, _niTitleBad marks an empty title,
    /// and _niSubmitting blocks closing and double submission.
    /// </summary>
    private bool _newOpen, _niSubmitting, _niTitleBad, _niDiscard;
    private RepoWriteFailure? _niFailure;
    private ElementReference _niTitleInput;
    private bool _focusNiTitle;
    /// <summary>
    /// Number of the issue just created, used for marking it; cleared by a reload, an issue reload,
    /// or opening a different issue.
    /// </summary>
    private long? _freshNumber;
    private string _niTitle = "";
    private string _niBody = "";

    /// <summary>
    /// Paired with the unsubscriptions in Dispose so RepoState holds no handler past this
    /// component's life.
    /// </summary>
    protected override void OnInitialized()
    {
        Repo.Changed += OnRepoChanged;
        Repo.IssueWritten += OnIssueWritten;
    }

    /// <summary>
    /// Moves one issue between the open and closed lists by number. Example: open issue 42 comes
    /// back closed, so it is removed from open, is not found in closed, and is inserted at the top
    /// of closed; the published open count drops by one. Both lists are copied and wrapped in a new
    /// result that keeps the old Error.
    /// </summary>
    private void OnIssueWritten(string folder, RepoIssue issue)
    {
        // RepoState is shared across folders, so writes for any other folder are ignored here.
        if (!string.Equals(folder, Folder, StringComparison.Ordinal)) return;

        var open = _issues.Open.ToList();
        var closed = _issues.Closed.ToList();
        var target = issue.IsOpen ? open : closed;
        var source = issue.IsOpen ? closed : open;

        source.RemoveAll(i => i.Number == issue.Number);
        var at = target.FindIndex(i => i.Number == issue.Number);
        // An issue already in the target list keeps its position; an unknown one lands first.
        if (at >= 0) target[at] = issue; else target.Insert(0, issue);

        _issues = new RepoIssuesResult(open, closed, _issues.Error);
        Repo.SetOpenCount(Folder, open.Count);
    }

    public void Dispose()
    {
        Repo.Changed -= OnRepoChanged;
        Repo.IssueWritten -= OnIssueWritten;
        StopPoll();
    }

    private void OnRepoChanged()
    {
        // SyncPoll runs first so every tab switch starts or stops polling; an
        // ObjectDisposedException from the render request is swallowed instead of reaching
        // RepoState's caller.
        SyncPoll();
        try { InvokeAsync(StateHasChanged); } catch (ObjectDisposedException) { }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Switching to another folder's panel reuses the component instance: reload, but
        // only when the folder actually changed, not on every parameter set.
        if (!string.Equals(Folder, _loadedFolder, StringComparison.Ordinal))
        {
            _loadedFolder = Folder;
            _bindMenu = false;
            _pickOpen = false;
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Resets every per-folder piece of state (draft, runs, pending, flashes, failure count, last
    /// poll) before resolving, so nothing from the previous folder shows under the new one. Polling
    /// is stopped here and only restarted by the SyncPoll at the end.
    /// </summary>
    private async Task ReloadAsync()
    {
        _bindMenu = false;
        _loaded = false;
        _issues = RepoIssuesResult.Empty;
        _dispatchOpen = false;
        EndNewIssue();
        _freshNumber = null;
        StopPoll();
        _runs.Clear();
        _pending.Clear();
        _changed.Clear();
        _runsLoaded = false;
        _runsError = null;
        _failures = 0;
        _lastPoll = null;
        if (string.IsNullOrEmpty(Folder))
        {
            Resolution = null;
            return;
        }
        var folder = Folder;
        // The folder is captured before the await because the Folder parameter can change while
        // the query is in flight.
        var resolution = await Dispatcher.SendAsync(new ResolveWorkspaceRepoQuery(folder));
        // A reply for a folder that is no longer shown is dropped.
        if (!string.Equals(folder, Folder, StringComparison.Ordinal)) return;
        Resolution = resolution;
        // Issues load before SyncPoll, so the run poll starts only after the issue list has
        // arrived.
        await ReloadIssuesAsync();
        SyncPoll();
    }

    private async Task ReloadIssuesAsync()
    {
        _bindMenu = false;
        // With no binding there is nothing to list; marking loaded lets the panel leave its
        // loading state with empty issues.
        if (Binding is null) { _loaded = true; return; }
        _loading = true;
        // Renders before the await so the loading flag is visible; the finally clears it even on a
        // stale reply or a thrown dispatch.
        StateHasChanged();
        try
        {
            var folder = Folder;
            var result = await Dispatcher.SendAsync(
                new ListRepoIssuesQuery(Binding.Provider, Binding.Owner, Binding.Name));
            if (!string.Equals(folder, Folder, StringComparison.Ordinal)) return;
            _issues = result;
            Repo.SetOpenCount(Folder, _issues.Open.Count);
            // The reloaded list replaces any locally inserted issue, so the fresh mark is dropped.
            _freshNumber = null;
        }
        finally
        {
            _loading = false;
            _loaded = true;
        }
    }

    private void SelectTab(RepoTab tab) { _bindMenu = false; Repo.SelectTab(Folder, tab); }
    private void SetFilter(string filter) { _bindMenu = false; Repo.SetFilter(Folder, filter); }

    private void OpenIssue(RepoIssue issue)
    {
        _bindMenu = false;
        if (Binding is null) return;
        // Only the issue that was just created is marked; any other selection clears it.
        if (_freshNumber != issue.Number) _freshNumber = null;
        Repo.OpenIssueFor(Folder, new RepoOpenIssue(issue, Binding.Provider, Binding.Owner, Binding.Name, HostName));
    }

    /// <summary>A half-typed draft. Left only by a failure or by asking and saying yes.</summary>
    private bool NewIssueDirty => _niTitle.Length > 0 || _niBody.Length > 0;

    /// <summary>
    /// Focus is requested through a flag and applied after rendering, when the element reference
    /// exists; the flag is cleared first so a failed focus is not retried on every render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusNiTitle)
        {
            _focusNiTitle = false;
            try { await _niTitleInput.FocusAsync(); } catch { /* not rendered yet on first paint */ }
        }
    }

    /// <summary>
    /// Opening always starts a blank draft with no pending question or failure.
    /// </summary>
    private void OpenNewIssue()
    {
        _bindMenu = false;
        _niTitle = _niBody = "";
        _niTitleBad = false;
        _niDiscard = false;
        _niFailure = null;
        _newOpen = true;
        _focusNiTitle = true;
    }

    /// <summary>
    /// Closing is ignored mid-submission; a dirty draft raises the discard question instead of
    /// closing.
    /// </summary>
    private void CloseNewIssue()
    {
        if (_niSubmitting) return;
        if (NewIssueDirty) { _niDiscard = true; return; }
        EndNewIssue();
    }

    private void DiscardNewIssue()
    {
        _niDiscard = false;
        EndNewIssue();
    }

    /// <summary>
    /// Shared by discard, successful creation and ReloadAsync; emptying both fields makes
    /// NewIssueDirty false again.
    /// </summary>
    private void EndNewIssue()
    {
        _newOpen = false;
        _niDiscard = false;
        _niTitleBad = false;
        _niFailure = null;
        _niTitle = _niBody = "";
    }

    /// <summary>
    /// A blank or whitespace title is rejected locally without dispatching and refocuses the title.
    /// On success the created issue goes through OnIssueWritten, so the list and open count update
    /// without a refetch. On failure the draft stays open with _niFailure set. The finally releases
    /// the submit guard even if dispatch throws.
    /// </summary>
    private async Task CreateIssueAsync()
    {
        if (_niSubmitting || Binding is null) return;
        if (string.IsNullOrWhiteSpace(_niTitle))
        {
            _niTitleBad = true;
            _focusNiTitle = true;
            return;
        }
        _niSubmitting = true;
        _niTitleBad = false;
        _niFailure = null;
        StateHasChanged();
        try
        {
            var result = await Dispatcher.SendAsync(
                new CreateRepoIssueCommand(Binding.Provider, Binding.Owner, Binding.Name, _niTitle, _niBody));
            if (result.Issue is { } created)
            {
                _freshNumber = created.Number;
                OnIssueWritten(Folder, created);
                EndNewIssue();
                // Show the issue under the filter where it actually lives.
                Repo.FollowIssueToState(Folder, created.State);
            }
            else
            {
                _niFailure = result.Failure;
            }
        }
        finally
        {
            _niSubmitting = false;
        }
    }

    // ⌘↵/Ctrl+↵ files it; a lone Enter in the title must NOT submit, because the title is
    // the thing the user is still choosing. Escape asks before it throws away typing.
    private async Task OnNewIssueKeyDown(KeyboardEventArgs e)
    {
        // Enter needs Meta or Ctrl to submit; a plain Enter matches neither branch and does
        // nothing.
        if (e.Key == "Enter" && (e.MetaKey || e.CtrlKey)) { await CreateIssueAsync(); return; }
        if (e.Key == "Escape")
        {
            // With the question showing, Escape dismisses it and keeps the draft; otherwise
            // CloseNewIssue either closes or asks, so a dirty draft needs Escape twice to end up
            // back where it was.
            if (_niDiscard) { _niDiscard = false; return; }
            CloseNewIssue();
        }
    }

    /// <summary>
    /// Any failure kind not listed gets the generic headline.
    /// </summary>
    private static string NewIssueFailureHeadline(RepoWriteFailureKind kind) => kind switch
    {
        RepoWriteFailureKind.RepoRoleRefused => "Your account can't file issues here",
        RepoWriteFailureKind.Unauthorized => "The connection to the forge is broken",
        RepoWriteFailureKind.Network => "The forge couldn't be reached",
        _ => "The forge didn't file the issue",
    };

    private void OpenPick() { _bindMenu = false; _pickOpen = true; }
    private void ClosePick() => _pickOpen = false;

    /// <summary>
    /// RepoState for this folder is reset before the reload, and the parent is told only after the
    /// reload has finished.
    /// </summary>
    private async Task OnBoundAsync()
    {
        _pickOpen = false;
        Repo.Reset(Folder); // the binding changed
        await ReloadAsync();
        await OnBindingChanged.InvokeAsync();
    }

    /// <summary>
    /// Same sequence as OnBoundAsync, preceded by dropping the folder's override through the
    /// dispatcher.
    /// </summary>
    private async Task ClearOverrideAsync()
    {
        await Dispatcher.SendAsync(new ClearWorkspaceRepoOverrideCommand(Folder));
        Repo.Reset(Folder);
        await ReloadAsync();
        await OnBindingChanged.InvokeAsync();
    }

    // --- Actions tab: polling -------------------------------------------------
    // One owner, started and stopped here. Every tab switch reaches this through
    // Repo.Changed, so returning onto Actions is just another pass through SyncPoll.

    /// <summary>Polls while the Actions tab is showing and a repository is bound.</summary>
    private void SyncPoll()
    {
        // Idempotent: when the wanted state already matches, nothing happens, so repeated Changed
        // events never restart the loop or reset its schedule.
        var want = Tab == RepoTab.Actions && Binding is not null;
        if (want == (_pollCts is not null)) return;
        if (want) StartPoll(); else StopPoll();
    }

    private void StartPoll()
    {
        // Each loop gets its own token, so a stopped loop ends even while its replacement starts;
        // the task is not awaited.
        StopPoll();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _nextFetch = DateTimeOffset.Now; // immediate first fetch
        _ = PollRunsAsync(cts.Token);
    }

    private void StopPoll()
    {
        // The field is nulled before cancelling so SyncPoll and the freshness texts see the stop
        // immediately.
        var cts = _pollCts;
        _pollCts = null;
        if (cts is null) return;
        try { cts.Cancel(); cts.Dispose(); } catch (ObjectDisposedException) { }
    }

    private async Task PollRunsAsync(CancellationToken ct)
    {
        // The one-second tick drives both fetching and redrawing of ages and countdowns; fetches
        // happen only once _nextFetch has passed. Example: after a success with a run in flight,
        // the next five ticks only re-render and the sixth fetches. The first fetch comes on the
        // first tick.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (DateTimeOffset.Now >= _nextFetch) await FetchRunsAsync(false, ct);
                else await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Results are applied inside InvokeAsync because this is called from the timer loop.
    /// _nextFetch is computed after merging so NextInterval sees the new runs. An error with no
    /// runs ever shown stops polling, and only a refresh or a restart through SyncPoll resumes it.
    /// </summary>
    private async Task FetchRunsAsync(bool explicitRefresh, CancellationToken ct)
    {
        if (Binding is null) return;
        var query = new ListRepoActionRunsQuery(Binding.Provider, Binding.Owner, Binding.Name);
        if (explicitRefresh) // set BEFORE dispatching so the spin is visible immediately
        {
            _refreshing = true;
            await InvokeAsync(StateHasChanged);
        }
        var result = await Dispatcher.SendAsync(query, ct);
        await InvokeAsync(() =>
        {
            if (result.Error is not null)
            {
                // Rows and last-ok are untouched. A silent failure
                // teaches users to tap Refresh and forget.
                _failures++;
                _runsError = result.Error;
            }
            else
            {
                _failures = 0;
                _runsError = null;
                _lastPoll = DateTimeOffset.Now;
                MergeRuns(result.Runs);
            }
            _runsLoaded = true;
            _refreshing = false;
            _nextFetch = DateTimeOffset.Now + NextInterval();
            if (result.Error is not null && _runs.Count == 0) StopPoll();
            StateHasChanged();
        });
    }

    /// <summary>
    /// New runs land above, known runs are updated in place. While the cursor is over the list
    /// they wait in _pending so the user's own click target never shifts under them.
    /// </summary>
    private void MergeRuns(IReadOnlyList<RepoRun> incoming)
    {
        // The first fill takes the incoming list in the order received.
        if (_runs.Count == 0 && _pending.Count == 0)
        {
            _runs.AddRange(incoming);
            return;
        }
        // Visible runs are updated by id; a change in outcome or running state flags the id for a
        // timed flash.
        for (var i = 0; i < _runs.Count; i++)
        {
            var fresh = incoming.FirstOrDefault(r => r.Id == _runs[i].Id);
            if (fresh is null) continue;
            if (fresh.Outcome != _runs[i].Outcome || fresh.IsRunning != _runs[i].IsRunning)
            {
                _changed.Add(fresh.Id); // go by id, not index
                _ = ClearChangedAsync(fresh.Id);
            }
            _runs[i] = fresh;
        }
        // Keep the open detail coherent as its run progresses.
        if (Repo.SelectedRun(Folder)?.Run.Id is { } selectedId &&
            incoming.FirstOrDefault(r => r.Id == selectedId) is { } now)
            Repo.UpdateSelectedRun(Folder, now);

        // Pending ids count as known, so runs already waiting are not queued again on later polls.
        var known = new HashSet<long>(_runs.Select(r => r.Id));
        known.UnionWith(_pending.Select(r => r.Id));
        var added = incoming.Where(r => !known.Contains(r.Id)).ToList();
        if (added.Count == 0) return;

        // A later batch goes ahead of earlier pending runs.
        if (_pointerInList) _pending.InsertRange(0, added);
        else { _runs.InsertRange(0, added); TrimRuns(); }
    }

    /// <summary>
    /// Keeps the first RunPage runs; example: 23 runs drop the last 3.
    /// </summary>
    private void TrimRuns()
    {
        if (_runs.Count > RunPage) _runs.RemoveRange(RunPage, _runs.Count - RunPage);
    }

    /// <summary>
    /// Pending runs go above the visible ones and the list is then trimmed back to RunPage.
    /// </summary>
    private void ShowPending()
    {
        _runs.InsertRange(0, _pending);
        _pending.Clear();
        TrimRuns();
    }

    private async Task ClearChangedAsync(long id)
    {
        // Uses the poll token current at call time; if it is cancelled, the method returns without
        // removing the id.
        try { await Task.Delay(1700, _pollCts?.Token ?? CancellationToken.None); }
        catch (OperationCanceledException) { return; }
        _changed.Remove(id);
        try { await InvokeAsync(StateHasChanged); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Example: no failures with any run in flight gives 6 s, and with none in flight 20 s; one
    /// failure gives 30 s; two or more give 2 minutes.
    /// </summary>
    private TimeSpan NextInterval() => _failures switch
    {
        0 => _runs.Any(IsInFlight) ? TimeSpan.FromSeconds(6) : TimeSpan.FromSeconds(20),
        1 => TimeSpan.FromSeconds(30),
        _ => TimeSpan.FromMinutes(2),
    };

    private async Task RefreshRunsAsync()
    {
        // The trailing SyncPoll restarts polling if a failed first load had stopped it; with no
        // running loop the fetch uses no token.
        _failures = 0; // an explicit refresh bypasses the backoff
        await FetchRunsAsync(true, _pollCts?.Token ?? CancellationToken.None);
        SyncPoll();
    }

    // --- Actions tab: dispatch ------------------------------------------------

    private void OpenDispatch()
    {
        _bindMenu = false;
        _dispatchOpen = true;
    }

    private void CloseDispatch() => _dispatchOpen = false;

    /// <summary>One source of bottom-line truth: refetch now, pick up the poll.</summary>
    private async Task OnRunStartedAsync()
    {
        // Pending runs are shown before the fetch, so the merge works on the complete list.
        _dispatchOpen = false;
        _failures = 0;
        ShowPending(); // what the user did is reality now, regardless of the poll's lag
        await FetchRunsAsync(true, _pollCts?.Token ?? CancellationToken.None);
        SyncPoll();
    }

    // --- Actions tab: run detail ----------------------------------------------

    private void OpenRun(RepoRun run)
    {
        _bindMenu = false;
        if (Binding is null) return;
        Repo.OpenRunFor(Folder, new RepoOpenRun(run, Binding.Provider, Binding.Owner, Binding.Name, HostName));
    }

    // --- Derivations ----------------------------------------------------------

    private static bool IsInFlight(RepoRun r) => r.IsInFlight;
    private static bool IsRunning(RepoRun r) => r.IsRunning;

    /// <summary>
    /// CSS class per outcome; outcomes not listed get "quiet".
    /// </summary>
    private static string OutcomeClass(RepoRun r) => r.Outcome switch
    {
        RepoRunOutcome.InFlight => "flight",
        RepoRunOutcome.Passed => "ok",
        RepoRunOutcome.Failed => "fail",
        _ => "quiet",
    };

    /// <summary>
    /// Outcomes other than in-flight, passed and failed are told apart by StatusWord, with
    /// dash-circle as the fallback.
    /// </summary>
    private static string RunGlyph(RepoRun r) => r.Outcome switch
    {
        RepoRunOutcome.InFlight => r.IsRunning ? "spin-arc" : "dashed-circle",
        RepoRunOutcome.Passed => "check-circle",
        RepoRunOutcome.Failed => "x-circle",
        _ => r.StatusWord switch
        {
            "Manual" => "person",
            "Scheduled" => "clock",
            "Waiting" => "hourglass",
            _ => "dash-circle",
        },
    };

    /// <summary>
    /// Only push, schedule and merge_request_event get their own glyph.
    /// </summary>
    private static string TriggerGlyph(string ev) => ev switch
    {
        "push" => "push",
        "schedule" => "clock",
        "merge_request_event" => "merge",
        _ => "arrow-right",
    };

    // Known forge events only; anything else renders verbatim.
    private static string TriggerWord(string ev) => ev switch
    {
        "push" => "push",
        "workflow_dispatch" => "manual",
        "schedule" => "schedule",
        "merge_request_event" => "merge request",
        "web" => "web",
        "api" => "api",
        "trigger" => "trigger",
        _ => ev,
    };

    /// <summary>
    /// Shas of seven characters or fewer are returned unchanged.
    /// </summary>
    private static string ShortSha(string sha) => sha.Length > 7 ? sha[..7] : sha;

    /// <summary>
    /// Checked in order: running shows time elapsed until now, in flight but not running reads
    /// "queued", then any parked reason, and otherwise start-to-completion time.
    /// </summary>
    private static string DurationWord(RepoRun r)
    {
        if (r.IsRunning) return "running " + Elapsed(r.StartedAt, DateTimeOffset.Now);
        if (r.IsInFlight) return "queued";
        if (!string.IsNullOrEmpty(r.ParkedReason)) return r.ParkedReason!;
        return Elapsed(r.StartedAt, r.CompletedAt);
    }

    /// <summary>
    /// Only finished runs get an age, for example "· 3m".
    /// </summary>
    private static string AgeWord(RepoRun r)
    {
        if (r.IsInFlight || r.CompletedAt is not { } done) return "";
        return "· " + Age(DateTimeOffset.Now - done);
    }

    /// <summary>
    /// Negative spans clamp to zero; example: 125 s gives "2m 05s", 45 s gives "45s", and a missing
    /// end gives "—".
    /// </summary>
    private static string Elapsed(DateTimeOffset? from, DateTimeOffset? to)
    {
        if (from is null || to is null) return "—";
        var s = (int)Math.Max(0, (to.Value - from.Value).TotalSeconds);
        return s >= 60 ? $"{s / 60}m {s % 60:D2}s" : $"{s}s";
    }

    /// <summary>
    /// Truncates to the largest unit; example: 7199 s gives "1h" and 90000 s gives "1d".
    /// </summary>
    private static string Age(TimeSpan d)
    {
        var s = (int)Math.Max(0, d.TotalSeconds);
        if (s < 60) return $"{s}s";
        if (s < 3600) return $"{s / 60}m";
        return s < 86400 ? $"{s / 3600}h" : $"{s / 86400}d";
    }

    /// <summary>
    /// Paused takes precedence over backoff.
    /// </summary>
    private string FreshClass => _pollCts is null ? "paused" : _failures > 0 ? "backoff" : "";
    private string FreshWord => _pollCts is null ? "Paused" : _failures > 0 ? "Stalled" : "Live";

    /// <summary>
    /// Strips the wording from "updated 3m ago" to give "3m"; every other text passes through
    /// unchanged.
    /// </summary>
    private string FreshAgeShort
        => FreshAge.StartsWith("updated ", StringComparison.Ordinal)
            ? FreshAge["updated ".Length..].Replace(" ago", "")
            : FreshAge;

    /// <summary>
    /// Checked in priority order: refreshing, not yet loaded, backoff countdown, then age. While
    /// polling, anything under 5 s reads "updated just now".
    /// </summary>
    private string FreshAge
    {
        get
        {
            if (_refreshing) return "refreshing…";
            if (!_runsLoaded) return "loading runs…";
            if (_failures > 0) return $"retrying in {(int)Math.Max(0, (_nextFetch - DateTimeOffset.Now).TotalSeconds)}s";
            var last = _lastPoll;
            if (last is null) return _pollCts is null ? "not polling yet" : "updated just now";
            var since = DateTimeOffset.Now - last.Value;
            return _pollCts is null
                ? "last update " + Age(since) + " ago"
                : since.TotalSeconds < 5 ? "updated just now" : "updated " + Age(since) + " ago";
        }
    }

    /// <summary>
    /// Three or fewer labels are all shown; four or more show only the first two.
    /// </summary>
    private static IReadOnlyList<RepoLabel> ShownLabels(RepoIssue i)
        => i.Labels.Count <= 3 ? i.Labels : i.Labels.Take(2).ToArray();

    /// <summary>
    /// Accepts 3 or 6 hex digits after trimming whitespace and any leading '#'; example: "#A1b2C3"
    /// gives "--lc:#A1b2C3", and "red" falls back to the dim text variable.
    /// </summary>
    private static string LabelStyle(RepoLabel l)
    {
        var hex = (l.Color ?? "").Trim().TrimStart('#');
        return (hex.Length is 3 or 6) && hex.All(Uri.IsHexDigit)
            ? "--lc:#" + hex
            : "--lc:var(--text-dim)";
    }

    /// <summary>
    /// First two characters uppercased; shorter logins are uppercased whole.
    /// </summary>
    private static string Initials(string login) => login.Length > 2 ? login[..2].ToUpperInvariant() : login.ToUpperInvariant();

    private RepoBinding? Binding => Resolution?.Binding;

    private string DockTitle => RepoProviders.PanelTitle(Binding?.Provider);

    private bool IsOverride => Resolution?.Source == RepoBindingSource.Override;

    private string? HostName => Resolution?.Host;

    /// <summary>
    /// owner/name, followed on a second line by the origin URL when one is known.
    /// </summary>
    private string BindingTitle
    {
        get
        {
            var head = Binding is null ? "" : Binding.Owner + "/" + Binding.Name;
            var url = Resolution?.RemoteUrl;
            var origin = !string.IsNullOrEmpty(url) ? "origin → " + url : "";
            return string.IsNullOrEmpty(origin) ? head : head + "\n" + origin;
        }
    }

    /// <summary>
    /// A missing resolution is treated as having no remote.
    /// </summary>
    private RepoUnresolvedReason UnresolvedReason => Resolution?.Reason ?? RepoUnresolvedReason.NoRemote;

    /// <summary>The tile earns its place only when both ends are connected; one forge needs no logo.</summary>
    private bool ShowForgeTile
        => (Resolution?.BothConnected ?? false) && Binding is not null;

    private string ForgeTitle => Binding is null ? "" : ForgeLabel(Binding.Provider) + " · " + HostName;

    private Talvetro.Ui.State.RepoTab Tab => Repo.Tab(Folder);

    private string Filter => Repo.Filter(Folder);

    /// <summary>
    /// Only gitea and gitlab are named; anything else, including null, reads "another forge".
    /// </summary>
    private static string ForgeLabel(string? provider) => provider switch
    {
        "gitea" => "Gitea",
        "gitlab" => "GitLab",
        _ => "another forge",
    };

    // Two letters that stand for Gitea and GitLab and nothing else. This is for the tile
    // only; the copy and the menu always spell the forge out, because a tile is not a word.
    private static string ForgeTag(string? provider) => provider switch
    {
        "gitea" => "GT",
        "gitlab" => "GL",
        _ => "??",
    };

    /// <summary>What the user's connection amounts to, in the words the copy below uses.</summary>
    private string ConnectedForgeLabel
        => Resolution is null
            ? "no forge"
            : Resolution.GiteaConnected && Resolution.GitLabConnected ? "both"
            : Resolution.GiteaConnected ? "Gitea"
            : Resolution.GitLabConnected ? "GitLab"
            : "no forge";

    /// <summary>
    /// OtherForge names the remote's forge against whatever the user is connected to; reasons not
    /// listed read as having no remote.
    /// </summary>
    private string UnresolvedTitle => UnresolvedReason switch
    {
        RepoUnresolvedReason.OtherForge => "This repo is on " + ForgeLabel(Resolution?.RemoteProvider) + " — you're connected to " + ConnectedForgeLabel,
        RepoUnresolvedReason.UnknownProvider => "That saved binding can't be read",
        RepoUnresolvedReason.UnknownHost => "That remote isn't on a connected forge",
        _ => "No git remote here",
    };

    /// <summary>
    /// The namespace is cut to its last segment only when it contains '/' and owner plus name
    /// exceed NamespaceBudget. Example: Owner "group/sub/team" with Name "service" totals 21 and
    /// stays whole, while with Name "payments-reconciliation" it totals 37 and becomes "team".
    /// </summary>
    private string ElidedNamespace
    {
        get
        {
            if (Binding is null || Binding.Owner.Length == 0) return "";
            var ns = Binding.Owner;
            if (ns.Length + Binding.Name.Length <= NamespaceBudget || !ns.Contains('/')) return ns;
            return ns[(ns.LastIndexOf('/') + 1)..];
        }
    }

    /// <summary>
    /// True only when the owner has a '/' and was actually shortened.
    /// </summary>
    private bool NamespaceElided
        => Binding is not null && Binding.Owner.Contains('/')
           && !string.Equals(ElidedNamespace, Binding.Owner, StringComparison.Ordinal);

    /// <summary>The ellipsis before the namespace, shown only when something was actually elided.</summary>
    private string EllipsisPrefix => NamespaceElided ? "…/" : "";

    /// <summary>The namespace followed by its separator, when there is a namespace at all.</summary>
    private string NamespacePrefix
    {
        get
        {
            var ns = ElidedNamespace;
            return ns is { Length: > 0 } ? ns + "/" : "";
        }
    }

    /// <summary>What the picker should open on: the saved provider when it is real, else wherever there is a door.</summary>
    private string PickProvider
    {
        get
        {
            // A saved provider is used only if RepoProviders knows it. Otherwise gitlab is picked
            // only when GitLab alone is connected, and a null Resolution falls to gitea.
            var saved = Binding?.Provider;
            if (!string.IsNullOrEmpty(saved) && RepoProviders.IsKnown(saved)) return saved;
            return Resolution?.GitLabConnected == true && Resolution.GiteaConnected != true ? "gitlab" : "gitea";
        }
    }

    private void OpenIntegrations()
    {
        _bindMenu = false;
        Settings.Open("integrations");
    }

    /// <summary>
    /// Any filter other than "closed" shows open issues.
    /// </summary>
    private IReadOnlyList<RepoIssue> Rows => Filter == "closed" ? _issues.Closed : _issues.Open;
}
