/*
 * Settings and sidebar actions for the main layout. They cover tab-rail keyboard moves, theme
 * tweaks, and the editors for agents, database connections, preview slots and the Gitea and GitLab
 * connections. They also cover drag reordering of agents and recent folders, route tracking, and
 * teardown. Most edits send a command through the dispatcher and then call RefreshAsync, which
 * reloads every list the layout shows. _currentPath comes from the URL in UpdateCurrentRoute, and
 * the database and preview actions depend on it. Each editor's fields hold form state from its
 * Start method until its Save method reads them back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Talvetro.Cqrs;
using Talvetro.Services;
using Talvetro.Components;
using Talvetro.Configuration;
using Talvetro.Operations.Agents;
using Talvetro.Operations.Db;
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;
using Talvetro.Operations.State;
using Talvetro.Operations.Previews;
using Talvetro.Operations.Sessions;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    /// <summary>
    /// UpdateCurrentRoute strips this prefix and SessionHref prepends it, so the two stay symmetric
    /// only while both use this one constant.
    /// </summary>
    private const string SessionPrefix = "/session/";

    [Inject] private IDesktopUpdater Updater { get; set; } = null!;
    [Inject] private RightDockState Dock { get; set; } = null!;
    [Inject] private DbState Db { get; set; } = null!;
    [Inject] private WorktreeFocusState WorktreeFocus { get; set; } = null!;
    [Inject] private SidebarState Sidebar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ThemeInterop Theme { get; set; } = null!;
    [Inject] private IOptions<TalvetroOptions> Options { get; set; } = null!;
    [Inject] private SettingsState Settings { get; set; } = null!;
    [Inject] private PreviewState Preview { get; set; } = null!;
    [Inject] private PickerState Picker { get; set; } = null!;
    [Inject] private SessionStatusState SessionStatus { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IDispatcher Dispatcher { get; set; } = null!;

    /// <summary>
    /// Recents are held in a mutable list because OnDropAsync reorders them in place, while the
    /// other collections are replaced wholesale by RefreshAsync.
    /// </summary>
    private List<RecentFolder> _recents = [];
    private IReadOnlyList<RunningSession> _running = [];
    private IReadOnlyList<AgentDefinition> _agents = [];

    // Settings shell: tab rail + scrollable pane. Agents is the primary tab.
    private string _activeTab = "agents";

    // Tweaks model.
    private string _theme = "system";
    private string _accent = "#45d68b";
    private string _surface = "ink";
    private string _density = "regular";

    // Agents tab editor state.
    private string _edId = string.Empty;
    private string _edName = string.Empty;
    private string _edExec = string.Empty;
    private string _edRoot = string.Empty;

    private string _giteaServer = string.Empty;
    private string _giteaToken = string.Empty;
    private string _gitlabServer = string.Empty;
    private string _gitlabToken = string.Empty;

    // Preview-tunnel slot pool.
    private IReadOnlyList<PreviewSlot> _previewSlots = [];
    /// <summary>
    /// Preview-slot editor fields, filled by StartEditPreview and read back by SavePreviewAsync.
    /// </summary>
    private string _pvEditId = string.Empty;
    private string _pvName = string.Empty;
    private string _pvLabel = string.Empty;
    private bool _pvEnabled = true;

    /// <summary>
    /// Named DB connections allowed for the current workspace.
    /// </summary>
    private IReadOnlyList<DbConnection> _dbConnections = [];

    // MCP capability state.
    private IReadOnlyList<McpCapabilityState> _capabilities = [];

    /// <summary>
    /// Database editor fields, kept as raw text from the form. CurrentDbDraft trims and parses
    /// them, so the port stays a string here and _dbBound becomes the draft's enabled flag.
    /// </summary>
    private string _dbEditId = string.Empty;
    private string _dbEngineStr = "postgres";
    private string _dbName = string.Empty;
    private string _dbHost = string.Empty;
    private string _dbPort = string.Empty;
    private string _dbDatabase = string.Empty;
    private string _dbUser = string.Empty;
    private string _dbPassword = string.Empty;
    private string _dbFile = string.Empty;
    private bool _dbBound = true;

    /// <summary>
    /// Moves through the tabs with wrap-around. For example, with 5 tabs and the first one active,
    /// ArrowUp gives (0 - 1 + 5) % 5 = 4, the last tab. If the active tab id is not in the list,
    /// the key is ignored. Keys that leave the index unchanged, including Home on the first tab, do
    /// not call SetTab.
    /// </summary>
    private void OnRailKeyDown(KeyboardEventArgs e)
    {
        var tabs = SettingsTabs;
        var current = -1;
        for (var i = 0; i < tabs.Count; i++)
        {
            if (tabs[i].Id == _activeTab)
            {
                current = i;
                break;
            }
        }

        if (current < 0)
        {
            return;
        }

        var next = e.Key switch
        {
            "ArrowDown" or "ArrowRight" => (current + 1) % tabs.Count,
            "ArrowUp" or "ArrowLeft" => (current - 1 + tabs.Count) % tabs.Count,
            "Home" => 0,
            "End" => tabs.Count - 1,
            _ => current,
        };

        if (next != current)
        {
            SetTab(tabs[next].Id, true);
        }
    }

    /// <summary>
    /// An unknown kind updates no local field, but it is still forwarded to Theme.SetAsync.
    /// </summary>
    private async Task SetTweakAsync(string kind, string value)
    {
        switch (kind)
        {
            case "theme":
                _theme = value;
                break;
            case "accent":
                _accent = value;
                break;
            case "surface":
                _surface = value;
                break;
            case "density":
                _density = value;
                break;
        }

        await Theme.SetAsync(kind, value);
    }

    /// <summary>
    /// Clears every editor field and both flags, so a new agent never inherits values from one
    /// edited earlier.
    /// </summary>
    private void StartAddAgent()
    {
        _edId = string.Empty;
        _edName = _edExec = _edRoot = string.Empty;
        _edDefault = false;
        _edDarkOnly = false;
        _agentEditorOpen = true;
    }

    private void StartEditAgent(AgentDefinition agent)
    {
        _edId = agent.Id;
        _edName = agent.Name;
        _edExec = agent.Exec;
        _edRoot = agent.Root;
        _edDefault = agent.IsDefault;
        _edDarkOnly = agent.DarkOnly;
        _agentEditorOpen = true;
    }

    private async Task SaveAgentAsync()
    {
        if (!EditorValid)
        {
            return;
        }

        // Name, exec and root are trimmed before saving, and the sixth constructor argument is
        // always passed as false from this editor.
        var agent = new AgentDefinition(_edId, _edName.Trim(), _edExec.Trim(), _edRoot.Trim(), _edDefault, false, _edDarkOnly);
        await Dispatcher.SendAsync<AgentDefinition>(new SaveAgentCommand(agent));
        _agentEditorOpen = false;
        await RefreshAsync();
    }

    private async Task SetDefaultAgentAsync(string id)
    {
        await Dispatcher.SendAsync(new SetDefaultAgentCommand(id));
        await RefreshAsync();
    }

    private async Task ConfirmDeleteAgentAsync()
    {
        // The pending target is read and cleared before the null check, so the confirmation state
        // resets whether or not a delete is sent.
        var target = _agentDeleteTarget;
        _agentDeleteTarget = null;
        if (target is null)
        {
            return;
        }

        await Dispatcher.SendAsync(new DeleteAgentCommand(target.Id));
        await RefreshAsync();
    }

    /// <summary>
    /// The drag indices are cleared first, so the drop highlight ends even when the guard below
    /// rejects the drop.
    /// </summary>
    private async Task OnAgentDropAsync(int targetIndex)
    {
        var from = _agentDragIndex;
        _agentDragIndex = null;
        _agentDragOverIndex = null;
        if (from is null || from == targetIndex || from < 0 || from >= _agents.Count)
        {
            return;
        }

        // Example: with agents [A, B, C] and a drag from 0 to 2, removing gives [B, C] and
        // inserting at 2 gives [B, C, A]. The full id order is sent, then the list is reloaded
        // from the dispatcher.
        var list = _agents.ToList();
        var moved = list[from.Value];
        list.RemoveAt(from.Value);
        list.Insert(targetIndex, moved);
        _agents = list;
        await Dispatcher.SendAsync(new ReorderAgentsCommand(list.Select(a => a.Id).ToArray()));
        await RefreshAsync();
    }

    private void OnAgentDragEnd()
    {
        _agentDragIndex = null;
        _agentDragOverIndex = null;
    }

    private void ToggleSidebar() => Sidebar.Toggle();

    private async Task RefreshAsync()
    {
        // Queries run one after another, and each result replaces its field. Recents are copied
        // into a List so they can be reordered locally.
        var recents = await Dispatcher.SendAsync<IReadOnlyList<RecentFolder>>(new ListRecentFoldersQuery());
        _recents = recents.ToList();
        _running = await Dispatcher.SendAsync<IReadOnlyList<RunningSession>>(new ListRunningSessionsQuery());
        _agents = await Dispatcher.SendAsync<IReadOnlyList<AgentDefinition>>(new ListAgentsQuery());
        _giteaInfo = await Dispatcher.SendAsync<GiteaConnectionInfo>(new GetGiteaConnectionQuery());
        _gitlabInfo = await Dispatcher.SendAsync<GitLabConnectionInfo>(new GetGitLabConnectionQuery());
        // When previews are disabled the slot list is not queried and keeps its previous value.
        if (Options.Value.PreviewEnabled)
        {
            _previewSlots = await Dispatcher.SendAsync<IReadOnlyList<PreviewSlot>>(new ListPreviewSlotsQuery());
        }

        // Database connections are scoped to the open session folder. With no session route the
        // list is empty.
        _dbConnections = _currentPath is null
            ? Array.Empty<DbConnection>()
            : await Dispatcher.SendAsync<IReadOnlyList<DbConnection>>(new ListDbConnectionsQuery(_currentPath));
    }

    /// <summary>
    /// A new connection defaults to Postgres on port 5432 and enabled, and any earlier error or
    /// test message is cleared.
    /// </summary>
    private void StartAddDb()
    {
        _dbEditId = string.Empty;
        _dbEngineStr = "postgres";
        _dbName = _dbHost = _dbDatabase = _dbUser = _dbPassword = _dbFile = string.Empty;
        _dbPort = "5432";
        _dbBound = true;
        _dbError = _dbTestMsg = null;
        _dbEditorOpen = true;
    }

    /// <summary>
    /// Any engine other than Sqlite is shown as postgres. The stored password is never loaded into
    /// the editor, so the field starts empty.
    /// </summary>
    private void StartEditDb(DbConnection c)
    {
        _dbEditId = c.Id;
        _dbEngineStr = c.Engine == DbEngine.Sqlite ? "sqlite" : "postgres";
        _dbName = c.Name;
        _dbHost = c.Host ?? string.Empty;
        _dbPort = c.Port?.ToString() ?? string.Empty;
        _dbDatabase = c.Database ?? string.Empty;
        _dbUser = c.User ?? string.Empty;
        _dbPassword = string.Empty;
        _dbFile = c.File ?? string.Empty;
        _dbBound = c.Enabled;
        _dbError = _dbTestMsg = null;
        _dbEditorOpen = true;
    }

    private void OnDbEngineChanged(string v)
    {
        _dbEngineStr = v;
        _dbTestMsg = null;
    }

    private DbConnectionDraft CurrentDbDraft()
    {
        // An empty edit id becomes null in the draft.
        var id = _dbEditId.Length == 0 ? null : _dbEditId;
        var engine = _dbEngineStr == "sqlite" ? DbEngine.Sqlite : DbEngine.Postgres;
        // The port is parsed after trimming, so " 5433 " gives 5433, and empty or non-numeric text
        // gives a null port. The password is the one field that is not trimmed, and an empty
        // password is sent as null.
        int? port = int.TryParse(_dbPort.Trim(), out var parsed) ? parsed : null;
        return new DbConnectionDraft(
            id,
            _dbName.Trim(),
            engine,
            _dbHost.Trim(),
            port,
            _dbDatabase.Trim(),
            _dbUser.Trim(),
            string.IsNullOrEmpty(_dbPassword) ? null : _dbPassword,
            _dbFile.Trim(),
            _currentPath ?? string.Empty,
            _dbBound);
    }

    private async Task TestDbAsync()
    {
        if (!DbEditorValid)
        {
            return;
        }

        // The busy flag is rendered before the await so the form shows a test in progress while
        // the command runs.
        _dbTesting = true;
        _dbTestMsg = null;
        StateHasChanged();
        var result = await Dispatcher.SendAsync<DbTestResult>(new TestDbConnectionCommand(CurrentDbDraft()));
        _dbTesting = false;
        _dbTestOk = result.Ok;
        // On success a fixed message is shown. On failure the result's error text is shown, and
        // _dbTestOk records which case applies.
        _dbTestMsg = result.Ok ? "✓ Connected" : result.Error;
    }

    private async Task SaveDbAsync()
    {
        // Saving needs a session route because the draft carries _currentPath as its workspace.
        if (!DbEditorValid || _currentPath is null)
        {
            return;
        }

        await Dispatcher.SendAsync<DbConnection>(new SaveDbConnectionCommand(CurrentDbDraft()));
        _dbEditorOpen = false;
        _dbError = _dbTestMsg = null;
        await RefreshAsync();
        // Other listeners are told about the change only after the local list has been refreshed.
        Db.NotifyConnectionsChanged();
    }

    private async Task ToggleDbBindAsync(DbConnection c)
    {
        await Dispatcher.SendAsync<DbConnection>(new SetDbConnectionEnabledCommand(c.Id, !c.Enabled));
        // c.Enabled still holds the value from before the toggle. So this branch runs when a
        // connection is being disabled while it is the selected one for the current folder, and it
        // clears that selection.
        if (c.Enabled
            && string.Equals(Db.SelectedConnection(_currentPath), c.Id, StringComparison.Ordinal)
            && _currentPath is not null)
        {
            Db.ClearConnection(_currentPath);
        }

        await RefreshAsync();
        Db.NotifyConnectionsChanged();
    }

    private async Task ConfirmRemoveDbAsync()
    {
        var target = _dbDeleteTarget;
        _dbDeleteTarget = null;
        if (target is null)
        {
            return;
        }

        await Dispatcher.SendAsync(new RemoveDbConnectionCommand(target.Id));
        // If the removed connection was the folder's selected connection, the selection is cleared
        // so it does not point at a removed id.
        if (_currentPath is not null
            && string.Equals(Db.SelectedConnection(_currentPath), target.Id, StringComparison.Ordinal))
        {
            Db.ClearConnection(_currentPath);
        }

        await RefreshAsync();
        Db.NotifyConnectionsChanged();
    }

    private async Task AddPreviewAsync()
    {
        // The slot editor is closed before a new slot is added.
        _previewEditorOpen = false;
        await Dispatcher.SendAsync<PreviewSlot>(new AddPreviewSlotCommand());
        await RefreshAsync();
    }

    private void StartEditPreview(PreviewSlot s)
    {
        _pvEditId = s.Id;
        _pvName = s.Name;
        _pvLabel = s.Label;
        _pvEnabled = s.Enabled;
        _previewError = null;
        _previewEditorOpen = true;
    }

    private async Task SavePreviewAsync()
    {
        if (!PreviewEditorValid)
        {
            return;
        }

        // Labels are stored trimmed and lowercased, so " Web " is saved as "web".
        var label = _pvLabel.Trim().ToLowerInvariant();
        try
        {
            var slot = new PreviewSlot(_pvEditId, label, null, _pvName.Trim(), _pvEnabled, null);
            await Dispatcher.SendAsync<PreviewSlot>(new SavePreviewSlotCommand(slot));
            _previewEditorOpen = false;
            _previewError = null;
            await RefreshAsync();
        }
        catch (ArgumentException ex)
        {
            _previewError = ex.Message;
        }
    }

    private async Task DeletePreviewAsync(string id)
    {
        await Dispatcher.SendAsync(new DeletePreviewSlotCommand(id));
        await RefreshAsync();
    }

    private async Task ReleasePreviewSlotAsync(string id)
    {
        await Dispatcher.SendAsync<PreviewSlot>(new ReleasePreviewSlotCommand(id));
        await RefreshAsync();
    }

    private async Task TogglePreviewSlotAsync(PreviewSlot s)
    {
        // A slot bound to a folder cannot be toggled. The click returns without sending anything.
        if (s.BoundFolder is not null)
        {
            return;
        }

        await Dispatcher.SendAsync<PreviewSlot>(new SavePreviewSlotCommand(s with { Enabled = !s.Enabled }));
        await RefreshAsync();
    }

    /// <summary>
    /// Trailing separators are trimmed first, so "/repos/app/" gives "app". A null or empty folder
    /// gives "workspace".
    /// </summary>
    private static string WsNameOf(string? folder) =>
        string.IsNullOrEmpty(folder)
            ? "workspace"
            : Path.GetFileName(folder.TrimEnd('/', '\\'));

    /// <summary>
    /// Example: a slot bound to "/repos/app" with label "web" and port 3000 reads
    /// "app:web-&gt;3000".
    /// </summary>
    private static string BoundSlotName(PreviewSlot s) => $"{WsNameOf(s.BoundFolder)}:{s.Label}->{s.Port}";

    /// <summary>
    /// Does nothing when previews are disabled or no session is open. Otherwise it hides the
    /// preview for this folder if it is open, or opens it.
    /// </summary>
    private void TogglePreview()
    {
        if (!Options.Value.PreviewEnabled || _currentPath is null)
        {
            return;
        }

        if (Preview.IsOpen(_currentPath))
        {
            Preview.Hide(_currentPath);
            return;
        }

        Preview.Open(_currentPath);
    }

    private async Task ConnectGiteaAsync()
    {
        // The busy state is rendered before the await so the form shows progress during the
        // connect.
        _giteaBusy = true;
        _giteaError = null;
        StateHasChanged();
        var result = await Dispatcher.SendAsync<GiteaConnectResult>(new ConnectGiteaCommand(_giteaServer, _giteaToken));
        _giteaBusy = false;
        // On success the server and token inputs are cleared. On failure they are kept so the user
        // can correct and retry.
        if (result.Ok)
        {
            _giteaInfo = result.Info;
            _giteaServer = string.Empty;
            _giteaToken = string.Empty;
        }
        else
        {
            _giteaError = result.Error;
        }
    }

    /// <summary>
    /// Only the local connection info and error are cleared. No RefreshAsync follows.
    /// </summary>
    private async Task DisconnectGiteaAsync()
    {
        await Dispatcher.SendAsync(new DisconnectGiteaCommand());
        _giteaInfo = null;
        _giteaError = null;
    }

    private async Task ConnectGitLabAsync()
    {
        _gitlabBusy = true;
        _gitlabError = null;
        StateHasChanged();
        var result = await Dispatcher.SendAsync<GitLabConnectResult>(new ConnectGitLabCommand(_gitlabServer, _gitlabToken));
        _gitlabBusy = false;
        if (result.Ok)
        {
            _gitlabInfo = result.Info;
            _gitlabServer = string.Empty;
            _gitlabToken = string.Empty;
        }
        else
        {
            _gitlabError = result.Error;
        }
    }

    private async Task DisconnectGitLabAsync()
    {
        await Dispatcher.SendAsync(new DisconnectGitLabCommand());
        _gitlabInfo = null;
        _gitlabError = null;
    }

    /// <summary>
    /// Returns null for an empty id or for an id not among the loaded agents.
    /// </summary>
    private string? AgentNameFor(string? agentId)
    {
        if (string.IsNullOrEmpty(agentId))
        {
            return null;
        }

        return _agents.FirstOrDefault(a => a.Id == agentId)?.Name;
    }

    private int SessionCount(string path) =>
        _running.Count(r => string.Equals(r.Folder, path, StringComparison.Ordinal));

    /// <summary>
    /// Unlike the agent drop, this reorders _recents in place and does not refresh. The persisted
    /// order is sent as (path, agent id) keys, so one folder can appear once per agent.
    /// </summary>
    private async Task OnDropAsync(int targetIndex)
    {
        var from = _dragIndex;
        _dragIndex = null;
        _dragOverIndex = null;
        if (from is null || from == targetIndex || from < 0 || from >= _recents.Count)
        {
            return;
        }

        var moved = _recents[from.Value];
        _recents.RemoveAt(from.Value);
        _recents.Insert(targetIndex, moved);
        await Dispatcher.SendAsync(new ReorderRecentsCommand(
            _recents.Select(r => new RecentKey(r.Path, r.AgentId)).ToArray()));
    }

    private void OnDragEnd()
    {
        _dragIndex = null;
        _dragOverIndex = null;
    }

    /// <summary>
    /// Event handlers must return void, so this is async void. A failure after the first await is
    /// not observed by the caller. The render goes through InvokeAsync because the event may arrive
    /// outside the component's dispatcher.
    /// </summary>
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // The body error boundary recovers first so a page that failed earlier can render the new
        // route. The route is updated before the refresh because the database query depends on
        // _currentPath.
        _bodyErrorBoundary?.Recover();
        UpdateCurrentRoute();
        await RefreshAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// forceLoad reloads the whole app at the current URL instead of doing an in-app navigation.
    /// </summary>
    private void ReloadShell() => Nav.NavigateTo(Nav.Uri, forceLoad: true);

    /// <summary>
    /// Any Working session for the folder wins at once. Otherwise the folder reads Idle if it has
    /// at least one session, and null if it has none.
    /// </summary>
    private SessionActivity? ActivityFor(string path)
    {
        SessionActivity? activity = null;
        foreach (var session in _running)
        {
            if (!string.Equals(session.Folder, path, StringComparison.Ordinal))
            {
                continue;
            }

            if (session.Activity == SessionActivity.Working)
            {
                return SessionActivity.Working;
            }

            activity = SessionActivity.Idle;
        }

        return activity;
    }

    private static string ActivityClass(SessionActivity a) => a == SessionActivity.Working ? "working" : "idle";

    private bool IsActive(RecentFolder f) => string.Equals(_currentPath, f.Path, StringComparison.Ordinal);

    private void UpdateCurrentRoute()
    {
        // Example: "/session/%2Frepos%2Fapp" gives the path "/repos/app". Any route outside the
        // prefix gives null.
        var uri = new Uri(Nav.Uri);
        _currentPath = uri.AbsolutePath.StartsWith(SessionPrefix, StringComparison.Ordinal)
            ? Uri.UnescapeDataString(uri.AbsolutePath[SessionPrefix.Length..])
            : null;
    }

    private static string SessionHref(RecentFolder f)
    {
        // Example: path "/repos/app" with agent "a1" gives "/session/%2Frepos%2Fapp?agent=a1".
        // Without an agent, the query is omitted.
        var href = SessionPrefix + Uri.EscapeDataString(f.Path);
        return f.AgentId is null ? href : href + "?agent=" + Uri.EscapeDataString(f.AgentId);
    }

    private static string ShortName(string path)
    {
        // For a bare root such as "/", trimming leaves an empty name, so the original path is
        // returned.
        var name = Path.GetFileName(path.TrimEnd('/', '\\'));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    private static string Ago(DateTimeOffset when)
    {
        // Each unit is truncated, so 90 minutes gives "1h ago" and 47 hours gives "1d ago". A time
        // in the future yields a negative span and reads "just now".
        var elapsed = DateTimeOffset.UtcNow - when;
        if (elapsed.TotalMinutes < 1)
        {
            return "just now";
        }

        if (elapsed.TotalHours < 1)
        {
            return $"{(int)elapsed.TotalMinutes}m ago";
        }

        if (elapsed.TotalDays < 1)
        {
            return $"{(int)elapsed.TotalHours}h ago";
        }

        return $"{(int)elapsed.TotalDays}d ago";
    }

    private void NewSession()
    {
        // Clears relink and preselected agent so the picker opens as a plain new-session dialog.
        _pickerRelink = null;
        _pickerAgent = null;
        _pickerOpen = true;
    }

    private void OnPickerRequested()
    {
        // The relink path and preselected agent are copied from the shared picker state. The
        // render is queued rather than awaited because this handler is synchronous.
        _pickerRelink = Picker.RelinkPath;
        _pickerAgent = Picker.PreselectAgentId;
        _pickerOpen = true;
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task ConfirmDeleteAsync()
    {
        var target = _deleteTarget;
        _deleteTarget = null;
        if (target is null)
        {
            return;
        }

        // IsActive is checked before the removal and refresh. If the removed folder was the one
        // open, the session status is reset and the app returns to the root route.
        var wasActive = IsActive(target);
        await Dispatcher.SendAsync(new RemoveRecentFolderCommand(target.Path, target.AgentId));
        await RefreshAsync();
        if (wasActive)
        {
            SessionStatus.Set(AgentStatus.Off, null, null, null);
            Nav.NavigateTo("/");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Every subscription is removed here, and WorktreeFocus.Changed also maps to
        // OnStatusChanged. The activity token is cancelled before it is disposed.
        Nav.LocationChanged -= OnLocationChanged;
        SessionStatus.Changed -= OnStatusChanged;
        Picker.Requested -= OnPickerRequested;
        Settings.OpenRequested -= OnSettingsOpenRequested;
        WorktreeFocus.Changed -= OnStatusChanged;
        _activityCts?.Cancel();
        _activityCts?.Dispose();

        if (_shortcuts is not null)
        {
            // JavaScript interop failures during teardown are swallowed so that each later cleanup
            // step still runs.
            try
            {
                await _shortcuts.InvokeVoidAsync("unregister");
            }
            catch
            {
            }

            try
            {
                await _shortcuts.DisposeAsync();
            }
            catch
            {
            }
        }

        if (_layout is not null)
        {
            try
            {
                await _layout.DisposeAsync();
            }
            catch
            {
            }
        }

        // The self reference is disposed last, after the JavaScript modules that may hold it have
        // been unregistered and released.
        _selfRef?.Dispose();
    }
}
