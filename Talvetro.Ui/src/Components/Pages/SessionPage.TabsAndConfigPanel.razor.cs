/*
 * Runs the session page's tab strip and builds its workspace config panel. Open tabs live in
 * `_sessions` as mutable view models. `WatchForExit` waits on each session's terminal exit on a
 * pool thread and hands the result back through `InvokeAsync`. There, command tabs record their
 * exit code, clean or stopped exits go to `OnSessionEnded`, and any other exit marks a crash.
 * `OnSessionEnded` removes the tab, moves the active tab to a neighbour, and leaves for the
 * projects grid when nothing remains. `TearDownSessions` saves the folder's active tab and tab
 * order and cancels exit watchers; `Dispose` unsubscribes state events before calling it.
 * `BuildConfigPanel` renders the scope line, the repository binding and the environment variable
 * editor from `_repoResolution` and the `_envRows` draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Operations.Repo;
using Talvetro.Cqrs;
using Talvetro.Services;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Pages;

/// <summary>
/// A session for a routed workspace folder — repo root, a USER's own git worktree, or
/// Talvetro's own worktree of that repo.
///
/// The active tab is a live agent terminal or a CLI command.
/// </summary>
public partial class SessionPage : ComponentBase, IDisposable
{

    // ---- injected services --------------------------------------------------
    [Inject] private IShellIntegration Shell { get; set; } = null!;
    [Inject] private IWorkspaceWatcher Watcher { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// An options monitor rather than a snapshot, so reading its current value reflects
    /// configuration reloaded while the page stays open.
    /// </summary>
    [Inject] private Microsoft.Extensions.Options.IOptionsMonitor<Talvetro.Configuration.TalvetroOptions> Options { get; set; } = null!;
    [Inject] private RightDockState Dock { get; set; } = null!;
    [Inject] private RepoState RepoUi { get; set; } = null!;
    [Inject] private DbState Db { get; set; } = null!;
    [Inject] private WorktreeFocusState WorktreeFocus { get; set; } = null!;
    [Inject] private SettingsState Settings { get; set; } = null!;
    [Inject] private PreviewState Preview { get; set; } = null!;
    [Inject] private FilesState Files { get; set; } = null!;
    [Inject] private PickerState Picker { get; set; } = null!;
    [Inject] private SessionStatusState SessionStatus { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISessionManager Sessions { get; set; } = null!;
    [Inject] private IDispatcher Dispatcher { get; set; } = null!;

    /// <summary>
    /// Tab strip in display order. Drag and drop reorders this list, and `LabelFor` numbers copies
    /// of an agent by their position in it, so moving tabs can change their labels.
    /// </summary>
    private readonly List<SessionVm> _sessions = [];
    // folder -> active session id, so returning to a folder restores its active tab.
    private readonly Dictionary<string, string> _lastActiveByFolder = new(StringComparer.Ordinal);
    // folder -> last tab order, so returning to a folder restores its arrangement (and thus the
    // right session per tab position).
    private readonly Dictionary<string, IReadOnlyList<string>> _lastOrderByFolder = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as an empty array rather than null, so code that enumerates agents before they load
    /// needs no null check.
    /// </summary>
    private IReadOnlyList<AgentDefinition> _agents = Array.Empty<AgentDefinition>();
    // Worktrees whose sessions were closed but whose folders were kept — shown as recoverable
    // entries in the + menu.
    private readonly List<DormantVm> _dormant = [];
    /// <summary>
    /// The + menu opens aimed at the repo root until something sets another launch context.
    /// </summary>
    private LaunchContext _menuContext = LaunchContext.RepoRoot;
    private IReadOnlyList<PreviewSlot> _previewSlots = Array.Empty<PreviewSlot>();

    // config editing state (fresh draft each open)
    private readonly List<EnvRow> _envRows = [];

    /// <summary>
    /// Starts empty so the panel can be read before any file references are collected.
    /// </summary>
    private IReadOnlyCollection<string> _fileRefPaths = Array.Empty<string>();
    /// <summary>
    /// Keys are compared ordinally, matching the other path-keyed dictionaries on this page.
    /// </summary>
    private IReadOnlyDictionary<string, string> _fileRefUniqueNames = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Start watching the session's terminal exit in the background, without blocking the page.
    /// </summary>
    private void WatchForExit(SessionVm vm)
    {
        // If the session is no longer known, no watcher starts and the tab's existing token is
        // left as it was.
        var session = Sessions.Get(vm.SessionId);
        if (session is null) return;

        // Cancelling any earlier token first keeps at most one live wait per tab; the old wait
        // then throws `OperationCanceledException` and returns quietly.
        vm.ExitCts?.Cancel();
        vm.ExitCts = new CancellationTokenSource();
        var ct = vm.ExitCts.Token;

        // Fire-and-forget: the page never awaits this task, so the exit wait blocks no render or
        // event handler.
        _ = Task.Run(async () =>
        {
            int code;
            // `WaitAsync(ct)` stops only this wait when cancelled; the session's own exit task is
            // unaffected and can be watched again later.
            try { code = await session.ExitedAsync.WaitAsync(ct); }
            catch (OperationCanceledException) { return; }
            // Covers a cancel that lands after the exit completed but before this continuation
            // ran, so a torn-down tab is not updated.
            if (ct.IsCancellationRequested) return;

            // The wait resumes on a pool thread, but tab state and `StateHasChanged` must run on
            // the renderer's context, so all updates go through `InvokeAsync`.
            await InvokeAsync(() =>
            {
                // A CLI command ends by closing its own terminal — that's its normal exit.
                // Record the exit code and keep the tab rather than treating it as a session
                // that ended: the user reads the output first.
                if (vm.IsCommand)
                {
                    // Keeping the exit code lets a command tab show it finished, and how, without
                    // removing the output.
                    vm.ExitCode = code;
                    StateHasChanged();
                    return;
                }

                // A clean exit (code 0) or an explicit stop ends the session.
                if (code == 0 || session.Stopped) OnSessionEnded(vm);
                else
                {
                    // Non-zero exit without an explicit stop = crash.
                    vm.Status = AgentStatus.Crashed;
                    // A crash in a background tab changes only that tab's dot; the shared status
                    // bar follows only the active tab.
                    if (string.Equals(vm.SessionId, _activeId, StringComparison.Ordinal)) SetStatusFromActive();
                    StateHasChanged();
                }
            });
        });
    }

    /// <summary>
    /// The session ended. Clean it up locally and, if that ends the workspace,
    /// return to the projects grid — no further server round-trip.
    /// </summary>
    private void OnSessionEnded(SessionVm vm)
    {
        // Both values are read before removal: after `Remove`, `IndexOf` would return -1 and the
        // active check would no longer describe the ended tab.
        bool wasActive = string.Equals(vm.SessionId, _activeId, StringComparison.Ordinal);
        // After removal, the same index points at the tab that followed. With tabs A, B, C and B
        // active at index 1, removing B leaves A, C and index 1 picks C. If C at index 2 ends
        // instead, `Math.Min(2, 1)` picks B.
        int idx = _sessions.IndexOf(vm);

        // Usually reached from this tab's own watcher callback, where cancelling is harmless; it
        // also stops the watcher when the end comes from another path.
        vm.ExitCts?.Cancel();
        _sessions.Remove(vm);

        // A managed worktree stays its own folder even after its last session, so the
        // workspace is not necessarily empty.
        bool wasWorktree = vm.IsWorktree;
        // Leaves only when no tabs and no dormant worktrees remain and the ended tab was not a
        // worktree session, since a worktree keeps its folder alive.
        if (_sessions.Count == 0 && _dormant.Count == 0 && !wasWorktree)
        {
            // This was the workspace's last session — clear the status and return to the projects grid.
            SessionStatus.Set(AgentStatus.Off, null, null, null);
            // Navigating away with `return` skips the active-tab and render steps below, which
            // would only touch a page that is being left.
            Nav.NavigateTo("/");
            return;
        }

        if (wasActive)
        {
            // Null when only dormant entries or the worktree folder remain, which
            // `SetStatusFromActive` turns into the Off status.
            _activeId = _sessions.Count > 0
                ? _sessions[Math.Min(idx, _sessions.Count - 1)].SessionId
                : null;
            // Runs only when the ended tab was active; ending a background tab leaves the status
            // bar as it is.
            SetStatusFromActive();
        }

        // A worktree session ended: reload the worktree list so it reflects the change.
        if (wasWorktree) _ = ReloadWorktreesAndRenderAsync();
        // Renders now with the tab gone; a worktree reload, if started above, repaints again once
        // its list arrives.
        StateHasChanged();
    }

    /// <summary>Refresh the dormant list, then repaint — off the render path entirely.</summary>
    private async Task ReloadWorktreesAndRenderAsync()
    {
        // Awaited to completion before repainting, so the render shows the refreshed dormant list.
        await LoadWorktreesAsync();
        // The continuation after the load may not be on the renderer's context, so the repaint is
        // routed through `InvokeAsync`.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Copies the active tab's status, folder and agent into the shared status state, or Off with
    /// nulls when no tab is active; `UpdateFocus` runs in both branches.
    /// </summary>
    private void SetStatusFromActive()
    {
        var a = Active;
        if (a is null) { SessionStatus.Set(AgentStatus.Off, null, null, null); UpdateFocus(); return; }
        SessionStatus.Set(a.Status, _routedFolder, a.AgentName, a.AgentExec);
        UpdateFocus();
    }

    /// <summary>
    /// Peers are tabs of the same agent on the same side of the worktree split, in tab order, and
    /// the number is the tab's 1-based position among them. Three root tabs of one agent read
    /// "Name", "Name 2", "Name 3". A worktree copy of that agent counts separately, so it reads
    /// plain "Name".
    /// </summary>
    private string LabelFor(SessionVm vm)
    {
        // "Name", then "Name 2", "Name 3"… once a second copy of that agent is open.
        var samePeers = _sessions
            .Where(s => string.Equals(s.AgentId, vm.AgentId, StringComparison.Ordinal) && s.IsWorktree == vm.IsWorktree)
            .ToList();
        // A lone copy never gets a number.
        if (samePeers.Count <= 1) return vm.AgentName;

        // `IndexOf` returns -1 for a tab not in the list, giving n = 0, which falls back to the
        // plain name.
        var n = samePeers.IndexOf(vm) + 1;
        return n > 1 ? $"{vm.AgentName} {n}" : vm.AgentName;
    }

    /// <summary>Strip the conventional <c>talvetro/</c> prefix that every new worktree branch
    /// gets, so tabs/terminals show <c>crab3</c> instead of plain <c>talvetro/crab3</c> — the
    /// prefix is convention noise in the UI.</summary>
    private static string BranchLabel(string branch) =>
        string.IsNullOrEmpty(branch) ? "" :
        branch.StartsWith("talvetro/", StringComparison.Ordinal) ? branch["talvetro/".Length..] : branch;

    /// <summary>The tab's status dot — Starting (warn pulse), Crashed (err), Working (active pulse),
    /// else Done (ok).</summary>
    private static string TabDotClass(SessionVm vm) => vm.Status switch
    {
        AgentStatus.Starting => "busy pulse",
        AgentStatus.Crashed => "err",
        _ => vm.Activity == SessionActivity.Working ? "active pulse" : "ok"
    };

    /// <summary>
    /// Only the dragged tab's id is stored; the tab itself is looked up again at drop time.
    /// </summary>
    private void OnTabDragStart(SessionVm vm) => _dragId = vm.SessionId;
    /// <summary>
    /// The hover target is tracked only while a tab drag is in progress, so other drags passing
    /// over the strip set nothing.
    /// </summary>
    private void OnTabDragEnter(SessionVm vm) { if (_dragId is not null) _dragOverId = vm.SessionId; }
    /// <summary>
    /// Moves the dragged tab to just before the drop target. With A, B, C, dropping A on C removes
    /// A to give B, C, then inserts at C's index 1, giving B, A, C. Dropping C on A gives C, A, B.
    /// </summary>
    private void OnTabDrop(SessionVm target)
    {
        // Drag state is cleared before any early return, so every drop ends the drag.
        var from = _dragId; _dragId = null; _dragOverId = null;
        // Dropping a tab onto itself, or a drop with no drag started from a tab, changes nothing.
        if (from is null || string.Equals(from, target.SessionId, StringComparison.Ordinal)) return;
        var f = _sessions.FirstOrDefault(s => string.Equals(s.SessionId, from, StringComparison.Ordinal));
        // The dragged tab may have ended while the drag was in progress.
        if (f is null) return;
        _sessions.Remove(f);
        // The target's index is taken after removal, so it reflects the shortened list.
        _sessions.Insert(_sessions.IndexOf(target), f);
    }
    /// <summary>
    /// Also clears state when a drag is cancelled without a drop.
    /// </summary>
    private void OnTabDragEnd() { _dragId = null; _dragOverId = null; }

    /// <summary>
    /// Park this folder's sessions for a later re-entry. Does not end them: it remembers the
    /// folder's active tab and tab order, stops watching the sessions' exits and clears the tabs.
    /// </summary>
    private void TearDownSessions()
    {
        // Nothing is remembered when no folder is routed; the tabs are still cleared below.
        if (_routedFolder is not null)
        {
            // Only a non-null active id is saved, so a folder keeps its previous remembered tab if
            // none was active.
            if (_activeId is not null) _lastActiveByFolder[_routedFolder] = _activeId;
            // An empty strip does not overwrite a saved order, so a folder's earlier arrangement
            // survives a visit with no tabs.
            if (_sessions.Count > 0)
                _lastOrderByFolder[_routedFolder] = _sessions.Select(s => s.SessionId).ToList();
        }
        foreach (var s in _sessions)
        {
            // Cancel before dispose, so pending waits end as cancelled; only the watchers stop,
            // not the sessions.
            s.ExitCts?.Cancel();
            s.ExitCts?.Dispose();
        }
        // Clearing the list and the active id leaves the page with no tabs until sessions are
        // loaded again.
        _sessions.Clear();
        _activeId = null;
    }

    /// <summary>
    /// Unsubscribes every handler so the state objects stop calling into a disposed page;
    /// `Preview.Changed` shares `OnFilesChanged` with `Files.Changed`.
    /// </summary>
    public void Dispose()
    {
        Files.Changed -= OnFilesChanged;
        Preview.Changed -= OnFilesChanged;
        Db.Changed -= OnDbChanged;
        Db.ConnectionsChanged -= OnDbConnectionsChanged;
        RepoUi.Changed -= OnRepoChanged;
        Dock.Changed -= OnDockChanged;
        // Drops this page's worktree focus so it does not outlive the page.
        WorktreeFocus.Clear();
        _fileRefWatch?.Dispose();

        // Stops the activity polling token before disposing it, the same order used for exit
        // watchers.
        _activityCts?.Cancel();
        _activityCts?.Dispose();

        // Runs last, after every event source is detached, so no handler can re-render tabs while
        // they are torn down.
        TearDownSessions();
    }

    /// <summary>
    /// The workspace config panel: the folder it is scoped to, the repository binding (while a
    /// provider is connected) and the workspace's environment variables.
    /// </summary>
    private void BuildConfigPanel(RenderTreeBuilder builder)
    {
        // Each frame call carries a constant sequence number, which Blazor's diff uses to match
        // frames between renders. Numbers must stay unique and unchanged per call site. Rows
        // inside the loop reuse the same numbers, which works because each row is keyed.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wc-scope");
        builder.AddAttribute(2, "b-p6jin2d9xc");
        builder.OpenComponent<Glyph>(3);
        builder.AddComponentParameter(4, "Name", "folder");
        builder.AddComponentParameter(5, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "b-p6jin2d9xc");
        builder.AddContent(9, "Scoped to ");
        builder.OpenElement(10, "strong");
        builder.AddAttribute(11, "b-p6jin2d9xc");
        builder.AddContent(12, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "wc-scope-path");
        // The full path is repeated as hover text on its span.
        builder.AddAttribute(16, "title", DecodedPath);
        builder.AddAttribute(17, "b-p6jin2d9xc");
        builder.AddContent(18, DecodedPath);
        builder.CloseElement();
        builder.CloseElement();

        // The repository section appears only while a provider is connected; the scope line and
        // environment section always render.
        if (_repoConnected)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "wc-section");
            builder.AddAttribute(21, "b-p6jin2d9xc");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "wc-sec-head");
            builder.AddAttribute(24, "b-p6jin2d9xc");
            builder.AddMarkupContent(25, "<span class=\"wc-sec-title\" b-p6jin2d9xc>Repository</span>");
            // The badge shows only when a binding exists: "chosen" for an override, "derived" for
            // any other source.
            if (_repoResolution?.Binding is not null)
            {
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "wc-sec-n");
                builder.AddAttribute(28, "b-p6jin2d9xc");
                builder.AddContent(29, _repoResolution.Source == RepoBindingSource.Override ? "chosen" : "derived");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(30, " ");
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "wc-sec-help");
            builder.AddAttribute(33, "b-p6jin2d9xc");
            builder.AddMarkupContent(34, " Which repository on ");
            builder.OpenElement(35, "code");
            builder.AddAttribute(36, "b-p6jin2d9xc");
            // With no resolution yet, generic text stands in for the host.
            builder.AddContent(37, _repoResolution?.Host ?? "the forge");
            builder.CloseElement();
            builder.AddMarkupContent(38, " this workspace's ");
            builder.OpenElement(39, "strong");
            builder.AddAttribute(40, "b-p6jin2d9xc");
            builder.AddContent(41, RepoToolTitle);
            builder.CloseElement();
            builder.AddContent(42, " panel browses. Derived from ");
            builder.AddMarkupContent(43, "<code b-p6jin2d9xc>origin</code> unless you choose one. ");
            builder.CloseElement();
            builder.AddMarkupContent(44, " ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "wc-repo");
            builder.AddAttribute(47, "b-p6jin2d9xc");
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "wc-repo-ico");
            builder.AddAttribute(50, "b-p6jin2d9xc");
            builder.OpenComponent<Glyph>(51);
            // The icon and the button label below both switch on whether a binding exists.
            builder.AddComponentParameter(52, "Name", _repoResolution?.Binding is null ? "repo-off" : "repo");
            builder.AddComponentParameter(53, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(54, " ");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "wc-repo-name");
            builder.AddAttribute(57, "b-p6jin2d9xc");
            var binding = _repoResolution?.Binding;
            if (binding is not null)
            {
                builder.AddContent(58, binding.Owner);
                builder.AddContent(59, "/");
                builder.AddContent(60, binding.Name);
            }
            else
            {
                builder.AddMarkupContent(61, "<span class=\"wc-repo-none\" b-p6jin2d9xc>Not bound</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(62, " ");
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "ev-add inline");
            builder.AddAttribute(65, "type", "button");
            // Creating the callback with `this` as receiver makes the page re-render after the
            // handler runs.
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenConfigRepoPick));
            builder.AddAttribute(67, "b-p6jin2d9xc");
            builder.OpenComponent<Glyph>(68);
            builder.AddComponentParameter(69, "Name", "search");
            builder.AddComponentParameter(70, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(71, " ");
            builder.AddContent(72, _repoResolution?.Binding is null ? "Bind…" : "Change…");
            builder.CloseElement();
            // Clear is offered only for an override, since a derived binding has no choice to
            // remove.
            if (_repoResolution?.Source == RepoBindingSource.Override)
            {
                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "class", "ev-add inline");
                builder.AddAttribute(75, "type", "button");
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearConfigRepoAsync));
                builder.AddAttribute(77, "b-p6jin2d9xc");
                builder.OpenComponent<Glyph>(78);
                builder.AddComponentParameter(79, "Name", "close");
                builder.AddComponentParameter(80, "Size", 13);
                builder.CloseComponent();
                builder.AddMarkupContent(81, " Clear ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "wc-section");
        builder.AddAttribute(84, "b-p6jin2d9xc");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "wc-sec-head");
        builder.AddAttribute(87, "b-p6jin2d9xc");
        builder.AddMarkupContent(88, "<span class=\"wc-sec-title\" b-p6jin2d9xc>Environment variables</span>");
        // The count badge is hidden at zero.
        if (EnvRowCount > 0)
        {
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "wc-sec-n");
            builder.AddAttribute(91, "b-p6jin2d9xc");
            builder.AddContent(92, EnvRowCount);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(93, " ");
        builder.AddMarkupContent(94, "<p class=\"wc-sec-help\" b-p6jin2d9xc>Applied to new sessions here. Overrides inherited &amp; global env, never Talvetro's reserved <code b-p6jin2d9xc>TALVETRO_*</code> vars.</p>");
        // Errors are computed only once showing is switched on, so a fresh draft renders without
        // error marks; the map is keyed by row object.
        var errors = _configShowErrors ? EnvErrors() : null;
        // An empty draft shows a placeholder with its own add button; otherwise the editor renders
        // with the add button beneath it.
        if (_envRows.Count == 0)
        {
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "ev-empty");
            builder.AddAttribute(97, "b-p6jin2d9xc");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "ee-mark");
            builder.AddAttribute(100, "b-p6jin2d9xc");
            builder.OpenComponent<Glyph>(101);
            builder.AddComponentParameter(102, "Name", "layers");
            builder.AddComponentParameter(103, "Size", 17);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(104, " ");
            builder.AddMarkupContent(105, "<span class=\"ee-title\" b-p6jin2d9xc>No variables yet</span> ");
            builder.AddMarkupContent(106, "<span class=\"ee-sub\" b-p6jin2d9xc>Define a key and value to hand to this workspace's agent sessions — a project <code b-p6jin2d9xc>API_BASE_URL</code>, <code b-p6jin2d9xc>NODE_ENV</code>, or a per-repo token.</span> ");
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "class", "ev-add");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEnvRow));
            builder.AddAttribute(111, "b-p6jin2d9xc");
            builder.OpenComponent<Glyph>(112);
            builder.AddComponentParameter(113, "Name", "plus");
            builder.AddComponentParameter(114, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(115, " Add variable");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "ev-editor");
            builder.AddAttribute(118, "b-p6jin2d9xc");
            builder.AddMarkupContent(119, "<div class=\"ev-colhead\" b-p6jin2d9xc><span b-p6jin2d9xc>Key</span><span b-p6jin2d9xc>Value</span><span b-p6jin2d9xc></span></div>");
            foreach (var row in _envRows)
            {
                // A row with no entry in the map, or any row while errors are hidden, renders as
                // valid.
                string? error = errors is not null && errors.TryGetValue(row, out var message) ? message : null;
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "ev-row " + (error is not null ? "has-error" : ""));
                builder.AddAttribute(122, "b-p6jin2d9xc");
                // Keying by the row object keeps each row's input elements with that row when a
                // row above it is removed, so typed text and focus do not shift rows.
                builder.SetKey(row);
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "ev-cell");
                builder.AddAttribute(125, "b-p6jin2d9xc");
                builder.OpenElement(126, "div");
                // Only the key input is marked invalid; the value input has no error state.
                builder.AddAttribute(127, "class", "ev-inp key " + (error is not null ? "invalid" : ""));
                builder.AddAttribute(128, "b-p6jin2d9xc");
                builder.OpenElement(129, "input");
                builder.AddAttribute(130, "type", "text");
                builder.AddAttribute(131, "spellcheck", "false");
                builder.AddAttribute(132, "autocapitalize", "off");
                builder.AddAttribute(133, "autocomplete", "off");
                builder.AddAttribute(134, "placeholder", "KEY");
                builder.AddAttribute(135, "value", row.Key);
                // Each keystroke writes straight into the draft row without a re-render round
                // trip; a null value becomes an empty string.
                builder.AddAttribute(136, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { row.Key = (string?)e.Value ?? string.Empty; }));
                builder.AddAttribute(137, "b-p6jin2d9xc");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(138, " ");
                builder.OpenElement(139, "div");
                builder.AddAttribute(140, "class", "ev-cell");
                builder.AddAttribute(141, "b-p6jin2d9xc");
                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "ev-inp val");
                builder.AddAttribute(144, "b-p6jin2d9xc");
                builder.OpenElement(145, "input");
                builder.AddAttribute(146, "type", "text");
                builder.AddAttribute(147, "spellcheck", "false");
                builder.AddAttribute(148, "autocomplete", "off");
                builder.AddAttribute(149, "placeholder", "value");
                builder.AddAttribute(150, "value", row.Value);
                // Same write-through as the key input; the value input leaves autocapitalize
                // unset.
                builder.AddAttribute(151, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { row.Value = (string?)e.Value ?? string.Empty; }));
                builder.AddAttribute(152, "b-p6jin2d9xc");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(153, " ");
                builder.OpenElement(154, "button");
                builder.AddAttribute(155, "class", "ev-remove");
                builder.AddAttribute(156, "type", "button");
                builder.AddAttribute(157, "title", "Remove variable");
                // `foreach` gives each iteration its own `row` variable, so each remove button
                // deletes its own row.
                builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveEnvRow(row)));
                builder.AddAttribute(159, "b-p6jin2d9xc");
                builder.OpenComponent<Glyph>(160);
                builder.AddComponentParameter(161, "Name", "trash");
                builder.AddComponentParameter(162, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
                if (error is not null)
                {
                    builder.OpenElement(163, "div");
                    builder.AddAttribute(164, "class", "ev-msg");
                    builder.AddAttribute(165, "b-p6jin2d9xc");
                    builder.OpenComponent<Glyph>(166);
                    builder.AddComponentParameter(167, "Name", "warn");
                    builder.AddComponentParameter(168, "Size", 13);
                    builder.CloseComponent();
                    builder.AddContent(169, " ");
                    builder.OpenElement(170, "span");
                    builder.AddAttribute(171, "b-p6jin2d9xc");
                    builder.AddContent(172, error);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(173, " ");
            builder.OpenElement(174, "button");
            builder.AddAttribute(175, "class", "ev-add");
            builder.AddAttribute(176, "type", "button");
            // Same handler as the empty-state button, so adding behaves the same in both states.
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEnvRow));
            builder.AddAttribute(178, "b-p6jin2d9xc");
            builder.OpenComponent<Glyph>(179);
            builder.AddComponentParameter(180, "Name", "plus");
            builder.AddComponentParameter(181, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(182, " Add variable");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Where the + menu launches a new session: a new worktree, this worktree, or the repo root.</summary>
    private enum LaunchContext { NewWorktree, ThisWorktree, RepoRoot }

    /// <summary>
    /// Per-tab view model, changed in place by watchers, drag handlers and status updates;
    /// reference identity matters for `IndexOf`, `Remove` and drag lookups.
    /// </summary>
    private sealed class SessionVm
    {
        public string SessionId = "";
        public string AgentId = "";
        public string AgentName = "";
        public string AgentExec = "";
        /// <summary>
        /// Defaults to Working, so a new tab that is not Starting or Crashed shows the active pulse
        /// until told otherwise.
        /// </summary>
        public SessionActivity Activity = SessionActivity.Working;

        /// <summary>
        /// Starts at the enum's default value until the code that creates the tab sets it.
        /// </summary>
        public AgentStatus Status;
        public string? Description;
        public bool DarkOnly;
        /// <summary>
        /// Set by `WatchForExit`, and cancelled when the session ends or the page tears its tabs
        /// down.
        /// </summary>
        public CancellationTokenSource? ExitCts;
        /// <summary>Worktree path, if this session runs in one (null = repo root).</summary>
        public string? WorktreePath;
        public string? RepoRoot;
        public string? Branch;
        /// <summary>The session kind — only <see cref="SessionKind.Command"/> makes the tab a
        /// command tab; every other kind renders as an agent tab.</summary>
        public SessionKind Kind;
        /// <summary>Plain-language label shown on command tabs ("Running npm test").</summary>
        public string? CommandLabel;
        /// <summary>The command's workspace-relative target — the file it edits. Absent for
        /// plain launcher commands, which run from the project root instead.</summary>
        public string? CommandTarget;
        /// <summary>The command's exit code, once it has exited; null while running.</summary>
        public int? ExitCode;
        /// <summary>
        /// Worktree status follows only from `WorktreePath`; `RepoRoot` and `Branch` play no part
        /// in it.
        /// </summary>
        public bool IsWorktree => WorktreePath is not null;
        public bool IsCommand => Kind == SessionKind.Command;
    }

    /// <summary>An agent session that was closed but whose worktree folder was kept —
    /// shown as a recoverable entry in the + menu.</summary>
    private sealed class DormantVm
    {
        /// <summary>
        /// Nullable, so a dormant entry can carry no agent.
        /// </summary>
        public string? AgentId;
        public string Path = "";
        public string Branch = "";
        public bool HasChanges;
    }

    /// <summary>One editable environment variable row in the config panel.</summary>
    private sealed class EnvRow
    {
        /// <summary>
        /// Rows have no value equality, so two rows with the same key stay distinct entries in the
        /// error map and render keys.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
