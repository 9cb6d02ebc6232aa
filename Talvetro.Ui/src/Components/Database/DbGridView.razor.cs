/*
 * Shows one database table as a paged, sortable, filterable grid, drawing its markup by hand in
 * BuildRenderTree instead of through Razor markup. Reads go out through the dispatcher as
 * GetDbTablePageQuery, using the page, size, sort and applied WHERE that this component holds.
 * Edits, inserts and deletes go out as Update, Insert and DeleteDbRowCommand, each naming the row
 * by its primary-key values keyed by column name. Each navigation handler follows the same order:
 * it cancels any open draft, changes the read state and then calls LoadAsync. The focus and scroll
 * requests are flags that are handled after the next render through a lazily imported script
 * module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Cqrs;
using Talvetro.Operations.Db;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Database;

/// <summary>
/// A full-height data-grid viewer for one table: paged, sortable and filtered by a
/// WHERE clause, with row editing, inserting and deleting when the table has a
/// resolvable primary key.
///
/// A bad WHERE or an unknown sort column comes back as the page's Error, and the
/// grid keeps its LAST GOOD page up. While an edit or add-row draft is open the
/// filter, sort, paging and refresh controls are disabled.
/// </summary>
public class DbGridView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only to import the grid's script module, lazily, in OnAfterRenderAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Every read and write goes through this dispatcher as a query or command object. The result
    /// reports failure through its Error, or Ok for writes.
    /// </summary>
    [Inject] private IDispatcher Dispatcher { get; set; } = default!;

    /// <summary>The saved connection's id.</summary>
    [Parameter] public string ConnId { get; set; } = "";
    [Parameter] public string Folder { get; set; } = "";
    /// <summary>The tree's pick — schema-qualifies the read.</summary>
    [Parameter] public DbTableRef Table { get; set; } = new(null, "");

    /// <summary>
    /// Filled by AddElementReferenceCapture in BuildRenderTree and focused on the first render, so
    /// Esc presses reach OnKeyDown.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Replaced only by a read that succeeds. After a failed read the grid, header count and footer
    /// keep showing this older page.
    /// </summary>
    private DbPage? _data;
    /// <summary>
    /// Error text from the latest read, or null after a successful read or a cleared filter. It
    /// drives the filter error bar and the "err" state of the WHERE bar.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Rows per request. Only OnPageSizeChanged changes it, and that also resets the page to 0.
    /// </summary>
    private int _pageSize = 50;
    /// <summary>
    /// The choices offered in the footer's page-size select.
    /// </summary>
    private static readonly int[] PageSizes = [50, 100, 200];
    /// <summary>
    /// Zero-based page number. Applying or clearing a filter, changing the sort and changing the
    /// page size all set it back to 0.
    /// </summary>
    private int _pageIndex;
    /// <summary>
    /// Null means no ORDER column is sent, so the engine's own order applies. _sortDesc only has
    /// meaning while this is set.
    /// </summary>
    private string? _sortCol;
    private bool _sortDesc;
    /// <summary>
    /// _whereDraft follows the input on every keystroke. _whereApplied is the trimmed copy that
    /// reads actually send, and it changes only on Apply, Enter or Clear.
    /// </summary>
    private string _whereDraft = "";
    private string _whereApplied = "";
    /// <summary>Non-null while a row is being edited: its primary-key values by column name.</summary>
    private Dictionary<string, string?>? _editKey;
    /// <summary>
    /// Current text of each editable cell in the row being edited, keyed by column name and updated
    /// on each keystroke. Primary-key columns never appear here.
    /// </summary>
    private Dictionary<string, string?>? _editVals;
    /// <summary>The edit's pre-edit values — save ships ONLY the cells that actually changed.</summary>
    private Dictionary<string, string?>? _editOrig;
    /// <summary>The add-row draft is open (a NEW, not-yet-created row); its values by column name are in _insertVals.</summary>
    private bool _inserting;
    /// <summary>
    /// The ordinal comparer matches column names exactly, the same way RowKey and StartEdit key
    /// their dictionaries.
    /// </summary>
    private Dictionary<string, string?> _insertVals = new(StringComparer.Ordinal);
    /// <summary>The last write's engine message — a failed edit or insert stays open with its values.</summary>
    private string? _writeError;
    /// <summary>The pk of the row a pending delete-confirm is for; null = dialog closed.</summary>
    private Dictionary<string, string?>? _deleteRowKey;
    /// <summary>
    /// Imported on first use and reused for every later call. DisposeAsync releases it.
    /// </summary>
    private IJSObjectReference? _gridJs;
    /// <summary>
    /// One-shot requests set by StartAddRowAsync and SaveInsertAsync. They are handled in
    /// OnAfterRenderAsync because the draft row, or the newly loaded last row, exists in the DOM
    /// only after the render.
    /// </summary>
    private bool _focusAdd;
    private bool _scrollNewRow;
    /// <summary>Fires when the user closes the viewer (close button or Esc).</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Rows can only be written when the table has a primary key.</summary>
    private bool Editable => _data is not null && _data.HasPk;

    /// <summary>An edit or an add-row draft is open.</summary>
    private bool Editing => _inserting || _editKey is not null;

    /// <summary>Header names the full qualified table.</summary>
    private string QualifiedName =>
        Table.Schema is null ? Table.Name : $"{Table.Schema}.{Table.Name}";

    /// <summary>An example filter shown in the empty WHERE box.</summary>
    private string WherePlaceholder =>
        Table.Schema is null ? "done = 0" : "plan = 'pro'";

    /// <summary>
    /// Example: a Total of 120 at 50 rows per page gives Ceiling(2.4) = 3 pages. A Total of 0 still
    /// gives 1, so the pager reads "1 / 1" and both of its buttons stay disabled.
    /// </summary>
    private long PageCount =>
        _data is null ? 1 : Math.Max(1, (long)Math.Ceiling(_data.Total / (double)_pageSize));

    /// <summary>1-based first row of the rendered page.</summary>
    private string RangeStart =>
        _data is null || _data.Rows.Count == 0
            ? "0"
            : ((long)_pageIndex * _pageSize + 1).ToString("N0");

    /// <summary>
    /// Example: page index 2 at 50 rows with 20 rows returned reads 100 + 20 = 120. Paired with
    /// RangeStart (101), the footer shows "101–120".
    /// </summary>
    private string RangeEnd =>
        _data is null ? "0" : ((long)_pageIndex * _pageSize + _data.Rows.Count).ToString("N0");

    /// <summary>
    /// The first read uses page 0, 50 rows, no sort and no filter.
    /// </summary>
    protected override async Task OnInitializedAsync()
        => await LoadAsync();

    /// <summary>
    /// On the first render this focuses the root element. On every render it then handles any
    /// pending focus or scroll request made by the add-row flow.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Focus so Esc reaches the key handler.
            try { await _root.FocusAsync(); } catch { /* JS interop unavailable (prerender) — harmless */ }
        }
        // Each flag is cleared before its script call, so a failed call or a later render never
        // repeats the action.
        if (_focusAdd || _scrollNewRow)
        {
            try
            {
                // Imports the module only once, and only when a focus or scroll is actually
                // requested.
                _gridJs ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/db-grid.js");
                if (_focusAdd)
                {
                    _focusAdd = false;
                    await _gridJs.InvokeVoidAsync("focusAddRow");
                }
                if (_scrollNewRow)
                {
                    _scrollNewRow = false;
                    await _gridJs.InvokeVoidAsync("scrollToBottom");
                }
            }
            catch { /* JS interop unavailable (prerender) — harmless */ }
        }
    }

    /// <summary>
    /// Releases the imported module if one was ever loaded. Failures are swallowed because the
    /// browser side may already be gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_gridJs is not null)
        {
            try { await _gridJs.DisposeAsync(); } catch { }
        }
    }

    // ---- rendering ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root div gets tabindex 0 so it can hold focus and receive the keydown that handles
        // Esc.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer db-viewer");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddElementReferenceCapture(4, el => _root = el);

        // Each helper runs inside its own region, so every helper can number its frames from 0
        // without colliding with the others or with the root's numbers.
        builder.OpenRegion(5);
        RenderHead(builder);
        builder.CloseRegion();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "db-gridwrap");

        builder.OpenRegion(8);
        RenderWhereBar(builder);
        builder.CloseRegion();

        builder.OpenRegion(9);
        RenderNotices(builder);
        builder.CloseRegion();

        builder.OpenRegion(10);
        RenderGrid(builder);
        builder.CloseRegion();

        builder.OpenRegion(11);
        RenderAddRow(builder);
        builder.CloseRegion();

        builder.OpenRegion(12);
        RenderFooter(builder);
        builder.CloseRegion();

        // The first close ends the grid wrapper and the second ends the root. The delete dialog is
        // therefore rendered as a sibling after the root.
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenRegion(13);
        RenderDeleteDialog(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the Glyph component in a region at the caller's sequence number, so the fixed numbers
    /// 0–3 used here never clash with the caller's own.
    /// </summary>
    private static void RenderGlyph(RenderTreeBuilder b, int seq, string name, int size, double? strokeWidth = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Glyph>(0);
        b.AddComponentParameter(1, "Name", name);
        b.AddComponentParameter(2, "Size", size);
        // StrokeWidth is set only when a value is passed in. Otherwise the parameter is left off
        // entirely.
        if (strokeWidth is { } sw) b.AddComponentParameter(3, "StrokeWidth", sw);
        b.CloseComponent();
        b.CloseRegion();
    }

    private void RenderHead(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "vw-head");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "vw-id");
        RenderGlyph(b, 4, "table", 15);
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "vw-path");
        b.AddAttribute(7, "title", QualifiedName);
        if (Table.Schema is not null)
        {
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "vp-schema");
            b.AddContent(10, Table.Schema);
            b.AddContent(11, ".");
            b.CloseElement();
        }
        b.AddContent(12, Table.Name);
        b.CloseElement();
        b.OpenElement(13, "span");
        b.AddAttribute(14, "class", "vw-meta");
        b.AddContent(15, " · ");
        // Shows an ellipsis until the first page arrives, then the total row count that the query
        // reported.
        b.AddContent(16, _data?.Total.ToString("N0") ?? "…");
        b.AddContent(17, " rows");
        // The read-only chip needs a loaded page that reports no primary key. A null _data does
        // not match the pattern, so nothing is shown.
        if (_data is { HasPk: false })
        {
            b.OpenElement(18, "span");
            b.AddAttribute(19, "class", "db-lockchip");
            RenderGlyph(b, 20, "lock", 11);
            b.AddContent(21, " read-only");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "vw-tools");
        b.OpenElement(24, "button");
        b.AddAttribute(25, "class", "vw-x");
        b.AddAttribute(26, "type", "button");
        b.AddAttribute(27, "title", "Refresh");
        // Refresh is disabled while a draft is open. The close button below stays enabled.
        b.AddAttribute(28, "disabled", Editing);
        b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        RenderGlyph(b, 30, "refresh", 15);
        b.CloseElement();
        b.OpenElement(31, "button");
        b.AddAttribute(32, "class", "vw-x");
        b.AddAttribute(33, "type", "button");
        b.AddAttribute(34, "title", "Close (Esc)");
        b.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        RenderGlyph(b, 36, "close", 15);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderWhereBar(RenderTreeBuilder b)
    {
        // Error takes precedence over "applied". The bar is marked "applied" only when a non-empty
        // filter is in effect and the latest read succeeded.
        var state = _error is not null ? "err" : !string.IsNullOrEmpty(_whereApplied) ? "applied" : "";
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "db-where " + (Editing ? "off" : "") + " " + state);
        // A null title drops the attribute, so the tooltip only appears while a draft blocks
        // filtering.
        b.AddAttribute(2, "title", Editing ? "Finish or cancel the row you're editing to filter" : null);

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "db-where-field");
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "db-where-kw");
        b.AddContent(7, "WHERE");
        b.CloseElement();
        b.OpenElement(8, "input");
        b.AddAttribute(9, "class", "db-where-input");
        b.AddAttribute(10, "spellcheck", "false");
        b.AddAttribute(11, "placeholder", WherePlaceholder);
        b.AddAttribute(12, "disabled", Editing);
        b.AddAttribute(13, "value", _whereDraft);
        // Only updates the draft. Nothing is re-read until Apply, Enter or Clear.
        b.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _whereDraft = e.Value?.ToString() ?? string.Empty; }));
        b.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnWhereKeyDown));
        b.CloseElement();
        // The clear button appears once either the draft or the applied filter has text, and it is
        // hidden while a draft row is open.
        if (!Editing && (!string.IsNullOrEmpty(_whereApplied) || !string.IsNullOrEmpty(_whereDraft)))
        {
            b.OpenElement(16, "button");
            b.AddAttribute(17, "class", "db-where-clear");
            b.AddAttribute(18, "type", "button");
            b.AddAttribute(19, "title", "Clear");
            b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearWhereAsync));
            RenderGlyph(b, 21, "close", 13);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(22, "button");
        b.AddAttribute(23, "class", "db-where-apply");
        b.AddAttribute(24, "type", "button");
        b.AddAttribute(25, "disabled", Editing);
        b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyWhereAsync));
        // The button reads "Applied" only when the box still matches a non-empty applied filter
        // and the read succeeded. Typing one more character changes it back to "Apply".
        b.AddContent(27, !string.IsNullOrEmpty(_whereApplied) && _whereApplied == _whereDraft && _error is null ? "Applied" : "Apply");
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderNotices(RenderTreeBuilder b)
    {
        // The wording matches LoadAsync, which keeps the previous _data on error. The shown rows
        // are therefore the last good page, not the filtered ones.
        if (_error is not null)
        {
            b.OpenRegion(0);
            RenderErrorBar(b, "Filter not applied — the previous rows are still shown", _error);
            b.CloseRegion();
        }
        if (_writeError is not null)
        {
            b.OpenRegion(1);
            // This bar is shared by failed edits, inserts and deletes, since all three store their
            // message in _writeError.
            RenderErrorBar(b, "Write failed — your edit is unchanged so you can fix it", _writeError);
            b.CloseRegion();
        }
        if (_data is { HasPk: false })
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "db-robar");
            RenderGlyph(b, 4, "lock", 13);
            // A fixed markup string with the ampersand already escaped for HTML.
            b.AddMarkupContent(5, "<span><b>Read-only</b> — no resolvable primary key. Browse &amp; filter work; inserts and edits are unavailable.</span>");
            b.CloseElement();
        }
    }

    private static void RenderErrorBar(RenderTreeBuilder b, string title, string message)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "db-errbar");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "eb-ico");
        RenderGlyph(b, 4, "warn", 14);
        b.CloseElement();
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "eb-body");
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "eb-title");
        b.AddContent(9, title);
        b.CloseElement();
        b.OpenElement(10, "span");
        b.AddAttribute(11, "class", "eb-msg");
        b.AddContent(12, message);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderGrid(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "db-grid");
        // The grid body stays empty until the first successful read.
        if (_data is not null)
        {
            b.OpenElement(2, "table");
            b.AddAttribute(3, "class", "db-t");

            b.OpenElement(4, "thead");
            b.OpenElement(5, "tr");
            // An empty gutter header is added only for editable tables, so it lines up with the
            // per-row gutter cells added under the same condition below.
            if (Editable)
            {
                b.OpenElement(6, "th");
                b.AddAttribute(7, "class", "gutter");
                b.CloseElement();
            }
            foreach (var c in _data.Columns)
            {
                // The sort column is compared ordinally by name, so a case difference counts as a
                // different column.
                var sorted = string.Equals(c.Name, _sortCol, StringComparison.Ordinal);
                b.OpenElement(8, "th");
                b.AddAttribute(9, "class", sorted ? "sorted" : "");
                b.AddAttribute(10, "aria-sort", sorted ? (_sortDesc ? "descending" : "ascending") : "none");
                b.OpenElement(11, "button");
                b.AddAttribute(12, "class", "th-sort");
                b.AddAttribute(13, "type", "button");
                b.AddAttribute(14, "disabled", Editing);
                b.AddAttribute(15, "title", SortTitle(c));
                // Each header button captures its own column, because a foreach variable is fresh
                // on every iteration.
                b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortAsync(c)));
                b.OpenElement(17, "span");
                b.AddAttribute(18, "class", "th-name");
                if (c.IsPk)
                {
                    b.OpenElement(19, "span");
                    b.AddAttribute(20, "class", "db-key");
                    RenderGlyph(b, 21, "key", 11);
                    b.CloseElement();
                }
                b.AddContent(22, c.Name);
                b.OpenElement(23, "span");
                // The "up" class is added only when the column is sorted ascending. A descending
                // or unsorted column keeps the default down chevron.
                b.AddAttribute(24, "class", "th-sortic " + (sorted && !_sortDesc ? "up" : ""));
                RenderGlyph(b, 25, "chevron-down", 12);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(26, "span");
                b.AddAttribute(27, "class", "th-type");
                b.AddContent(28, c.Type);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(29, "tbody");
            for (var r = 0; r < _data.Rows.Count; r++)
            {
                var row = _data.Rows[r];
                // Each row's key is built once here. The delete button and the cell click handlers
                // below capture it.
                var key = RowKey(row);
                // A row shows as being edited when its primary-key values match _editKey string
                // for string. The match is re-checked on every render against whatever page is
                // loaded.
                var isEditing = Editable && _editKey is not null && SameKey(_editKey, key);
                b.OpenElement(30, "tr");
                b.AddAttribute(31, "class", isEditing ? "editing" : "");
                if (Editable)
                {
                    b.OpenElement(32, "td");
                    b.AddAttribute(33, "class", "gutter");
                    if (isEditing)
                    {
                        b.OpenElement(34, "span");
                        b.AddAttribute(35, "class", "db-editacts");
                        b.OpenElement(36, "button");
                        b.AddAttribute(37, "class", "db-mini save");
                        b.AddAttribute(38, "type", "button");
                        b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
                        b.AddContent(40, "Save");
                        b.CloseElement();
                        b.CloseElement();
                    }
                    else
                    {
                        b.OpenElement(41, "button");
                        b.AddAttribute(42, "class", "db-rowact");
                        b.AddAttribute(43, "type", "button");
                        b.AddAttribute(44, "title", "Delete row");
                        // Clicking the trash icon only arms the confirm dialog by storing this
                        // row's key. Nothing is deleted until ConfirmDeleteRowAsync runs.
                        b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteRowKey = key; }));
                        RenderGlyph(b, 46, "trash", 14);
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                for (var k = 0; k < _data.Columns.Count; k++)
                {
                    var col = _data.Columns[k];
                    // Row values are read by position, so this relies on each row being
                    // index-aligned with Columns.
                    var val = row[k];
                    // Primary-key cells stay plain text even in the row being edited.
                    if (isEditing && !col.IsPk)
                    {
                        b.OpenElement(47, "td");
                        b.AddAttribute(48, "class", "db-cell-edit");
                        b.OpenElement(49, "input");
                        b.AddAttribute(50, "class", "db-cellin");
                        // StartEdit seeds an entry for every non-key column, so this indexer finds
                        // a value for every input it renders.
                        b.AddAttribute(51, "value", _editVals![col.Name]);
                        b.AddAttribute(52, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _editVals![col.Name] = e.Value?.ToString(); }));
                        b.AddAttribute(53, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEditKeyDown));
                        b.CloseElement();
                        b.CloseElement();
                    }
                    else
                    {
                        var editable = Editable && !col.IsPk;
                        b.OpenElement(54, "td");
                        b.AddAttribute(55, "class", CellClass(col, val, editable));
                        // Every cell gets a click handler, but only editable cells start an edit.
                        // Clicking another row while editing replaces the open edit.
                        b.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (editable) StartEdit(key); }));
                        // An SQL NULL is shown as the literal text "null", and CellClass styles it
                        // differently.
                        b.AddContent(57, val ?? "null");
                        b.CloseElement();
                    }
                }
                b.CloseElement();
            }
            // The draft row is drawn after the fetched rows, which is why StartAddRowAsync moves
            // to the last page first.
            if (_inserting && Editable)
            {
                b.OpenElement(58, "tr");
                b.AddAttribute(59, "class", "inserting");
                b.OpenElement(60, "td");
                b.AddAttribute(61, "class", "gutter");
                b.OpenElement(62, "span");
                b.AddAttribute(63, "class", "db-editacts");
                b.OpenElement(64, "button");
                b.AddAttribute(65, "class", "db-mini save");
                b.AddAttribute(66, "type", "button");
                b.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveInsertAsync));
                b.AddContent(68, "Add");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
                foreach (var col in _data.Columns)
                {
                    // Key columns show "auto" with no input box. _insertVals has no entries for
                    // them, so they are not sent.
                    if (col.IsPk)
                    {
                        b.OpenElement(69, "td");
                        b.AddAttribute(70, "class", "pk nullv");
                        b.AddContent(71, "auto");
                        b.CloseElement();
                    }
                    else
                    {
                        b.OpenElement(72, "td");
                        b.AddAttribute(73, "class", "db-cell-edit");
                        b.OpenElement(74, "input");
                        b.AddAttribute(75, "class", "db-cellin");
                        // StartAddRowAsync seeds every non-key column with an empty string. A box
                        // that is never touched is therefore sent as "", not as null.
                        b.AddAttribute(76, "value", _insertVals[col.Name]);
                        b.AddAttribute(77, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _insertVals[col.Name] = e.Value?.ToString(); }));
                        b.AddAttribute(78, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEditKeyDown));
                        b.CloseElement();
                        b.CloseElement();
                    }
                }
                b.CloseElement();
            }
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderAddRow(RenderTreeBuilder b)
    {
        // Editable tables get an active button that is hidden while the draft is open. Read-only
        // tables get a disabled button with a note. Before the first read neither is shown.
        if (Editable && !_inserting)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "db-newrow");
            b.OpenElement(2, "button");
            b.AddAttribute(3, "class", "nr-btn");
            b.AddAttribute(4, "type", "button");
            b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAddRowAsync));
            RenderGlyph(b, 6, "plus", 13);
            b.AddContent(7, " Add row");
            b.CloseElement();
            b.CloseElement();
        }
        else if (_data is { HasPk: false })
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "db-newrow disabled");
            b.OpenElement(10, "button");
            b.AddAttribute(11, "class", "nr-btn");
            b.AddAttribute(12, "type", "button");
            b.AddAttribute(13, "disabled", true);
            RenderGlyph(b, 14, "plus", 13);
            b.AddContent(15, " Add row");
            b.CloseElement();
            b.OpenElement(16, "span");
            b.AddAttribute(17, "class", "nr-note");
            b.AddContent(18, "unavailable without a primary key");
            b.CloseElement();
            b.CloseElement();
        }
    }

    private void RenderFooter(RenderTreeBuilder b)
    {
        // No footer is shown until a page has loaded.
        if (_data is null) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "db-foot");

        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "range");
        b.AddContent(4, "Showing ");
        b.OpenElement(5, "b");
        b.AddContent(6, RangeStart);
        b.AddContent(7, "–");
        b.AddContent(8, RangeEnd);
        b.CloseElement();
        b.AddContent(9, " of ");
        b.OpenElement(10, "b");
        b.AddContent(11, _data.Total.ToString("N0"));
        b.CloseElement();
        b.AddContent(12, string.IsNullOrEmpty(_whereApplied) ? "" : " (filtered)");
        b.CloseElement();

        b.OpenElement(13, "span");
        b.AddAttribute(14, "class", "db-pager");
        b.OpenElement(15, "span");
        b.AddAttribute(16, "class", "db-psize");
        b.AddContent(17, "Rows ");
        b.OpenElement(18, "select");
        // Binding the value keeps the select showing the current size after each render.
        b.AddAttribute(19, "value", _pageSize);
        b.AddAttribute(20, "disabled", Editing);
        b.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPageSizeChanged));
        foreach (var size in PageSizes)
        {
            b.OpenElement(22, "option");
            b.AddAttribute(23, "value", size);
            b.AddContent(24, size);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(25, "button");
        b.AddAttribute(26, "class", "db-pbtn");
        b.AddAttribute(27, "type", "button");
        // Previous is disabled on the first page and while a draft is open.
        b.AddAttribute(28, "disabled", _pageIndex <= 0 || Editing);
        b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevAsync));
        RenderGlyph(b, 30, "chevron", 14, 1.8);
        b.CloseElement();

        b.OpenElement(31, "span");
        b.AddAttribute(32, "class", "db-pnum");
        b.OpenElement(33, "b");
        b.AddContent(34, _pageIndex + 1);
        b.CloseElement();
        b.AddContent(35, " / ");
        b.AddContent(36, PageCount.ToString("N0"));
        b.CloseElement();

        b.OpenElement(37, "button");
        b.AddAttribute(38, "class", "db-pbtn");
        b.AddAttribute(39, "type", "button");
        // Next is disabled on the last page. Because PageCount is at least 1, an empty table has
        // both pager buttons disabled.
        b.AddAttribute(40, "disabled", _pageIndex >= PageCount - 1 || Editing);
        b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextAsync));
        RenderGlyph(b, 42, "chevron", 14, 1.8);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderDeleteDialog(RenderTreeBuilder b)
    {
        b.OpenComponent<Modal>(0);
        // The dialog is open exactly while a delete is armed.
        b.AddComponentParameter(1, "Open", _deleteRowKey is not null);
        b.AddComponentParameter(2, "Title", "Delete this row?");
        // Closing the dialog through the Modal's own close clears the armed key without deleting
        // anything.
        b.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, () => { _deleteRowKey = null; }));
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(0, "div");
            body.AddAttribute(1, "class", "confirm");
            body.OpenElement(2, "p");
            body.AddContent(3, "Permanently delete the row where ");
            body.OpenElement(4, "strong");
            // For a single-column key this reads, for example, "id = 7". Multi-column keys are
            // joined with commas.
            body.AddContent(5, RowKeyLabel);
            body.CloseElement();
            body.AddContent(6, "?");
            body.CloseElement();
            body.OpenElement(7, "p");
            body.AddAttribute(8, "class", "confirm-note");
            body.AddContent(9, "This can't be undone.");
            body.CloseElement();
            body.CloseElement();
        }));
        b.AddComponentParameter(5, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenComponent<Button>(0);
            footer.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
            footer.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteRowKey = null; }));
            footer.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Cancel")));
            footer.CloseComponent();
            footer.OpenComponent<Button>(4);
            footer.AddComponentParameter(5, "Variant", ButtonVariant.Danger);
            footer.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteRowAsync));
            footer.AddComponentParameter(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Delete")));
            footer.CloseComponent();
        }));
        b.CloseComponent();
    }

    // ---- reading ----

    private async Task LoadAsync()
    {
        // A blank or whitespace-only filter is sent as null, meaning no WHERE clause.
        var where = string.IsNullOrWhiteSpace(_whereApplied) ? null : _whereApplied;
        var p = await Dispatcher.SendAsync(
            new GetDbTablePageQuery(ConnId, Table, where, _pageIndex, _pageSize, _sortCol, _sortDesc));
        // A rejected filter or an unknown sort column lands here. Because the new page index and
        // sort were already stored, the header and pager now describe a read that failed.
        if (p.Error is { } err)
        {
            _error = err; // grid keeps its LAST GOOD _data up; draft/sort/page are NOT rolled back
        }
        else
        {
            _data = p;
            _error = null;
        }
        // Requests a render after every read, including reads that run partway through longer
        // handlers that load twice.
        StateHasChanged();
    }

    /// <summary>Re-reads the current page; the WHERE draft persists and an open edit is cancelled.</summary>
    private async Task RefreshAsync()
    {
        // Any open draft is cancelled first, because the row it refers to may move or vanish after
        // the re-read.
        CancelEdit();
        await LoadAsync();
    }

    private async Task ApplyWhereAsync()
    {
        CancelEdit();
        // The applied filter is stored trimmed. As a result the "Applied" label only shows when
        // the draft has no leading or trailing spaces.
        _whereApplied = _whereDraft.Trim();
        // a new filter invalidates the current offset — page 1 of the filtered set
        _pageIndex = 0;
        await LoadAsync();
    }

    private async Task ClearWhereAsync()
    {
        CancelEdit();
        _whereDraft = "";
        _whereApplied = "";
        // Clears a lingering filter error at once rather than waiting for the read, since the
        // filter that caused it is gone.
        _error = null;
        _pageIndex = 0;
        await LoadAsync();
    }

    /// <summary>Column sort: a new column → asc, the same ascending → flips to desc, the same descending → unsorted (DB default order).</summary>
    private async Task SortAsync(DbColumn c)
    {
        CancelEdit();
        // Example: clicking "name" three times sends name ASC, then name DESC, then no sort.
        // Clicking "age" at any point restarts the cycle at age ASC.
        if (!string.Equals(c.Name, _sortCol, StringComparison.Ordinal))
        {
            _sortCol = c.Name;
            _sortDesc = false;
        }
        else if (!_sortDesc)
        {
            _sortDesc = true;
        }
        else
        {
            _sortCol = null;
            _sortDesc = false;
        }
        // a new sort reorders the window — back to page 1 of the sorted set
        _pageIndex = 0;
        await LoadAsync();
    }

    /// <summary>The sort button's tooltip: what the next click does, or why it's disabled.</summary>
    private string SortTitle(DbColumn c)
    {
        // The tooltip describes the next state in the same cycle that SortAsync applies.
        if (Editing) return "Finish or cancel the row you're editing to sort";
        if (!string.Equals(c.Name, _sortCol, StringComparison.Ordinal)) return "Sort by " + c.Name + " ascending";
        return !_sortDesc ? "Sort by " + c.Name + " descending" : "Clear the sort";
    }

    private async Task PrevAsync()
    {
        // Guards the edge even though the button is already disabled there.
        if (_pageIndex <= 0) return;
        CancelEdit();
        _pageIndex--;
        await LoadAsync();
    }

    private async Task NextAsync()
    {
        // PageCount comes from the last good page's total, so this limit can lag behind after a
        // failed read.
        if (_pageIndex >= PageCount - 1) return;
        CancelEdit();
        _pageIndex++;
        await LoadAsync();
    }

    private async Task OnPageSizeChanged(ChangeEventArgs e)
    {
        // A value that does not parse is ignored. A parsed value is used as given.
        if (int.TryParse(e.Value?.ToString(), out var n))
        {
            CancelEdit();
            _pageSize = n;
            _pageIndex = 0;
            await LoadAsync();
        }
    }

    // ---- editing ----

    /// <summary>Begins editing the row whose pk values are `key` — seeds the editable cells BY COLUMN NAME. An open edit or add-row draft is replaced.</summary>
    private void StartEdit(Dictionary<string, string?> key)
    {
        // Looks the row up in the page as currently rendered, so seeding needs a loaded page.
        if (_data is null) return;
        _inserting = false;
        _writeError = null;
        _editKey = key;
        _editVals = new Dictionary<string, string?>(StringComparer.Ordinal);
        // the row as rendered right now (Columns is index-aligned with each row)
        var row = _data.Rows.FirstOrDefault(r => SameKey(RowKey(r), key));
        for (var i = 0; i < _data.Columns.Count; i++)
        {
            var c = _data.Columns[i];
            if (c.IsPk) continue; // pks are read-only — no box
            _editVals[c.Name] = row?[i];
        }
        // A separate copy, so later keystrokes into _editVals leave the snapshot unchanged for the
        // comparison in SaveEditAsync.
        _editOrig = new Dictionary<string, string?>(_editVals, StringComparer.Ordinal);
    }

    /// <summary>Saves the open edit: sends ONLY the cells that actually changed. On success the edit closes and the page requeries; on an engine error the edit STAYS open with its values.</summary>
    private async Task SaveEditAsync()
    {
        if (_editKey is null || _editVals is null) return; // nothing open
        // Example: an original of {name:"a", age:"3"} and current values of {name:"b", age:"3"}
        // give {name:"b"}. A NULL cell that was typed into and then emptied counts as changed,
        // because "" is not null.
        var changed = _editVals
            .Where(kv => !string.Equals(kv.Value, _editOrig?.GetValueOrDefault(kv.Key), StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        if (changed.Count == 0) // nothing actually changed — no write, just close
        {
            CancelEdit();
            StateHasChanged();
            return;
        }
        // The row is named by its key as captured when the edit began, not by any edited values.
        var r = await Dispatcher.SendAsync(new UpdateDbRowCommand(ConnId, Table, _editKey, changed));
        if (r.Ok)
        {
            CancelEdit();
            await LoadAsync();
        }
        else
        {
            _writeError = r.Error; // edit stays open with the typed values
            StateHasChanged();
        }
    }

    /// <summary>Opens the add-row draft at the bottom of the grid, jumping to the LAST page first. Any open edit is dropped.</summary>
    private async Task StartAddRowAsync()
    {
        if (_data is null) return;
        _editKey = null;
        _editVals = null;
        _writeError = null;
        // Example: a Total of 120 at 50 rows per page gives 3 pages, so last = 2. From page 0 this
        // jumps to page index 2 before the draft opens.
        var last = (int)Math.Max(0, PageCount - 1);
        if (_pageIndex != last)
        {
            _pageIndex = last;
            await LoadAsync(); // awaited: the last page must be loaded before the draft appears
        }
        _insertVals = new Dictionary<string, string?>(StringComparer.Ordinal);
        // The columns are read after the possible reload, so the draft matches the page it appears
        // on.
        foreach (var c in _data?.Columns ?? Array.Empty<DbColumn>())
        {
            if (!c.IsPk) _insertVals[c.Name] = ""; // pks are the engine's to assign — no box
        }
        _inserting = true;
        // Asks OnAfterRenderAsync to focus the draft once it has been rendered.
        _focusAdd = true;
        StateHasChanged();
    }

    /// <summary>Creates the drafted row from the non-pk boxes, then shows the last page scrolled to the bottom. An engine error keeps the draft open with its values.</summary>
    private async Task SaveInsertAsync()
    {
        // The whole draft is sent, with an empty string in every box the user left blank.
        var r = await Dispatcher.SendAsync(new InsertDbRowCommand(ConnId, Table, _insertVals));
        if (!r.Ok)
        {
            _writeError = r.Error;
            StateHasChanged();
            return;
        }
        _inserting = false;
        // The page is re-read first, because the new row may raise PageCount. Example: a Total of
        // 100 at 50 rows gives 2 pages, and after the insert 101 rows gives 3, so the grid moves
        // from page 1 to page 2.
        await LoadAsync();
        var last = (int)Math.Max(0, PageCount - 1);
        if (_pageIndex != last)
        {
            _pageIndex = last;
            await LoadAsync();
        }
        // Scrolls to the bottom after the render, where the added row is expected to be on the
        // last page.
        _scrollNewRow = true;
        StateHasChanged();
    }

    /// <summary>A row's pk values by column name.</summary>
    private Dictionary<string, string?> RowKey(IReadOnlyList<string?> row)
    {
        // Keys are collected in column order from positions marked IsPk. With no page loaded the
        // key is empty.
        var key = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (_data is null) return key;
        for (var i = 0; i < _data.Columns.Count; i++)
        {
            if (_data.Columns[i].IsPk) key[_data.Columns[i].Name] = row[i];
        }
        return key;
    }

    /// <summary>
    /// Two keys match only when they have the same column count and every column holds the same
    /// string, with null matching null. Two empty keys compare equal.
    /// </summary>
    private static bool SameKey(Dictionary<string, string?> a, Dictionary<string, string?> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && string.Equals(v, kv.Value, StringComparison.Ordinal));

    // ---- row delete ----

    /// <summary>Runs the DELETE once the dialog is confirmed; the dialog closes either way.</summary>
    private async Task ConfirmDeleteRowAsync()
    {
        // The key is taken and cleared before the await, so the dialog closes at once whether the
        // delete succeeds or fails.
        var key = _deleteRowKey;
        _deleteRowKey = null; // closes the dialog either way
        if (key is null) return;
        var r = await Dispatcher.SendAsync(new DeleteDbRowCommand(ConnId, Table, key));
        if (r.Ok)
        {
            _writeError = null;
            await LoadAsync();
            // Deleting the only row on the last page can leave the index past the end. Example:
            // 101 rows at 50 give 3 pages; after the delete 100 rows give 2, so index 2 is clamped
            // to 1 and read again.
            var last = (int)Math.Max(0, PageCount - 1);
            if (_pageIndex > last)
            {
                _pageIndex = last;
                await LoadAsync();
            }
        }
        else
        {
            _writeError = r.Error; // rendered by the write-error bar above the grid
            StateHasChanged();
        }
    }

    /// <summary>Human label for the armed pk — the delete dialog names WHICH row.</summary>
    private string RowKeyLabel
        => _deleteRowKey is null ? "" : string.Join(", ", _deleteRowKey.Select(kv => kv.Key + " = " + (kv.Value ?? "null")));

    /// <summary>Discards an open edit OR an open add-row draft.</summary>
    private void CancelEdit()
    {
        // Also clears _writeError, so a failed write's message disappears along with its draft.
        // _insertVals is left as it is and re-seeded by the next StartAddRowAsync.
        _editKey = null;
        _editVals = null;
        _editOrig = null;
        _inserting = false;
        _writeError = null;
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // The first Esc discards an open draft. Esc with nothing open closes the whole viewer.
        if (e.Key == "Escape")
        {
            if (_editKey is not null || _inserting) { CancelEdit(); StateHasChanged(); }
            else await Close();
        }
    }

    private async Task OnWhereKeyDown(KeyboardEventArgs e)
    {
        // Enter in the WHERE box applies the draft, the same as clicking Apply.
        if (e.Key == "Enter") await ApplyWhereAsync();
    }

    /// <summary>Enter saves whichever draft is open (edit or add-row).</summary>
    private async Task OnEditKeyDown(KeyboardEventArgs e)
    {
        // Both edit inputs and draft inputs share this handler. _inserting decides which save
        // runs.
        if (e.Key == "Enter") { if (_inserting) await SaveInsertAsync(); else await SaveEditAsync(); }
    }

    /// <summary>
    /// Raises the OnClose callback set by the parent.
    /// </summary>
    private async Task Close() => await OnClose.InvokeAsync();

    /// <summary>CSS classes for a read-only cell: pk column, SQL NULL value, clickable to edit.</summary>
    private static string CellClass(DbColumn c, string? val, bool editable)
    {
        // Example: a key column holding NULL, which is never editable, gets "pk nullv". A non-null
        // data cell in an editable table gets just "editable".
        var cls = new List<string>();
        if (c.IsPk) cls.Add("pk");
        if (val is null) cls.Add("nullv");
        if (editable) cls.Add("editable");
        return string.Join(' ', cls);
    }
}
