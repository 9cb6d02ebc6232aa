/*
 * Shows a modal that lets the user pick a project folder and an agent, then navigates to that
 * folder's session page. When the parent sets Open from false to true, the component resets its
 * state, loads the Gitea and GitLab connections and the agent list, and lists a starting folder.
 * Workspace mode walks folders through ListFolderChildrenQuery and can create a folder with
 * CreateFolderCommand. The repository modes hand browsing to GiteaBrowser, whose open and clone
 * callbacks lead to the session page. In relink mode only local folders are offered, and opening a
 * different folder first sends RelinkRecentCommand.
 */
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Cqrs;
using Talvetro.Operations.Folders;
using Talvetro.Operations.Agents;
using Talvetro.Operations.State;
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;
using Talvetro.Services;

namespace Talvetro.Ui.Components;

/// <summary>
/// Folder picker modal — the redesigned "open a project" launcher: a mode switch
/// between a browsable <b>Workspace</b> and the connected <b>Gitea</b> / <b>GitLab</b>
/// repositories, the agent that will launch into the choice, and a breadcrumb
/// navigator. Clicking <c>Open</c> (or selecting a repository) navigates to the
/// session page with that folder and agent. The switch only appears when at least
/// one provider is connected; with neither, it's the plain browser.
/// Driven by <see cref="Talvetro.Ui.State.PickerState"/>.
/// </summary>
public class FolderPicker : ComponentBase
{
    /// <summary>Scoped-CSS attribute shared with the component's stylesheet.</summary>
    private const string Scope = "b-apaujkypre";

    /// <summary>
    /// Navigation builds every session URL here; the dispatcher carries all queries and commands
    /// this picker sends.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDispatcher Dispatcher { get; set; } = default!;

    /// <summary>Which source the picker is showing. Workspace is always present.</summary>
    private enum PickerMode { Workspace, Gitea, GitLab }

    /// <summary>Bound from the shell's <see cref="Talvetro.Ui.State.PickerState"/>.</summary>
    [Parameter]
    public bool Open { get; set; }

    /// <summary>
    /// Every close path (Cancel, Open, repository open or clone, and the modal's own close) reports
    /// false here; the component never changes Open itself, so the parent owns visibility.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>
    /// When set, picking a folder relinks that old path to the new one (history /
    /// favorites follow the move) instead of just adding a new entry.
    /// </summary>
    [Parameter]
    public string? RelinkPath { get; set; }

    /// <summary>Agent to select when the picker opens, if it is still configured.</summary>
    [Parameter]
    public string? PreselectAgentId { get; set; }

    /// <summary>
    /// Filled on each open from ListAgentsQuery; the launcher bar renders one button per entry, in
    /// this order.
    /// </summary>
    private IReadOnlyList<AgentDefinition> _agents = [];
    /// <summary>
    /// Id of the chosen agent, or empty when no agents exist; it is passed to every folder query
    /// and session URL.
    /// </summary>
    private string _selectedAgentId = string.Empty;
    /// <summary>
    /// Open value from the previous parameter pass, used to detect the closed-to-open edge so that
    /// InitAsync runs once per opening and not on every re-render of the parent.
    /// </summary>
    private bool _wasOpen;

    /// <summary>
    /// Set by InitAsync to the first connected provider; after that only the mode switch buttons
    /// change it.
    /// </summary>
    private PickerMode _mode;
    /// <summary>
    /// Null while relinking or when no Gitea connection is returned; the derived flags below decide
    /// whether each switch button is drawn.
    /// </summary>
    private GiteaConnectionInfo? _gitea;
    private GitLabConnectionInfo? _gitlab;
    private bool _giteaConnected => _gitea is not null;
    private bool _gitlabConnected => _gitlab is not null;

    /// <summary>
    /// Last listing that loaded successfully; it stays in place when a later navigation fails, so
    /// the user keeps a usable view beside the error.
    /// </summary>
    private FolderListing? _listing;
    /// <summary>
    /// Message from the last failed listing or folder creation; a later successful listing clears
    /// it.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Root of the selected agent, handed to GiteaBrowser; empty when the id matches no agent.
    /// </summary>
    private string SelectedAgentRoot =>
        _agents.FirstOrDefault(a => a.Id == _selectedAgentId)?.Root ?? string.Empty;

    /// <summary>
    /// Shown in the footer; falls back to the word "agent" when the selected id matches nothing.
    /// </summary>
    private string SelectedAgentName =>
        _agents.FirstOrDefault(a => a.Id == _selectedAgentId)?.Name ?? "agent";

    private bool IsRelink => !string.IsNullOrEmpty(RelinkPath);

    /// <summary>
    /// Trims trailing separators first so Path.GetFileName returns the last folder name:
    /// "/home/me/proj/" gives "proj" rather than an empty string.
    /// </summary>
    private string RelinkName =>
        string.IsNullOrEmpty(RelinkPath) ? "" : Path.GetFileName(RelinkPath.TrimEnd('/', '\\'));

    protected override async Task OnParametersSetAsync()
    {
        // The dialog host stays mounted, so re-initialize each time it opens.
        if (Open && !_wasOpen)
        {
            // Set before the await, so a parameter pass that arrives while InitAsync is still
            // running does not start a second initialization.
            _wasOpen = true;
            await InitAsync();
        }
        else if (!Open)
        {
            // Resetting on close lets the next opening trigger InitAsync again.
            _wasOpen = false;
        }
    }

    /// <summary>
    /// Order matters: the connections decide the mode, the agent list decides the selected id, and
    /// only then can the first folder listing be requested for that agent.
    /// </summary>
    private async Task InitAsync()
    {
        // Clears any half-typed new-folder row and any stale listing or error from the previous
        // opening.
        _creating = false;
        _newName = string.Empty;
        _error = null;
        _listing = null;

        // Relink lists local folders only — a Gitea/GitLab repo isn't a folder on disk,
        // so skip the connection queries and open straight to Workspace.
        _gitea = IsRelink ? null : await Dispatcher.SendAsync(new GetGiteaConnectionQuery());
        // The queries run one after the other. Null means not connected, which hides that
        // provider's switch button.
        _gitlab = IsRelink ? null : await Dispatcher.SendAsync(new GetGitLabConnectionQuery());

        // Picks the first available source in the order Gitea, GitLab, Workspace. For example,
        // with only GitLab connected the picker opens on GitLab; while relinking both connections
        // are null, so it opens on Workspace.
        _mode = _gitea is not null ? PickerMode.Gitea : _gitlab is not null ? PickerMode.GitLab : PickerMode.Workspace;

        _agents = await Dispatcher.SendAsync(new ListAgentsQuery());
        // A requested agent wins when it still exists; otherwise the default, then the first.
        var preselected = PreselectAgentId is not null && _agents.Any(a => a.Id == PreselectAgentId)
            ? PreselectAgentId
            : null;
        // Fallback chain: the preselected id if it is still in the list, else the agent flagged
        // IsDefault, else the first agent, else empty. With agents [a, b(default)] and
        // PreselectAgentId "c", the result is "b".
        _selectedAgentId = preselected
            ?? _agents.FirstOrDefault(a => a.IsDefault)?.Id
            ?? _agents.FirstOrDefault()?.Id
            ?? string.Empty;

        // A null path lets ListFolderChildrenQuery choose the starting folder for the selected
        // agent.
        await NavigateAsync(null);
    }

    /// <summary>
    /// Switching agents restarts the listing from a null path for the new agent, so the current
    /// position is discarded rather than reused under another agent.
    /// </summary>
    private async Task SelectAgentAsync(string id)
    {
        // The id is set before the listing so that the query below is sent with the newly selected
        // agent.
        _selectedAgentId = id;
        await NavigateAsync(null);
    }

    /// <summary>
    /// Only changes which body renders; a Workspace listing already loaded is kept and shown again
    /// when switching back.
    /// </summary>
    private void SetMode(PickerMode mode) => _mode = mode;

    /// <summary>
    /// Called by GiteaBrowser in both provider modes. Uri.EscapeDataString also escapes '/', so a
    /// Dest of "/w/app" becomes "%2Fw%2Fapp" and stays one route segment, while the clone URL and
    /// branch travel as query values.
    /// </summary>
    private async Task OnCloneRepo(GiteaBrowser.GiteaCloneRequest req)
    {
        // Route through the session page so the clone shows live agent output.
        string url = $"/session/{Uri.EscapeDataString(req.Dest)}" +
                     $"?agent={Uri.EscapeDataString(_selectedAgentId)}" +
                     $"&clone={Uri.EscapeDataString(req.CloneUrl)}" +
                     $"&branch={Uri.EscapeDataString(req.Branch)}";
        // The close is reported before navigating so that the parent hides the modal even though
        // the page changes.
        await OpenChanged.InvokeAsync(false);
        Nav.NavigateTo(url);
    }

    /// <summary>
    /// Used when GiteaBrowser reports a repository that can be opened directly; the URL has the
    /// same shape as a workspace Open, with no clone or branch values.
    /// </summary>
    private async Task OnOpenRepo(string dest)
    {
        string url = $"/session/{Uri.EscapeDataString(dest)}?agent={Uri.EscapeDataString(_selectedAgentId)}";
        await OpenChanged.InvokeAsync(false);
        Nav.NavigateTo(url);
    }

    /// <summary>
    /// Lists the children of path for the selected agent. The listing replaces _listing only after
    /// the query returns, so a failed request leaves the previous breadcrumbs and folders on
    /// screen.
    /// </summary>
    private async Task NavigateAsync(string? path)
    {
        try
        {
            var query = new ListFolderChildrenQuery(path, _selectedAgentId);
            var listing = await Dispatcher.SendAsync(query);
            _listing = listing;
            _error = null;
        }
        catch (Exception ex)
        {
            // Only the message is kept, and it renders in the Workspace body above the toolbar.
            _error = ex.Message;
        }
    }

    // -- new folder ----------------------------------------------------------

    private bool _creating;
    /// <summary>
    /// Text bound to the new-folder input; cleared on create, on cancel and on each opening.
    /// </summary>
    private string _newName = string.Empty;

    /// <summary>
    /// Does nothing with no listing or a blank name, so pressing Enter on an empty row has no
    /// effect. The folder is created under the current CanonicalPath. On success the row closes and
    /// the picker moves into the new folder; on failure the row stays open with the name intact so
    /// the user can correct it.
    /// </summary>
    private async Task ConfirmCreate()
    {
        if (_listing is null || string.IsNullOrWhiteSpace(_newName)) return;
        try
        {
            var command = new CreateFolderCommand(_listing.CanonicalPath, _newName, _selectedAgentId);
            var created = await Dispatcher.SendAsync(command);
            _creating = false;
            _newName = string.Empty;
            // Moves to the path returned by the command rather than one built here, so the picker
            // lands on the folder as the handler actually created it.
            await NavigateAsync(created.Path);
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Only Enter submits; every other key is left to the input and its oninput binding.
    /// </summary>
    private async Task OnNewKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await ConfirmCreate();
    }

    /// <summary>
    /// Opens the folder currently listed, not a child, because clicking a child only navigates into
    /// it. Open is disabled while the listing is null, and the guard repeats that rule for any
    /// other caller.
    /// </summary>
    private async Task OpenFolder()
    {
        // The comparison is ordinal, so any difference in text, such as case or a trailing
        // separator, counts as a new path and sends the relink. The relink is awaited before
        // navigating so it finishes while this component is still active.
        if (_listing is null) return;
        // Relink moves the recent/favorite entry when the user picked a different path.
        if (IsRelink && !string.Equals(RelinkPath, _listing.CanonicalPath, StringComparison.Ordinal))
            await Dispatcher.SendAsync(new RelinkRecentCommand(RelinkPath!, _listing.CanonicalPath));

        // Same URL shape as the repository handlers: the escaped folder is a single route segment
        // and the agent id is a query value.
        string url = $"/session/{Uri.EscapeDataString(_listing.CanonicalPath)}" +
                     $"?agent={Uri.EscapeDataString(_selectedAgentId)}";
        await OpenChanged.InvokeAsync(false);
        Nav.NavigateTo(url);
    }

    /// <summary>
    /// Closing without choosing; nothing is relinked and the page is not changed.
    /// </summary>
    private Task Cancel() => OpenChanged.InvokeAsync(false);

    /// <summary>
    /// Passes the modal's own close requests through to the parent unchanged.
    /// </summary>
    private Task OnOpenChanged(bool value) => OpenChanged.InvokeAsync(value);

    /// <summary>Shortens a long path to its two trailing segments for the footer summary.</summary>
    private static string PathTail(string path)
    {
        // Example: "/home/me/src/app/" trims to "/home/me/src/app", with leaf "app" and parent
        // "src", giving "…/src/app". For "/app" the parent name is empty, so the trimmed path is
        // returned as it is.
        var trimmed = path.TrimEnd('/', '\\');
        var leaf = Path.GetFileName(trimmed);
        var parent = Path.GetFileName(Path.GetDirectoryName(trimmed) ?? "");
        return string.IsNullOrEmpty(parent) ? trimmed : "…/" + parent + "/" + leaf;
    }

    // -- markup --------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed for each call site and distinct across this component, which
        // lets the renderer match elements between renders. That is why ChildContent is 37: the
        // header fragment uses 7 to 36.
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, OnOpenChanged));
        // The header fragment is the mode switch, and the body holds the agent bar plus whichever
        // source is active.
        builder.AddComponentParameter(3, "Title", IsRelink ? "Relink folder" : "Add");
        builder.AddComponentParameter(4, "Class", "wide");
        builder.AddComponentParameter(5, "Flush", true);
        builder.AddAttribute(6, "HeadContent", (RenderFragment)RenderModeSwitch);
        builder.AddAttribute(37, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    /// <summary>Workspace / Gitea / GitLab switch; hidden while relinking or with no provider connected.</summary>
    private void RenderModeSwitch(RenderTreeBuilder b)
    {
        // With no switch to show the header is left empty, which matches how relinking forces
        // Workspace mode.
        if (IsRelink || !(_giteaConnected || _gitlabConnected)) return;

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "pick-modes");
        // Adding Scope as a valueless attribute on every element lets the component's scoped
        // stylesheet select it; markup strings below carry the same attribute written inline
        // because they bypass AddAttribute.
        b.AddAttribute(9, Scope);

        b.OpenElement(10, "button");
        // "on" marks the active mode; the class is rebuilt on every render, so the highlight
        // follows _mode.
        b.AddAttribute(11, "class", "pick-mode " + (_mode == PickerMode.Workspace ? "on" : ""));
        b.AddAttribute(12, "type", "button");
        b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PickerMode.Workspace)));
        b.AddAttribute(14, Scope);
        b.OpenComponent<Glyph>(15);
        b.AddComponentParameter(16, "Name", "folder");
        b.AddComponentParameter(17, "Size", 13);
        b.CloseComponent();
        b.AddContent(18, " Workspace");
        b.CloseElement();

        // Each provider button appears only when that connection was loaded during InitAsync.
        if (_giteaConnected)
        {
            b.OpenElement(19, "button");
            b.AddAttribute(20, "class", "pick-mode " + (_mode == PickerMode.Gitea ? "on" : ""));
            b.AddAttribute(21, "type", "button");
            b.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PickerMode.Gitea)));
            b.AddAttribute(23, Scope);
            b.OpenComponent<Glyph>(24);
            b.AddComponentParameter(25, "Name", "branch");
            b.AddComponentParameter(26, "Size", 13);
            b.CloseComponent();
            b.AddMarkupContent(27, " Gitea <span class=\"pick-mode-dot\" aria-hidden=\"true\" b-apaujkypre></span>");
            b.CloseElement();
        }

        if (_gitlabConnected)
        {
            b.OpenElement(28, "button");
            b.AddAttribute(29, "class", "pick-mode " + (_mode == PickerMode.GitLab ? "on" : ""));
            b.AddAttribute(30, "type", "button");
            b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(PickerMode.GitLab)));
            b.AddAttribute(32, Scope);
            b.OpenComponent<Glyph>(33);
            b.AddComponentParameter(34, "Name", "branch");
            b.AddComponentParameter(35, "Size", 13);
            b.CloseComponent();
            b.AddMarkupContent(36, " GitLab <span class=\"pick-mode-dot\" aria-hidden=\"true\" b-apaujkypre></span>");
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// The agent bar and relink note always render; below them exactly one of the Gitea browser,
    /// the GitLab browser or the Workspace view appears, chosen by _mode.
    /// </summary>
    private void RenderBody(RenderTreeBuilder b)
    {
        b.OpenElement(38, "div");
        b.AddAttribute(39, "class", "picker");
        b.AddAttribute(40, Scope);

        // Agent launcher bar.
        b.OpenElement(41, "div");
        b.AddAttribute(42, "class", "pick-agentbar");
        b.AddAttribute(43, Scope);
        b.AddMarkupContent(44, "<span class=\"pick-agent-label\" b-apaujkypre>Launcher</span>\n");
        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "pick-agent-opts");
        b.AddAttribute(47, Scope);
        // One button per configured agent. The foreach variable is fresh on each pass, so every
        // click lambda selects its own agent. With no agents the bar is empty and _selectedAgentId
        // stays empty.
        foreach (var agent in _agents)
        {
            b.OpenElement(48, "button");
            b.AddAttribute(49, "class", "pick-agent " + (agent.Id == _selectedAgentId ? "on" : ""));
            b.AddAttribute(50, "type", "button");
            // The tooltip shows the agent's Exec value.
            b.AddAttribute(51, "title", agent.Exec);
            b.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAgentAsync(agent.Id)));
            b.AddAttribute(53, Scope);
            b.OpenComponent<Glyph>(54);
            b.AddComponentParameter(55, "Name", "terminal");
            b.AddComponentParameter(56, "Size", 11);
            b.CloseComponent();
            b.AddContent(57, " ");
            b.OpenElement(58, "span");
            b.AddAttribute(59, "class", "pa-name");
            b.AddAttribute(60, Scope);
            b.AddContent(61, agent.Name);
            b.CloseElement();
            // The "default" tag follows the IsDefault flag, whichever agent is currently selected.
            if (agent.IsDefault)
                b.AddMarkupContent(62, "<span class=\"pa-def\" b-apaujkypre>default</span>");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // Only shown while relinking, and it names the folder being moved by its last segment.
        if (IsRelink)
        {
            b.OpenElement(63, "div");
            b.AddAttribute(64, "class", "relink-note");
            b.AddAttribute(65, Scope);
            b.AddContent(66, "Pick a new location for ");
            b.OpenElement(67, "strong");
            b.AddAttribute(68, Scope);
            b.AddContent(69, RelinkName);
            b.CloseElement();
            b.AddContent(70, ".");
            b.CloseElement();
        }

        if (_mode == PickerMode.Gitea)
        {
            if (_gitea is not null)
            {
                b.OpenComponent<GiteaBrowser>(71);
                b.AddComponentParameter(72, "Connection", _gitea);
                // The selected agent's root is passed in, and picking another agent re-renders the
                // browser with the new value.
                b.AddComponentParameter(73, "AgentRoot", SelectedAgentRoot);
                b.AddComponentParameter(74, "OnClone", EventCallback.Factory.Create<GiteaBrowser.GiteaCloneRequest>(this, OnCloneRepo));
                b.AddComponentParameter(75, "OnOpen", EventCallback.Factory.Create<string>(this, OnOpenRepo));
                b.CloseComponent();
            }
            else
            {
                b.OpenElement(76, "div");
                b.AddAttribute(77, "class", "gitea-cta");
                b.AddAttribute(78, Scope);
                b.OpenElement(79, "div");
                b.AddAttribute(80, "class", "gc-mark");
                b.AddAttribute(81, "aria-hidden", "true");
                b.AddAttribute(82, Scope);
                b.OpenComponent<Glyph>(83);
                b.AddComponentParameter(84, "Name", "branch");
                b.AddComponentParameter(85, "Size", 22);
                b.CloseComponent();
                b.CloseElement();
                b.AddMarkupContent(86, "\n");
                b.AddMarkupContent(87, "<div class=\"gc-title\" b-apaujkypre>Browse &amp; clone Gitea repositories</div>\n");
                b.AddMarkupContent(88, "<div class=\"gc-sub\" b-apaujkypre>Connect a Gitea server in <strong b-apaujkypre>Settings → Integrations</strong> (⌘,) to browse your repositories and clone one into the workspace.</div>");
                b.CloseElement();
            }
        }
        else if (_mode == PickerMode.GitLab)
        {
            if (_gitlab is not null)
            {
                // GitLab reuses the same browser component, switched by the Provider parameter and
                // given a GiteaConnectionInfo built from the GitLab server URL and login. Clone
                // and open go through the same handlers as in Gitea mode.
                b.OpenComponent<GiteaBrowser>(89);
                b.AddComponentParameter(90, "Provider", GiteaBrowser.RepoProvider.GitLab);
                b.AddComponentParameter(91, "Connection", new GiteaConnectionInfo(_gitlab.ServerUrl, _gitlab.Login));
                b.AddComponentParameter(92, "AgentRoot", SelectedAgentRoot);
                b.AddComponentParameter(93, "OnClone", EventCallback.Factory.Create<GiteaBrowser.GiteaCloneRequest>(this, OnCloneRepo));
                b.AddComponentParameter(94, "OnOpen", EventCallback.Factory.Create<string>(this, OnOpenRepo));
                b.CloseComponent();
            }
            else
            {
                b.OpenElement(95, "div");
                b.AddAttribute(96, "class", "gitea-cta");
                b.AddAttribute(97, Scope);
                b.OpenElement(98, "div");
                b.AddAttribute(99, "class", "gc-mark");
                b.AddAttribute(100, "aria-hidden", "true");
                b.AddAttribute(101, Scope);
                b.OpenComponent<Glyph>(102);
                b.AddComponentParameter(103, "Name", "branch");
                b.AddComponentParameter(104, "Size", 22);
                b.CloseComponent();
                b.CloseElement();
                b.AddMarkupContent(105, "\n");
                b.AddMarkupContent(106, "<div class=\"gc-title\" b-apaujkypre>Browse &amp; clone GitLab repositories</div>\n");
                b.AddMarkupContent(107, "<div class=\"gc-sub\" b-apaujkypre>Connect a GitLab server in <strong b-apaujkypre>Settings → Integrations</strong> (⌘,) to browse your repositories and clone one into the workspace.</div>");
                b.CloseElement();
            }
        }
        else
        {
            RenderWorkspace(b);
        }

        b.CloseElement();
    }

    /// <summary>Breadcrumbs, new-folder row, folder list and the Open / Cancel footer.</summary>
    private void RenderWorkspace(RenderTreeBuilder b)
    {
        if (_listing is not null)
        {
            b.OpenElement(108, "nav");
            b.AddAttribute(109, "class", "pick-crumbs");
            b.AddAttribute(110, Scope);
            var crumbs = _listing.Breadcrumbs;
            // A separator goes before every crumb except the first, and the final crumb gets the
            // "last" class. Each crumb captures its own segment, so clicking it lists that path.
            for (int i = 0; i < crumbs.Count; i++)
            {
                var segment = crumbs[i];
                bool isLast = i == crumbs.Count - 1;
                if (i > 0)
                {
                    b.OpenElement(111, "span");
                    b.AddAttribute(112, "class", "crumb-sep");
                    b.AddAttribute(113, Scope);
                    b.OpenComponent<Glyph>(114);
                    b.AddComponentParameter(115, "Name", "chevron");
                    b.AddComponentParameter(116, "Size", 11);
                    b.CloseComponent();
                    b.CloseElement();
                }
                b.OpenElement(117, "button");
                b.AddAttribute(118, "class", "crumb " + (isLast ? "last" : ""));
                b.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAsync(segment.Path)));
                b.AddAttribute(120, Scope);
                b.AddContent(121, segment.Name);
                b.CloseElement();
            }
            b.CloseElement();
        }

        // Shown together with whatever listing is still loaded, because a failed navigation does
        // not clear _listing.
        if (_error is not null)
        {
            b.OpenElement(122, "div");
            b.AddAttribute(123, "class", "picker-error");
            b.AddAttribute(124, Scope);
            b.AddContent(125, _error);
            b.CloseElement();
        }

        b.OpenElement(126, "div");
        b.AddAttribute(127, "class", "pick-toolbar");
        b.AddAttribute(128, Scope);
        b.OpenElement(129, "span");
        b.AddAttribute(130, Scope);
        // Counts the direct children of the current listing, or shows 0 before any listing has
        // loaded.
        b.AddContent(131, _listing?.Children.Count ?? 0);
        b.AddContent(132, " folders");
        b.CloseElement();
        // The New folder button is hidden while the input row is open, so the row cannot be opened
        // twice.
        if (!_creating)
        {
            b.OpenElement(133, "button");
            b.AddAttribute(134, "class", "pick-newbtn");
            b.AddAttribute(135, "type", "button");
            b.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _creating = true));
            b.AddAttribute(137, Scope);
            b.OpenComponent<Glyph>(138);
            b.AddComponentParameter(139, "Name", "plus");
            b.AddComponentParameter(140, "Size", 13);
            b.CloseComponent();
            b.AddContent(141, " New folder");
            b.CloseElement();
        }
        b.CloseElement();

        if (_creating)
        {
            b.OpenElement(142, "div");
            b.AddAttribute(143, "class", "pick-newrow");
            b.AddAttribute(144, Scope);
            b.OpenElement(145, "input");
            b.AddAttribute(146, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnNewKey));
            b.AddAttribute(147, "placeholder", "New folder name");
            b.AddAttribute(148, "value", BindConverter.FormatValue(_newName));
            // Updates _newName on each keystroke, so Enter and Create always see the typed text.
            // SetUpdatesAttributeName tells the renderer that the browser changes the value
            // attribute itself.
            b.AddAttribute(149, "oninput", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
            b.SetUpdatesAttributeName("value");
            b.AddAttribute(150, Scope);
            b.CloseElement();
            b.AddMarkupContent(151, "\n");
            b.OpenComponent<Button>(152);
            b.AddComponentParameter(153, "Variant", ButtonVariant.Primary);
            b.AddComponentParameter(154, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCreate));
            b.AddAttribute(155, "ChildContent", (RenderFragment)(content => content.AddContent(156, "Create")));
            b.CloseComponent();
            b.AddMarkupContent(157, "\n");
            b.OpenComponent<Button>(158);
            b.AddComponentParameter(159, "Variant", ButtonVariant.Ghost);
            // Cancel discards the typed name as well as closing the row, so the next opening
            // starts empty.
            b.AddComponentParameter(160, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _creating = false;
                _newName = string.Empty;
            }));
            b.AddAttribute(161, "ChildContent", (RenderFragment)(content => content.AddContent(162, "Cancel")));
            b.CloseComponent();
            b.CloseElement();
        }

        b.OpenElement(163, "div");
        b.AddAttribute(164, "class", "pick-list");
        b.AddAttribute(165, Scope);
        if (_listing is not null)
        {
            // Each child captures its own path; clicking it lists that folder rather than choosing
            // it, which is why Open always acts on the folder currently listed.
            foreach (var child in _listing.Children)
            {
                b.OpenElement(166, "button");
                b.AddAttribute(167, "class", "pick-item");
                b.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAsync(child.Path)));
                b.AddAttribute(169, Scope);
                b.OpenComponent<Glyph>(170);
                b.AddComponentParameter(171, "Name", "folder");
                b.AddComponentParameter(172, "Size", 15);
                b.CloseComponent();
                b.AddMarkupContent(173, "\n");
                b.OpenElement(174, "span");
                b.AddAttribute(175, "class", "pi-name");
                b.AddAttribute(176, Scope);
                b.AddContent(177, child.Name);
                b.CloseElement();
                b.AddMarkupContent(178, "\n");
                b.OpenElement(179, "span");
                b.AddAttribute(180, "class", "pi-chev");
                b.AddAttribute(181, "aria-hidden", "true");
                b.AddAttribute(182, Scope);
                b.OpenComponent<Glyph>(183);
                b.AddComponentParameter(184, "Name", "chevron");
                b.AddComponentParameter(185, "Size", 13);
                b.CloseComponent();
                b.CloseElement();
                b.CloseElement();
            }
            // The empty message appears only after a listing loads with no children, never while
            // _listing is null.
            if (_listing.Children.Count == 0)
                b.AddMarkupContent(186, "<div class=\"pick-empty\" b-apaujkypre>No subfolders here.</div>");
        }
        b.CloseElement();

        b.OpenElement(187, "div");
        b.AddAttribute(188, "class", "pick-foot");
        b.AddAttribute(189, Scope);
        b.OpenElement(190, "span");
        b.AddAttribute(191, "class", "pick-sel");
        b.AddAttribute(192, Scope);
        // Footer summary, such as "agent in …/src/app", built from the selected agent's name and
        // PathTail of the current folder.
        if (_listing is not null)
        {
            b.OpenElement(193, "b");
            b.AddAttribute(194, Scope);
            b.AddContent(195, SelectedAgentName);
            b.CloseElement();
            b.AddContent(196, " in ");
            b.AddContent(197, PathTail(_listing.CanonicalPath));
        }
        b.CloseElement();
        b.AddMarkupContent(198, "\n");
        b.OpenElement(199, "div");
        b.AddAttribute(200, "class", "pick-actions");
        b.AddAttribute(201, Scope);
        b.OpenComponent<Button>(202);
        b.AddComponentParameter(203, "Variant", ButtonVariant.Ghost);
        b.AddComponentParameter(204, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddAttribute(205, "ChildContent", (RenderFragment)(content => content.AddContent(206, "Cancel")));
        b.CloseComponent();
        b.AddMarkupContent(207, "\n");
        b.OpenComponent<Button>(208);
        b.AddComponentParameter(209, "Variant", ButtonVariant.Primary);
        b.AddComponentParameter(210, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFolder));
        // Open stays disabled until a folder listing has loaded, which also covers a first listing
        // that failed.
        b.AddComponentParameter(211, "Disabled", _listing is null);
        b.AddAttribute(212, "ChildContent", (RenderFragment)(content => content.AddContent(213, "Open")));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }
}
