/*
 * Lets a user view and edit the user-secrets store of one .NET project chosen from a picker. It
 * talks to the host only through the injected dispatcher: one query reads the store, and two
 * commands either save it or set it up. Parameters reach OnParametersSetAsync, which picks a
 * project and calls LoadAsync. The menu's SelectAsync, Retry, Revert and a successful Set up all
 * end in that same LoadAsync, which copies the returned view into private fields and a fresh list
 * of Row objects. BuildRenderTree reads those fields to pick exactly one body state, and may add
 * the refusal banner and the save bar. Edits change only the in-memory rows and the dirty flag
 * until SaveAsync sends the whole list at once.
 */
namespace Talvetro.Ui.Components.Dotnet;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using global::Talvetro.Components;
using global::Talvetro.Cqrs;
using global::Talvetro.Operations.Dotnet;
using global::Talvetro.Services;

/// <summary>
/// The .NET host's user-secrets editor: a project picker over one key/value list, with reveal/hide,
/// revert and save. The value column is masked by default, and a store that could not be read is
/// shown with its error rather than as a list.
/// </summary>
public class DotnetSecretsTab : ComponentBase
{
    /// <summary>
    /// Passed unchanged as the first argument of every query and command sent from here; the
    /// component does not use it otherwise.
    /// </summary>
    [Parameter, EditorRequired] public string Folder { get; set; } = "";

    /// <summary>
    /// Only feeds Selected, which supplies the picker label, the kind badge and the project that
    /// parameter changes load. The open menu lists the host's _projects instead.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<DotnetProject> Projects { get; set; } = [];

    /// <summary>
    /// Entry count for the Configure header, reported only when a store is readable and holds
    /// entries: a project without a store, an unreadable store or an empty one reports none.
    /// </summary>
    [Parameter] public EventCallback<int?> OnCountChanged { get; set; }

    /// <summary>
    /// The editable copy of the store's entries, rebuilt from scratch by each applied load. Each
    /// Row instance is also the render key of its line in the list.
    /// </summary>
    private readonly List<Row> _rows = [];

    // Which project was chosen last, from the Configure view or the menu.
    private string? _project;
    /// <summary>
    /// Comes from the last applied load and is shown by the setup state as the file that will be
    /// written. It is hidden when null or whitespace.
    /// </summary>
    private string? _projectRelPath;

    // The project the last load ran for; parameters naming the same project do not reload.
    private string? _loadedFor;

    // Counts loads started, so only the latest load applies its result.
    private int _loadSeq;

    // The project list the last load returned, shown in the menu.
    private IReadOnlyList<DotnetSecretsProject> _projects = [];
    /// <summary>
    /// Flipped by the picker button, and cleared by a backdrop click or by choosing any menu row.
    /// </summary>
    private bool _menuOpen;

    // Load runs on first render and on every selection, so the state starts "loading".
    private bool _loading = true;
    /// <summary>
    /// A busy flag shared by SaveAsync and InitAsync; either returns at once while it is set. It
    /// also disables Save, Revert and Set up.
    /// </summary>
    private bool _saving;

    // Set when the in-memory rows differ from what was last read from the host; gates Save.
    private bool _dirty;

    // Set by a successful Save, cleared by the next edit or load: shows "Saved" instead of "No changes".
    private bool _saved;

    // Whether the project carries a UserSecretsId; without one there is no store and the tab offers setup.
    private bool _hasId;
    /// <summary>
    /// Non-null after a failed read, either reported by the host or thrown. It outranks setup,
    /// empty and list in the body, hides the save bar and suppresses the reported count.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Shown under the error only when it is not blank. When the query threw, it holds the
    /// exception message.
    /// </summary>
    private string? _errorDetail;

    // A write that was refused; the banner shows its message verbatim.
    private string? _refusal;

    /// <summary>The project chosen from <see cref="Projects"/>, or the first one when the choice is not among them.</summary>
    private Talvetro.Services.DotnetProject? Selected =>
        Projects.FirstOrDefault(p => p.Path == _project) ?? Projects.FirstOrDefault();

    /// <summary>
    /// Recomputed on every access; it decides whether the Hide-all button appears and what count it
    /// shows.
    /// </summary>
    private int RevealedCount => _rows.Count(r => r.Revealed);

    /// <summary>
    /// Checked in order: error first, then store-or-loading, then the no-id note. While a load is
    /// running, the storage note shows even if _hasId is still false.
    /// </summary>
    private string FootNote =>
        _error is not null ? "no rows are shown while the store is unreadable — there is nothing to edit against"
        : _hasId || _loading ? "Stored as plain JSON in ~/.microsoft/usersecrets/ — outside the repo, not encrypted. This machine, this user."
        : "a project already carrying an id is never rewritten";

    /// <summary>
    /// Any kind other than Runnable or Test is shown as "lib".
    /// </summary>
    private static string Kind(DotnetProjectKind kind) => kind switch
    {
        DotnetProjectKind.Runnable => "exe",
        DotnetProjectKind.Test => "test",
        _ => "lib",
    };

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site so the diff matches frames across
        // renders. Each region starts its own numbering at 0, which is why every section goes
        // through AddRegion.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds");

        AddRegion(builder, 2, BuildPicker);

        // Exactly one body state renders. Loading is tested first because LoadAsync clears _error
        // but leaves _hasId and _rows from the previous project until the query returns.
        if (_loading) AddRegion(builder, 3, BuildLoading);
        else if (_error is not null) AddRegion(builder, 4, BuildFailure);
        else if (!_hasId) AddRegion(builder, 5, BuildSetup);
        else if (_rows.Count == 0) AddRegion(builder, 6, BuildEmpty);
        else AddRegion(builder, 7, BuildList);

        // Independent of the body state: a failed setup puts it under the setup body, and a failed
        // save puts it under the list.
        if (_refusal is not null) AddRegion(builder, 8, BuildRefusal);

        // Appears only for a readable store that has finished loading, including an empty one; the
        // setup and failure states have nothing to save.
        if (_hasId && !_loading && _error is null) AddRegion(builder, 9, BuildSaveBar);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "np-foot");
        AddGlyph(builder, 12, "key", 12);
        builder.OpenElement(13, "span");
        builder.AddContent(14, FootNote);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the callback its own sequence space, so each Build method can number from 0
    /// without clashing with its caller.
    /// </summary>
    private static void AddRegion(RenderTreeBuilder builder, int sequence, Action<RenderTreeBuilder> build)
    {
        builder.OpenRegion(sequence);
        build(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Wrapped in a region for the same reason, so any builder can place a glyph at any sequence
    /// number it likes.
    /// </summary>
    private static void AddGlyph(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Glyph>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildPicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-pick");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "np-field");
        builder.AddMarkupContent(4, "<span class=\"np-label\">Project</span>");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "np-sel " + (_menuOpen ? "open" : ""));
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "se-ico");
        AddGlyph(builder, 11, "file", 13);
        builder.CloseElement();

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "se-name");
        // Shows an em dash when the Projects parameter is empty and nothing can be selected.
        builder.AddContent(14, Selected?.Name ?? "—");
        builder.CloseElement();

        // The kind badge renders only with a selection. Kind is called once for the class and once
        // for the text, e.g. Runnable gives class "np-kind exe" and text "exe".
        if (Selected is { } selected)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "np-kind " + Kind(selected.Kind));
            builder.AddContent(17, Kind(selected.Kind));
            builder.CloseElement();
        }

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "se-chev");
        AddGlyph(builder, 20, "chevron-down", 13);
        builder.CloseElement();
        builder.CloseElement();

        if (_menuOpen) AddRegion(builder, 21, BuildMenu);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildMenu(RenderTreeBuilder builder)
    {
        // A full backdrop behind the menu: clicking outside the list closes it without changing
        // the selection.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _menuOpen = false));
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "np-menu");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "np-mhead");
        builder.AddContent(7, "Projects");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "src");
        // Counts the host's list from the last load, not the Projects parameter, so it reads 0
        // until a load has returned projects.
        builder.AddContent(10, _projects.Count);
        builder.CloseElement();
        builder.CloseElement();

        foreach (var project in _projects)
        {
            // Marked against _project with an ordinal comparison, not against Selected, so the
            // check follows the latest choice exactly.
            var current = project.Path == _project;

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "np-mitem " + (current ? "on" : ""));
            builder.AddAttribute(13, "type", "button");
            // Each foreach iteration has its own project variable, so every button's lambda
            // selects its own path.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(project.Path)));

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "mi-name");
            builder.AddContent(17, project.Name);
            builder.CloseElement();

            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "np-kind " + Kind(project.Kind));
            builder.AddContent(20, Kind(project.Kind));
            builder.CloseElement();

            // "no id" takes priority over the count. A project that has an id but zero entries
            // shows no extra badge.
            if (!project.HasId)
            {
                builder.AddMarkupContent(21, "<span class=\"np-kind noid\">no id</span>");
            }
            else if (project.Count > 0)
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "np-kind n");
                builder.AddContent(24, project.Count);
                builder.CloseElement();
            }

            if (current)
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "mi-check");
                AddGlyph(builder, 27, "check", 13);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.AddMarkupContent(28,
            "<div class=\"np-mnote\">Libraries are listed and selectable — unlike <b>Run target</b>, a library can "
            + "carry its own secrets. <b>no id</b> means the project has no "
            + "<code>&lt;UserSecretsId&gt;</code> yet.</div>");
        builder.CloseElement();
    }

    private void BuildLoading(RenderTreeBuilder builder)
    {
        // Static markup that reads no state, so nothing from the previous project leaks into it.
        builder.AddMarkupContent(0, "<div class=\"ds-body\"><div class=\"ds-skel\">Reading secrets…</div></div>");
    }

    private void BuildFailure(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-fail");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "fa-t");
        AddGlyph(builder, 4, "x-circle", 14);
        builder.AddContent(5, " ");
        // Either the host's message or the fixed text set when the query threw.
        builder.AddContent(6, _error);
        builder.CloseElement();

        builder.AddMarkupContent(7,
            "<span class=\"fa-s\"><code>secrets.json</code> could not be read. Nothing has been changed — fix or delete "
            + "the file and try again.</span>");

        if (!string.IsNullOrWhiteSpace(_errorDetail))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "fa-q");
            builder.AddContent(10, _errorDetail);
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "fa-acts");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "ds-btn");
        builder.AddAttribute(15, "type", "button");
        // Retry goes through ReloadAsync, which forgets _loadedFor and then reads the same
        // _project again.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddContent(17, "Retry");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildSetup(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-setup");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "su-t");
        AddGlyph(builder, 4, "key", 15);
        builder.AddContent(5, " Not set up for secrets");
        builder.CloseElement();

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "su-s");
        builder.OpenElement(8, "b");
        // Falls back to generic wording when no project is selected.
        builder.AddContent(9, Selected?.Name ?? "This project");
        builder.CloseElement();
        builder.AddContent(10, " has no ");
        builder.AddMarkupContent(11,
            "<code>&lt;UserSecretsId&gt;</code>. "
            + "Setting it up writes one line into the project file — a change your repository will see.");
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_projectRelPath))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "su-file");
            AddGlyph(builder, 14, "file", 12);
            builder.AddContent(15, " ");
            builder.OpenElement(16, "span");
            builder.AddContent(17, "writes to ");
            builder.OpenElement(18, "b");
            builder.AddContent(19, _projectRelPath);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "su-go");
        builder.AddAttribute(22, "type", "button");
        // Disabled while any save or setup runs; InitAsync also checks _saving, so a stray click
        // cannot start a second one.
        builder.AddAttribute(23, "disabled", _saving);
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InitAsync));
        AddGlyph(builder, 25, "plus", 13);
        builder.AddContent(26, " ");
        builder.AddContent(27, _saving ? "Setting up…" : "Set up secrets");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-empty");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "ee-mark");
        AddGlyph(builder, 4, "key", 15);
        builder.CloseElement();

        builder.AddMarkupContent(5, "<span class=\"ee-t\">No secrets yet</span>");
        builder.AddMarkupContent(6,
            "<span class=\"ee-s\">This project has a store — it is empty. Add a <code>Section:Key</code> and the value "
            + "your app resolves through <code>IConfiguration</code> in Development.</span>");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "ds-add");
        builder.AddAttribute(9, "type", "button");
        // Appending a row makes the count 1 and marks the rows dirty, so the next render switches
        // to the list with its new row already editable.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        AddGlyph(builder, 11, "plus", 13);
        builder.AddContent(12, " Add secret");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildList(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-body");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ds-listhead");
        builder.OpenElement(4, "span");
        // Counts every row on screen, including unsaved and blank ones, not what the store holds.
        builder.AddContent(5, _rows.Count);
        builder.AddContent(6, " ");
        builder.AddContent(7, _rows.Count == 1 ? "secret" : "secrets");
        builder.CloseElement();

        if (RevealedCount > 0)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "ds-hideall");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAll));
            AddGlyph(builder, 12, "eye-off", 11);
            builder.AddContent(13, " Hide ");
            builder.AddContent(14, RevealedCount);
            builder.CloseElement();
        }
        builder.CloseElement();

        foreach (var row in _rows)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ds-row " + (row.Revealed ? "shown" : ""));
            // Keying by the Row reference lets the diff keep each input with its own row when one
            // in the middle is removed. Without it, focus and typed text could shift onto a
            // neighbour.
            builder.SetKey(row);

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "ds-inp key " + (row.Invalid ? "invalid" : ""));
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "type", "text");
            builder.AddAttribute(21, "spellcheck", "false");
            builder.AddAttribute(22, "autocapitalize", "off");
            builder.AddAttribute(23, "autocomplete", "off");
            builder.AddAttribute(24, "placeholder", "Section:Key");
            builder.AddAttribute(25, "value", row.Key);
            builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A null event value is stored as empty. Typing a key clears the row's warning at
                // once instead of waiting for the next Save.
                row.Key = (string?)e.Value ?? string.Empty;
                row.Invalid = false;
                MarkDirty();
            }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "ds-vline");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "ds-inp val");
            // A masked value becomes an input when revealed or being edited. A click on the mask
            // sets Editing and leaving the field clears it, so an unrevealed value stays readable
            // only while it has focus.
            if (row.Revealed || row.Editing)
            {
                builder.OpenElement(31, "input");
                builder.AddAttribute(32, "type", "text");
                builder.AddAttribute(33, "spellcheck", "false");
                // The new-password hint asks browsers not to autofill a stored credential into
                // this field.
                builder.AddAttribute(34, "autocomplete", "new-password");
                builder.AddAttribute(35, "placeholder", "value");
                builder.AddAttribute(36, "value", row.Value);
                builder.AddAttribute(37, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    row.Value = (string?)e.Value ?? string.Empty;
                    MarkDirty();
                }));
                builder.AddAttribute(38, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => row.Editing = false));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "ds-mask");
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => row.Editing = true));
                // The mask has a fixed length, so it does not show how long the value is.
                builder.AddMarkupContent(42, "••••••••••");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "ds-btnico ds-eye");
            builder.AddAttribute(45, "type", "button");
            // Taking the eye button out of the tab order lets Tab move straight from a key to its
            // value and on to the next row's input.
            builder.AddAttribute(46, "tabindex", "-1");
            builder.AddAttribute(47, "title", row.Revealed ? "Hide value" : "Reveal value");
            // Revealing is view state only: it never marks the rows dirty and a load resets it.
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => row.Revealed = !row.Revealed));
            AddGlyph(builder, 49, row.Revealed ? "eye-off" : "eye", 14);
            builder.CloseElement();

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "ds-btnico ds-rm");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "title", "Remove");
            // Captures the Row reference, so the button removes exactly this row even after others
            // have moved.
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(row)));
            AddGlyph(builder, 55, "trash", 13);
            builder.CloseElement();

            builder.CloseElement();

            // Invalid is set only by SaveAsync's check and cleared by typing in the key.
            if (row.Invalid)
            {
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "ds-msg");
                AddGlyph(builder, 58, "warn", 12);
                builder.AddContent(59, " Enter a key for this value.");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "class", "ds-add");
        builder.AddAttribute(62, "type", "button");
        // The same AddRow as the empty state, so new rows always appear at the end of the list.
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        AddGlyph(builder, 64, "plus", 13);
        builder.AddContent(65, " Add secret");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildRefusal(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-refuse");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "rf-ico");
        AddGlyph(builder, 4, "warn", 14);
        builder.CloseElement();

        builder.OpenElement(5, "span");
        builder.AddMarkupContent(6, "<span class=\"rf-t\">Nothing was saved</span><br>");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "rf-s");
        // Holds the text from the local key check, from the host's refusal or from a thrown
        // exception.
        builder.AddContent(9, _refusal);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "rf-x");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "title", "Dismiss");
        // Dismissing clears only the banner; the rows and the dirty flag stay as they were.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _refusal = null));
        AddGlyph(builder, 15, "close", 13);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildSaveBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ds-save");

        // Dirty wins. Once clean, _saved tells a just-saved state apart from one that was only
        // loaded or reverted.
        if (_dirty)
        {
            builder.AddMarkupContent(2, "<span class=\"ds-pip\"><span class=\"pd\"></span>unsaved</span>");
        }
        else
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "ds-clean");
            AddGlyph(builder, 5, "check", 12);
            builder.AddContent(6, " ");
            builder.AddContent(7, _saved ? "Saved" : "No changes");
            builder.CloseElement();
        }

        builder.AddMarkupContent(8, "<span class=\"ds-spacer\"></span>");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "ds-btn");
        builder.AddAttribute(11, "type", "button");
        // Revert has no busy check of its own and relies on this attribute; it shares the
        // condition with Save.
        builder.AddAttribute(12, "disabled", !_dirty || _saving);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevertAsync));
        builder.AddContent(14, "Revert");
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "ds-btn primary");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "disabled", !_dirty || _saving);
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(20, _saving ? "Saving…" : "Save");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Load on first parameters, and whenever the Configure view selects another project. The
        // panel keeps this tab alive across project switches, so it cannot rely on reinitialising.
        var selected = Selected?.Path;
        // Loads only when the selected path differs from the last load. An empty Projects list
        // yields no path, so nothing loads and _loading keeps its initial true.
        if (selected is not null && !string.Equals(_loadedFor, selected, StringComparison.Ordinal))
        {
            // A parameter naming a new project overwrites any earlier menu choice.
            _project = selected;
            await LoadAsync();
        }
    }

    private void ToggleMenu() => _menuOpen = !_menuOpen;

    /// <summary>
    /// Switches the project the store belongs to. Selecting the current project still closes the
    /// menu: choosing a row is what a user reads as "I am done here", and a click that only closed
    /// it whenever something changed would look like the menu had stuck.
    /// </summary>
    private async Task SelectAsync(string path)
    {
        _menuOpen = false;
        // Compared ordinally after closing the menu. Picking the current path neither reloads nor
        // discards edits.
        if (string.Equals(_project, path, StringComparison.Ordinal)) return;
        _project = path;
        await LoadAsync();
    }

    /// <summary>
    /// Same as LoadAsync except _loadedFor is cleared first. If _project is null, LoadAsync returns
    /// at once, and the cleared field lets the next parameter set start a load.
    /// </summary>
    private Task ReloadAsync()
    {
        _loadedFor = null;    // forget which project was loaded
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A local copy, so the query, the _loadedFor record and the sequence check all refer to
        // one project even if _project changes during the await.
        var project = _project;
        if (project is null) return;

        // Remember what this load was about, so parameters arriving afterwards do not restart it.
        _loadedFor = project;
        // Example: a load for project A takes 1, then picking B takes 2. When A's reply arrives, 1
        // differs from 2, so it is dropped and B's result stands.
        var seq = ++_loadSeq;

        // Reset before the await, so the loading body shows and banners from the previous project
        // disappear at once.
        _loading = true;
        _error = null;
        _errorDetail = null;
        _refusal = null;
        _saved = false;

        try
        {
            var view = await Dispatcher.SendAsync(new GetDotnetSecretsQuery(Folder, project));
            // A superseded reply returns without touching any field, and its finally leaves
            // _loading to the newer load.
            if (seq != _loadSeq) return;

            _hasId = view.HasId;
            _error = view.Error;
            _errorDetail = view.ErrorDetail;
            _projectRelPath = view.ProjectRelPath;

            // The host's project list replaces the menu's list whenever it has entries.
            if (view.Projects.Count > 0) _projects = view.Projects;

            // Rows are rebuilt fresh, so reveal, edit and invalid flags all reset and unsaved
            // edits are discarded; Revert relies on this.
            _rows.Clear();
            foreach (var entry in view.Entries)
            {
                _rows.Add(new Row { Key = entry.Key, Value = entry.Value });
            }

            // Cleared only when a reply is applied. The count is reported after all fields are
            // set, so it reflects the new store.
            _dirty = false;
            await ReportCountAsync();
        }
        catch (Exception ex)
        {
            // Exceptions from a superseded load are ignored as well.
            if (seq != _loadSeq) return;
            // _rows and _hasId keep their previous values, but the render shows the failure state
            // because _error is tested before them.
            _error = "Couldn't read the store";
            _errorDetail = ex.Message;
        }
        finally
        {
            // Only the latest load clears the loading flag.
            if (seq == _loadSeq) _loading = false;
        }
    }

    /// <summary>
    /// Example: a readable store with 3 rows reports 3. No id, an error or zero rows reports null.
    /// Nothing is invoked when no listener is bound.
    /// </summary>
    private Task ReportCountAsync() => OnCountChanged.HasDelegate
        ? OnCountChanged.InvokeAsync(_hasId && _error is null && _rows.Count > 0 ? _rows.Count : null)
        : Task.CompletedTask;

    private void AddRow()
    {
        // Editing from the start, so the new row's value is an input rather than a mask.
        _rows.Add(new Row { Editing = true });
        MarkDirty();
    }

    private void RemoveRow(Row row)
    {
        // Removing a row never writes the file by itself: Save is the only durable action here.
        _rows.Remove(row);
        MarkDirty();
    }

    /// <summary>Collapses every revealed value back to the masked default, e.g. before sharing the screen.</summary>
    private void HideAll()
    {
        // View state only, so it leaves the dirty flag alone.
        foreach (var row in _rows) row.Revealed = false;
    }

    private void MarkDirty()
    {
        // Any edit also clears "Saved", so the bar goes back to "unsaved".
        _dirty = true;
        _saved = false;
    }

    /// <summary>
    /// Discards in-memory edits by re-reading the store. Nothing is written.
    /// </summary>
    private Task RevertAsync() => LoadAsync();

    private async Task SaveAsync()
    {
        // Guards against a double submit; with no project there is no store to write to.
        if (_saving || _project is null) return;

        // A row with a value but no key is marked invalid before anything is sent.
        foreach (var row in _rows) row.Invalid = row.Key.Trim().Length == 0 && row.Value.Length > 0;
        // Example: key "  " with value "x" is flagged, because the key is trimmed and the value is
        // not. A row with both empty is not flagged and is sent as it is.
        if (_rows.Any(r => r.Invalid))
        {
            // Nothing is saved while a row has a value but no key; the rows stay visible for the fix.
            _refusal = "One row has a value but no key. The store is untouched and your rows are still here.";
            return;
        }

        // Set only after the local check, so a key refusal never leaves the component busy.
        _saving = true;
        _refusal = null;
        try
        {
            // The whole list goes in row order. Keys are not trimmed here and duplicates are not
            // checked.
            var entries = _rows.Select(r => new UserSecret(r.Key, r.Value)).ToArray();
            var result = await Dispatcher.SendAsync(new SaveDotnetSecretsCommand(Folder, _project, entries));

            // A refusal shows its message verbatim and leaves the rows untouched.
            if (!result.Ok)
            {
                // The rows and _dirty are kept, so the user can fix the problem and press Save
                // again.
                _refusal = result.Error;
                return;
            }

            // No reload follows: the rows as typed stay on screen as the saved state.
            _dirty = false;
            _saved = true;
            await ReportCountAsync();
        }
        catch (Exception ex)
        {
            // A thrown error is shown in the same banner as a refusal, and the edits stay dirty.
            _refusal = ex.Message;
        }
        finally
        {
            // Cleared on every path, including the early return after a refusal.
            _saving = false;
        }
    }

    /// <summary>
    /// Sets the project up for secrets, then reloads so its new store is shown. A refusal is shown
    /// in the banner and nothing is reloaded.
    /// </summary>
    private async Task InitAsync()
    {
        // Shares _saving with SaveAsync, so setup and save never run at the same time.
        if (_saving || _project is null) return;

        _saving = true;
        _refusal = null;
        try
        {
            var result = await Dispatcher.SendAsync(new InitDotnetSecretsCommand(Folder, _project));

            if (!result.Ok)
            {
                _refusal = result.Error;
                return;
            }

            // The reload runs before finally, so _saving stays set until the new store is read. A
            // read failure here shows in _error, not the banner, because LoadAsync catches its own
            // exceptions.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _refusal = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Blazor fills this before parameters are set; null! only silences the nullability warning.
    /// </summary>
    [Inject] private IDispatcher Dispatcher { get; set; } = null!;

    /// <summary>
    /// Mutable state for one entry; its reference identity is the render key in the list.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Survives renders until toggled, hidden by HideAll or replaced by a load.
        /// </summary>
        public bool Revealed { get; set; }

        /// <summary>
        /// Set by a click on the mask or by AddRow, and cleared when the value input loses focus.
        /// </summary>
        public bool Editing { get; set; }

        /// <summary>
        /// Set only by SaveAsync's check; a load replaces the row and so clears it.
        /// </summary>
        public bool Invalid { get; set; }

        public string Key { get; set; } = "";

        public string Value { get; set; } = "";
    }
}
