/*
 * Renders a repository picker with a hand-built render tree. Once a Connection is first supplied,
 * it asks the dispatcher for the repo list, using the Gitea or GitLab query as Provider selects,
 * and maps GitLab results into the shared GiteaRepo shape. The list is narrowed by the search box,
 * grouped by owner and drawn either as grouped sections or as an owner rail beside a detail pane.
 * The chosen layout is saved to and restored from browser localStorage. Selecting a repo computes
 * a destination folder and asks whether it already exists, and the footer then raises OnClone or
 * OnOpen for the parent to act on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Cqrs;
using Talvetro.Operations.Folders;
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;
using Talvetro.Services;

namespace Talvetro.Ui.Components;

/// <summary>
/// Repository Browser: repo list + small search, grouped list or split layout
/// (owner rail + detail). Owns repo fetch/filter/clone-decision; the clone and the
/// open are handed to the parent via <see cref="OnClone"/> and <see cref="OnOpen"/>.
/// </summary>
public class GiteaBrowser : ComponentBase
{
    /// <summary>
    /// Used only to read and write the saved layout preference in localStorage.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Sends the repo-list queries and the DirectoryExistsQuery that decides between clone and
    /// open.
    /// </summary>
    [Inject] private IDispatcher Dispatcher { get; set; } = default!;

    /// <summary>Agent root path (workspace root) that clone destinations are placed under.</summary>
    [Parameter] public string AgentRoot { get; set; } = "";

    /// <summary>
    /// Replaced only after a load succeeds, so a failed retry leaves the previous list in place
    /// while the error view hides it.
    /// </summary>
    private IReadOnlyList<GiteaRepo> _repos = Array.Empty<GiteaRepo>();
    /// <summary>
    /// Starts true, so until a Connection arrives and a load finishes, the repo area shows the
    /// loading text.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the exception message from the last failed load. BuildRepoArea checks it before the
    /// repo list.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Updated on every keystroke through the oninput binder, and read by Filtered on each render.
    /// </summary>
    private string _search = "";

    // Repository layout: "list" = flat groups, "split" = rail + detail.
    private string _layout = "list";

    /// <summary>
    /// Compared with r.Owner by ordinal equality in SplitRepos. The rail sets it to a group key,
    /// which GroupBy also forms by ordinal equality.
    /// </summary>
    private string? _owner;      // split rail filter; null = all
    /// <summary>
    /// Compared with == in RepoRow to highlight the selected row, and used by the footer to choose
    /// its state.
    /// </summary>
    private GiteaRepo? _selected;
    /// <summary>
    /// Filled from DestFor on selection. When the folder does not exist the footer lets the user
    /// edit it, and clone and open both use its current value.
    /// </summary>
    private string _destInput = "";
    /// <summary>
    /// Result of the existence check for the computed path at selection time. It is not rechecked
    /// after the user edits _destInput.
    /// </summary>
    private bool _selectedExists;

    /// <summary>
    /// A non-null value triggers the one-time load. ServerUrl and Login are also shown in the
    /// connection bar.
    /// </summary>
    [Parameter] public GiteaConnectionInfo? Connection { get; set; }
    /// <summary>
    /// Raised with the clone URL, destination and default branch. The parent performs the actual
    /// clone.
    /// </summary>
    [Parameter] public EventCallback<GiteaCloneRequest> OnClone { get; set; }
    /// <summary>
    /// Raised with the destination path of a repo that already exists in the workspace.
    /// </summary>
    [Parameter] public EventCallback<string> OnOpen { get; set; }

    /// <summary>
    /// Which forge's repository list to browse.
    /// <see cref="RepoProvider.Gitea"/> uses <see cref="ListGiteaReposQuery"/>;
    /// <see cref="RepoProvider.GitLab"/> uses <see cref="ListGitLabReposQuery"/>. The grid is otherwise
    /// identical and shared.
    /// </summary>
    [Parameter] public RepoProvider Provider { get; set; } = RepoProvider.Gitea;

    public enum RepoProvider
    {
        Gitea,
        GitLab,
    }

    /// <summary>
    /// Copies each GitLab field into the Gitea record, so filtering, grouping and rendering need
    /// only one repo type.
    /// </summary>
    private static GiteaRepo ToGitea(GitLabRepo r) =>
        new(r.Owner, r.Name, r.OwnerIsOrg, r.Private, r.Description, r.DefaultBranch, r.CloneUrl);

    /// <summary>Host only from <see cref="GiteaConnectionInfo.ServerUrl"/> (for display).</summary>
    private string HostOnly
    {
        // An absolute URL yields only its host name, without scheme, port or path. A relative or
        // unparsable value is shown as is, and null becomes an empty string.
        get
        {
            var url = Connection?.ServerUrl;
            return !Uri.TryCreate(url, UriKind.Absolute, out var u) ? url ?? "" : u.Host;
        }
    }

    /// <summary>
    /// Makes the automatic load run once per component instance. Later changes to Connection or
    /// Provider do not reload, but the Retry button calls LoadReposAsync directly.
    /// </summary>
    private bool _loadedOnce;

    protected override async Task OnParametersSetAsync()
    {
        // Parameters can be set several times, so the load waits for the first pass that carries a
        // Connection.
        if (Connection is not null && !_loadedOnce)
        {
            // Set before awaiting, so a parameter pass that arrives while the load is pending does
            // not start a second load.
            _loadedOnce = true;
            await LoadReposAsync();
        }
    }

    /// <summary>
    /// Shared by the first load and the Retry button. Provider is read at call time to pick the
    /// query.
    /// </summary>
    private async Task LoadReposAsync()
    {
        // Resetting both flags makes a retry show the loading text instead of the old error while
        // the query is pending.
        _loading = true;
        _error = null;

        try
        {
            IReadOnlyList<GiteaRepo> repos;
            if (Provider == RepoProvider.GitLab)
            {
                var glRepos = await Dispatcher.SendAsync(new ListGitLabReposQuery());
                // Materialized once so later renders filter a stable list instead of re-running
                // the projection.
                repos = glRepos.Select(ToGitea).ToList();
            }
            else
            {
                repos = await Dispatcher.SendAsync(new ListGiteaReposQuery());
            }
            _repos = repos;
        }
        catch (Exception ex)
        {
            // Only the message is kept. BuildRepoArea shows it with a Retry button.
            _error = ex.Message;
        }
        finally
        {
            // Clears the loading flag after both success and failure, so the area never stays
            // stuck on the loading text after an attempt.
            _loading = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop runs here, after the first render, when the browser side is reachable.
        if (firstRender)
        {
            // Restore the persisted layout preference.
            var stored = await JS.InvokeAsync<string?>("localStorage.getItem", "talvetro.repoBrowser");
            // Only the two known values are accepted; a missing or unknown value keeps the
            // default. StateHasChanged is needed because changing a field in OnAfterRenderAsync
            // does not by itself trigger another render.
            if (stored is "list" or "split" && stored != _layout)
            {
                _layout = stored;
                StateHasChanged();
            }
        }
    }

    /// <summary>Repos whose owner/name or description contains the search text — case-insensitive.</summary>
    private List<GiteaRepo> Filtered
    {
        get
        {
            // A blank or whitespace-only search returns a copy of every repo.
            if (string.IsNullOrWhiteSpace(_search)) return _repos.ToList();
            // The query is trimmed and matched against the joined owner/name text. For example, "
            // team/ap " becomes "team/ap" and matches owner "team" with repo "api".
            var q = _search.Trim();
            return _repos.Where(r =>
                (r.Owner + "/" + r.Name).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.Description.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    /// <summary>
    /// Recomputes Filtered on every access. Groups are sorted by owner without regard to case, and
    /// repos inside a group keep their load order.
    /// </summary>
    private IEnumerable<IGrouping<string, GiteaRepo>> Owners =>
        Filtered.GroupBy(r => r.Owner).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The rail's owner filter is applied on top of the search. If the chosen owner has no repos
    /// matching the search, the detail pane is empty.
    /// </summary>
    private List<GiteaRepo> SplitRepos =>
        (_owner is null ? (IEnumerable<GiteaRepo>)Filtered : Filtered.Where(r => r.Owner == _owner)).ToList();

    /// <summary>
    /// The field changes first, so the re-render after the click shows the new layout. The value is
    /// then persisted under the same key that OnAfterRenderAsync reads.
    /// </summary>
    private async Task SetLayoutAsync(string layout)
    {
        _layout = layout;
        await JS.InvokeVoidAsync("localStorage.setItem", "talvetro.repoBrowser", layout);
    }

    // --- markup ----------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, which Blazor's diffing needs. Each Build
        // method keeps its own range: 10s for the bar, 100s for the repo area, 200s for the
        // footer.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "gitea-browse");
        BuildConnectionBar(builder);
        BuildRepoArea(builder);
        BuildFooter(builder);
        builder.CloseElement();
    }

    /// <summary>
    /// A separate fragment, so its sequence numbers restart at 0 without clashing with those of the
    /// caller.
    /// </summary>
    private static RenderFragment Icon(string name, int size) => builder =>
    {
        builder.OpenComponent<Glyph>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
    };

    private static RenderFragment IconLabel(string glyph, string text) => builder =>
    {
        // Places a 14px icon before the text. Callers start the text with a space to separate the
        // two.
        builder.AddContent(0, Icon(glyph, 14));
        builder.AddContent(1, text);
    };

    private void BuildConnectionBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "gb-connbar");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "gb-conn");
        builder.AddAttribute(14, "title", Connection?.ServerUrl);
        // A static decorative dot, added as raw markup ahead of the host name.
        builder.AddMarkupContent(15, "<span class=\"gb-dot\" aria-hidden=\"true\"></span> ");
        builder.AddContent(16, HostOnly);
        builder.CloseElement();

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "gb-user");
        builder.AddContent(19, Icon("user", 12));
        // Renders the login with a leading "@", after the user icon.
        builder.AddContent(20, " @");
        builder.AddContent(21, Connection?.Login);
        builder.CloseElement();

        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "gb-search");
        builder.AddContent(24, Icon("search", 13));
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "placeholder", "Search owner/name or description…");
        // Together with the binder and SetUpdatesAttributeName below, this forms the expanded
        // equivalent of binding value with the oninput event, so filtering follows each keystroke.
        builder.AddAttribute(27, "value", BindConverter.FormatValue(_search));
        builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _search = value, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "gb-layout");
        builder.OpenElement(31, "button");
        // The "on" class marks whichever layout is active. The other button gets an empty class.
        builder.AddAttribute(32, "class", _layout == "list" ? "on" : "");
        builder.AddAttribute(33, "type", "button");
        // Both buttons go through SetLayoutAsync, so each switch is also persisted.
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayoutAsync("list")));
        builder.AddContent(35, "List");
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", _layout == "split" ? "on" : "");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayoutAsync("split")));
        builder.AddContent(40, "Split");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildRepoArea(RenderTreeBuilder builder)
    {
        // The states are checked in order of precedence: loading, then error, then no matches,
        // then the chosen layout.
        if (_loading)
        {
            builder.AddMarkupContent(100, "<div class=\"gb-empty\">Loading repositories…</div>");
        }
        else if (_error is not null)
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "gb-empty gb-error");
            builder.AddContent(103, Icon("warn", 22));
            builder.AddMarkupContent(104, "<div>Couldn't load repositories.</div>");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "gb-error-msg");
            builder.AddContent(107, _error);
            builder.CloseElement();
            builder.OpenComponent<Button>(108);
            builder.AddComponentParameter(109, "Variant", ButtonVariant.Ghost);
            // Calls LoadReposAsync directly and bypasses the _loadedOnce guard, so a retry is
            // always possible after a failure.
            builder.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadReposAsync()));
            builder.AddComponentParameter(111, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Retry")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Filtered.Count == 0)
        {
            // Shown when nothing matches the search. If the loaded list is itself empty, the
            // quoted search text is blank.
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "gb-empty");
            builder.AddContent(114, Icon("search", 22));
            builder.AddContent(115, " No repositories match “");
            builder.AddContent(116, _search);
            builder.AddContent(117, "”.");
            builder.CloseElement();
        }
        else if (_layout == "split")
        {
            BuildSplit(builder);
        }
        else
        {
            BuildList(builder);
        }
    }

    private void BuildSplit(RenderTreeBuilder builder)
    {
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "gb-split");

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "gb-rail");

        builder.OpenElement(124, "button");
        // The "All repositories" entry is marked active when no owner filter is set.
        builder.AddAttribute(125, "class", "gb-owner " + (_owner is null ? "on" : ""));
        builder.AddAttribute(126, "type", "button");
        // Clearing the owner makes SplitRepos fall back to every filtered repo. The event callback
        // re-renders the component.
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _owner = null; }));
        builder.OpenElement(128, "span");
        builder.AddAttribute(129, "class", "gb-owner-ico");
        builder.AddContent(130, Icon("layers", 13));
        builder.CloseElement();
        builder.AddMarkupContent(131, "<span class=\"gb-owner-name\">All repositories</span>");
        builder.OpenElement(132, "span");
        builder.AddAttribute(133, "class", "gb-owner-n");
        // Counts every repo that passes the search, across all owners.
        builder.AddContent(134, Filtered.Count);
        builder.CloseElement();
        builder.CloseElement();

        foreach (var g in Owners)
        {
            // The org-or-user label comes from the group's first repo and picks both the icon and
            // the type text.
            var kind = g.First().OwnerIsOrg ? "org" : "user";
            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "class", "gb-owner " + (_owner == g.Key ? "on" : ""));
            builder.AddAttribute(137, "type", "button");
            // Each iteration captures its own g, so every rail button sets its own owner key.
            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _owner = g.Key; }));
            builder.OpenElement(139, "span");
            builder.AddAttribute(140, "class", "gb-owner-ico");
            builder.AddContent(141, Icon(kind, 13));
            builder.CloseElement();
            builder.OpenElement(142, "span");
            builder.AddAttribute(143, "class", "gb-owner-name");
            builder.AddContent(144, g.Key);
            builder.AddContent(145, " ");
            builder.OpenElement(146, "span");
            builder.AddAttribute(147, "class", "gb-owner-type");
            builder.AddContent(148, kind);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(149, "span");
            builder.AddAttribute(150, "class", "gb-owner-n");
            // The count is of the group's filtered repos, not of everything loaded for that owner.
            builder.AddContent(151, g.Count());
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "gb-detail");
        // Shows the owner prefix only when no owner filter is set, since the rows then mix owners.
        foreach (var r in SplitRepos)
        {
            // Every row shares sequence number 154 and has no key, so Blazor matches rows by
            // position when the list changes.
            builder.AddContent(154, RepoRow(r, _owner is null));
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildList(RenderTreeBuilder builder)
    {
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "gb-list");
        foreach (var g in Owners)
        {
            // Uses the same first-repo rule as the split rail to label the group as org or user.
            var kind = g.First().OwnerIsOrg ? "org" : "user";
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "gb-group");
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "gb-group-head");
            builder.OpenElement(166, "span");
            builder.AddAttribute(167, "class", "gb-owner-ico");
            builder.AddContent(168, Icon(kind, 13));
            builder.CloseElement();
            builder.OpenElement(169, "span");
            builder.AddAttribute(170, "class", "gb-group-name");
            builder.AddContent(171, g.Key);
            builder.CloseElement();
            builder.OpenElement(172, "span");
            builder.AddAttribute(173, "class", "gb-group-type");
            builder.AddContent(174, kind);
            builder.CloseElement();
            builder.OpenElement(175, "span");
            builder.AddAttribute(176, "class", "gb-group-n");
            builder.AddContent(177, g.Count());
            builder.CloseElement();
            builder.CloseElement();
            foreach (var r in g)
            {
                // The owner prefix is hidden because the group header already names the owner.
                builder.AddContent(178, RepoRow(r, false));
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "gitea-foot");

        // The footer has three states: nothing selected shows a disabled clone button, an existing
        // folder offers Open, and otherwise an editable destination and Clone are shown.
        if (_selected is null)
        {
            builder.AddMarkupContent(202, "<span class=\"gf-hint\">Select a repository to clone into your workspace.</span>");
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "gf-actions");
            builder.OpenComponent<Button>(205);
            builder.AddComponentParameter(206, "Variant", ButtonVariant.Primary);
            builder.AddComponentParameter(207, "Disabled", true);
            builder.AddComponentParameter(208, "ChildContent", IconLabel("download", " Clone & open"));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_selectedExists)
        {
            builder.OpenElement(209, "span");
            builder.AddAttribute(210, "class", "gf-note");
            builder.AddContent(211, Icon("check", 14));
            builder.AddContent(212, " Already in your workspace");
            builder.CloseElement();
            builder.OpenElement(213, "span");
            builder.AddAttribute(214, "class", "gf-path");
            // The full path is also put in the title so it can still be read when the display
            // truncates it.
            builder.AddAttribute(215, "title", _destInput);
            builder.AddContent(216, _destInput);
            builder.CloseElement();
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "gf-actions");
            builder.OpenComponent<Button>(219);
            builder.AddComponentParameter(220, "Variant", ButtonVariant.Primary);
            // Passes the stored destination to the parent through OnOpen.
            builder.AddComponentParameter(221, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSelected()));
            builder.AddComponentParameter(222, "ChildContent", IconLabel("folder", " Open folder"));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(223, "span");
            builder.AddAttribute(224, "class", "gf-dest editable");
            builder.AddContent(225, Icon("folder", 13));
            builder.OpenElement(226, "input");
            builder.AddAttribute(227, "value", BindConverter.FormatValue(_destInput));
            // Bound to onchange, not oninput, so the destination updates only when the input
            // commits its value, unlike the search box.
            builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _destInput = value, _destInput));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(229, "span");
            builder.AddAttribute(230, "class", "gf-branch");
            builder.AddContent(231, Icon("branch", 12));
            builder.AddContent(232, " ");
            // The default branch shown here is the same branch passed in the clone request.
            builder.AddContent(233, _selected.DefaultBranch);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "gf-actions");
            builder.OpenComponent<Button>(236);
            builder.AddComponentParameter(237, "Variant", ButtonVariant.Primary);
            // Clones into whatever _destInput holds, including a path the user edited.
            builder.AddComponentParameter(238, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloneSelected()));
            builder.AddComponentParameter(239, "ChildContent", IconLabel("download", " Clone & open"));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // --- repo row (shared by list and split) ----------------------------

    private RenderFragment RepoRow(GiteaRepo r, bool showOwner) => builder =>
    {
        builder.OpenElement(0, "button");
        // The "sel" class highlights the row whose repo equals the current selection.
        builder.AddAttribute(1, "class", "repo-row " + (_selected == r ? "sel" : ""));
        builder.AddAttribute(2, "type", "button");
        // Each click re-runs the selection, which recomputes the destination and repeats the
        // existence check.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(r)));
        // Browsers fire click before dblclick, so the selection has already run once by the time
        // OnRepoDblClick selects again.
        builder.AddAttribute(4, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRepoDblClick(r)));

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "repo-ico");
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddContent(8, Icon("folder", 15));
        builder.CloseElement();

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "repo-main");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "repo-top");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "repo-name");
        if (showOwner)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "repo-owner");
            builder.AddContent(17, r.Owner);
            builder.AddContent(18, "/");
            builder.CloseElement();
        }
        builder.AddContent(19, r.Name);
        builder.CloseElement();
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "repo-vis " + (r.Private ? "priv" : "pub"));
        builder.AddContent(22, Icon(r.Private ? "lock" : "globe", 11));
        builder.AddContent(23, " ");
        builder.AddContent(24, r.Private ? "private" : "public");
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrEmpty(r.Description))
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "repo-desc");
            builder.AddContent(27, r.Description);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "repo-chev");
        builder.AddAttribute(30, "aria-hidden", "true");
        builder.AddContent(31, Icon("chevron", 13));
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Selection and destination are set before the await. The existence result arrives afterwards,
    /// and any edit to _destInput is replaced by the default path.
    /// </summary>
    private async Task SelectAsync(GiteaRepo r)
    {
        _selected = r;
        _destInput = DestFor(r);
        _selectedExists = await Dispatcher.SendAsync(new DirectoryExistsQuery(_destInput));
    }

    /// <summary>
    /// Acts on the fresh existence result: it opens the folder when it exists and otherwise clones
    /// into the default destination.
    /// </summary>
    private async Task OnRepoDblClick(GiteaRepo r)
    {
        await SelectAsync(r);
        if (_selectedExists)
            await OpenSelected();
        else
            await CloneSelected();
    }

    /// <summary>
    /// Org repos are nested under an owner folder and user repos are placed flat. With AgentRoot
    /// "/work", org "team" and repo "api" give "/work/team/api", while a user-owned "notes" gives
    /// "/work/notes".
    /// </summary>
    private string DestFor(GiteaRepo r) =>
        r.OwnerIsOrg ? Path.Combine(AgentRoot, r.Owner, r.Name) : Path.Combine(AgentRoot, r.Name);

    /// <summary>
    /// Does nothing without a selection. Otherwise it sends the selected clone URL and branch with
    /// the current destination to the parent.
    /// </summary>
    private Task CloneSelected() =>
        _selected is null ? Task.CompletedTask : OnClone.InvokeAsync(new GiteaCloneRequest(_selected.CloneUrl, _destInput, _selected.DefaultBranch));

    /// <summary>
    /// Does nothing without a selection. The parent receives only the destination path.
    /// </summary>
    private Task OpenSelected() =>
        _selected is null ? Task.CompletedTask : OnOpen.InvokeAsync(_destInput);

    /// <summary>
    /// The payload of OnClone: where to clone from, where to put it, and which branch.
    /// </summary>
    public sealed record GiteaCloneRequest(string CloneUrl, string Dest, string Branch);
}
