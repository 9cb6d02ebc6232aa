using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Cqrs;
using Talvetro.Operations.Files;
using Talvetro.Services;
using Talvetro.Ui.Files;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Files;

public partial class FilesPanel : ComponentBase, IDisposable
{
    [Inject] private IShellIntegration Shell { get; set; } = default!;
    [Inject] private IWorkspaceWatcher Watcher { get; set; } = default!;
    [Inject] private FilesState Files { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IDispatcher Dispatcher { get; set; } = default!;

    /// <summary>The workspace folder whose files are shown (one tree per tab).</summary>
    [Parameter] public string Folder { get; set; } = "";

    private readonly Dictionary<string, GitChange> _statusByPath = new(StringComparer.Ordinal);
    private readonly HashSet<string> _repoPaths = new(StringComparer.Ordinal);
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);

    private FileNode? _tree, _prunedTree, _fullTree;
    private GitStatus? _status;
    private int _changedCount;
    private const int HistoryLimit = 50;
    private bool _multiRepo => _repoPaths.Count > 0;
    private string _filter = "project"; // all | project | changed
    private bool _historyMode;   // shows the repo's commit history
    private CommitLog? _log;
    private string? _selectedSha;
    private IReadOnlyList<GitFileStatus>? _commitFiles;
    private bool _canHistory => _status is not null && !_multiRepo;  // commit history targets the one root repo

    private bool _refreshing;   // spins the header refresh
    private bool _loading;      // true until the first tree load finishes
    private CancellationTokenSource? _loadCts; // cancels an in-flight load when the folder changes
    private string? _error;     // message shown when the load throws; null = OK
    private string? _loadedFolder; // the folder whose tree/status we currently hold
    private IDisposable? _watchSub; // live watcher subscription for _loadedFolder
    private bool _refreshPending;   // a watcher event arrived while the panel was busy

    // Brief status toast under the header (rename/create/move results, errors).
    private string? _toast;
    private CancellationTokenSource? _toastCts;

    private FileTreeContext _ctx = default!;

    // Right-click context menu: the node it targets + its viewport position.
    private FileNode? _menuNode;
    private double _menuX, _menuY;
    private ElementReference _menuEl;   // the menu div — measured after paint to stay on screen
    private bool _menuMeasuring;        // true until OnAfterRenderAsync clamps the menu into the viewport

    // Inline rename: the path of the node whose row currently shows the editor.
    private string? _renamingPath;

    // Inline create: the directory that will receive the new entry
    // (""=root) — null when no create editor is open. The editor itself is rendered by FileTree.
    private string? _creatingInDir;
    private bool _creatingIsDir = true;

    // Confirmation modal for destructive delete; and a confirmation before discarding unsaved
    // editor edits to switch to another file.
    private FileNode? _deleteTarget;                                    // non-null → modal open
    private FileNode? _switchTarget;                                    // pending switch File → non-null opens the modal
    private bool _switchToEdit;                                         // the pending switch opens in edit mode (a file just created)
    private (CommitInfo commit, GitFileStatus file)? _pendingHistoryOpen; // history file awaiting the unsaved-edits confirm

    // Header ⋮ overflow menu — create actions live here.
    private bool _headerMenuOpen;
    private double _headerMenuX, _headerMenuY;
    private ElementReference _headerMenuEl;
    private bool _headerMenuMeasuring;

    // Drag & drop (move/copy): the node being dragged + the dir node under the cursor.
    private string? _dragSource;
    private string? _dragOverDir;

    // Drag-upload (js/upload.js): DotNet ref handed to the JS for batch callbacks, the conflict
    // modal state (non-null while deciding), and the per-drop progress tray (non-null while shown).
    private DotNetObjectReference<FilesPanel>? _selfRef;
    private ConflictState? _conflict;
    private UploadTray? _tray;
    // Dropzone + header upload trigger are armed once the tree renders.
    private ElementReference _treeEl;
    private bool _dropzoneArmed;

    /// <summary>Active file to reveal after the next render (ancestors expanded in
    /// OnFilesChanged; the row scrolled in OnAfterRenderAsync).</summary>
    private string? _revealTarget;
    private string? _pendingScrollPath;

    protected override void OnInitialized()
        => Files.Changed += OnFilesChanged;

    private void OnFilesChanged()
    {
        MaybeRevealActiveFile();
        // Files.Changed can fire from outside this circuit's context, so the render is marshalled.
        // Disposal races are ignored.
        try { InvokeAsync(StateHasChanged); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Expands the active file's ancestor dirs and queues a scroll to its row when it
    /// is visible under the current filter. Fires once per target change.</summary>
    private void MaybeRevealActiveFile()
    {
        // Clearing the target when the viewer is closed or on another folder lets the same path
        // reveal again when it is reopened here.
        if (!Files.IsOpen || !string.Equals(Files.Folder, Folder, StringComparison.Ordinal))
        {
            _revealTarget = null;
            return;
        }
        // Runs once per active-path change, so a user who collapses an ancestor afterwards is not
        // forced open again on every Files.Changed.
        if (string.Equals(Files.Path, _revealTarget, StringComparison.Ordinal))
            return;

        _revealTarget = Files.Path;
        if (Files.Path is { } path && IsVisibleUnderFilter(path))
        {
            ExpandAncestors(path);
            _pendingScrollPath = path;
        }
    }

    /// <summary>Whether every path segment resolves in the tree AND passes ShouldRender.
    /// False when the file is pruned away or filtered out.</summary>
    private bool IsVisibleUnderFilter(string path)
    {
        var node = _tree;
        if (node is null || string.IsNullOrEmpty(path)) return false;

        // Walks segment by segment from the root. For "src/app/main.cs" that is src, then app,
        // then main.cs, and each must exist and pass the current filter. A trailing match on a
        // directory returns false.
        foreach (var seg in path.Split('/'))
        {
            node = node.Children.FirstOrDefault(c => string.Equals(c.Name, seg, StringComparison.Ordinal));
            if (node is null || !ShouldRender(node)) return false;
        }
        return !node.IsDirectory;
    }

    /// <summary>Adds every ancestor dir path of <paramref name="path"/> to the expanded set.</summary>
    private void ExpandAncestors(string path)
    {
        // Adds every proper prefix ending before a slash. For "a/b/c.txt" that adds "a" and "a/b",
        // never the file itself.
        for (var i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1))
            _expanded.Add(path[..i]);
    }

    public void Dispose()
    {
        Files.Changed -= OnFilesChanged;
        _watchSub?.Dispose();
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _toastCts?.Dispose();
        _selfRef?.Dispose();
    }

    protected override async Task OnParametersSetAsync()
    {
        // One panel instance serves every tab: switching folders resets UI state + tree and reloads.
        if (!string.Equals(Folder, _loadedFolder, StringComparison.Ordinal))
        {
            _loadedFolder = Folder;
            _expanded.Clear();
            _historyMode = false;
            _log = null;
            _selectedSha = null;
            _commitFiles = null;

            // The old folder's subscription is dropped first so its events cannot trigger reloads
            // for the folder being replaced.
            _watchSub?.Dispose();
            _watchSub = string.IsNullOrEmpty(Folder) ? null : Watcher.Watch(Folder, OnWorkspaceChanged);

            // Cancelling the old source makes an in-flight refresh for the previous folder throw
            // OperationCanceledException, which RefreshSnapshotAsync swallows.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            _error = null;

            if (string.IsNullOrEmpty(Folder))
            {
                _fullTree = _tree = _prunedTree = null;
                _status = null;
                // FileTree is not rendered without a tree, so the null context is never read while
                // _tree is null.
                _ctx = null!;
                _loading = _refreshing = false;
                return;
            }

            // A cached snapshot lets the tree show at once with only the header spinner running.
            // Without one the panel shows the loading skeleton until RefreshSnapshotAsync
            // finishes.
            var snap = await Dispatcher.SendAsync(new GetCachedWorkspaceSnapshotQuery(Folder));
            if (snap is not null)
            {
                await ApplySnapshotAsync(snap);
                _loading = false;
                _refreshing = true;
            }
            else
            {
                _fullTree = _tree = _prunedTree = null;
                _status = null;
                _statusByPath.Clear();
                _repoPaths.Clear();
                _changedCount = 0;
                _ctx = null!;
                _loading = true;
                _refreshing = false;
            }

            // Fire-and-forget. The cached snapshot (if any) is already on screen, and this
            // background refresh replaces it when it lands, guarded by the token source identity.
            _ = RefreshSnapshotAsync(Folder, _loadCts);
        }
    }

    private async Task RefreshSnapshotAsync(string folder, CancellationTokenSource cts)
    {
        try
        {
            var snap = await Dispatcher.SendAsync(
                new RefreshWorkspaceSnapshotQuery(folder, false), cts.Token);
            await InvokeAsync(async () =>
            {
                // Checked on the circuit after the query returns: a folder switch replaces
                // _loadCts, so a result for the old folder is dropped instead of overwriting the
                // new folder's tree.
                if (cts != _loadCts) return;
                await ApplySnapshotAsync(snap);
                _loading = _refreshing = false;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            try
            {
                await InvokeAsync(() =>
                {
                    // Same staleness guard as the success path, so an error from an old folder's
                    // load never blanks the tree of the folder now shown.
                    if (cts != _loadCts) return;
                    _error = ex.Message;
                    _fullTree = _tree = _prunedTree = null;
                    _status = null;
                    _ctx = null!;
                    _loading = _refreshing = false;
                    StateHasChanged();
                });
            }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Watcher callback (thread pool). Marshals to the circuit.</summary>
    private void OnWorkspaceChanged()
    {
        // Watcher callbacks arrive off the circuit's sync context. Once the component is disposed,
        // InvokeAsync can throw ObjectDisposedException, which is ignored.
        try { InvokeAsync(AutoReloadAsync); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Reloads the tree + changed-files, unless the user is mid-interaction
    /// (rename / create inline editor, a menu or dialog open, an upload in flight) —
    /// a re-render then would destroy their input. In that case flag it for a deferred
    /// reload once they're done (FlushPendingAsync).</summary>
    private async Task AutoReloadAsync()
    {
        // A re-render during an inline edit, open menu, modal, drag or running upload would wipe
        // the user's input, so the reload is only flagged here and run later by FlushPendingAsync.
        if (IsInteracting())
        {
            _refreshPending = true;
            return;
        }
        _refreshPending = false;
        await LoadAsync();      // tree + status
        await SyncHistoryAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Every state listed here must be cleared through a path that calls FlushPendingAsync, or a
    /// deferred reload stays pending until the next watcher event.
    /// </summary>
    private bool IsInteracting() =>
        _renamingPath is not null || _creatingInDir is not null || _dragSource is not null
        || _deleteTarget is not null || _menuNode is not null || _headerMenuOpen
        || _conflict is not null || _tray is { Done: false };

    /// <summary>Runs the deferred reload after a dismiss, if a watcher event arrived meanwhile.</summary>
    private async Task FlushPendingAsync()
    {
        if (_refreshPending && !IsInteracting())
            await AutoReloadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            var saved = await JS.InvokeAsync<string?>("localStorage.getItem", "talvetro.filesFilter");
            // Only the three known filter values are accepted from storage, so a corrupted or
            // foreign value cannot select an unknown filter.
            if (saved is "all" or "project" or "changed" && saved != _filter)
            {
                _filter = saved;
                await SelectTreeAsync();
                StateHasChanged();
            }
        }

        // The menu is first drawn at the raw cursor point. After it paints, JS measures it and
        // returns the clamped position, and a second render moves it. The flag is cleared first so
        // this runs once per open.
        if (_menuMeasuring && _menuNode is not null)
        {
            _menuMeasuring = false;
            var p = await JS.InvokeAsync<double[]?>("talvetroClampToViewport", _menuEl);
            if (p is { Length: 2 }) { _menuX = p[0]; _menuY = p[1]; }
            StateHasChanged();
        }

        if (_headerMenuMeasuring && _headerMenuOpen)
        {
            _headerMenuMeasuring = false;
            var p = await JS.InvokeAsync<double[]?>("talvetroClampToViewport", _headerMenuEl);
            if (p is { Length: 2 }) { _headerMenuX = p[0]; _headerMenuY = p[1]; }
            StateHasChanged();
        }

        // Arm the tree dropzone once the tree has rendered. DotNetObjectReference is
        // disposed in Dispose() (CA2000 can't see through the property assignment).
        if (!_dropzoneArmed && _tree is not null)
        {
            _dropzoneArmed = true;
            _selfRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("talvetroUpload.armDropzone", _treeEl, _selfRef);
            await JS.InvokeVoidAsync("talvetroUpload.armUploadTriggers", _treeEl, _selfRef);
        }

        if (_pendingScrollPath is { } target)
        {
            _pendingScrollPath = null;
            // The row may no longer exist, for example after a filter change, so JS failures are
            // ignored.
            try { await JS.InvokeVoidAsync("talvetroRevealRow", _treeEl, target); }
            catch (JSException) { }
        }
    }

    private void OpenHeaderMenu(MouseEventArgs e)
    {
        _headerMenuOpen = true;
        _headerMenuX = e.ClientX;
        // Offset a little below the cursor so the menu does not open under the pointer.
        _headerMenuY = e.ClientY + 6;
        _headerMenuMeasuring = true;
        StateHasChanged();
    }

    private void CloseHeaderMenu()
    {
        _headerMenuOpen = false;
        StateHasChanged();
        _ = FlushPendingAsync();
    }

    /// <summary>JS-invokable from js/upload.js — hand the staged batch to the drop tray flow.</summary>
    [JSInvokable]
    public async Task OnFilesDropped(string destDir, string id, UploadItemInfo[] items)
    {
        // Only one tray exists at a time. While it is still running, a new drop is discarded on
        // the JS side so its staged files are released.
        if (_tray is { Done: false })
        {
            // An upload is still running: discard the new batch rather than stack two trays.
            await JS.InvokeVoidAsync("talvetroUpload.discard", id);
            await Flash("An upload is already in progress");
            return;
        }
        await ProcessBatchAsync(new UploadBatch(id, items), destDir);
    }

    /// <summary>Top-level names of <paramref name="batch"/> colliding with existing entries
    /// at <paramref name="destDir"/> in the current tree. Opens the conflict modal on any
    /// collision, else uploads straight away.</summary>
    private async Task ProcessBatchAsync(UploadBatch batch, string destDir)
    {
        // An empty id or batch has nothing to stage or discard.
        if (string.IsNullOrEmpty(batch.Id) || batch.Items.Length == 0) return;

        var existing = NamesAt(destDir);
        // Only top-level names are compared, and with ordinal matching. For example, dropping
        // "a.txt" and "img/" into a dir that holds "a.txt" flags "a.txt" only.
        var names = batch.Items.Where(i => existing.Contains(i.Name)).Select(i => i.Name).ToList();
        if (names.Count > 0)
        {
            _conflict = new ConflictState { Batch = batch, DestDir = destDir, Names = names,
                                            DestLabel = LabelFor(destDir) };
            StateHasChanged();
            return;
        }
        // With no collisions the mode has no effect; "keepboth" is passed as the neutral default.
        await StartUploadAsync(batch, destDir, "keepboth", []);
    }

    /// <summary>Conflict-modal choice — kicks off the real upload for the last batch with the
    /// applied mode/skip list.</summary>
    private async Task ResolveConflictAsync(string choice)
    {
        var c = _conflict;
        _conflict = null;
        if (c is null) return;
        // Every choice other than "overwrite" maps to "keepboth". "skip" instead marks the
        // colliding items by index, so the remaining items still upload.
        var conflictMode = choice == "overwrite" ? "overwrite" : "keepboth";
        // Indexes are positions in Batch.Items. For items [a, b, c] with "b" and "c" colliding,
        // skip is [1, 2]. The JS side and the tray both use this same indexing.
        var skip = choice == "skip"
            ? c.Batch.Items.Select((it, i) => (it, i))
                .Where(x => c.Names.Contains(x.it.Name))
                .Select(x => x.i).ToArray()
            : [];
        await StartUploadAsync(c.Batch, c.DestDir, conflictMode, skip);
    }

    private async Task CancelConflictAsync()
    {
        var id = _conflict?.Batch.Id;
        _conflict = null;
        if (!string.IsNullOrEmpty(id))
            await JS.InvokeVoidAsync("talvetroUpload.discard", id);
        StateHasChanged();
        await FlushPendingAsync();
    }

    /// <summary>Builds the tray from the batch, then hands the actual POST(s) to JS.
    /// Completion/errors come back via the DotNetObjectReference.</summary>
    private async Task StartUploadAsync(UploadBatch batch, string destDir, string conflict, int[] skip)
    {
        // Reused if the dropzone already created it, so only one reference exists and Dispose
        // releases it.
        _selfRef ??= DotNetObjectReference.Create(this);
        var tray = new UploadTray
        {
            Id = batch.Id,
            DestLabel = LabelFor(destDir),
            Items = batch.Items.Select((it, i) => new TrayItem
            {
                Name = it.Name, IsDir = it.IsDir,
                Status = skip.Contains(i) ? "skipped" : "queued",
            }).ToList(),
        };
        _tray = tray;
        StateHasChanged();
        try
        {
            await JS.InvokeVoidAsync("talvetroUpload.start", batch.Id, conflict, skip, _selfRef);
        }
        catch (Exception ex)
        {
            // Cleared only if this call's tray is still the current one, so a newer tray is never
            // removed by an older failure.
            if (ReferenceEquals(_tray, tray)) _tray = null;
            await FlashUploadError(ex);
        }
    }

    /// <summary>JS-invokable from js/upload.js — every batch POST settled.</summary>
    [JSInvokable]
    public async Task OnUploadComplete(string id, int uploaded, bool cancelled)
    {
        var tray = _tray;
        // Stale or duplicate completion calls are ignored: only the first completion for the
        // current tray's id counts.
        if (tray is null || !string.Equals(tray.Id, id, StringComparison.Ordinal) || tray.Done) return;
        tray.Done = true;
        tray.Cancelled = cancelled;

        await LoadAsync();   // one reload post-batch
        StateHasChanged();

        var msg = cancelled
            ? (uploaded > 0 ? $"Upload cancelled — {uploaded} kept" : "Upload cancelled")
            : $"Uploaded {uploaded} item{(uploaded == 1 ? "" : "s")} → {tray.DestLabel}";
        await Flash(msg);
        // Not awaited, so the completion callback returns to JS without waiting for the tray's
        // hide delay.
        _ = DismissTrayAfter(tray.Id);
    }

    /// <summary>The upload start threw. A cancel or disconnect is not a
    /// failure; anything else is a generic error.</summary>
    private async Task FlashUploadError(Exception ex)
    {
        if (ex is OperationCanceledException or JSDisconnectedException)
            return;
        await Flash("Upload failed");
    }

    private async Task CancelUploadAsync()
    {
        if (_tray is null) return;
        await JS.InvokeVoidAsync("talvetroUpload.cancel", _tray.Id);
    }

    /// <summary>Quick settle visual, then the tray hides.</summary>
    private async Task DismissTrayAfter(string id)
    {
        try
        {
            await Task.Delay(1800);
            // The id check keeps this delayed hide from closing a tray from a later upload that
            // started within the delay.
            if (_tray is { Done: true } && _tray.Id == id)
            {
                _tray = null;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (ObjectDisposedException) { }
    }

    [JSInvokable]
    public Task OnUploadProgress(int index, int pct)
    {
        // Indexes come from JS, so out-of-range values are dropped. Progress never moves an item
        // back out of done, skipped or error.
        if (_tray is { } tray && index >= 0 && index < tray.Items.Count)
        {
            var item = tray.Items[index];
            if (item.Status is "queued" or "uploading")
            {
                item.Status = "uploading";
                item.Pct = pct;
                _ = InvokeAsync(StateHasChanged);
            }
        }
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnUploadItemDone(int index, string status)
    {
        if (_tray is { } tray && index >= 0 && index < tray.Items.Count)
        {
            var item = tray.Items[index];
            item.Status = status;
            if (status == "done") item.Pct = 100;
            _ = InvokeAsync(StateHasChanged);
        }
        return Task.CompletedTask;
    }

    /// <summary>Top-level child names at destDir, walking the current tree. Empty set when
    /// the tree or the dir is missing.</summary>
    private HashSet<string> NamesAt(string destDir)
    {
        // Directory segments only. If any segment is missing or names a file, an empty set is
        // returned, so every dropped item counts as non-colliding.
        var node = _tree;
        if (node is null) return new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(destDir))
        {
            foreach (var seg in destDir.Split('/'))
            {
                node = node.Children.FirstOrDefault(c => c.IsDirectory && string.Equals(c.Name, seg, StringComparison.Ordinal));
                if (node is null)
                    return new HashSet<string>(StringComparer.Ordinal);
            }
        }
        return node.Children.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Human label for a destDir rel path — the path itself, or the tree root's
    /// name when the drop lands at the project root.</summary>
    private string LabelFor(string destDir) =>
        !string.IsNullOrEmpty(destDir) ? destDir : _tree?.Name ?? "the project";

    private async Task LoadAsync()
    {
        if (string.IsNullOrEmpty(Folder))
        {
            _fullTree = _tree = _prunedTree = null;
            _status = null;
            _error = null;
            return;
        }
        try
        {
            // true on this query marks a full reload, unlike the background refresh in
            // RefreshSnapshotAsync. Cancels with the current folder's token source.
            var snap = await Dispatcher.SendAsync(
                new RefreshWorkspaceSnapshotQuery(Folder, true), _loadCts?.Token ?? CancellationToken.None);
            await ApplySnapshotAsync(snap);
            _loading = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _error = ex.Message;
            _fullTree = _tree = _prunedTree = null;
            _status = null;
            _ctx = null!;
            _loading = false; // a failed first load shows the error, not the skeleton
        }
    }

    private async Task ApplySnapshotAsync(WorkspaceSnapshot snap)
    {
        _prunedTree = snap.PrunedTree;
        // The unpruned tree belongs to the previous snapshot, so it is dropped and fetched again
        // by SelectTreeAsync when the "all" filter is active.
        _fullTree = null;
        _status = snap.Status;
        _statusByPath.Clear();
        foreach (var f in _status?.Files ?? [])
            _statusByPath[f.Path] = f.Change;
        _changedCount = ChangedFileCount.Of(_status);
        _repoPaths.Clear();
        foreach (var r in _status?.Repos ?? [])
            if (r.Path.Length > 0) _repoPaths.Add(r.Path);
        // A fresh snapshot covers any watcher event that was deferred, so the pending reload is
        // discarded.
        _refreshPending = false;
        await SelectTreeAsync();
        BuildContext();
        _error = null;
    }

    private async Task RetryLoadAsync()
    {
        _error = null;
        // The skeleton is shown only when there is no tree to keep on screen during the retry.
        _loading = _tree is null;
        StateHasChanged();
        await LoadAsync();
        _loading = false;
        StateHasChanged();
    }

    /// <summary>Rebuilds the per-tree context handed to FileTree.</summary>
    private void BuildContext() => _ctx = new FileTreeContext
    {
        StatusOf = p => _statusByPath.GetValueOrDefault(p, GitChange.None),
        IsExpanded = p => _expanded.Contains(p),
        ToggleDir = ToggleDir,
        OpenFile = OpenFile,
        ChangedUnder = ChangedUnder,
        IsRelevant = IsRelevant,
        ShouldRender = ShouldRender,
        IsRepo = p => _repoPaths.Contains(p),
        IsActiveFile = p => Files.IsOpen && string.Equals(Files.Folder, Folder, StringComparison.Ordinal)
                                        && string.Equals(Files.Path, p, StringComparison.Ordinal),
        Filter = _filter,
        OpenMenu = OpenMenu,
        StartRename = StartRename,
        RenamingPath = () => _renamingPath,
        CommitRename = (n, name) => _ = CommitRenameAsync(n, name),
        CancelRename = () =>
        {
            _renamingPath = null;
            StateHasChanged();
            _ = FlushPendingAsync();
        },
        CreatingInDir = () => _creatingInDir,
        CreatingIsDir = () => _creatingIsDir,
        CommitCreate = name => _ = CommitCreateAsync(name),
        CancelCreate = CancelCreate,
        DragSource = () => _dragSource,
        BeginDrag = p => { _dragSource = p; StateHasChanged(); },
        EndDrag = () =>
        {
            _dragSource = null;
            _dragOverDir = null;
            StateHasChanged();
            _ = FlushPendingAsync();
        },
        DragOverDir = () => _dragOverDir,
        SetDragOver = d => { _dragOverDir = d; StateHasChanged(); },
        PerformDrop = (destDir, copy) => _ = PerformDropAsync(destDir, copy),
    };

    /// <summary>Drop handling: move, or copy on Alt/Ctrl. destDir = "" → project root.</summary>
    private async Task PerformDropAsync(string destDir, bool copy)
    {
        var src = _dragSource;
        _dragSource = null;
        _dragOverDir = null;
        if (string.IsNullOrEmpty(src)) return;
        // The last path segment. For "src/a.txt" that is "a.txt", and for "a.txt" it stays
        // "a.txt".
        var name = src.Contains('/') ? src[(src.LastIndexOf('/') + 1)..] : src;
        var destLabel = string.IsNullOrEmpty(destDir) ? "the project root" : destDir;

        try
        {
            string newPath = copy
                ? await Dispatcher.SendAsync(new CopyNodeCommand(Folder, src, destDir))
                : await Dispatcher.SendAsync(new MoveNodeCommand(Folder, src, destDir));
            // A copy leaves the source in place, so only a move can leave the viewer pointing at a
            // path that is gone.
            if (!copy)
                CloseViewerIfAffected(src);
            await LoadAsync();
            // Adds " as …" when the service gave the entry a different name at the destination.
            var toast = copy
                ? $"Copied “{name}” → {destLabel}" + (Path.GetFileName(newPath) != name ? $" as “{Path.GetFileName(newPath)}”" : "")
                : $"Moved “{name}” → {destLabel}" + (Path.GetFileName(newPath) != name ? $" as “{Path.GetFileName(newPath)}”" : "");
            await Flash(toast);
        }
        catch (Exception ex) { await Flash(ex.Message); }
    }

    // ── context menu ───────────────────────────────────────────────

    private void OpenMenu(FileNode node, double x, double y)
    {
        _menuNode = node; _menuX = x; _menuY = y;
        _menuMeasuring = true; // clamped into the viewport after this render paints it
        StateHasChanged();
    }

    private void CloseMenu()
    {
        _menuNode = null;
        StateHasChanged();
        _ = FlushPendingAsync();
    }

    private void StartRename(FileNode node)
    {
        _renamingPath = node.Path;
        BuildContext();
        StateHasChanged();
    }

    private async Task CommitRenameAsync(FileNode node, string newName)
    {
        // The editor is closed before the await, so a watcher reload during the rename is not
        // deferred and the editor is not shown again.
        _renamingPath = null;
        BuildContext();
        // A blank name or an unchanged name closes the editor without sending a command.
        if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, node.Name, StringComparison.Ordinal))
        {
            StateHasChanged();
            return;
        }
        try
        {
            var newPath = await Dispatcher.SendAsync(
                new RenameNodeCommand(Folder, node.Path, newName));
            // A file open under the old name (or inside a renamed folder) now points at a ghost.
            CloseViewerIfAffected(node.Path);
            await LoadAsync();
            await Flash($"Renamed “{node.Name}” to “{Path.GetFileName(newPath)}”");
        }
        catch (Exception ex) { await Flash(ex.Message); }
    }

    // ── create file / folder ───────────────────────────────────────

    private void StartCreate(string destDir, bool isDir)
    {
        _renamingPath = null;
        _creatingInDir = destDir;
        _creatingIsDir = isDir;
        if (!string.IsNullOrEmpty(destDir)) _expanded.Add(destDir); // show the new entry in place
        BuildContext();
        StateHasChanged();
    }

    private async Task CommitCreateAsync(string name)
    {
        // Read before clearing, because clearing closes the editor and makes IsInteracting false.
        var dir = _creatingInDir;
        var isDir = _creatingIsDir;
        _creatingInDir = null;
        BuildContext();
        if (dir is null || string.IsNullOrWhiteSpace(name))
        {
            StateHasChanged();
            await FlushPendingAsync();
            return;
        }
        try
        {
            string newPath;
            if (isDir)
            {
                newPath = await Dispatcher.SendAsync(
                    new CreateFolderNodeCommand(Folder, dir, name));
                await LoadAsync();
                // Added after the reload so the new folder shows expanded.
                _expanded.Add(newPath);
                await Flash($"Created folder “{Path.GetFileName(newPath)}”");
            }
            else
            {
                newPath = await Dispatcher.SendAsync(
                    new CreateFileNodeCommand(Folder, dir, name));
                await LoadAsync();
                // Straight into editing — that's why you create a file — once unsaved edits in the
                // viewer are kept or discarded in the confirmation modal.
                if (Files.IsOpen && Files.EditorDirty)
                    (_switchTarget, _switchToEdit) = (new FileNode(newPath, Path.GetFileName(newPath), false, []), true);
                else
                    Files.Open(Folder, newPath, true);
                await Flash($"Created file “{Path.GetFileName(newPath)}”");
            }
        }
        catch (Exception ex) { await Flash(ex.Message); }
    }

    private void CancelCreate()
    {
        _creatingInDir = null;
        BuildContext();
        StateHasChanged();
        _ = FlushPendingAsync();
    }

    // ── duplicate ──────────────────────────────────────────────────

    private async Task DuplicateAsync(FileNode node)
    {
        // The menu is closed before the await. CloseMenu runs any deferred reload, and LoadAsync
        // runs again after the duplicate.
        CloseMenu();
        try
        {
            var newPath = await Dispatcher.SendAsync(
                new DuplicateNodeCommand(Folder, node.Path));
            await LoadAsync();
            await Flash($"Duplicated “{node.Name}” as “{Path.GetFileName(newPath)}”");
        }
        catch (Exception ex) { await Flash(ex.Message); }
    }

    // ── reveal in the OS file manager ─────────────────────────────

    private static string RevealLabel =>
        OperatingSystem.IsWindows() ? "Show in Explorer" :
        OperatingSystem.IsMacOS()   ? "Show in Finder" :
                                       "Show in file manager";

    private static string RevealWorkspaceLabel =>
        OperatingSystem.IsWindows() ? "Show workspace in Explorer" :
        OperatingSystem.IsMacOS()   ? "Show workspace in Finder" :
                                       "Show workspace in file manager";

    private async Task RevealAsync(FileNode? node)
    {
        CloseMenu();
        CloseHeaderMenu();
        try
        {
            // A null node reveals the workspace root, via the empty relative path.
            await Dispatcher.SendAsync(new RevealNodeCommand(Folder, node?.Path ?? ""));
        }
        catch (Exception ex) { await Flash(ex.Message); }
    }

    // ── delete (gated by a confirmation modal) ─────────────────────

    private async Task ConfirmDeleteAsync()
    {
        // Cleared before the command, so the modal closes even when the delete throws.
        var target = _deleteTarget;
        _deleteTarget = null;
        if (target is null) return;
        try
        {
            await Dispatcher.SendAsync(new DeleteNodeCommand(Folder, target.Path));
            CloseViewerIfAffected(target.Path);
            await LoadAsync();
            await Flash($"Deleted {(target.IsDirectory ? "folder" : "file")} “{target.Name}”");
        }
        catch (Exception ex) { await Flash(ex.Message); }
    }

    // ── download ───────────────────────────────────────────────────

    private string DownloadUrl(string path, bool zip) =>
        $"/files/download?folder={Uri.EscapeDataString(Folder)}&path={Uri.EscapeDataString(path)}&zip={(zip ? "true" : "false")}";

    /// <summary>The download itself is a direct link navigation; this closes the menu and,
    /// for a folder, announces the zip being prepared.</summary>
    private async Task DownloadNodeAsync(FileNode node)
    {
        // Read before CloseMenu, which clears _menuNode.
        var name = node.Name;
        var isDir = node.IsDirectory;
        CloseMenu();
        if (isDir)
            await Flash($"Preparing {name}.zip…");
    }

    private async Task DownloadProjectAsync()
    {
        CloseHeaderMenu();
        await Flash("Preparing project.zip…");
    }

    /// <summary>Closes the sidebar viewer if it is open on the same workspace and path or any file
    /// under it — used after a rename/move/delete that would otherwise leave it pointing at a ghost.</summary>
    private void CloseViewerIfAffected(string changedPath)
    {
        if (!Files.IsOpen || !string.Equals(Files.Folder, Folder, StringComparison.Ordinal) || Files.Path is null)
            return;
        // The trailing slash keeps "src" from matching "src2/x". For a deleted folder "src", both
        // "src" and "src/a.cs" close the viewer.
        if (string.Equals(Files.Path, changedPath, StringComparison.Ordinal) ||
            Files.Path.StartsWith(changedPath + "/", StringComparison.Ordinal))
            Files.Close();
    }

    /// <summary>Number of changed paths under <paramref name="dirPath"/> — the number a folder's
    /// row badge shows.</summary>
    private int ChangedUnder(string dirPath)
    {
        // Linear in the number of changed paths and called for each folder row. The slash stops
        // "lib" from counting "library/x".
        var prefix = dirPath + "/";
        int count = 0;
        foreach (var p in _statusByPath.Keys)
            if (p.StartsWith(prefix, StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>Files: in the changed set; dirs: anything changed under them.</summary>
    private bool IsRelevant(FileNode node) => node.IsDirectory
        ? ChangedUnder(node.Path) > 0
        : _statusByPath.ContainsKey(node.Path);

    /// <summary>Resolves which tree to render for the current filter. project keeps the
    /// pruned tree; all lazily fetches the unpruned tree once per folder. changed reuses the
    /// pruned tree.</summary>
    private async Task SelectTreeAsync()
    {
        if (_filter == "all")
        {
            if (_fullTree is null && !string.IsNullOrEmpty(Folder))
            {
                // If cancelled, _fullTree stays null and _tree becomes null until the next
                // selection tries again.
                try { _fullTree = await Dispatcher.SendAsync(new GetWorkspaceTreeQuery(Folder, true), _loadCts?.Token ?? CancellationToken.None); }
                catch (OperationCanceledException) { }
            }
            _tree = _fullTree;
        }
        else
        {
            _tree = _prunedTree;
        }
    }

    /// <summary>Visibility predicate for FileTree. all always; project hides dot-entries;
    /// changed is the dirty set.</summary>
    private bool ShouldRender(FileNode node) => _filter switch
    {
        "changed"  => IsRelevant(node),
        "project"  => !node.Name.StartsWith('.'),
        _          => true,
    };

    private void ToggleDir(string path)
    {
        // Remove returns false when the path was absent, so a single lookup flips the state.
        if (!_expanded.Remove(path)) _expanded.Add(path);
        StateHasChanged();
    }

    private void OpenFile(FileNode node)
    {
        // Dirty check first: a switch from another folder/file in the open viewer counts too.
        // Keep/Discard live in the confirmation modal, not in the viewer.
        if (Files.IsOpen && Files.EditorDirty
            && (!string.Equals(Files.Folder, Folder, StringComparison.Ordinal)
                || !string.Equals(Files.Path, node.Path, StringComparison.Ordinal)))
        {
            _switchTarget = node;
            StateHasChanged();
            return;
        }
        Files.Open(Folder, node.Path);
    }

    private void ConfirmSwitch()
    {
        var target = _switchTarget;
        var toEdit = _switchToEdit;
        CancelSwitch();
        if (target is not null)
            Files.Open(Folder, target.Path, toEdit);
    }

    private void CancelSwitch() => (_switchTarget, _switchToEdit) = (null, false);

    // ── history mode ───────────────────────────────────────────────

    private async Task ToggleHistoryAsync()
    {
        if (_historyMode) { LeaveHistory(); StateHasChanged(); return; }
        _historyMode = true;
        _selectedSha = null;
        _commitFiles = null;
        StateHasChanged();
        await LoadHistoryAsync();
        StateHasChanged();
    }

    private async Task LoadHistoryAsync(bool showLoading = true)
    {
        if (showLoading)
            _log = null;
        _log = await Dispatcher.SendAsync(new GetCommitLogQuery(Folder, HistoryLimit));
    }

    /// <summary>Workspace fs events re-read status — keep an open history view
    /// current. Called after _status is refreshed.</summary>
    private async Task SyncHistoryAsync()
    {
        if (!_historyMode) return;
        // Status may now report several repos or none, and history only targets a single root
        // repo.
        if (!_canHistory) { LeaveHistory(); return; }
        // The old list stays visible while the new one loads, so the view does not flash empty on
        // every watcher event.
        await LoadHistoryAsync(showLoading: false);
        // A selected commit that dropped out of the latest HistoryLimit entries is deselected.
        if (_selectedSha is not null && _log is not null
            && !_log.Commits.Any(c => string.Equals(c.Sha, _selectedSha, StringComparison.Ordinal)))
        {
            _selectedSha = null;
            _commitFiles = null;
        }
    }

    private void LeaveHistory()
    {
        _historyMode = false;
        _selectedSha = null;
        _commitFiles = null;
        _pendingHistoryOpen = null;
        // History-opened viewer state: close it so no stale sha outlives the view.
        if (Files.IsOpen && !string.IsNullOrEmpty(Files.CommitSha)
            && string.Equals(Files.Folder, Folder, StringComparison.Ordinal))
            Files.Close();
    }

    private async Task SelectCommitAsync(string sha)
    {
        // Clicking the selected commit again collapses it.
        if (string.Equals(sha, _selectedSha, StringComparison.Ordinal))
        {
            _selectedSha = null; _commitFiles = null;
            StateHasChanged();
            return;
        }
        _selectedSha = sha;
        _commitFiles = null;
        StateHasChanged();          // expand immediately — the fetch can take a moment
        var commitFiles = await Dispatcher.SendAsync(new GetCommitFilesQuery(Folder, sha));
        // A slower fetch for an earlier click can finish last and overwrite this one; selection
        // does not guard against it.
        _commitFiles = commitFiles;
        StateHasChanged();
    }

    /// <summary>Opens a commit's file in the viewer. Gated on the editor-dirty modal
    /// whenever the editor holds unsaved edits, so they never get discarded without asking.</summary>
    private void OpenCommitFile(CommitInfo commit, GitFileStatus file)
    {
        // Unlike OpenFile, this always asks while the editor is dirty, because a commit view
        // always replaces the working-copy editor.
        if (Files.IsOpen && Files.EditorDirty)
        {
            _pendingHistoryOpen = (commit, file);
            StateHasChanged();
            return;
        }
        Files.Open(Folder, file.Path, commitSha: commit.Sha, commitSubject: commit.Subject);
    }

    /// <summary>Discard edits and show the commit's version.</summary>
    private void ConfirmHistoryOpen()
    {
        var p = _pendingHistoryOpen;
        _pendingHistoryOpen = null;
        if (p is { commit: var commit, file: var file })
            Files.Open(Folder, file.Path, commitSha: commit.Sha, commitSubject: commit.Subject);
    }

    private static string ChangeLetter(GitChange c) => c switch
    {
        GitChange.Added => "A",
        GitChange.Deleted => "D",
        GitChange.Untracked => "U",
        _ => "M",
    };

    private static string RelativeTime(DateTimeOffset when)
    {
        var span = DateTimeOffset.Now - when;
        // Future timestamps, for example from clock skew, read as "just now".
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h";
        if (span.TotalDays < 30) return $"{(int)span.TotalDays}d";
        // Months are 30-day blocks. For example, 95 days shows "3mo", and 400 days shows "1y".
        if (span.TotalDays < 365) return $"{(int)(span.TotalDays / 30)}mo";
        return $"{(int)(span.TotalDays / 365)}y";
    }

    private async Task SetFilterAsync(string filter)
    {
        _filter = filter;
        // The spinner runs only when a network fetch of the full tree will actually happen.
        var fetchingFull = filter == "all" && _fullTree is null && !string.IsNullOrEmpty(Folder);
        if (fetchingFull) { _refreshing = true; StateHasChanged(); }
        await SelectTreeAsync();
        if (fetchingFull) _refreshing = false;
        BuildContext();
        StateHasChanged();
        // Saved after the tree switch so the UI responds first.
        await JS.InvokeVoidAsync("localStorage.setItem", "talvetro.filesFilter", filter);
    }

    /// <summary>Refresh = reload the tree + changed-files from disk. Spins via
    /// <c>_refreshing</c>; the result is reported through the toast (<see cref="Flash"/>).</summary>
    private async Task RefreshAsync()
    {
        _refreshing = true;
        StateHasChanged();
        await LoadAsync();
        await SyncHistoryAsync();
        // A short delay so the spinner is visible even when the reload is instant.
        await Task.Delay(350);
        _refreshing = false;
        await Flash("Files refreshed");
    }

    private async Task Flash(string message)
    {
        _toast = message;            // set before render so the toast element mounts visible
        StateHasChanged();
        // A new message cancels the previous toast's timer, so an older toast cannot clear a newer
        // one early.
        _toastCts?.Cancel();
        _toastCts?.Dispose();
        _toastCts = new CancellationTokenSource();
        var token = _toastCts.Token;
        try
        {
            await Task.Delay(2600, token);
            _toast = null;
            await InvokeAsync(StateHasChanged);
        }
        catch (TaskCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>One top-level entry of a drop batch.</summary>
    public sealed record UploadItemInfo(string Name, long Size, bool IsDir, int Count);

    /// <summary>A staged drop batch sent by js/upload.js.</summary>
    private sealed record UploadBatch(string Id, UploadItemInfo[] Items);

    private sealed class ConflictState
    {
        public required UploadBatch Batch { get; init; }
        public required string DestDir { get; init; }
        public required List<string> Names { get; init; }
        public required string DestLabel { get; init; }
    }

    private sealed class TrayItem
    {
        public required string Name { get; init; }
        public bool IsDir { get; init; }
        public string Status { get; set; } = "queued"; // queued | uploading | done | skipped | error
        public int Pct { get; set; }
    }

    private sealed class UploadTray
    {
        public required string Id { get; init; }
        public required string DestLabel { get; init; }
        public required List<TrayItem> Items { get; init; }
        public bool Done { get; set; }
        public bool Cancelled { get; set; }
        public int DoneCount => Items.Count(i => i.Status is "done" or "skipped" or "error");
        /// <summary>
        /// Finished items of any outcome count as 100%. For three items at done, 50 and 0, that is
        /// (100+50+0)/3, giving 50 with integer division.
        /// </summary>
        public int OverallPct => Items.Count == 0 ? 0 : Items.Sum(i => i.Status is "done" or "skipped" or "error" ? 100 : i.Pct) / Items.Count;
    }
}
