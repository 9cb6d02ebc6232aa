/*
 * Renders a dock panel where a workspace picks one of its enabled database connections and then
 * browses that connection's tables and columns. A change of `Folder` and the `ConnectionsChanged`
 * event both lead to `LoadConnectionsAsync`. It fetches the connection list through the
 * dispatcher, resolves the id that `DbState` remembers for that folder, and then calls
 * `LoadSchemaAsync` to fetch the schema. Rendering is written by hand with `RenderTreeBuilder`:
 * the picker when nothing is engaged, otherwise the switcher, the tree and a footer. Both loads
 * re-check `Folder` or the selected instance after each await, so a late reply for an earlier
 * choice is dropped.
 */
using Talvetro.Components;
using Talvetro.Cqrs;
using Talvetro.Operations.Db;
using Talvetro.Services;
using Talvetro.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Talvetro.Ui.Components.Database;

/// <summary>
/// The Database dock panel — connection picker + schema tree.
///
/// Connections are temporary <em>per workspace</em>: the picker shows
/// only the connections managed in Settings and enabled here, a workspace
/// holds its engaged one across rail switches, and <see cref="OnManage"/> hands
/// off to the Settings → Database pane. Every schema read goes through
/// <see cref="IDatabaseService"/>'s single guarded read-only path. Collapse/expand
/// state is per workspace too — <c>App.razor</c> keeps this component alive
/// across a rail switch.
/// </summary>
public class DbPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared state keyed by workspace folder: the engaged connection id, the open table, and the
    /// two change events this panel subscribes to.
    /// </summary>
    [Inject] private DbState Db { get; set; } = default!;
    /// <summary>
    /// Sends the list and schema queries; every data read in this panel goes through it.
    /// </summary>
    [Inject] private IDispatcher Dispatcher { get; set; } = default!;

    /// <summary>The workspace folder this panel serves; <c>""</c> = no
    /// workspace.</summary>
    [Parameter] public string Folder { get; set; } = "";

    /// <summary>Opens Settings → Database (<c>App.razor</c> switches to and
    /// jumps its rail).</summary>
    [Parameter] public Microsoft.AspNetCore.Components.EventCallback OnManage { get; set; }

    /// <summary>
    /// The full list the query returned for the current folder, enabled or not; `_enabled` is
    /// derived from it.
    /// </summary>
    private IReadOnlyList<DbConnection> _connections = [];
    /// <summary>Only the enabled ones — what the picker offers.</summary>
    private List<DbConnection> _enabled = [];
    /// <summary>The engaged connection, resolved against the fetched list.</summary>
    private DbConnection? _selected;
    /// <summary>
    /// Null both while a fetch is in flight and while nothing is engaged; the tree shows "Loading
    /// schema…" for null only when a connection is engaged.
    /// </summary>
    private DbSchema? _schema;
    /// <summary>
    /// Copied from the fetched schema's `Error`; when set, it takes precedence over every other
    /// tree state.
    /// </summary>
    private string? _schemaError;
    /// <summary>The inline engaged-connection switcher popover.</summary>
    private bool _menuOpen;
    /// <summary>
    /// The folder the picker was last loaded for. It starts null, so the first parameter set always
    /// loads, even for the empty folder: null differs from "".
    /// </summary>
    private string? _loadedFolder;

    /// <summary>
    /// Table nodes whose columns the user opened — per-workspace, so the
    /// expansion survives a rail switch. Keyed <c>t:schema.table</c>.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    /// <summary>Expanded-by-default nodes the user collapsed — the database
    /// root and each schema group.</summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);

    /// <summary>The workspace leaf — labels the locked default and the picker
    /// subhead.</summary>
    private string WsName =>
        string.IsNullOrEmpty(Folder) ? "workspace" : Path.GetFileName(Folder.TrimEnd('/', '\\'));

    /// <summary>The schema's tables grouped by schema, each group A–Z by
    /// schema, tables A–Z within it. Only postgres has schemas — a null schema
    /// (sqlite, or flattened records) files under <c>public</c>, so the file
    /// engine's flat list renders no group rows at all.</summary>
    private IReadOnlyList<IGrouping<string, DbTable>> SchemaGroups =>
        _schema?.Tables.GroupBy(t => t.Schema ?? "public")
             .OrderBy(g => g.Key, StringComparer.Ordinal).ToList()
        ?? [];

    /// <summary>
    /// Sequence numbers are hard-coded literals with gaps: each `AddGlyph` call consumes three, and
    /// later blocks start past the ranges of earlier ones. This keeps every source position's
    /// number unique within the component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dbdock");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dbdock-head");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "dbdock-title");
        // This glyph uses 9, 10 and 11, so the next literal is 12.
        AddGlyph(builder, 9, "database", 14);
        builder.AddContent(12, " Database");
        builder.CloseElement();
        builder.CloseElement();

        // Whether the picker or the engaged view appears depends only on `_selected`, which
        // `LoadConnectionsAsync` and `SelectAsync` resolve against `_enabled`.
        if (_selected is null)
            BuildPicker(builder);
        else
            BuildEngaged(builder, _selected);

        builder.CloseElement();
    }

    /// <summary>No connection engaged yet — the list of enabled ones to pick
    /// from, plus the hand-off to Settings.</summary>
    private void BuildPicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "dbp-pick");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "pk-mark");
        AddGlyph(builder, 19, "database", 22);
        builder.CloseElement();
        builder.AddMarkupContent(23, "<div class=\"pk-title\">Pick a connection</div>");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "pk-sub");
        builder.AddContent(27, "Bound to ");
        builder.OpenElement(28, "b");
        builder.AddContent(30, WsName);
        builder.CloseElement();
        builder.AddContent(31, ".");
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "pk-list");
        // Each lambda captures its own per-iteration `conn`, so every row selects its own id.
        foreach (var conn in _enabled)
        {
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "dbp-pickrow");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(conn.Id)));

            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "pr-eng");
            AddGlyph(builder, 44, EngineGlyph(conn.Engine), 14);
            builder.CloseElement();
            builder.AddMarkupContent(47, " ");

            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "pr-body");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "pr-name");
            builder.AddContent(54, conn.Name);
            builder.CloseElement();
            builder.AddMarkupContent(55, " ");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "pr-host");
            builder.AddContent(59, HostLine(conn));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        // The notice sits inside the list container, after a loop that drew nothing.
        if (_enabled.Count == 0)
        {
            builder.AddMarkupContent(60, "<div class=\"dbp-none\">No connections bound to this workspace.</div>");
        }
        builder.CloseElement();

        // This button is drawn whether or not the list is empty, so the user always has a way into
        // Settings.
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "cm-manage center");
        builder.AddAttribute(64, "type", "button");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Manage));
        AddGlyph(builder, 67, "settings", 13);
        builder.AddMarkupContent(70, " Manage in Settings…");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>A connection is engaged — the switcher, the schema tree and
    /// the privacy footer.</summary>
    private void BuildEngaged(RenderTreeBuilder builder, DbConnection selected)
    {
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "dbp-consel");

        builder.OpenElement(74, "button");
        // The "open" class tracks `_menuOpen`, so the trigger's styling follows the popover.
        builder.AddAttribute(75, "class", "dbp-contrig " + (_menuOpen ? "open" : ""));
        builder.AddAttribute(76, "type", "button");
        builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "cs-eng");
        AddGlyph(builder, 82, EngineGlyph(selected.Engine), 14);
        builder.CloseElement();
        builder.AddMarkupContent(85, " ");
        builder.OpenElement(86, "span");
        builder.AddAttribute(87, "class", "cs-name");
        builder.AddContent(89, selected.Name);
        builder.CloseElement();
        builder.AddMarkupContent(90, " ");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "cs-badge");
        builder.AddContent(94, EngineBadge(selected.Engine));
        builder.CloseElement();
        builder.AddMarkupContent(95, " ");
        builder.OpenElement(96, "span");
        builder.AddAttribute(97, "class", "cs-chev");
        AddGlyph(builder, 99, "chevron-down", 13);
        builder.CloseElement();
        builder.CloseElement();

        // The popover is built inside the selector div, between the trigger and the tree.
        if (_menuOpen)
            BuildMenu(builder, selected);

        builder.CloseElement();

        // The tree's numbers start at 150 because `BuildMenu`, which renders in this same region,
        // uses 102 to 149.
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "dbp-tree");
        // The checks run in priority order: error, then loading (schema null), then empty, then
        // the grouped postgres tree; any other engine gets a flat list.
        if (_schemaError is not null)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "dbp-treemsg err");
            AddGlyph(builder, 156, "warn", 14);
            builder.AddContent(159, " ");
            builder.AddContent(160, _schemaError);
            builder.CloseElement();
        }
        else if (_schema is null)
        {
            builder.AddMarkupContent(161, "<div class=\"dbp-treemsg\">Loading schema…</div>");
        }
        else if (_schema.Tables.Count == 0)
        {
            builder.AddMarkupContent(162, "<div class=\"dbp-treemsg\">No tables.</div>");
        }
        else if (selected.Engine == DbEngine.Postgres)
        {
            BuildSchemaTree(builder, selected);
        }
        else
        {
            // Non-postgres tables render flat with shallower indents (7 and 36 pixels). Each row
            // is a separate fragment, so its inner sequence numbers are scoped to its own region.
            foreach (var t in _schema.Tables)
                builder.AddContent(221, TableRow(t, 7, 36));
        }
        builder.CloseElement();

        builder.OpenElement(222, "div");
        builder.AddAttribute(223, "class", "dbdock-foot");
        AddGlyph(builder, 225, "lock", 12);
        builder.AddContent(228, " Private to ");
        builder.OpenElement(229, "b");
        builder.AddContent(231, WsName);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The inline switcher popover listing this workspace's enabled
    /// connections.</summary>
    private void BuildMenu(RenderTreeBuilder builder, DbConnection selected)
    {
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "dbp-conmenu");

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "cm-head");
        builder.AddContent(108, "Bound to ");
        builder.AddContent(109, WsName);
        builder.CloseElement();

        foreach (var conn in _enabled)
        {
            // Marks the engaged connection so it gets the "on" class and a check glyph.
            var on = conn.Id == selected.Id;
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "cm-item " + (on ? "on" : ""));
            builder.AddAttribute(112, "type", "button");
            // Picking the already engaged connection still goes through `SelectAsync`, which
            // refetches its schema.
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(conn.Id)));

            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "cm-ico");
            AddGlyph(builder, 118, EngineGlyph(conn.Engine), 14);
            builder.CloseElement();
            builder.AddMarkupContent(121, " ");

            builder.OpenElement(122, "span");
            builder.AddAttribute(123, "class", "cm-body");
            builder.OpenElement(125, "span");
            builder.AddAttribute(126, "class", "cm-name");
            builder.AddContent(128, conn.Name);
            builder.CloseElement();
            builder.AddMarkupContent(129, " ");
            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "cm-host");
            builder.AddContent(133, HostLine(conn));
            builder.CloseElement();
            builder.CloseElement();

            if (on)
            {
                builder.OpenElement(134, "span");
                builder.AddAttribute(135, "class", "cm-check");
                AddGlyph(builder, 137, "check", 14);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The separator and the manage button follow the connection list inside the popover.
        builder.AddMarkupContent(140, "<div class=\"cm-sep\"></div>");
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", "cm-manage");
        builder.AddAttribute(143, "type", "button");
        builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Manage));
        AddGlyph(builder, 146, "settings", 13);
        builder.AddMarkupContent(149, " Manage connections…");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The postgres tree: database root, schema groups, tables.</summary>
    private void BuildSchemaTree(RenderTreeBuilder builder, DbConnection selected)
    {
        // The root uses a fixed id, and `IsExp` with a default of true treats it as open unless it
        // is in `_collapsed`. The key is not per connection, so a collapsed root stays collapsed
        // after switching connections in this panel.
        const string dbId = "db";
        var dbOpen = IsExp(dbId, true);
        builder.OpenElement(163, "button");
        builder.AddAttribute(164, "class", "db-node " + (dbOpen ? "exp" : ""));
        builder.AddAttribute(165, "type", "button");
        builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(dbId)));
        builder.OpenElement(168, "span");
        builder.AddAttribute(169, "class", "db-chev");
        AddGlyph(builder, 171, "chevron", 11);
        builder.CloseElement();
        builder.AddMarkupContent(174, " ");
        builder.OpenElement(175, "span");
        builder.AddAttribute(176, "class", "db-ico");
        AddGlyph(builder, 178, "database", 14);
        builder.CloseElement();
        builder.AddMarkupContent(181, " ");
        builder.OpenElement(182, "span");
        builder.AddAttribute(183, "class", "db-name");
        // Falls back to the literal "database" when the connection has no database name.
        builder.AddContent(185, selected.Database ?? "database");
        builder.CloseElement();
        builder.AddMarkupContent(186, " ");
        builder.OpenElement(187, "span");
        builder.AddAttribute(188, "class", "db-count");
        // Counts schema groups, not tables; `SchemaGroups` regroups on every read.
        builder.AddContent(190, SchemaGroups.Count);
        builder.CloseElement();
        builder.CloseElement();

        // With the root collapsed, only the root row is drawn.
        if (!dbOpen) return;

        foreach (var group in SchemaGroups)
        {
            // Group ids carry an "sc:" prefix and share `_collapsed` with the root id "db". Table
            // ids ("t:…") live in `_expanded` instead.
            var scId = "sc:" + group.Key;
            var groupOpen = IsExp(scId, true);
            builder.OpenElement(191, "button");
            builder.AddAttribute(192, "class", "db-node");
            // A fixed indent places groups one level under the root.
            builder.AddAttribute(193, "style", "padding-left:18px");
            builder.AddAttribute(194, "type", "button");
            builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(scId)));
            builder.OpenElement(197, "span");
            builder.AddAttribute(198, "class", "db-chev " + (groupOpen ? "exp" : ""));
            AddGlyph(builder, 200, "chevron", 11);
            builder.CloseElement();
            builder.AddMarkupContent(203, " ");
            builder.OpenElement(204, "span");
            builder.AddAttribute(205, "class", "db-ico");
            AddGlyph(builder, 207, "folder", 14);
            builder.CloseElement();
            builder.AddMarkupContent(210, " ");
            builder.OpenElement(211, "span");
            builder.AddAttribute(212, "class", "db-name");
            builder.AddContent(214, group.Key);
            builder.CloseElement();
            builder.AddMarkupContent(215, " ");
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, "class", "db-count");
            builder.AddContent(219, group.Count());
            builder.CloseElement();
            builder.CloseElement();

            if (groupOpen)
            {
                // Tables under a group are indented 34 and 52 pixels, deeper than the flat list's
                // 7 and 36, to sit below the group row.
                foreach (var t in group)
                    builder.AddContent(220, TableRow(t, 34, 52));
            }
        }
    }

    /// <summary>Renders one <see cref="Glyph"/>, taking three sequence
    /// numbers from <paramref name="seq"/>.</summary>
    private static void AddGlyph(RenderTreeBuilder builder, int seq, string name, int size)
    {
        // The component frame and its two parameters each need a distinct number, so the caller's
        // next literal must be at least seq + 3.
        builder.OpenComponent<Glyph>(seq);
        builder.AddComponentParameter(seq + 1, "Name", name);
        builder.AddComponentParameter(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Subscribed once here and removed in `Dispose`.
        Db.Changed += OnDbChanged;
        Db.ConnectionsChanged += OnConnectionsChanged;
    }

    /// <summary>
    /// `InvokeAsync` marshals the re-render onto the renderer's context. `ObjectDisposedException`
    /// is swallowed so an event that arrives after teardown does not throw back into `DbState`'s
    /// raiser.
    /// </summary>
    private void OnDbChanged() { try { InvokeAsync(StateHasChanged); } catch (ObjectDisposedException) { } }

    /// <summary>Settings mutated the connection set (possibly for ANOTHER
    /// workspace) — re-resolve this workspace's picker list.</summary>
    private void OnConnectionsChanged() { try { InvokeAsync(LoadConnectionsAsync); } catch (ObjectDisposedException) { } }

    /// <summary>
    /// `DbState` holds delegates that point at this instance. Without unsubscribing, they would
    /// keep the component reachable and keep firing on it after it is gone.
    /// </summary>
    public void Dispose()
    {
        Db.Changed -= OnDbChanged;
        Db.ConnectionsChanged -= OnConnectionsChanged;
    }

    /// <summary>
    /// The panel stays mounted across <c>App</c>'s rail switches — react to a
    /// new <see cref="Folder"/> by reloading the picker for the new workspace.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Blazor calls this on every parent re-render, so the folder comparison keeps a re-render
        // with the same workspace from refetching the list or closing the popover.
        if (string.Equals(Folder, _loadedFolder, StringComparison.Ordinal)) return;
        _loadedFolder = Folder;
        // A popover open for the previous workspace would otherwise stay open over the new one.
        _menuOpen = false;
        await LoadConnectionsAsync();
    }

    /// <summary>Reloads this workspace's connections and resolves the engaged
    /// one against the enabled set, dropping a stale id,
    /// then reloads the schema — which reads nothing while none is
    /// engaged.</summary>
    private async Task LoadConnectionsAsync()
    {
        // Captures `Folder` before the await so the result can be checked against the folder that
        // is current afterwards.
        var folder = Folder;
        // The empty folder means no workspace, so no query is sent and the list is empty.
        IReadOnlyList<DbConnection> connections = string.IsNullOrEmpty(folder)
            ? Array.Empty<DbConnection>()
            : await Dispatcher.SendAsync(new ListDbConnectionsQuery(folder));
        // `Folder` changed during the await: a newer load now owns the state, so this older reply
        // is discarded.
        if (!string.Equals(folder, Folder, StringComparison.Ordinal)) return;
        _connections = connections;
        // Only enabled connections are offered or can stay engaged.
        _enabled = _connections.Where(c => c.Enabled).ToList();
        var selectedId = Db.SelectedConnection(Folder);
        // A remembered id that is not among the enabled connections is cleared in `DbState` too,
        // so the workspace falls back to the picker. With no enabled connections, `All` is true
        // for any id, so any remembered id is cleared.
        if (selectedId is not null && _enabled.All(c => c.Id != selectedId))
        {
            Db.ClearConnection(Folder);
            selectedId = null;
        }
        _selected = selectedId is null
            ? null
            : _enabled.FirstOrDefault(c => c.Id == selectedId);
        // Always runs, even with nothing engaged, so a stale schema from the previous workspace is
        // cleared.
        await LoadSchemaAsync();
    }

    /// <summary>Reads the schema for the resolved connection — through the
    /// guarded read-only path. Only runs after the user engages one; every
    /// engaged connection is <see cref="DbConnection.Enabled"/> by
    /// construction.</summary>
    private async Task LoadSchemaAsync()
    {
        // Resetting first makes the engaged view show "Loading schema…" until the reply arrives.
        _schema = null;
        _schemaError = null;
        // Nothing is engaged, so nothing is read.
        if (_selected is null) return;
        // Kept so the reply can be matched to the connection that requested it.
        var selected = _selected;
        var schema = await Dispatcher.SendAsync(new GetDbSchemaQuery(selected.Id));
        // A reference comparison: if `SelectAsync` or a reload replaced `_selected` during the
        // await, the reply belongs to an earlier choice and is dropped.
        if (!ReferenceEquals(selected, _selected)) return;
        _schema = schema;
        _schemaError = schema.Error;
        // An explicit render, because this can run from the `ConnectionsChanged` path via
        // `InvokeAsync`, where no render follows automatically.
        StateHasChanged();
    }

    /// <summary>Engages a connection — explicit click only, per
    /// workspace.</summary>
    private async Task SelectAsync(string id)
    {
        // Closing first means a pick from the popover also dismisses it.
        _menuOpen = false;
        // Stores the choice per folder in `DbState`, so the workspace keeps it when it is shown
        // again.
        Db.SelectConnection(Folder, id);
        // An id missing from `_enabled` leaves `_selected` null, and the picker reappears.
        _selected = _enabled.FirstOrDefault(c => c.Id == id);
        await LoadSchemaAsync();
    }

    /// <summary>Opens/closes the inline engaged-connection switcher popover.</summary>
    private void ToggleMenu() => _menuOpen = !_menuOpen;

    /// <summary>Hands off to Settings → Database — the CRUD lives
    /// there.</summary>
    private async Task Manage() => await OnManage.InvokeAsync();

    /// <summary>
    /// Default-open nodes (the root and schema groups) are tracked by their collapse in
    /// `_collapsed`. Default-closed nodes are tracked by their expansion in `_expanded`.
    /// </summary>
    private bool IsExp(string id, bool defaultExpanded) =>
        defaultExpanded ? !_collapsed.Contains(id) : _expanded.Contains(id);

    private void Toggle(string id)
    {
        // `Remove` returns false when the id was absent, so the id is added instead; together the
        // two calls flip membership.
        if (!_collapsed.Remove(id)) _collapsed.Add(id);
        StateHasChanged();
    }

    private void ToggleCols(string id)
    {
        // The same flip on the table-column set.
        if (!_expanded.Remove(id)) _expanded.Add(id);
        StateHasChanged();
    }

    /// <summary>
    /// Records the opened table per folder; `TableRow` reads it back through `Db.OpenTable` to
    /// highlight the current row.
    /// </summary>
    private void OpenTable(DbTable t) => Db.OpenTableFor(Folder, new DbTableRef(t.Schema, t.Name));

    /// <summary>One table node plus (expanded) its columns — rows indented by
    /// engine shape (postgres sits one level deeper under its schema group).</summary>
    private RenderFragment TableRow(DbTable t, int nodePad, int colPad) => builder =>
    {
        // Schema "public" with table "users" gives "t:public.users". A null schema gives
        // "t:.users", so the key stays distinct per schema value.
        var id = $"t:{t.Schema}.{t.Name}";
        var isExp = _expanded.Contains(id);
        var cur = Db.OpenTable(Folder);
        // Both name and schema must match ordinally; two null schemas compare equal, so a table
        // with no schema matches an open table with no schema.
        var on = cur is not null && string.Equals(cur.Name, t.Name, StringComparison.Ordinal)
                                 && string.Equals(cur.Schema, t.Schema, StringComparison.Ordinal);

        builder.OpenElement(232, "button");
        builder.AddAttribute(233, "class", $"db-node {(isExp ? "exp" : "")} {(on ? "on" : "")}");
        builder.AddAttribute(234, "style", $"padding-left:{nodePad}px");
        builder.AddAttribute(235, "type", "button");
        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTable(t)));

        builder.OpenElement(238, "span");
        builder.AddAttribute(239, "class", "db-chev");
        // The chevron has its own handler, which toggles the columns.
        builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCols(id)));
        // Stopping propagation keeps a chevron click from also reaching the row's handler and
        // opening the table.
        builder.AddEventStopPropagationAttribute(241, "onclick", true);
        AddGlyph(builder, 243, "chevron", 11);
        builder.CloseElement();
        builder.AddMarkupContent(246, " ");

        builder.OpenElement(247, "span");
        builder.AddAttribute(248, "class", "db-ico");
        AddGlyph(builder, 250, "table", 13);
        builder.CloseElement();
        builder.AddMarkupContent(253, " ");

        builder.OpenElement(254, "span");
        builder.AddAttribute(255, "class", "db-name");
        builder.AddContent(257, t.Name);
        builder.CloseElement();

        // A table without a primary key gets a lock marker with a read-only tooltip.
        if (!t.HasPk)
        {
            builder.OpenElement(258, "span");
            builder.AddAttribute(259, "class", "db-ro");
            builder.AddAttribute(260, "title", "No primary key — read-only");
            AddGlyph(builder, 262, "lock", 10);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Columns render only after the user opened this table via its chevron.
        if (isExp)
        {
            foreach (var col in t.Columns)
            {
                builder.OpenElement(265, "div");
                builder.AddAttribute(266, "class", "db-col");
                builder.AddAttribute(267, "style", $"padding-left:{colPad}px");

                builder.OpenElement(269, "span");
                // Non-key columns keep an empty "blank" span so names align with key columns.
                builder.AddAttribute(270, "class", "db-key " + (col.IsPk ? "" : "blank"));
                if (col.IsPk)
                    AddGlyph(builder, 272, "key", 10);
                builder.CloseElement();
                builder.AddMarkupContent(275, " ");

                builder.OpenElement(276, "span");
                builder.AddAttribute(277, "class", "db-colname");
                builder.AddContent(279, col.Name);
                builder.CloseElement();
                builder.AddMarkupContent(280, " ");

                builder.OpenElement(281, "span");
                builder.AddAttribute(282, "class", "db-type");
                builder.AddContent(284, col.Type);
                builder.CloseElement();

                builder.CloseElement();
            }
        }
    };

    /// <summary>
    /// Every engine other than SQLite gets the database glyph.
    /// </summary>
    private static string EngineGlyph(DbEngine e) => e == DbEngine.Sqlite ? "file" : "database";
    /// <summary>
    /// Every engine other than SQLite is labelled postgres.
    /// </summary>
    private static string EngineBadge(DbEngine e) => e == DbEngine.Sqlite ? "sqlite" : "postgres";
    /// <summary>
    /// Server engines show host plus an optional port: host "pg" with port 5432 gives "pg:5432",
    /// and without a port just "pg". SQLite shows its file path, or "sqlite" when there is none.
    /// </summary>
    private static string HostLine(DbConnection c) =>
        c.Engine != DbEngine.Sqlite ? $"{c.Host}{(c.Port is { } p ? $":{p}" : "")}" : c.File ?? "sqlite";
}
