using Microsoft.AspNetCore.Components;
using TerminalView = Talvetro.Ui.Components.TerminalView;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Services;
using Talvetro.Ui.Files;
using Talvetro.Ui.Preview;
using Talvetro.Ui.Sessions;
using Talvetro.Ui.State;
using Talvetro.Operations.Dotnet;
using Talvetro.Operations.Db;
using Talvetro.Operations.Files;
using Talvetro.Operations.Previews;
using Talvetro.Operations.Repo;
using Talvetro.Operations.Shell;
using Talvetro.Operations.State;

namespace Talvetro.Ui.Components.Pages;

public partial class SessionPage : ComponentBase, IDisposable
{
    [Parameter] public string? Path { get; set; }

    [SupplyParameterFromQuery(Name = "agent")] public string? Agent { get; set; }

    [SupplyParameterFromQuery(Name = "clone")] public string? Clone { get; set; }

    [SupplyParameterFromQuery(Name = "branch")] public string? Branch { get; set; }

    /// <summary>Worktrees are enabled and this workspace is a repository.</summary>
    private bool WorktreesOn => Options.CurrentValue.WorktreesEnabled && _repoRoot is not null;

    /// <summary>The repository name of <see cref="Clone"/>: its last path segment, without ".git".</summary>
    private string CloneRepoName
    {
        get
        {
            var trimmed = (Clone ?? "").TrimEnd('/');
            var name = trimmed.Contains('/') ? trimmed[(trimmed.LastIndexOf('/') + 1)..] : trimmed;
            // The ".git" match ignores case and strips exactly four characters, so "App.GIT"
            // becomes "App".
            return name.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        }
    }

    private void AddEnvRow()
        => _envRows.Add(new EnvRow());

    private void RemoveEnvRow(EnvRow row)
        => _envRows.Remove(row);

    /// <summary>Rows with any content — the cog-badge count while the panel is open.</summary>
    private int EnvRowCount
        => _envRows.Count(r => r.Key.Trim().Length > 0 || r.Value.Trim().Length > 0);

    /// <summary>
    /// Per-row error for the current rows: a value with no key, or a key repeated from an earlier
    /// row (the last one wins at save).
    /// </summary>
    private Dictionary<EnvRow, string> EnvErrors()
    {
        var errors = new Dictionary<EnvRow, string>();
        // The comparison is ordinal and case-sensitive, matching the save dictionary, so "Path"
        // and "PATH" are two keys, not duplicates.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in _envRows)
        {
            var name = row.Key.Trim();
            if (name.Length == 0)
            {
                if (row.Value.Trim().Length > 0)
                    errors[row] = "Enter a key for this value.";
                continue;
            }
            // Only the second and later occurrences are flagged. The first row with a given key
            // stays clean because the save keeps the last value.
            if (!seen.Add(name))
                errors[row] = "Duplicate key — the last one wins.";
        }
        return errors;
    }

    private async Task OpenConfigAsync()
    {
        // There is no workspace folder to read from, so the panel stays closed.
        if (string.IsNullOrEmpty(_routedFolder)) return;
        var env = await Dispatcher.SendAsync(new GetWorkspaceEnvQuery(_routedFolder), default);
        _envRows.Clear();
        foreach (var (key, value) in env)
            _envRows.Add(new EnvRow { Key = key, Value = value });
        // Env is the loaded map, so this count has no blank or duplicate rows.
        _workspaceEnvCount = env.Count;
        _configShowErrors = false;
        _configOpen = true;
    }

    private void CloseConfig()
    {
        _configOpen = false;
        _configSaving = false;
    }

    private async Task SaveConfigAsync()
    {
        if (string.IsNullOrEmpty(_routedFolder) || _configSaving) return;

        // A value with no key would be dropped on save: flag it and keep the panel open.
        // Duplicate keys only warn — the last one wins.
        var errors = EnvErrors().Values;
        // Only the "Enter a key" message blocks the save; a duplicate-key message alone lets it go
        // through. The match is on the message text from EnvErrors, so rewording that message
        // there silently disables this gate.
        if (errors.Any(m => m.StartsWith("Enter a key", StringComparison.Ordinal)))
        {
            _configShowErrors = true;
            return;
        }

        // Keys are trimmed and compared ordinally, and later rows overwrite earlier ones. So rows
        // "PORT"=1 and " PORT "=2 save as PORT=2. Values are kept untrimmed, and a row with a
        // blank key is skipped.
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in _envRows)
        {
            var name = row.Key.Trim();
            if (name.Length != 0)
                env[name] = row.Value;
        }
        // This is set before the await so a second save during the round-trip returns early at the
        // guard above. If the command throws, the flag stays set and further saves are ignored
        // until CloseConfig resets it.
        _configSaving = true;
        await Dispatcher.SendAsync(new SetWorkspaceEnvCommand(_routedFolder, env), default);
        // The badge count is taken from the saved dictionary, not the rows. Duplicates and blank
        // rows collapse, so three rows with two sharing a key count as 2.
        _workspaceEnvCount = env.Count;
        _configSaving = false;
        _configOpen = false;
    }

    /// <summary>Null when the page was loaded without a known session.</summary>
    private SessionVm? Active => _sessions.FirstOrDefault(s => s.SessionId == _activeId);

    /// <summary>Where the active session runs — its worktree if it is one, else the routed folder.</summary>
    private string? ActiveCwd => Active?.WorktreePath ?? _routedFolder;

    /// <summary>Point the Files/Git toggle at whichever session is on screen.</summary>
    private void UpdateFocus()
    {
        WorktreeFocus.Set(ActiveCwd, Active?.RepoRoot ?? _repoRoot);
        // Keep the file refresh in step with the Changes badge when the agent switches.
        _ = RefreshFileRefsAsync();
    }

    /// <summary>
    /// Recomputes the file-reference set and the changed-file count for the active cwd: the cached
    /// snapshot first, then a fresh one. Watches the folder when it changes.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshFileRefsAsync()
    {
        var folder = ActiveCwd;
        if (string.IsNullOrEmpty(folder))
        {
            // No active cwd (every session closed, or repo unknown): tear the snapshot down so
            // a stale tree can't keep feeding the conversation view.
            _fileRefWatch?.Dispose();
            _fileRefWatch = null;
            _fileRefFolder = null;
            _changedCount = 0;
            // A re-render and a version bump happen only if there was something to clear. This
            // avoids needless renders when refresh runs repeatedly with no cwd.
            if (_fileRefPaths.Count > 0)
            {
                _fileRefPaths = Array.Empty<string>();
                _fileRefUniqueNames = new Dictionary<string, string>(StringComparer.Ordinal);
                // Consumers compare this version to detect a new reference set, so it must change
                // whenever the paths are replaced.
                _fileRefVersion++;
                await InvokeAsync(StateHasChanged);
            }
            return;
        }

        // The watcher is only replaced when the folder actually changes. Refreshes for the same
        // folder, including those fired by the watcher itself, keep the existing subscription.
        var switched = !string.Equals(folder, _fileRefFolder, StringComparison.Ordinal);

        if (switched)
        {
            _fileRefWatch?.Dispose();
            _fileRefWatch = Watcher.Watch(folder, OnFileRefsBatch);
            _fileRefFolder = folder;
        }

        // Read the cached snapshot first so the tree and badge settle without flicker, then
        // refresh. A failure is silent: the previous values stay.
        try
        {
            var snapshot = await Dispatcher.SendAsync(new GetCachedWorkspaceSnapshotQuery(folder), default);
            if (snapshot is not null)
            {
                ApplyFileRefs(snapshot.PrunedTree);
                _changedCount = ChangedFileCount.Of(snapshot.Status);
                await InvokeAsync(StateHasChanged);
            }

            // This runs even when a cached snapshot was applied, so the cached view is always
            // followed by a fresh one.
            var fresh = await Dispatcher.SendAsync(new RefreshWorkspaceSnapshotQuery(folder), default);

            // Writing folder B's snapshot over the now-active folder A (user switched folders
            // while this await was in flight) would show the wrong workspace's files.
            if (!string.Equals(folder, ActiveCwd, StringComparison.Ordinal)) return;

            ApplyFileRefs(fresh.PrunedTree);
            _changedCount = ChangedFileCount.Of(fresh.Status);
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // Render best-effort: keep the previous snapshot rather than blanking the view.
        }
    }

    /// <summary>Apply a snapshot's pruned tree: refresh the uniques map and bump the reference-set version.</summary>
    private void ApplyFileRefs(FileNode tree)
    {
        var paths = new List<string>();
        CollectFilePaths(tree, paths);
        _fileRefPaths = paths;
        _fileRefUniqueNames = BuildUniqueNames(paths);
        _fileRefVersion++;
    }

    /// <summary>Watcher callback for the active folder: refresh on the renderer's dispatcher.</summary>
    private void OnFileRefsBatch()
    {
        _ = InvokeAsync(RefreshFileRefsAsync);
    }

    /// <summary>Flatten a pruned tree down to its file paths; directories are only descended into.</summary>
    private static void CollectFilePaths(FileNode node, List<string> into)
    {
        foreach (var child in node.Children)
        {
            if (child.IsDirectory)
                CollectFilePaths(child, into);
            else
                into.Add(child.Path);
        }
    }

    /// <summary>
    /// Dictionary mapping each unique basename to its single file path; basenames that appear more than
    /// once are absent from the map.
    /// </summary>
    private static Dictionary<string, string> BuildUniqueNames(IReadOnlyList<string> paths)
    {
        var occurrences = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            // Paths are split on '/' only, so a backslash-separated path counts as one whole
            // basename.
            var slash = path.LastIndexOf('/');
            var file = slash < 0 ? path : path[(slash + 1)..];
            // A basename seen before is set to null rather than removed. That way a third
            // occurrence still finds the key and stays ambiguous. For example, "a/x.cs", "b/x.cs"
            // and "c/x.cs" leave x.cs out of the map.
            if (occurrences.TryGetValue(file, out _))
                occurrences[file] = null; // ambiguous — drop from the unique map
            else
                occurrences[file] = path;
        }

        var unique = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (file, path) in occurrences)
            if (path is not null)
                unique[file] = path;
        return unique;
    }

    /// <summary>
    /// Opens a clicked file reference in the file viewer, relative to the active cwd, jumping to its
    /// line when one is given.
    /// </summary>
    private void OpenFileRef(TerminalView.FileRefClick click)
    {
        if (string.IsNullOrEmpty(ActiveCwd) || string.IsNullOrEmpty(click.Path)) return;
        // A line of zero or below means no line, so the viewer opens at the top.
        Files.Open(ActiveCwd, click.Path, line: click.Line <= 0 ? null : click.Line);
    }

    /// <summary>
    /// The viewer is global, so it only counts as open here when it shows this page's active cwd.
    /// </summary>
    private bool FileViewerOpen =>
        Files.IsOpen && string.Equals(Files.Folder, ActiveCwd, StringComparison.Ordinal);

    /// <summary>
    /// The right-dock occupant for THIS workspace, gated by availability — nothing shows while the
    /// workspace's agent is missing.
    /// </summary>
    private bool FilesDockOpen => Dock.IsOpen(_routedFolder, RightDock.Files)
                                  && SessionStatus.Status != AgentStatus.Missing;

    private bool DbDockOpen => Dock.IsOpen(_routedFolder, RightDock.Db)
                                && SessionStatus.Status != AgentStatus.Missing
                                && _hasAnyDbConnections;

    private bool DotnetDockOpen => Dock.IsOpen(_routedFolder, RightDock.Dotnet)
                                && SessionStatus.Status != AgentStatus.Missing
                                && _isDotnetWorkspace;

    private bool RepoDockOpen => Dock.IsOpen(_routedFolder, RightDock.Repo)
                                && SessionStatus.Status != AgentStatus.Missing
                                && _repoAvailable;

    /// <summary>Labels of the command tabs still running, each once.</summary>
    private IReadOnlyCollection<string> LiveCommandActions => _sessions
        .Where(s => s.Kind == SessionKind.Command && s.ExitCode is null && s.CommandLabel is not null)
        .Select(s => s.CommandLabel!)
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>Probe whether the active folder is a .NET workspace, once per folder unless forced.</summary>
    private async Task RefreshDotnetGateAsync(bool force = false)
    {
        // This falls back to the routed folder when no session is active, so the gate still probes
        // for an empty workspace.
        var cwd = ActiveCwd ?? _routedFolder;
        if (cwd is null) return;
        if (!force && string.Equals(_dotnetProbedCwd, cwd, StringComparison.Ordinal)) return;

        // The cwd is recorded before the probe. A failed probe therefore still counts as probed
        // for this folder, and only a forced call retries it.
        _dotnetProbedCwd = cwd;
        try
        {
            var isDotnet = await Dispatcher.SendAsync(new IsDotnetWorkspaceQuery(cwd), default);
            if (isDotnet != _isDotnetWorkspace)
            {
                _isDotnetWorkspace = isDotnet;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch
        {
            // Keep the gate as it was.
        }
    }

    private static string CmdStateClass(SessionVm vm) => vm.ExitCode switch
    {
        null => "running",
        0 => "ok",
        _ => "fail",
    };

    private static string CmdTitle(SessionVm vm)
    {
        var action = vm.CommandLabel?.ToLowerInvariant();
        return vm.ExitCode switch
        {
            null => $"dotnet {action} — running",
            0 => $"dotnet {action} — succeeded",
            _ => $"dotnet {action} — failed (exit {vm.ExitCode})",
        };
    }

    private static string CmdCloseTitle(SessionVm vm) => vm.ExitCode is null
        ? $"Close tab — cancels dotnet {vm.CommandLabel?.ToLowerInvariant()}"
        : "Close tab";

    /// <summary>Add a freshly launched command session as a tab and switch to it.</summary>
    private void OnCommandLaunched(string sessionId)
    {
        var session = Sessions.Get(sessionId);
        // The check on the id makes a repeated launch notification a no-op instead of adding a
        // second tab.
        if (session is null || _sessions.Any(s => s.SessionId == sessionId)) return;

        var vm = new SessionVm
        {
            SessionId = session.Id,
            AgentId = session.AgentId,
            AgentName = session.CommandLabel ?? session.AgentId,
            AgentExec = session.AgentId,
            Status = AgentStatus.Connected,
            WorktreePath = session.RepoRoot is not null
                           && !string.Equals(session.WorktreePath, _routedFolder, StringComparison.Ordinal)
                ? session.WorktreePath
                : null,
            RepoRoot = session.RepoRoot,
            Kind = SessionKind.Command,
            CommandLabel = session.CommandLabel,
            CommandTarget = session.CommandTarget,
        };
        _sessions.Add(vm);
        WatchForExit(vm);
        SwitchTo(vm.SessionId);
    }

    private bool DbTableOpen => Db.IsTableOpen(_routedFolder) && Db.SelectedConnection(_routedFolder) is not null;

    private string? DbConnId => Db.SelectedConnection(_routedFolder);

    private DbTableRef? DbTable => Db.OpenTable(_routedFolder);

    /// <summary>
    /// Close the DB table WITHOUT touching the selected connection — so the DB panel
    /// reappears on its connection's list underneath.
    /// </summary>
    private void CloseDbTable()
    {
        if (_routedFolder is null) return;
        Db.CloseTable(_routedFolder);
    }

    /// <summary>
    /// The table view is a work surface: opening it closes any open file view, the preview
    /// and an open issue (one surface at a time).
    /// </summary>
    private void OnDbChanged()
    {
        // The displacement happens only on opening. A change that closes the table just
        // re-renders.
        if (Db.IsTableOpen(_routedFolder)) // the table view displaces other surfaces
        {
            Files.Close();
            if (_routedFolder is not null)
            {
                Preview.Hide(_routedFolder);
                RepoUi.CloseIssue(_routedFolder);
            }
        }
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>The repo tool's title, by the bound provider.</summary>
    private string RepoToolTitle => RepoProviders.PanelTitle(_repoResolution?.Binding?.Provider);

    /// <summary>Live changed-file count for the Changes badge tooltip, singular at one.</summary>
    private string FilesToolTitle => _changedCount switch
    {
        0 => "Toggle Files (⌘\\)",
        1 => "Toggle Files (⌘\\) — 1 changed file",
        var n => $"Toggle Files (⌘\\) — {n} changed files",
    };

    /// <summary>This workspace's Repo panel shows an issue's detail on its Issues tab.</summary>
    private bool RepoIssueOpen => RepoUi.Tab(_routedFolder) == RepoTab.Issues
                                  && RepoUi.IsIssueOpen(_routedFolder);

    /// <summary>The open issue's number + title for the membrane label.</summary>
    private RepoOpenIssue? OpenIssue => RepoUi.OpenIssue(_routedFolder);

    /// <summary>This workspace's Repo panel shows a run's detail on its Actions tab.</summary>
    private bool RepoRunOpen => RepoUi.Tab(_routedFolder) == RepoTab.Actions
                                && RepoUi.IsRunOpen(_routedFolder);

    /// <summary>The open run's label + verdict for the membrane.</summary>
    private RepoOpenRun? OpenRun => RepoUi.OpenRun(_routedFolder);

    /// <summary>The open-issues count for the toolbar badge, once resolved.</summary>
    private int? RepoOpenCount => RepoUi.OpenCount(_routedFolder);

    private void CloseRepoIssue()
    {
        if (_routedFolder is not null) RepoUi.CloseIssue(_routedFolder);
    }

    private void CloseRepoRun()
    {
        if (_routedFolder is not null) RepoUi.CloseRun(_routedFolder);
    }

    /// <summary>
    /// The Repo panel's work mode (issue open, run open) claims the stage and displaces the Files
    /// viewer, the preview and a data grid.
    /// </summary>
    private void OnRepoChanged()
    {
        if (RepoUi.IsIssueOpen(_routedFolder) || RepoUi.IsRunOpen(_routedFolder))
        {
            Files.Close();
            if (_routedFolder is not null)
            {
                Preview.Hide(_routedFolder);
                Db.CloseTable(_routedFolder);
            }
        }

        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>Resolve this workspace's repository binding and update the repo gate.</summary>
    private async Task RefreshRepoGateAsync()
    {
        // A workspace with no folder at all has no binding — reset without asking.
        WorkspaceRepoResolution? res = null;
        if (_routedFolder is not null)
        {
            try { res = await Dispatcher.SendAsync(new ResolveWorkspaceRepoQuery(_routedFolder), default); }
            catch { return; } // a clear no-op, never a host failure
        }
        _repoResolution = res;
        _repoAvailable = res?.Binding is not null;
        _repoConnected = res?.Connected ?? false;
        await InvokeAsync(StateHasChanged);
    }

    private void OpenConfigRepoPick() => _configRepoPickOpen = true;

    private async Task OnConfigRepoBoundAsync()
    {
        _configRepoPickOpen = false;
        // This reset comes before the refresh, so no state from the old remote is shown under the
        // new binding.
        if (_routedFolder is not null) RepoUi.Reset(_routedFolder);   // the new remote's issues are a different catalogue
        await RefreshRepoGateAsync();
    }

    private async Task ClearConfigRepoAsync()
    {
        if (_routedFolder is null) return;
        await Dispatcher.SendAsync(new ClearWorkspaceRepoOverrideCommand(_routedFolder), default);
        RepoUi.Reset(_routedFolder);
        await RefreshRepoGateAsync();
    }

    /// <summary>
    /// This is async void because it is an event callback, so an exception from the query is not
    /// caught here.
    /// </summary>
    private async void OnDbConnectionsChanged()
    {
        var any = await Dispatcher.SendAsync(new HasAnyDbConnectionsQuery(), default);
        if (any != _hasAnyDbConnections)
        {
            _hasAnyDbConnections = any;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Whether the Preview feature is on and the workspace has any session.</summary>
    private bool PreviewFeatureOn => Options.CurrentValue.PreviewEnabled && _sessions.Count > 0;

    /// <summary>Whether THIS workspace's Preview is open (per-workspace, via <see cref="PreviewState"/>).</summary>
    private bool PreviewOpen => PreviewFeatureOn && Preview.IsOpen(_routedFolder);

    /// <summary>True once this workspace bound a slot.</summary>
    private bool WorkspaceHasBoundSlot =>
        _routedFolder is not null &&
        _previewSlots.Any(s => string.Equals(s.BoundFolder, _routedFolder, StringComparison.Ordinal));

    private string PreviewSuffix => Options.CurrentValue.PreviewDomainSuffix;

    private async Task SelectPreview()
    {
        if (_routedFolder is null) return;

        if (PreviewOpen)
        {
            ClosePreview();
            return;
        }

        // The order matters: other surfaces close before the slot fetch, so the preview opens onto
        // a cleared stage.
        Files.Close();      // only one work surface at a time
        Db.CloseTable(_routedFolder);
        RepoUi.CloseIssue(_routedFolder);

        _previewSlots = await Dispatcher.SendAsync(new ListPreviewSlotsQuery());
        Preview.Open(_routedFolder);
    }

    /// <summary>Close just THIS workspace's preview, leaving the slots themselves bound.</summary>
    private void ClosePreview()
    {
        // Clearing the pending auto-claim means an explicit close cannot be followed by a claim of
        // a slot just added.
        _autoClaimSlotId = null; // never claim after an explicit close
        if (_routedFolder is not null) Preview.Hide(_routedFolder);
    }

    /// <summary>Claim a slot for this workspace on the given port.</summary>
    private async Task ClaimPreviewSlot((string SlotId, int Port) request)
    {
        if (_routedFolder is null) return;

        try
        {
            await Dispatcher.SendAsync(new BindPreviewSlotCommand(request.SlotId, _routedFolder, request.Port));
            _activePreviewSlotId = request.SlotId;
        }
        catch (ArgumentException)
        {
            // Raced with another claim; the list below reflected stale state.
        }

        // This is cleared whether or not the bind won the race, so a request is attempted only
        // once.
        _autoClaimSlotId = null; // consume the once-only request
        _previewSlots = await Dispatcher.SendAsync(new ListPreviewSlotsQuery());
    }

    /// <summary>
    /// A loopback URL the conversation showed: with Preview enabled, open this workspace's preview
    /// for its port; otherwise hand it to the system browser.
    /// </summary>
    private async Task OpenLoopbackLink(TerminalView.LoopbackLinkClick click)
    {
        // Disabled / no workspace ⇒ the loopback degrades to the system browser, exactly
        // as a non-loopback link does.
        var folder = _routedFolder;
        if (folder is not null && Options.CurrentValue.PreviewEnabled)
        {
            await OpenPreviewForPort(folder, click.Port);
        }
        else if (Shell.IsSupported && LoopbackUrl.TryForExternalBrowser(click.Url, out var safe))
        {
            await Dispatcher.SendAsync(new OpenExternalUrlCommand(safe));
        }
    }

    /// <summary>Open an external URL via the OS.</summary>
    private Task OpenExternalLink(string url)
        => Shell.IsSupported
            ? Dispatcher.SendAsync(new OpenExternalUrlCommand(url))
            : Task.CompletedTask;

    /// <summary>
    /// Open the preview for a port click: bind or reuse a slot via <see cref="PreviewClickPlanner"/>,
    /// probing the slot first when needed, then show the preview.
    /// </summary>
    private async Task OpenPreviewForPort(string folder, int port)
    {
        _previewSlots = await Dispatcher.SendAsync(new ListPreviewSlotsQuery());

        var plan = PreviewClickPlanner.Plan(_previewSlots, folder, _activePreviewSlotId, port);

        // The planner cannot know whether a server still listens on the slot's port, so it asks
        // for a probe and re-plans from the answer. After this, Kind is one of the three cases
        // handled below.
        if (plan.Kind == PreviewClickKind.ProbeNeeded)
        {
            var live = await Dispatcher.SendAsync(new ProbePreviewSlotQuery(plan.SlotId!));
            plan = PreviewClickPlanner.AfterProbe(plan.SlotId!, live);
        }

        try
        {
            switch (plan.Kind)
            {
                case PreviewClickKind.ShowExisting:
                    _activePreviewSlotId = plan.SlotId;
                    break;
                case PreviewClickKind.ClaimAdditional:
                    // This can add a new slot, and that slot's bind may still lose a race. The
                    // catch below then handles it.
                    var slot = await EnsureFreeSlot();
                    await Dispatcher.SendAsync(new BindPreviewSlotCommand(slot.Id, folder, port));
                    _activePreviewSlotId = slot.Id;
                    break;
                case PreviewClickKind.Retarget:
                    // Release (not just unbind) the slot before binding it to the new port.
                    await Dispatcher.SendAsync(new ReleasePreviewSlotCommand(plan.SlotId!));
                    await Dispatcher.SendAsync(new BindPreviewSlotCommand(plan.SlotId!, folder, port));
                    _activePreviewSlotId = plan.SlotId;
                    break;
            }
        }
        catch (ArgumentException)
        {
            // Slot raced — re-read and fall back to the workspace's own existing slot on this port.
            _previewSlots = await Dispatcher.SendAsync(new ListPreviewSlotsQuery());
            var own = _previewSlots.FirstOrDefault(s =>
                string.Equals(s.BoundFolder, folder, StringComparison.Ordinal) && s.Port == port);
            if (own is not null) _activePreviewSlotId = own.Id;
        }

        await ShowPreview();
    }

    /// <summary>A slot to bind: an existing FREE one, else add a new slot.</summary>
    private async Task<PreviewSlot> EnsureFreeSlot()
    {
        var free = _previewSlots.FirstOrDefault(s => s.Enabled && s.BoundFolder is null);
        if (free is not null) return free;

        var slot = await Dispatcher.SendAsync(new AddPreviewSlotCommand());

        var refreshed = await Dispatcher.SendAsync(new ListPreviewSlotsQuery());
        _previewSlots = refreshed;
        // The returned slot is the one just added. The list is refreshed so that later plans see
        // it as present.
        return slot;
    }

    /// <summary>
    /// Open THIS workspace's Preview with a fresh slot list. The file viewer closes — one
    /// file-viewing surface at a time.
    /// </summary>
    private async Task ShowPreview()
    {
        Files.Close();
        _previewSlots = await Dispatcher.SendAsync(new ListPreviewSlotsQuery());
        Preview.Open(_routedFolder);
        // StateHasChanged is called directly, with no InvokeAsync, so this assumes the caller is
        // already on the renderer's context, as the UI-event callers here are.
        StateHasChanged();
    }

    /// <summary>Switch which slot to show — local only, no server call.</summary>
    private void SwitchPreviewSlot(string slotId) => _activePreviewSlotId = slotId;

    /// <summary>Add a new slot and mark it to be claimed.</summary>
    private async Task AddAndClaimPreviewSlot()
    {
        var slot = await Dispatcher.SendAsync(new AddPreviewSlotCommand());
        _previewSlots = await Dispatcher.SendAsync(new ListPreviewSlotsQuery());
        // Only the claim is marked here. The actual bind happens later through ClaimPreviewSlot,
        // unless ClosePreview clears this first.
        _autoClaimSlotId = slot.Id;
    }
}
