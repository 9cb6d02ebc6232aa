using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Options;
using Talvetro.Cqrs;
using Talvetro.Operations.Agents;
using Talvetro.Operations.Db;
using Talvetro.Operations.Folders;
using Talvetro.Operations.State;
using Talvetro.Operations.Sessions;
using Talvetro.Operations.Gitea;
using Talvetro.Services;
using Talvetro.Operations.Previews;
using Talvetro.Ui.State;
using Talvetro.Ui.Sessions;
namespace Talvetro.Ui.Components.Pages;

public partial class SessionPage : ComponentBase, IDisposable
{
    private async Task ReleasePreviewSlot(string slotId)
    {
        await this.Dispatcher.SendAsync(new ReleasePreviewSlotCommand(slotId));
        // Re-read the slot list after the release so the page shows the server's state rather than
        // patching the local list.
        _previewSlots = await this.Dispatcher.SendAsync(new ListPreviewSlotsQuery());
        // Compared against the slot id captured before the refresh; when the released slot was the
        // active one, selection falls to the first remaining slot bound to this folder, or null
        // when none is.
        if (string.Equals(slotId, _activePreviewSlotId, StringComparison.Ordinal))
        {
            _activePreviewSlotId = _previewSlots
                .FirstOrDefault(s => string.Equals(s.BoundFolder, _routedFolder, StringComparison.Ordinal))?.Id;
        }
    }

    private Task<bool> ProbePreviewSlot(PreviewSlot slot)
    {
        return this.Dispatcher.SendAsync(new ProbePreviewSlotQuery(slot.Id));
    }

    /// <summary>
    /// An empty or null route path decodes to an empty string, which OnParametersSetAsync reports
    /// as "No folder specified in URL."
    /// </summary>
    private string DecodedPath =>
        string.IsNullOrEmpty(Path) ? "" : Uri.UnescapeDataString(Path);

    private string Title
    {
        get
        {
            // Trailing separators are trimmed first so "/src/app/" yields "app"; a root such as
            // "/" trims to an empty name, and the title falls back to the full decoded path.
            var name = System.IO.Path.GetFileName(DecodedPath.TrimEnd('/', '\\'));
            return string.IsNullOrEmpty(name) ? DecodedPath : name;
        }
    }

    private void OpenRelink() => this.Picker.Open(this.DecodedPath, this.Agent);

    protected override void OnInitialized()
    {
        // The polling loop is started here and not awaited; it runs until this token is cancelled,
        // and it ends its loop quietly on the resulting OperationCanceledException.
        _activityCts = new CancellationTokenSource();
        _ = PollActivityAsync(_activityCts.Token);
        this.Files.Changed += OnFilesChanged;
        // Preview changes share the files handler, so opening a preview and opening a file both go
        // through the same main-pane takeover logic.
        this.Preview.Changed += OnFilesChanged;
        this.Db.Changed += OnDbChanged;
        this.Db.ConnectionsChanged += OnDbConnectionsChanged;
        this.RepoUi.Changed += OnRepoChanged;
        this.Dock.Changed += OnDockChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The layout module can only be imported after the first render because JS interop is
            // unavailable during prerendering.
            _layout = await this.JS.InvokeAsync<IJSObjectReference>(
                "import", "./js/layout.js");
            // Restore this folder's persisted dock. The resizer wiring
            // happens in WireDockResizerIfNeeded on the following render.
            if (_routedFolder is not null)
            {
                // The dock checks run in a fixed order and stop at the first true result, so at
                // most one dock is restored even if several flags were persisted as true.
                if (await _layout.InvokeAsync<bool>("getFilesDock", _routedFolder))
                {
                    this.Dock.Hydrate(_routedFolder, RightDock.Files);
                    StateHasChanged(); // dock opened -> wire its structure
                }
                else if (await _layout.InvokeAsync<bool>("getDbDock", _routedFolder))
                {
                    this.Dock.Hydrate(_routedFolder, RightDock.Db);
                    StateHasChanged(); // dock opened -> wire its structure
                }
                else if (await _layout.InvokeAsync<bool>("getDotnetDock", _routedFolder))
                {
                    this.Dock.Hydrate(_routedFolder, RightDock.Dotnet);
                    StateHasChanged(); // dock opened -> wire its structure
                }
                else if (await _layout.InvokeAsync<bool>("getRepoDock", _routedFolder))
                {
                    this.Dock.Hydrate(_routedFolder, RightDock.Repo);
                    StateHasChanged(); // dock opened -> wire its structure
                }
            }
        }

        // Runs after every render, not just the first, because the dock element handle only exists
        // once the render that shows the dock has completed.
        await this.WireDockResizerIfNeeded();
    }

    // Wire the dock resizer once the dock shell is in the DOM. This runs on
    // every render and only acts when the visible dock differs from the one
    // last wired.
    private async Task WireDockResizerIfNeeded()
    {
        // A dock that isn't shown (a missing folder, a clone, or a dock not available here) has no
        // handle, so it is treated as None; this also makes a later showing wire the dock again.
        var dock = !_cloning && _cloneError is null && (FilesDockOpen || DbDockOpen || DotnetDockOpen || RepoDockOpen)
            ? this.Dock.Which(_routedFolder)
            : RightDock.None;
        // Nothing is wired until the layout module has loaded; _wiredDock is left unchanged so the
        // next render retries.
        if (dock == _wiredDock || _layout is null)
        {
            return;
        }
        _wiredDock = dock;
        if (dock == RightDock.Files)
        {
            // All four docks share the same CSS width variable and the 180 to 640 bounds, so
            // switching docks keeps the width the user dragged to.
            await _layout.InvokeVoidAsync("attachResizer",
                _filesDockHandle, "--files-w", "files", "left", 180, 640);
        }
        else if (dock == RightDock.Db)
        {
            await _layout.InvokeVoidAsync("attachResizer",
                _dbDockHandle, "--files-w", "files", "left", 180, 640);
        }
        else if (dock == RightDock.Dotnet)
        {
            await _layout.InvokeVoidAsync("attachResizer",
                _dotnetDockHandle, "--files-w", "files", "left", 180, 640);
        }
        else if (dock == RightDock.Repo)
        {
            await _layout.InvokeVoidAsync("attachResizer",
                _repoDockHandle, "--files-w", "files", "left", 180, 640);
        }
    }

    private void ToggleFilesDock()
    {
        if (_routedFolder is not null)
        {
            this.Dock.Toggle(_routedFolder, RightDock.Files);
        }
    }

    private void ToggleDbDock()
    {
        if (_routedFolder is not null)
        {
            this.Dock.Toggle(_routedFolder, RightDock.Db);
        }
    }

    private void ToggleDotnetDock()
    {
        if (_routedFolder is not null)
        {
            this.Dock.Toggle(_routedFolder, RightDock.Dotnet);
        }
    }

    private void ToggleRepoDock()
    {
        if (_routedFolder is not null)
        {
            this.Dock.Toggle(_routedFolder, RightDock.Repo);
        }
    }

    /// <summary>
    /// async void because it is an event handler; exceptions from the interop calls are swallowed
    /// below so a failed persist cannot crash the circuit.
    /// </summary>
    private async void OnDockChanged()
    {
        // Persist the dock choice for this folder; failures are ignored.
        if (_layout is not null && _routedFolder is not null)
        {
            var which = this.Dock.Which(_routedFolder);
            try
            {
                // All four flags are written on every change so that exactly one (or none) stays
                // true per folder, matching the first-true-wins read order on restore.
                await _layout.InvokeVoidAsync("setFilesDock", _routedFolder,
                    which == RightDock.Files);
                await _layout.InvokeVoidAsync("setDbDock", _routedFolder,
                    which == RightDock.Db);
                await _layout.InvokeVoidAsync("setDotnetDock", _routedFolder,
                    which == RightDock.Dotnet);
                await _layout.InvokeVoidAsync("setRepoDock", _routedFolder,
                    which == RightDock.Repo);
            }
            catch
            {
            }
        }

        // Marshalled through InvokeAsync because the dock service may raise Changed off the
        // renderer's synchronization context.
        await this.InvokeAsync(StateHasChanged);
    }

    private void OnFilesChanged()
    {
        // A file opened in the active folder takes over the main pane: hide
        // the preview and close the DB table and repo views.
        if (this.Files.IsOpen && _routedFolder is not null &&
            string.Equals(this.Files.Folder, ActiveCwd, StringComparison.Ordinal))
        {
            if (this.Preview.IsOpen(_routedFolder))
            {
                this.Preview.Hide(_routedFolder);
            }

            this.Db.CloseTable(_routedFolder);
            this.RepoUi.CloseIssue(_routedFolder);
            this.RepoUi.CloseRun(_routedFolder);
        }

        // The returned task is not awaited, so this handler does not block on the dotnet gate
        // refresh.
        this.RefreshDotnetGateAsync(true);

        this.InvokeAsync(StateHasChanged);
    }

    private void CloseViewer() => this.Files.Close();

    private async Task PollActivityAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Skips the query when no folder is routed or no tabs exist, so an idle page
                // issues no backend calls.
                if (_routedFolder is null || _sessions.Count == 0)
                {
                    continue;
                }

                var running = await this.Dispatcher.SendAsync(
                    new ListFolderSessionsQuery(_routedFolder), ct);
                // The session list is mutated inside InvokeAsync so updates never race with
                // rendering or with handlers on the renderer thread.
                await this.InvokeAsync(() =>
                {
                    // ToDictionary throws on duplicate session ids; the running list is expected
                    // to hold each id once.
                    var byId = running.ToDictionary(r => r.SessionId);
                    foreach (var vm in _sessions)
                    {
                        if (byId.TryGetValue(vm.SessionId, out var r))
                        {
                            vm.Activity = r.Activity;
                            // Never clobber an in-progress edit; otherwise
                            // track the server value.
                            if (!_editingDesc ||
                                !string.Equals(vm.SessionId, _activeId, StringComparison.Ordinal))
                            {
                                vm.Description = r.Description;
                            }
                        }
                    }
                    this.StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) { /* disposed */ }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Parameter sets that keep the same folder return early, so re-renders do not tear down
        // and restart live sessions.
        if (string.Equals(this.DecodedPath, _routedFolder, StringComparison.Ordinal))
        {
            return; // same folder; nothing to restart
        }

        // Old sessions are torn down before _routedFolder changes so tab state from the previous
        // folder never mixes into the new one.
        this.TearDownSessions();
        this.Files.Close();
        this.WorktreeFocus.Clear();

        _routedFolder = this.DecodedPath;
        _repoRoot = null; // set by the Worktrees query below for git folders
        // Cleared before any await so an early return (missing folder, clone, error) never shows
        // the previous folder's dormant worktrees.
        _dormant.Clear(); // cleared here; repopulated at the end only on a successful query
        _error = null;
        _missing = false;
        _cloning = false;
        _cloneError = null;
        _menuOpen = false;
        _activePreviewSlotId = null;
        _configOpen = false;
        _workspaceEnvCount = 0;

        if (string.IsNullOrWhiteSpace(this.DecodedPath))
        {
            _error = "No folder specified in URL.";
            return;
        }

        var exists = await this.Dispatcher.SendAsync(new DirectoryExistsQuery(this.DecodedPath));
        // A missing folder with a clone URL clones instead of showing the missing state.
        if (!exists && !string.IsNullOrEmpty(Clone))
        {
            // A cloned folder then goes on as any other folder does: gates, agents, auto-start.
            if (!await RunCloneAsync()) return;
        }
        else if (!exists)
        {
            _missing = true;
            // Setting Missing here also makes WireDockResizerIfNeeded treat the dock as None.
            this.SessionStatus.Set(AgentStatus.Missing, this.DecodedPath, null);
            return;
        }

        _agents = await this.Dispatcher.SendAsync(new ListAgentsQuery());

        var workspaceEnv = await this.Dispatcher.SendAsync(new GetWorkspaceEnvQuery(this.DecodedPath));
        _workspaceEnvCount = workspaceEnv.Count;

        // App-wide "any saved connections?" flag.
        _hasAnyDbConnections = await this.Dispatcher.SendAsync(new HasAnyDbConnectionsQuery());

        await RefreshDotnetGateAsync(true);

        await RefreshRepoGateAsync();

        // Preview slots are only fetched when the feature is enabled.
        if (this.Options.CurrentValue.PreviewEnabled)
        {
            _previewSlots = await this.Dispatcher.SendAsync(new ListPreviewSlotsQuery());
        }

        // Re-attach the folder's still-running sessions.
        var running = await this.Dispatcher.SendAsync(new ListFolderSessionsQuery(this.DecodedPath));
        foreach (var r in running)
        {
            // A session whose agent is no longer listed still re-attaches, using its agent id as
            // the name and an empty exec.
            var def = _agents.FirstOrDefault(a => a.Id == r.AgentId);
            var vm = new SessionVm
            {
                SessionId = r.SessionId,
                AgentId = r.AgentId,
                AgentName = def?.Name ?? r.AgentId,
                AgentExec = def?.Exec ?? string.Empty,
                DarkOnly = def?.DarkOnly ?? false,
                Status = AgentStatus.Connected,
                WorktreePath = r.RepoRoot is not null &&
                    !string.Equals(r.WorktreePath, this.DecodedPath, StringComparison.Ordinal)
                        ? r.WorktreePath : null,
                RepoRoot = r.RepoRoot,
                Description = r.Description,
                Kind = r.Kind,
                CommandLabel = r.CommandLabel,
                CommandTarget = r.CommandTarget,
                ExitCode = r.ExitCode
            };
            _sessions.Add(vm);
            this.WatchForExit(vm);
        }

        // Stable per-folder tab order (no stored order for this folder:
        // keep the adopted order as-is).
        if (_routedFolder is not null && _sessions.Count > 1
            && _lastOrderByFolder.TryGetValue(_routedFolder, out var storedOrder))
        {
            var currentIds = _sessions.Select(s => s.SessionId).ToList();
            // Reordering needs at least two tabs and a stored order; TabOrderPlanner decides how
            // ids missing from either list are placed, and byId[id] assumes it only returns
            // current ids.
            var reordered = TabOrderPlanner.Apply(currentIds, storedOrder);
            var byId = _sessions.ToDictionary(s => s.SessionId, StringComparer.Ordinal);
            _sessions.Clear();
            foreach (var id in reordered)
            {
                _sessions.Add(byId[id]);
            }
        }

        // Select the previously-active tab for this folder (in-memory memory),
        // falling back to the first tab whose agent matches the route-configured
        // one when the previously-active session is gone or never existed here.
        // Resolution is pure (ActiveTabPlanner) and null-safe: a zero-tab folder
        // must never dereference _sessions[0].
        if (_sessions.Count > 0)
        {
            var stored = _routedFolder is not null
                         && _lastActiveByFolder.TryGetValue(_routedFolder, out var prev)
                ? prev : null;
            _activeId = ActiveTabPlanner.Resolve(
                _sessions.Select(s => (s.SessionId, s.AgentId)).ToList(),
                stored, this.Agent);
            // Falls back to the route agent when Active resolves to null.
            _lastAgentId = this.Active?.AgentId ?? this.Agent;
            this.SetStatusFromActive();
        }

        // Worktrees state always loads, after re-attach populates the
        // folder's active session list.
        await LoadWorktreesAsync();

        // Only agent tabs count here; running command tabs do not prevent the auto-start.
        if (SessionStartPlanner.ShouldAutoStart(_sessions.Count(s => !s.IsCommand), _dormant.Count))
        {
            // The route agent applies only when there is nothing to adopt at
            // all — nothing running, nothing dormant. Otherwise opening a
            // folder is a plain attach and never spawns an unintended agent/tab.
            await StartSessionAsync(this.Agent, false);
        }
    }

    private async Task<bool> RunCloneAsync()
    {
        _cloning = true;
        _cloneError = null;
        this.SessionStatus.Set(AgentStatus.Starting, _routedFolder);
        this.StateHasChanged();

        // Clone and _routedFolder are non-null on this path because RunCloneAsync is only reached
        // after both were checked; a null branch is sent as an empty string.
        var result = await this.Dispatcher.SendAsync(
            new CloneRepoCommand(Clone!, _routedFolder!, Branch ?? ""));
        _cloning = false;
        if (!result.Ok)
        {
            _cloneError = result.Error ?? "git clone failed.";
            this.SessionStatus.Set(AgentStatus.Crashed, _routedFolder);
            this.StateHasChanged();
            return false;
        }

        return true;
    }

    private async Task StartSessionAsync(string agentId, bool isNew,
        bool worktree = false, string? reattachPath = null)
    {
        // Tabs are additive per folder — starting another agent never closes
        // the existing ones.
        this.SessionStatus.Set(AgentStatus.Starting, _routedFolder);

        try
        {
            var result = await this.Dispatcher.SendAsync(
                new StartSessionCommand(_routedFolder!, agentId, isNew, worktree, reattachPath));
            var vm = new SessionVm
            {
                SessionId = result.SessionId,
                AgentId = result.AgentId,
                AgentName = result.AgentName,
                AgentExec = result.AgentExec,
                DarkOnly = result.DarkOnly,
                Status = AgentStatus.Connected,
                WorktreePath = result.WorktreePath,
                RepoRoot = result.RepoRoot,
                Branch = result.Branch,
                Description = result.Description
            };
            // The backend may return an already-open session id; the duplicate check keeps one tab
            // per session and one exit watcher.
            if (_sessions.All(s => s.SessionId != vm.SessionId))
            {
                _sessions.Add(vm);
                this.WatchForExit(vm);
            }

            _activeId = vm.SessionId;
            _lastAgentId = vm.AgentId;
            this.SetStatusFromActive();

            // A worktree-bearing spawn changes the dormant list — refresh so
            // it is current immediately instead of after a navigate.
            if (worktree || reattachPath is not null)
            {
                await LoadWorktreesAsync();
            }
        }
        catch (Exception ex)
        {
            // Any start failure surfaces as the page error and a Crashed status, with no tab
            // added.
            _error = ex.Message;
            this.SessionStatus.Set(AgentStatus.Crashed, _routedFolder);
        }
    }

    private async Task StartWorktreeAsync(string agentId)
    {
        _menuOpen = false;
        // A single busy flag guards all worktree starts so double clicks cannot create two
        // worktrees; finally clears it even when the start fails.
        if (_busyWorktree)
        {
            return;
        }

        _busyWorktree = true;
        try
        {
            await this.StartSessionAsync(agentId, true, worktree: true);
        }
        finally
        {
            _busyWorktree = false;
        }
    }

    private async Task StartInWorktreeAsync(string agentId)
    {
        _menuOpen = false;
        // Starts in the active tab's worktree only when that path is non-empty; otherwise the
        // request is dropped silently.
        if (_busyWorktree || Active?.WorktreePath is not { Length: > 0 } wt)
        {
            return;
        }

        _busyWorktree = true;
        try
        {
            await this.StartSessionAsync(agentId, true, reattachPath: wt);
        }
        finally
        {
            _busyWorktree = false;
        }
    }

    private async Task ReattachWorktreeAsync(DormantVm d)
    {
        if (_busyWorktree)
        {
            return;
        }

        _busyWorktree = true;
        try
        {
            await this.StartSessionAsync(d.AgentId, true, reattachPath: d.Path);
        }
        finally
        {
            _busyWorktree = false;
        }
    }

    private async Task LoadWorktreesAsync()
    {
        if (_routedFolder is null)
        {
            _dormant.Clear();
            return;
        }

        try
        {
            var result = await this.Dispatcher.SendAsync(
                new ListWorktreesQuery(_routedFolder));
            // ??= keeps a repo root already set during this navigation; it is reset to null only
            // on folder change.
            _repoRoot ??= result.RepoRoot;

            // Worktree tabs without a known branch take it from the
            // worktree list.
            var byPath = result.Worktrees.ToDictionary(w => w.Path, StringComparer.Ordinal);
            foreach (var s in _sessions.Where(s => s.WorktreePath is not null))
            {
                if (string.IsNullOrEmpty(s.Branch) && byPath.TryGetValue(s.WorktreePath!, out var w))
                {
                    s.Branch = w.Branch;
                }
            }

            var active = _sessions
                .Where(s => s.WorktreePath is not null)
                .Select(s => s.WorktreePath!)
                .ToHashSet(StringComparer.Ordinal);
            _dormant.Clear();
            // Worktrees already open in a tab are excluded, so a path is either a tab or dormant,
            // never both.
            foreach (var wt in result.Worktrees.Where(w => !active.Contains(w.Path)))
            {
                _dormant.Add(new DormantVm
                {
                    Path = wt.Path,
                    Branch = wt.Branch,
                    AgentId = wt.AgentId,
                    HasChanges = wt.HasChanges
                });
            }
        }
        catch (Exception)
        {
            _dormant.Clear(); // self-heal on the next query
        }
    }

    private void OpenRemoveWorktree(DormantVm d)
    {
        _removeTarget = d;
        _removeDeleteBranch = false;
        _removeResult = null;
    }

    private void CancelRemoveWorktree()
    {
        _removeTarget = null;
        _removeResult = null;
    }

    private async Task ConfirmRemoveWorktreeAsync()
    {
        var d = _removeTarget;
        // Removal needs a known repo root; for non-git folders the confirm does nothing.
        if (d is null || _repoRoot is null)
        {
            return;
        }

        var result = await this.Dispatcher.SendAsync(
            new RemoveWorktreeCommand(_repoRoot, d.Path, d.HasChanges, _removeDeleteBranch));
        if (result.Removed)
        {
            _removeTarget = null;
            _removeResult = null;
            await LoadWorktreesAsync();
            this.StateHasChanged();
        }
        else
        {
            _removeResult = result; // keep the modal open to show git's refusal
        }
    }

    // Context resolution against LIVE state: an outdated stored value falls
    // back to the safest context rather than misroute.
    private LaunchContext EffectiveMenuContext =>
        _menuContext switch
        {
            LaunchContext.NewWorktree when WorktreesOn => LaunchContext.NewWorktree,
            LaunchContext.ThisWorktree when WorktreesOn && Active?.IsWorktree == true
                => LaunchContext.ThisWorktree,
            _ => LaunchContext.RepoRoot
        };

    private Task StartInContextAsync(string agentId) =>
        EffectiveMenuContext switch
        {
            LaunchContext.NewWorktree => this.StartWorktreeAsync(agentId),
            LaunchContext.ThisWorktree => this.StartInWorktreeAsync(agentId),
            _ => this.StartNewAsync(agentId)
        };

    // The agent menu is the only way to start another session. Opening it
    // resets the context to the default that follows the worktrees setting.
    private void ToggleMenu()
    {
        _menuOpen = !_menuOpen;
        if (_menuOpen)
        {
            _menuContext = WorktreesOn ? LaunchContext.NewWorktree : LaunchContext.RepoRoot;
        }
    }

    private async Task StartNewAsync(string agentId)
    {
        _menuOpen = false;
        await this.StartSessionAsync(agentId, true);
    }

    // Tabs are additive: switching is in-memory only; sessions keep running.
    private void SwitchTo(string sessionId)
    {
        _menuOpen = false;
        this.Files.Close();
        if (_routedFolder is not null)
        {
            this.Preview.Hide(_routedFolder);
        }

        if (string.Equals(sessionId, _activeId, StringComparison.Ordinal))
        {
            return;
        }

        _editingDesc = false;
        _activeId = sessionId;
        this.SetStatusFromActive();
    }

    // ---- session description (inline edit) ------------------------------

    private void BeginEditDescription()
    {
        if (this.Active is not null)
        {
            _editingDesc = true; // the next render shows the input
        }
    }

    private void CancelDescription() => _editingDesc = false;

    private async Task CommitDescriptionAsync(string value)
    {
        _editingDesc = false;
        var vm = this.Active;
        if (vm is null)
        {
            return;
        }

        // Whitespace-only input clears the description to null; anything else is stored trimmed.
        var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (string.Equals(trimmed, vm.Description, StringComparison.Ordinal))
        {
            return; // unchanged: no write
        }

        vm.Description = trimmed;
        await this.Dispatcher.SendAsync(
            new SetSessionDescriptionCommand(vm.SessionId, trimmed));
    }

    // Reset clears the description too — the session becomes anonymous again.
    private async Task ClearDescriptionOnResetAsync()
    {
        var vm = this.Active;
        if (vm is null || vm.IsCommand || vm.Description is null)
        {
            return;
        }

        _editingDesc = false;
        vm.Description = null;
        await this.Dispatcher.SendAsync(
            new SetSessionDescriptionCommand(vm.SessionId, null));
    }

    private async Task CloseAsync(SessionVm vm)
    {
        // Command sessions: the tab is removed right away and the session
        // is stopped.
        if (vm.IsCommand)
        {
            // Cancelling the exit watcher first stops it from marking this tab as exited while the
            // stop request is running.
            vm.ExitCts?.Cancel(); // never re-mark a tab we close ourselves
            var wasActive = string.Equals(vm.SessionId, _activeId, StringComparison.Ordinal);
            var idx = _sessions.IndexOf(vm);
            _sessions.Remove(vm);
            if (wasActive)
            {
                // Selects the tab that moved into the closed tab's slot, or the new last tab when
                // the closed one was last; with no tabs left, next is null and nothing is active.
                var next = _sessions.ElementAtOrDefault(Math.Min(idx, _sessions.Count - 1));
                _activeId = next?.SessionId;
                this.SetStatusFromActive();
            }

            await this.Dispatcher.SendAsync(new StopSessionCommand(vm.SessionId));
            return;
        }

        // Agent sessions: stop the backend session.
        await this.Dispatcher.SendAsync(new StopSessionCommand(vm.SessionId));
    }

    private async Task RestartAsync()
    {
        var vm = this.Active;
        if (vm is null)
        {
            return;
        }

        var agentId = vm.AgentId;
        vm.ExitCts?.Cancel(); // never re-mark a tab we close ourselves
        // The old tab is removed before the new session starts, so a failed start leaves the
        // folder without that tab.
        _sessions.Remove(vm);
        await this.Dispatcher.SendAsync(new StopSessionCommand(vm.SessionId));
        await this.StartSessionAsync(agentId, true);
    }
}
