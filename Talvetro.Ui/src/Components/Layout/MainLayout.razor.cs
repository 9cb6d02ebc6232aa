using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    private string? _currentPath;
    private bool _settingsOpen;
    private ElementReference _activeTabEl;     // restore focus when active closes/moves
    /// <summary>
    /// One-shot flag so focus moves back to the active tab after it closes or moves, once the
    /// element reference is valid again.
    /// </summary>
    private bool _focusActiveTab;
    private ElementReference _sidebarHandle;
    private IJSObjectReference? _layout;
    private ErrorBoundary? _bodyErrorBoundary;

    // Recent-folder picker dialog state
    private bool _pickerOpen;
    private string? _pickerRelink;  // project id to relink; null = open last-used / new picker
    private string? _pickerAgent;   // agent id to start (from an agent row); null = default agent
    private RecentFolder? _deleteTarget;
    private AgentDefinition? _agentDeleteTarget;  // pending custom-agent delete confirmation
    private DbConnection? _dbDeleteTarget;    // pending DB-connection delete confirmation
    private CancellationTokenSource? _activityCts;

    // Sidebar reorder drag state (native HTML5 drag and drop)
    private int? _dragIndex;
    /// <summary>
    /// Index of the sidebar row the drag is currently over, kept apart from the source index so the
    /// drop target can be shown before the move is applied.
    /// </summary>
    private int? _dragOverIndex;
    private int? _agentDragIndex;
    private int? _agentDragOverIndex;

    // Global keyboard shortcuts (one JS registration; C# enforces scope)
    private IJSObjectReference? _shortcuts;
    /// <summary>
    /// Handed to the JS shortcut module so it can call back into this layout; the JS side only
    /// registers keys, and this class decides which scope a shortcut applies to.
    /// </summary>
    private DotNetObjectReference<MainLayout>? _selfRef;

    // Custom-agent editor dialog state
    private bool _agentEditorOpen;
    private bool _edDefault;
    private bool _edDarkOnly;   // agent hides from the deck in light mode

    // Gitea MCP connection state.
    private GiteaConnectionInfo? _giteaInfo;
    private string? _giteaError;
    private bool _giteaBusy;

    // GitLab MCP connection state.
    private GitLabConnectionInfo? _gitlabInfo;
    private string? _gitlabError;
    private bool _gitlabBusy;

    // Preview provider editor dialog state.
    private bool _previewEditorOpen;
    private string? _previewError;     // inline validation error

    // Database-connection editor dialog state.
    private bool _dbEditorOpen;
    private bool _dbTesting;
    private bool _dbTestOk;
    private string? _dbTestMsg;
    private string? _dbError;          // inline validation/test error

    // Local MCP endpoint state (deck-level, authorized once for all agents).
    private bool _mcpEnabled;

    // Elevated-tier consent dialog: when set, the user must explicitly enable
    // production writes via the "I understand" checkbox before the grant
    // persists.
    private bool _mcpConfirmOpen;
    /// <summary>
    /// Set only while the elevated-tier consent dialog is pending; holds the capability and tier
    /// the grant would apply to, and is null otherwise.
    /// </summary>
    private (McpCapabilityId Id, McpTier Tier)? _grantConfirm;
    /// <summary>
    /// Checkbox acknowledgement for the pending elevated grant; the grant persists only once this
    /// is true.
    /// </summary>
    private bool _grantAck;
}
