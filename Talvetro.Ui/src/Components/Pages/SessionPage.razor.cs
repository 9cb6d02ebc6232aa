/*
 * Holds the state of a routable Blazor component that answers any URL under /session/, with the
 * catch-all route parameter Path capturing the rest of the address, slashes included. Its fields
 * cover identifiers, busy and open flags, error text, element references and disposable handles.
 * The component also implements IDisposable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using System.Text.Json;
using Talvetro.Services;
using Talvetro.Ui.State;
using Talvetro.Operations;
using Talvetro.Operations.Repo;

namespace Talvetro.Ui.Components.Pages;

[Route("/session/{*Path}")]
public partial class SessionPage : ComponentBase, IDisposable
{
    private string? _activeId;
    private string? _repoRoot;
    private bool _busyWorktree;
    private DormantVm? _removeTarget;
    private bool _removeDeleteBranch;
    private WorktreeRemoveResult? _removeResult;
    private string? _error;
    private bool _missing;
    private bool _cloning;
    private string? _cloneError;
    private bool _menuOpen;
    private string? _routedFolder;
    /// <summary>
    /// Blazor fills element references only after the elements have rendered, so these hold default
    /// values until the first render completes.
    /// </summary>
    private ElementReference _filesDockHandle;
    private ElementReference _dbDockHandle;
    private ElementReference _dotnetDockHandle;
    private ElementReference _repoDockHandle;
    private RightDock? _wiredDock;

    /// <summary>
    /// This is a JavaScript object handle obtained through interop. It implements IAsyncDisposable,
    /// so releasing it is an asynchronous call.
    /// </summary>
    private IJSObjectReference? _layout;
    private string? _lastAgentId;
    private bool _configOpen;
    private bool _configSaving;
    private bool _configShowErrors;
    private int _workspaceEnvCount;
    private string? _autoClaimSlotId;
    private string? _activePreviewSlotId;
    private string? _dragId;
    private string? _dragOverId;
    private CancellationTokenSource? _activityCts;
    private bool _editingDesc;
    private int _fileRefVersion = -1;
    private string? _fileRefFolder;
    private IDisposable? _fileRefWatch;
    private int _changedCount;
    private bool _hasAnyDbConnections;
    private bool _isDotnetWorkspace;
    private string? _dotnetProbedCwd;
    private WorkspaceRepoResolution _repoResolution;
    private bool _repoAvailable;
    private bool _repoConnected;
    private bool _configRepoPickOpen;
}
