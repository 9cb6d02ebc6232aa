/*
 * Shows one repository issue as a keyboard-driven layer and performs the two writes it allows:
 * editing the title and body, and flipping the issue between open and closed. Event handlers only
 * set private flags (_editing, _saving, _busy, _confirm, _failure). The hand-built render tree
 * reads those flags to pick the notice, body and footer, so Blazor re-renders after each handler.
 * Writes are sent as commands through the injected dispatcher. A returned issue is pushed into
 * RepoState for the shown folder; a returned failure is kept for the notice area. The root
 * element's Esc handler backs out of the innermost active thing first, and focus moves in
 * OnAfterRenderAsync once the target element exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Cqrs;
using Talvetro.Operations.Repo;
using Talvetro.Operations.Shell;
using Talvetro.Services;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Repo;

/// <summary>
/// The issue viewer.
///
/// This is a read surface with exactly two write paths: the Edit surface
/// (<see cref="UpdateRepoIssueCommand"/>) and the close/reopen control
/// (<see cref="SetRepoIssueStateCommand"/>). Assignment and labels are shown
/// here but are set on the forge.
///
/// The editing model:
///
///   * Idle surface has NO Save and NO Cancel until edit mode is entered.
///   * Enter does NOT save. ⌘/Ctrl+Enter is the one keyboard path to saving.
///   * Backing out with unsaved edits asks first, and a refused save keeps the
///     edit pending and copyable and leaves the issue as it was.
///
/// Two alerts because a configuration refusal needs its own fix link.
/// </summary>
public class RepoIssueView : ComponentBase
{
    /// <summary>The normalized provider and the repo the issue belongs to.</summary>
    [Parameter] public string Provider { get; set; } = "gitea";
    /// <summary>
    /// Owner and Name go into both write commands and into the header path, confirm texts and
    /// refusal text.
    /// </summary>
    [Parameter] public string Owner { get; set; } = "";
    [Parameter] public string Name { get; set; } = "";

    /// <summary>The issue being shown.</summary>
    [Parameter, EditorRequired] public RepoIssue Issue { get; set; } = null!;

    /// <summary>
    /// The folder whose stored issue is being shown. Only this folder is
    /// patched in place.
    /// </summary>
    [Parameter] public string Folder { get; set; } = "";

    /// <summary>Named in the confirm, progress and refusal texts; "the forge" when unknown.</summary>
    [Parameter] public string? Host { get; set; }

    /// <summary>Tear down the layer.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Used only to import layout.js, for copying the body and for opening links when no native
    /// shell is present.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Only IsSupported is read, to choose between the shell command and the JS fallback in
    /// OpenOnForge.
    /// </summary>
    [Inject] private IShellIntegration Shell { get; set; } = null!;
    /// <summary>
    /// Opened on its integrations page from the scope-refusal alert.
    /// </summary>
    [Inject] private SettingsState Settings { get; set; } = null!;
    /// <summary>
    /// Receives the issue echoed back by a successful write, keyed by Folder.
    /// </summary>
    [Inject] private RepoState Repo { get; set; } = null!;
    /// <summary>
    /// Sends the update, state and open-URL commands; for the two issue writes the result is
    /// checked for an Issue first and otherwise read for its Failure.
    /// </summary>
    [Inject] private IDispatcher Dispatcher { get; set; } = null!;

    /// <summary>
    /// Captured in BuildRenderTree and focused on first render, so the root's onkeydown receives
    /// Esc without a click.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Both confirm panels assign this field; OnAfterRenderAsync focuses it once the panel has
    /// rendered.
    /// </summary>
    private ElementReference _cancelBtn;
    /// <summary>
    /// Chooses which confirm panel RenderNotice shows; a confirm takes precedence over the busy
    /// line and any failure alert.
    /// </summary>
    private ConfirmKind _confirm = ConfirmKind.None;
    private bool _busy;                  // a state PATCH is in flight
    /// <summary>
    /// The last failure from either an edit save or a state change; cleared when a new attempt or
    /// confirm starts, and by Dismiss.
    /// </summary>
    private RepoWriteFailure? _failure;
    private bool _focusCancel;           // focus Cancel when its confirm panel opens

    // The Edit surface. _loadedTitle/_loadedBody are a snapshot taken when
    // editing began — they are what "unsaved edits" is measured against, so
    // entering Edit, and nothing else, is what makes the discard confirm possible.
    private bool _editing;
    /// <summary>
    /// True while an update command is awaited; it disables Edit, Cancel and Save, makes the inputs
    /// read-only and makes Esc do nothing.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Live values, written back from the input and textarea on every oninput event.
    /// </summary>
    private string _title = "", _body = "";
    private string _loadedTitle = "", _loadedBody = "";
    private bool _keptAfterRefusal;  // the edit is still pending after a refused save
    /// <summary>
    /// Switches the Copy body label to Copied; reset on entering or ending an edit.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// Shared by CopyBodyAsync and OpenOnForge, and imported at most once per component through
    /// ??=.
    /// </summary>
    private IJSObjectReference? _mod; // layout.js — lazy

    /// <summary>
    /// Ordinal comparison, so any change counts, including case or whitespace; typing a change and
    /// then undoing it back to the snapshot is not dirty.
    /// </summary>
    private bool IsDirty => !string.Equals(_title, _loadedTitle, StringComparison.Ordinal)
                         || !string.Equals(_body, _loadedBody, StringComparison.Ordinal);

    /// <summary>
    /// Focus happens after render because element references only point at real DOM nodes then; a
    /// failed focus is ignored and changes no state.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try { await _root.FocusAsync(); } catch { }
        }

        if (_focusCancel)
        {
            // Cleared before the await, so a later render focuses Cancel only if a new confirm
            // asks for it.
            _focusCancel = false;
            try { await _cancelBtn.FocusAsync(); } catch { }
        }
    }

    /// <summary>
    /// Example: an open issue yields "closed", so the command always asks for the opposite of the
    /// state the Issue parameter holds now.
    /// </summary>
    private string TargetState => Issue.IsOpen ? "closed" : "open";

    /// <summary>
    /// Refused while a state write is in flight or an edit is open, mirroring the disabled
    /// Close/Reopen button. Clearing the old failure keeps it from reappearing if the confirm is
    /// cancelled.
    /// </summary>
    private void BeginStateChange()
    {
        if (_busy || _editing) return;
        _failure = null;
        _confirm = ConfirmKind.StateChange;
        _focusCancel = true;
    }

    /// <summary>
    /// Used by both panels; on the discard panel it returns to editing with the text intact.
    /// </summary>
    private void CancelConfirm() { _confirm = ConfirmKind.None; }

    // -- Editing ---------------------------------------------------------------

    private void ToggleEdit()
    {
        // Mirrors the Edit button's disabled state; while a save is awaited, edit mode can be
        // neither entered nor left.
        if (_busy || _saving) return;
        // The Edit button toggles, so a second press goes through the dirty check rather than
        // dropping edits.
        if (_editing) { LeaveEdit(); return; }
        _failure = null;
        _keptAfterRefusal = _copied = false;
        // The live field and the snapshot get the same value, so IsDirty starts false; a null body
        // is stored as "" so an untouched body compares equal.
        _loadedTitle = _title = Issue.Title;
        _loadedBody = _body = Issue.Body ?? "";
        _editing = true;
    }

    /// <summary>
    /// Taking the Edit surface back has to be deliberate exactly when it would
    /// lose something. The dirty check is what keeps Esc-with-edits from
    /// silently discarding them.
    /// </summary>
    private void LeaveEdit()
    {
        // A save in flight owns the text; leaving now would end edit mode while its response is
        // still pending.
        if (_saving) return;
        // Example: editing the title "Crash" to "Crash on start" makes IsDirty true, so the
        // discard panel opens and Cancel gets focus instead of the edit ending.
        if (IsDirty) { _confirm = ConfirmKind.DiscardEdits; _focusCancel = true; return; }
        EndEdit();
    }

    /// <summary>
    /// Reached only from the discard panel's Discard button; it closes the panel and throws the
    /// pending text away.
    /// </summary>
    private void DiscardEdits() { _confirm = ConfirmKind.None; EndEdit(); }

    /// <summary>
    /// Clears both the live text and the snapshot, so the next ToggleEdit starts again from the
    /// issue's current title and body.
    /// </summary>
    private void EndEdit()
    {
        _editing = _keptAfterRefusal = _copied = false;
        _title = _body = _loadedTitle = _loadedBody = "";
    }

    private async Task SaveEditAsync()
    {
        // Blank and whitespace-only titles are rejected here as well as by the disabled Save
        // button, because ⌘/Ctrl+Enter reaches this method without going through the button.
        if (_saving || string.IsNullOrWhiteSpace(_title)) return;
        _saving = true;
        _failure = null;
        // Requests a render now, so the spinner and the read-only inputs appear while the command
        // is awaited.
        StateHasChanged();
        // The finally unlocks the form even if SendAsync throws; the exception itself still
        // propagates to the caller.
        try
        {
            // Sends the full title and body, not only the changed parts; Issue.Number identifies
            // the issue within Provider/Owner/Name.
            var r = await Dispatcher.SendAsync(new UpdateRepoIssueCommand(Provider, Owner, Name, Issue.Number, _title, _body));
            // Success only when the result carries an issue; any other result is handled as a
            // refusal through r.Failure.
            if (r.Issue is { } saved)
            {
                // Into the folder before ending the edit, so the viewer shows the
                // forge's echo.
                Repo.ApplyIssueWrite(Folder, saved);
                EndEdit();
            }
            else
            {
                // Edit mode stays on with the typed text. The failure shows in the notice area,
                // and the footer switches to its unsaved wording with Copy body.
                _failure = r.Failure;
                // What stays is the text being edited and the error that explains
                // it — not a note that narrates them.
                _keptAfterRefusal = true;
            }
        }
        finally { _saving = false; }
    }

    private async Task CopyBodyAsync()
    {
        try
        {
            // Imported on first use and reused afterwards, also by OpenOnForge.
            _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/layout.js");
            // Copies the pending edit text, not the issue's stored body. The returned bool is not
            // inspected, so only an exception keeps the label from turning to Copied.
            await _mod.InvokeAsync<bool>("copyText", _body ?? "");
            _copied = true;
        }
        catch { /* the clipboard is unavailable or denied: there is nothing to show and nothing to roll back */ }
    }

    // -- Keyboard --------------------------------------------------------------

    // One handler for both inputs: ⌘/Ctrl+Enter saves from either. A bare Enter
    // does nothing here.
    private async Task OnEditorKeyDown(KeyboardEventArgs e)
    {
        // Any other key returns at once; in the textarea a bare Enter still inserts a newline as
        // usual.
        if (e.Key != "Enter") return;
        // Either modifier counts, so ⌘ and Ctrl both save.
        if (e.MetaKey || e.CtrlKey) await SaveEditAsync();
    }

    /// <summary>
    /// Clears only the failure; a kept edit stays pending on screen.
    /// </summary>
    private void DismissFailure() { _failure = null; }

    private async Task ConfirmStateChangeAsync()
    {
        // Ignores a second confirm click while the first request is awaited.
        if (_busy) return;
        // The panel closes before sending, so RenderNotice falls through to the busy line.
        _confirm = ConfirmKind.None;
        _busy = true;
        _failure = null;
        // Renders the busy line and the disabled buttons before the command is awaited.
        StateHasChanged();
        // The finally unlocks the buttons and Esc even when the command throws.
        try
        {
            // TargetState is read before any write is applied, so the request flips away from the
            // state the viewer currently shows.
            var r = await Dispatcher.SendAsync(new SetRepoIssueStateCommand(Provider, Owner, Name, Issue.Number, TargetState));
            if (r.Issue is { } changed)
            {
                // Patch the stored issue AND follow the state in the listing, in
                // one place — so the page this dialog opened from shows a
                // reopened issue under Open rather than continuing to show it
                // under Closed.
                Repo.ApplyIssueWrite(Folder, changed);
                // Uses changed.State, the state the forge reported, rather than TargetState, so
                // the listing follows what the forge actually did.
                Repo.FollowIssueToState(Folder, changed.State);
            }
            else
            {
                // No edit text is involved, so only the failure is stored; RenderNotice chooses
                // the refusal alert or the error bar from it.
                _failure = r.Failure;
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Settings → Integrations: the remedy for a token that can't write is a
    /// setting the client owns, so the alert opens it.
    /// </summary>
    private void OpenIntegrations() { Settings.Open("integrations"); }

    /// <summary>
    /// Opens the issue on the forge: through the native shell when one is
    /// present, otherwise through layout.js.
    /// </summary>
    private async Task OpenOnForge()
    {
        // Binds url only when HtmlUrl is non-null and non-empty, otherwise returns; the footer
        // hides the button under the same test.
        if (Issue.HtmlUrl is not { Length: > 0 } url) return;
        // With a native shell the URL goes out as a dispatched command; the JS module is loaded
        // only when the shell reports no support.
        if (Shell.IsSupported)
        {
            await Dispatcher.SendAsync(new OpenExternalUrlCommand(url));
            return;
        }
        _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/layout.js");
        // Shares the lazily imported module with CopyBodyAsync.
        await _mod.InvokeVoidAsync("openExternal", url);
    }

    /// <summary>
    /// Headline for a failure that is not a configuration problem; the forge's
    /// own message is shown beneath it.
    /// </summary>
    private static string FailureHeadline(RepoWriteFailureKind kind) => kind switch
    {
        RepoWriteFailureKind.Unauthorized => "The connection to the forge is broken",
        RepoWriteFailureKind.Gone => "This issue no longer exists on the forge",
        RepoWriteFailureKind.Network => "The forge couldn't be reached",
        RepoWriteFailureKind.Unsupported => "Talvetro can't write to this forge",
        _ => "The forge didn't complete the change",
    };

    // -- Presentation ----------------------------------------------------------

    /// <summary>Body split into paragraphs on blank lines.</summary>
    private IReadOnlyList<string> Paragraphs =>
        (Issue.Body ?? "").Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>"5 days ago" — coarse, because precision that changes every render is noise.</summary>
    private string Age
    {
        get
        {
            // An unset CreatedAt (the default value) shows "recently" rather than an age counted
            // from year one.
            if (Issue.CreatedAt == default) return "recently";
            // Measured against local now; a CreatedAt in the future gives a negative span and
            // falls into "just now".
            var age = DateTimeOffset.Now - Issue.CreatedAt;
            if (age.TotalHours < 1) return "just now";
            // Truncated, not rounded: 5.9 hours gives "5 hours ago".
            if (age.TotalHours < 24) return Plural((int)age.TotalHours, "hour");
            if (age.TotalDays < 14) return Plural((int)age.TotalDays, "day");
            // Example: 20 days gives 20/7 = 2.86, truncated to "2 weeks ago"; 59 days gives "8
            // weeks ago".
            if (age.TotalDays < 60) return Plural((int)(age.TotalDays / 7), "week");
            // Uses 30-day months with no year step: 60 days gives "2 months ago" and 400 days
            // gives "13 months ago".
            return Plural((int)(age.TotalDays / 30), "month");
        }
    }

    /// <summary>
    /// Example: Plural(1, "day") gives "1 day ago" and Plural(3, "week") gives "3 weeks ago".
    /// </summary>
    private static string Plural(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")} ago";

    /// <summary>
    /// Returned as a fragment so one avatar can be dropped into several rows through AddContent.
    /// Its sequence numbers 0 to 5 are numbered apart from the caller's.
    /// </summary>
    private RenderFragment Avatar(string? login) => __builder =>
    {
        if (!string.IsNullOrEmpty(login))
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "av");
            __builder.AddAttribute(2, "title", login);
            __builder.AddAttribute(3, Scope);
            // Initials are the first two characters upper-cased: "alice" gives "AL" and "x" gives
            // "X".
            __builder.AddContent(4, login.Length <= 2 ? login.ToUpperInvariant() : login[..2].ToUpperInvariant());
            __builder.CloseElement();
        }
        else
        {
            // A null or empty login renders a fixed dash marker titled Unassigned; Scope goes into
            // the raw markup as a bare attribute name.
            __builder.AddMarkupContent(5, $"<span class=\"av none\" title=\"Unassigned\" {Scope}>—</span>");
        }
    };

    /// <summary>
    /// Label colour comes from the forge, so it is treated as data: it must be a
    /// 3- or 6-digit hex colour or it is not applied at all. Never interpolated
    /// raw into the inline style.
    /// </summary>
    private static string LabelStyle(RepoLabel l)
    {
        // Trims whitespace and every leading '#': " #A1B2C3" becomes "A1B2C3" and "##fff" becomes
        // "fff".
        var c = (l.Color ?? "").Trim().TrimStart('#');
        // Example: "fff" passes; "red" has length 3 but fails the hex check; "12345" fails on
        // length.
        var ok = (c.Length == 6 || c.Length == 3) && c.All(Uri.IsHexDigit);
        // The colour sets a CSS custom property, not the colour itself; rejected values fall back
        // to the dim text variable.
        return ok ? "--lc:#" + c : "--lc:var(--text-dim)";
    }

    // -- Layout ----------------------------------------------------------------

    /// <summary>The scope attribute the component's stylesheet selectors are written against.</summary>
    private const string Scope = "b-li380orzgz";

    /// <summary>
    /// The root div has tabindex 0 so it can hold focus and catch Esc from anywhere inside it,
    /// including keys that bubble up from the inputs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer iss-viewer");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(4, Scope);
        // Fills _root for the first-render focus in OnAfterRenderAsync.
        builder.AddElementReferenceCapture(5, r => _root = r);
        // Each part runs inside its own region, so every part can number its frames from 0 without
        // clashing with its siblings.
        AddRegion(builder, 6, RenderHead);
        AddRegion(builder, 7, RenderNotice);
        AddRegion(builder, 8, RenderBody);
        AddRegion(builder, 9, RenderFoot);
        builder.CloseElement();
    }

    /// <summary>
    /// A region gives the nested fragment its own sequence-number space; the parts reuse low
    /// numbers, which would otherwise overlap in the diff.
    /// </summary>
    private static void AddRegion(RenderTreeBuilder builder, int sequence, RenderFragment part)
    {
        builder.OpenRegion(sequence);
        part(builder);
        builder.CloseRegion();
    }

    /// <summary>
    /// Takes three sequence numbers (sequence, +1, +2), so callers skip ahead by three after each
    /// glyph, for example from 6 to 9.
    /// </summary>
    private static void AddGlyph(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Glyph>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    private void RenderHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vw-head");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vw-id");
        builder.AddAttribute(5, Scope);
        AddGlyph(builder, 6, Issue.State == "closed" ? "issue-closed" : "issue-open", 15);
        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "vw-path");
        // The tooltip holds the full path, for example "acme/app #42"; the visible text is built
        // from separate content frames.
        builder.AddAttribute(12, "title", $"{Owner}/{Name} #{Issue.Number}");
        builder.AddAttribute(13, Scope);
        builder.AddContent(14, Owner);
        builder.AddContent(15, "/");
        builder.AddContent(16, Name);
        builder.AddContent(17, " ");
        builder.OpenElement(18, "b");
        builder.AddAttribute(19, Scope);
        builder.AddContent(20, "#");
        builder.AddContent(21, Issue.Number);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(22, " ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "vw-tools");
        builder.AddAttribute(25, Scope);

        builder.OpenElement(26, "button");
        // The "on" class marks edit mode; a press toggles it through ToggleEdit.
        builder.AddAttribute(27, "class", "iw-act " + (_editing ? "on" : ""));
        builder.AddAttribute(28, "type", "button");
        // Disabled during a state write or a save, matching the guard at the top of ToggleEdit.
        builder.AddAttribute(29, "disabled", _busy || _saving);
        builder.AddAttribute(30, "title", "Edit title and body");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEdit));
        builder.AddAttribute(32, Scope);
        AddGlyph(builder, 33, "edit", 12);
        builder.AddMarkupContent(36, " ");
        builder.AddContent(37, _editing ? "Editing" : "Edit");
        builder.CloseElement();

        builder.AddMarkupContent(38, " ");
        builder.OpenElement(39, "button");
        // The class names the action the button performs, not the current state: an open issue
        // gets close-issue.
        builder.AddAttribute(40, "class", "iw-act " + (Issue.IsOpen ? "close-issue" : "reopen") + " " + (_busy ? "busy" : ""));
        builder.AddAttribute(41, "type", "button");
        // Disabled while editing, so a state change can't start with an edit open;
        // BeginStateChange enforces the same rule.
        builder.AddAttribute(42, "disabled", _busy || _editing);
        builder.AddAttribute(43, "aria-busy", _busy);
        builder.AddAttribute(44, "title", Issue.IsOpen ? "Close this issue" : "Reopen this issue");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginStateChange));
        builder.AddAttribute(46, Scope);
        // While busy the spinner takes the glyph's place; the two branches use different sequence
        // numbers so the diff swaps one for the other.
        if (_busy)
        {
            builder.AddMarkupContent(47, $"<span class=\"iw-spin\" {Scope}></span>");
        }
        else
        {
            AddGlyph(builder, 48, Issue.IsOpen ? "issue-closed" : "issue-open", 12);
        }
        builder.AddContent(51, Issue.IsOpen ? "Close" : "Reopen");
        builder.CloseElement();

        builder.AddMarkupContent(52, $" <span class=\"vw-esc\" {Scope}>Esc</span> ");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "vw-x");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "title", "Close (Esc)");
        // The X button raises OnClose directly, without the Esc unwinding in OnKeyDown, so it
        // closes whatever is open.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(58, Scope);
        AddGlyph(builder, 59, "close", 15);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// At most one notice shows, in this order: state confirm, discard confirm, busy line, failure.
    /// A failure stays stored but hidden while a confirm is open.
    /// </summary>
    private void RenderNotice(RenderTreeBuilder builder)
    {
        if (_confirm == ConfirmKind.StateChange)
        {
            AddRegion(builder, 0, RenderStateConfirm);
        }
        else if (_confirm == ConfirmKind.DiscardEdits)
        {
            AddRegion(builder, 1, RenderDiscardConfirm);
        }
        else if (_busy)
        {
            AddRegion(builder, 2, RenderBusy);
        }
        else if (_failure is { } failure)
        {
            // The lambdas capture the matched failure, so the region renders the value tested
            // here.
            if (failure.IsConfiguration)
                AddRegion(builder, 3, b => RenderRefusal(b, failure));
            else
                AddRegion(builder, 4, b => RenderErrorBar(b, failure));
        }
    }

    /// <summary>
    /// The styling class depends on direction: closing is styled as a warning, reopening is not.
    /// </summary>
    private void RenderStateConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iw-confirm " + (Issue.IsOpen ? "warn-prim" : "rp"));
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "cf-ico");
        builder.AddAttribute(5, Scope);
        AddGlyph(builder, 6, Issue.IsOpen ? "warn" : "issue-open", 15);
        builder.CloseElement();

        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cf-body");
        builder.AddAttribute(12, Scope);
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "cf-t");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, Issue.IsOpen ? "Close" : "Reopen");
        builder.AddContent(17, " #");
        builder.AddContent(18, Issue.Number);
        builder.AddContent(19, " on ");
        // A null Host falls back to "the forge" wherever a host name is shown.
        builder.AddContent(20, Host ?? "the forge");
        builder.AddMarkupContent(21, "?");
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "cf-s");
        builder.AddAttribute(25, Scope);
        // Only the close text spells out that nothing is deleted and that the issue can be
        // reopened from here.
        if (Issue.IsOpen)
        {
            builder.AddMarkupContent(26, "This closes it for everyone on ");
            builder.OpenElement(27, "b");
            builder.AddAttribute(28, Scope);
            builder.AddContent(29, Owner);
            builder.AddContent(30, "/");
            builder.AddContent(31, Name);
            builder.CloseElement();
            builder.AddMarkupContent(32, ". Nothing is deleted, no comment is added, and you can reopen it from here.");
        }
        else
        {
            builder.AddContent(33, "This reopens it for everyone on ");
            builder.OpenElement(34, "b");
            builder.AddAttribute(35, Scope);
            builder.AddContent(36, Owner);
            builder.AddContent(37, "/");
            builder.AddContent(38, Name);
            builder.CloseElement();
            builder.AddContent(39, ".");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(40, " ");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "cf-acts");
        builder.AddAttribute(43, Scope);
        builder.AddMarkupContent(44, $"<span class=\"cf-kbd\" {Scope}>Esc cancels</span> ");
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "iw-btn ghost");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfirm));
        builder.AddAttribute(49, Scope);
        // Captured so OnAfterRenderAsync can focus Cancel when the panel opens; a key that
        // activates the focused button then cancels rather than writing.
        builder.AddElementReferenceCapture(50, r => _cancelBtn = r);
        builder.AddContent(51, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(52, " ");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "iw-btn prim");
        builder.AddAttribute(55, "type", "button");
        // The only control that starts the state request; Esc and Cancel just clear _confirm.
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmStateChangeAsync));
        builder.AddAttribute(57, Scope);
        builder.AddContent(58, Issue.IsOpen ? "Close issue" : "Reopen issue");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Opened by LeaveEdit when the edit is dirty, whether reached from Esc, the footer Cancel or
    /// the Edit toggle.
    /// </summary>
    private void RenderDiscardConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iw-confirm warn-prim");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "cf-ico");
        builder.AddAttribute(5, Scope);
        AddGlyph(builder, 6, "warn", 15);
        builder.CloseElement();

        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cf-body");
        builder.AddAttribute(12, Scope);
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "cf-t");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, "Discard your edits to #");
        builder.AddContent(17, Issue.Number);
        builder.AddContent(18, "?");
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "cf-s");
        builder.AddAttribute(22, Scope);
        builder.AddMarkupContent(23, "Nothing has been sent to ");
        builder.AddContent(24, Host ?? "the forge");
        builder.AddMarkupContent(25, " — these changes exist only here, and leaving loses them.");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "cf-acts");
        builder.AddAttribute(29, Scope);
        builder.AddMarkupContent(30, $"<span class=\"cf-kbd\" {Scope}>Esc keeps editing</span> ");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "iw-btn ghost");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfirm));
        builder.AddAttribute(35, Scope);
        // Writes the same field as the state panel; RenderNotice never shows both, so the
        // reference points at whichever panel is open.
        builder.AddElementReferenceCapture(36, r => _cancelBtn = r);
        // Keep editing reuses CancelConfirm, so edit mode and its text stay as they were.
        builder.AddContent(37, "Keep editing");
        builder.CloseElement();
        builder.AddMarkupContent(38, " ");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "iw-btn prim");
        builder.AddAttribute(41, "type", "button");
        // Discard ends edit mode and drops the pending text.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardEdits));
        builder.AddAttribute(43, Scope);
        builder.AddContent(44, "Discard");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shown only for state writes (_busy); an edit save shows its progress on the Save button
    /// instead.
    /// </summary>
    private void RenderBusy(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iw-busy");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, $"<span class=\"iw-spin\" {Scope}></span> ");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, Scope);
        builder.OpenElement(6, "b");
        builder.AddAttribute(7, Scope);
        // Issue still holds the state from before the write here, so an open issue reads
        // "Closing".
        builder.AddContent(8, Issue.IsOpen ? "Closing" : "Reopening");
        builder.AddContent(9, " #");
        builder.AddContent(10, Issue.Number);
        builder.CloseElement();
        builder.AddContent(11, " on ");
        builder.AddContent(12, Host ?? "the forge");
        builder.AddMarkupContent(13, "…");
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "req");
        builder.AddAttribute(17, Scope);
        // Display-only text; nothing here builds or sends a request.
        builder.AddContent(18, "PATCH /issues/");
        builder.AddContent(19, Issue.Number);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRefusal(RenderTreeBuilder builder, RepoWriteFailure failure)
    {
        // Any configuration kind other than ScopeRefused is reported as missing repository
        // access.
        var tokenCannotWrite = failure.Kind == RepoWriteFailureKind.ScopeRefused;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iw-refuse");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "rf-ico");
        builder.AddAttribute(5, Scope);
        AddGlyph(builder, 6, "key", 14);
        builder.CloseElement();

        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "rf-body");
        builder.AddAttribute(12, Scope);

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "rf-t");
        builder.AddAttribute(15, Scope);
        // Example: a ScopeRefused failure gets the token headline; every other configuration kind
        // gets the account headline.
        builder.AddContent(16, tokenCannotWrite ? "This token can't change issues" : "Your account can't write to this repository");
        builder.CloseElement();

        builder.AddMarkupContent(17, " ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "rf-s");
        builder.AddAttribute(20, Scope);
        builder.OpenElement(21, "b");
        builder.AddAttribute(22, Scope);
        builder.AddContent(23, "Nothing changed on ");
        builder.AddContent(24, Host ?? "the forge");
        builder.AddContent(25, ".");
        builder.CloseElement();
        // Only the scope refusal asks for a token change; the other wording points at the
        // account's access to the repository.
        if (tokenCannotWrite)
        {
            builder.AddMarkupContent(26, " Add ");
            builder.OpenElement(27, "code");
            builder.AddAttribute(28, Scope);
            builder.AddContent(29, "write:issue");
            builder.CloseElement();
            builder.AddMarkupContent(30, $" to the token and reconnect in <b {Scope}>Settings → Integrations</b>, then try again.");
        }
        else
        {
            builder.AddMarkupContent(31, " The token is fine — the account behind it doesn't have write access to ");
            builder.OpenElement(32, "b");
            builder.AddAttribute(33, Scope);
            builder.AddContent(34, Owner);
            builder.AddContent(35, "/");
            builder.AddContent(36, Name);
            builder.CloseElement();
            builder.AddMarkupContent(37, ".");
        }
        builder.CloseElement();

        // The forge's own message is quoted only when it is non-empty.
        if (failure.ForgeMessage is { Length: > 0 } quote)
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "rf-quote");
            builder.AddAttribute(40, Scope);
            builder.AddContent(41, quote);
            builder.CloseElement();
        }

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "rf-acts");
        builder.AddAttribute(44, Scope);
        // The settings button appears only for the scope refusal, the one case it can remedy.
        if (tokenCannotWrite)
        {
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "iw-btn ghost");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenIntegrations));
            builder.AddAttribute(49, Scope);
            builder.AddMarkupContent(50, "Settings → Integrations");
            builder.CloseElement();
        }
        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "iw-btn ghost");
        builder.AddAttribute(53, "type", "button");
        // Try again reopens the state-change confirm rather than resending, so the write still has
        // to be confirmed.
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginStateChange));
        builder.AddAttribute(55, Scope);
        builder.AddContent(56, "Try again");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(57, " ");
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", "rf-x");
        builder.AddAttribute(60, "type", "button");
        builder.AddAttribute(61, "title", "Dismiss");
        // Dismiss clears only the failure; any kept edit stays in place.
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissFailure));
        builder.AddAttribute(63, Scope);
        AddGlyph(builder, 64, "close", 13);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The general alert: a headline chosen by failure kind through FailureHeadline, then the
    /// forge's text.
    /// </summary>
    private void RenderErrorBar(RenderTreeBuilder builder, RepoWriteFailure failure)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iw-errbar");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "eb-ico");
        builder.AddAttribute(5, Scope);
        AddGlyph(builder, 6, "warn", 14);
        builder.CloseElement();

        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, Scope);
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "eb-t");
        builder.AddAttribute(14, Scope);
        builder.AddContent(15, FailureHeadline(failure.Kind));
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "eb-m");
        builder.AddAttribute(19, Scope);
        // A null ForgeMessage falls back to a fixed sentence.
        builder.AddContent(20, failure.ForgeMessage ?? "No further detail was returned.");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, " ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "eb-acts");
        builder.AddAttribute(24, Scope);
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "iw-btn ghost");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissFailure));
        builder.AddAttribute(29, Scope);
        builder.AddContent(30, "Dismiss");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        // Computed once and used for both state pills in the body.
        var closed = Issue.State == "closed";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iv-body " + (_editing ? "iw-editing" : ""));
        builder.AddAttribute(2, Scope);

        if (_editing)
        {
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "class", "iw-tin");
            builder.AddAttribute(5, "type", "text");
            // The browser caps the title at 255 characters; SaveEditAsync does not check length
            // itself.
            builder.AddAttribute(6, "maxlength", "255");
            // Read-only during a save, so the text that was sent can't change before the response
            // arrives.
            builder.AddAttribute(7, "readonly", _saving);
            builder.AddAttribute(8, "placeholder", "Title");
            builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEditorKeyDown));
            // Value and oninput together form a two-way binding: value is formatted from _title,
            // and each input event writes back into _title.
            builder.AddAttribute(10, "value", BindConverter.FormatValue(_title));
            builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, v => _title = v!, _title));
            // Tells the renderer that the oninput handler updates "value", so the diff treats the
            // browser's current value as already applied.
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(12, Scope);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(13, "h3");
            builder.AddAttribute(14, "class", "iv-title");
            builder.AddAttribute(15, Scope);
            // Outside edit mode the heading shows Issue.Title; _title is empty then.
            builder.AddContent(16, Issue.Title);
            builder.AddContent(17, " ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "n");
            builder.AddAttribute(20, Scope);
            builder.AddContent(21, "#");
            builder.AddContent(22, Issue.Number);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "iv-meta");
        builder.AddAttribute(25, Scope);
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "state-pill " + (closed ? "closed" : "open"));
        builder.AddAttribute(28, Scope);
        AddGlyph(builder, 29, closed ? "issue-closed" : "issue-open", 12);
        builder.AddMarkupContent(32, " ");
        builder.AddContent(33, closed ? "Closed" : "Open");
        builder.CloseElement();
        builder.AddMarkupContent(34, " ");
        builder.AddContent(35, Avatar(Issue.Author));
        builder.AddMarkupContent(36, " ");
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, Scope);
        builder.OpenElement(39, "b");
        builder.AddAttribute(40, Scope);
        builder.AddContent(41, Issue.Author);
        builder.CloseElement();
        builder.AddContent(42, " opened this ");
        builder.AddContent(43, Age);
        builder.CloseElement();
        builder.AddMarkupContent(44, " ");
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "iv-comments");
        builder.AddAttribute(47, Scope);
        builder.AddMarkupContent(48, "· ");
        // Example: 1 gives "1 comment" and 0 gives "0 comments".
        builder.AddContent(49, Issue.Comments);
        builder.AddContent(50, " comment");
        builder.AddContent(51, Issue.Comments == 1 ? "" : "s");
        builder.AddContent(52, " on the forge");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(53, " ");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "iv-grid");
        builder.AddAttribute(56, Scope);

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "iv-md");
        builder.AddAttribute(59, Scope);
        if (_editing)
        {
            builder.OpenElement(60, "textarea");
            builder.AddAttribute(61, "class", "iw-bin");
            builder.AddAttribute(62, "readonly", _saving);
            builder.AddAttribute(63, "placeholder", "Describe the issue");
            builder.AddAttribute(64, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEditorKeyDown));
            builder.AddAttribute(65, "value", BindConverter.FormatValue(_body));
            // Same two-way binding as the title input, writing into _body.
            builder.AddAttribute(66, "oninput", EventCallback.Factory.CreateBinder(this, v => _body = v!, _body));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(67, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(68, " ");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "iw-fieldnote");
            builder.AddAttribute(71, Scope);
            // Follows the live title, so the note appears as soon as the title is blanked; Save is
            // disabled under the same test.
            if (string.IsNullOrWhiteSpace(_title))
            {
                builder.AddMarkupContent(72, $"<span class=\"req\" {Scope}>A title is required.</span>");
            }
            builder.AddMarkupContent(73, $"<span {Scope}>Markdown is stored as typed and rendered by the forge.</span>");
            builder.CloseElement();
        }
        else if (string.IsNullOrWhiteSpace(Issue.Body))
        {
            // A whitespace-only body also counts as no description.
            builder.AddMarkupContent(74, $"<p class=\"iv-nobody\" {Scope}>No description.</p>");
        }
        else
        {
            // Paragraphs turns CRLF into LF, splits on blank lines and trims each piece:
            // "a\r\n\r\n\r\nb" gives "a" and "b". Each paragraph is added as text, so markup in
            // the body is escaped, not rendered.
            foreach (var paragraph in Paragraphs)
            {
                // Every paragraph reuses sequence 75, as loops do; the diff matches paragraphs by
                // their order.
                builder.OpenElement(75, "p");
                builder.AddAttribute(76, Scope);
                builder.AddContent(77, paragraph);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(78, " ");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "iv-side");
        builder.AddAttribute(81, Scope);
        // In edit mode a note says which fields can't be edited here.
        if (_editing)
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "iw-sidenote");
            builder.AddAttribute(84, Scope);
            builder.AddMarkupContent(85, "Assignee, labels and milestone are set on ");
            builder.AddContent(86, Host ?? "the forge");
            builder.AddMarkupContent(87, ".");
            builder.CloseElement();
        }

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, Scope);
        builder.AddMarkupContent(90, $"<div class=\"sd-h\" {Scope}>State</div> ");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "state-pill " + (closed ? "closed" : "open"));
        builder.AddAttribute(93, Scope);
        AddGlyph(builder, 94, closed ? "issue-closed" : "issue-open", 12);
        builder.AddMarkupContent(97, " ");
        builder.AddContent(98, closed ? "Closed" : "Open");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(99, " ");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, Scope);
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "sd-h");
        builder.AddAttribute(104, Scope);
        // The heading is plural only for more than one assignee.
        builder.AddContent(105, Issue.Assignees.Count > 1 ? "Assignees" : "Assignee");
        builder.CloseElement();
        // With no assignees, one row shows the dash avatar.
        if (Issue.Assignees.Count == 0)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "sd-row");
            builder.AddAttribute(108, Scope);
            builder.AddContent(109, Avatar(null));
            builder.AddMarkupContent(110, $" <span class=\"sd-none\" {Scope}>Unassigned</span>");
            builder.CloseElement();
        }
        else
        {
            foreach (var assignee in Issue.Assignees)
            {
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "sd-row");
                builder.AddAttribute(113, Scope);
                builder.AddContent(114, Avatar(assignee));
                builder.AddContent(115, " ");
                builder.OpenElement(116, "span");
                builder.AddAttribute(117, Scope);
                builder.AddContent(118, assignee);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(119, " ");
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, Scope);
        builder.AddMarkupContent(122, $"<div class=\"sd-h\" {Scope}>Author</div> ");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "sd-row");
        builder.AddAttribute(125, Scope);
        builder.AddContent(126, Avatar(Issue.Author));
        builder.AddContent(127, " ");
        builder.OpenElement(128, "span");
        builder.AddAttribute(129, Scope);
        builder.AddContent(130, Issue.Author);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The Labels section is left out entirely when there are none.
        if (Issue.Labels.Count > 0)
        {
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, Scope);
            builder.AddMarkupContent(133, $"<div class=\"sd-h\" {Scope}>Labels</div> ");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "sd-labels");
            builder.AddAttribute(136, Scope);
            foreach (var label in Issue.Labels)
            {
                builder.OpenElement(137, "span");
                builder.AddAttribute(138, "class", "lbl");
                // The colour goes through LabelStyle, so only a validated hex value or the
                // fallback variable reaches the style attribute.
                builder.AddAttribute(139, "style", LabelStyle(label));
                builder.AddAttribute(140, Scope);
                builder.AddContent(141, label.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFoot(RenderTreeBuilder builder)
    {
        if (_editing)
        {
            builder.OpenElement(0, "div");
            // The kept class marks the state after a refused save.
            builder.AddAttribute(1, "class", "iw-editfoot " + (_keptAfterRefusal ? "kept" : ""));
            builder.AddAttribute(2, Scope);
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "ef-t");
            builder.AddAttribute(5, Scope);
            AddGlyph(builder, 6, "edit", 13);
            builder.AddMarkupContent(9, " ");
            // Example: after a refused save on #42 the footer reads "Still editing #42 — unsaved".
            builder.AddContent(10, _keptAfterRefusal ? $"Still editing #{Issue.Number} — unsaved" : $"Editing #{Issue.Number}");
            builder.CloseElement();
            builder.AddMarkupContent(11,
                $" <span class=\"ef-s\" {Scope}><span class=\"kbd\" {Scope}>⌘↵</span> save · <span class=\"kbd\" {Scope}>Esc</span> leave</span> <span class=\"sp\" {Scope}></span>");
            // Copy body appears only after a refused save, when the text exists nowhere but here.
            if (_keptAfterRefusal)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "class", "iw-btn ghost");
                builder.AddAttribute(14, "type", "button");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyBodyAsync));
                builder.AddAttribute(16, Scope);
                builder.AddContent(17, _copied ? "Copied" : "Copy body");
                builder.CloseElement();
            }
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "iw-btn ghost");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "disabled", _saving);
            // Cancel goes through LeaveEdit, so the same dirty check applies as with Esc.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveEdit));
            builder.AddAttribute(23, Scope);
            builder.AddContent(24, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(25, " ");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "iw-btn prim");
            builder.AddAttribute(28, "type", "button");
            // The same blank-title rule that SaveEditAsync enforces.
            builder.AddAttribute(29, "disabled", _saving || string.IsNullOrWhiteSpace(_title));
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
            builder.AddAttribute(31, Scope);
            if (_saving)
            {
                builder.AddMarkupContent(32, $"<span class=\"iw-spin\" {Scope}></span>");
                builder.AddMarkupContent(33, "Saving…");
            }
            else
            {
                builder.AddContent(34, "Save");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "iw-foot");
            builder.AddAttribute(37, Scope);
            AddGlyph(builder, 38, "edit", 12);
            builder.AddMarkupContent(41,
                $" <span {Scope}>Edit, close and reopen here</span> <span class=\"sep\" {Scope}>·</span> ");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, Scope);
            builder.AddContent(44, "comment and assign on ");
            builder.OpenElement(45, "b");
            builder.AddAttribute(46, Scope);
            builder.AddContent(47, Host ?? "the forge");
            builder.CloseElement();
            builder.CloseElement();
            // The Open issue button renders only when HtmlUrl is non-empty, the same test
            // OpenOnForge repeats.
            if (Issue.HtmlUrl is { Length: > 0 })
            {
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "class", "fwd");
                builder.AddAttribute(50, "type", "button");
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOnForge));
                builder.AddAttribute(52, Scope);
                AddGlyph(builder, 53, "external", 11);
                builder.AddMarkupContent(56, " Open issue");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    // -- Close -----------------------------------------------------------------

    /// <summary>What Esc backs out of first: whatever the user is currently inside.</summary>
    private enum ConfirmKind { None, StateChange, DiscardEdits }

    /// <summary>
    /// Only raises OnClose; removing the layer is up to whoever supplied the callback.
    /// </summary>
    private async Task Close() => await OnClose.InvokeAsync();

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Every other key is ignored here, including keys that bubble up from the inputs.
        if (e.Key != "Escape") return;

        // A state PATCH is in flight and its control is disabled — dropping the
        // layer here would hide the RESULT of a write that still happened.
        if (_busy || _saving) return;

        // An open confirm closes first; on the discard panel this keeps editing, matching its "Esc
        // keeps editing" hint.
        if (_confirm != ConfirmKind.None) { _confirm = ConfirmKind.None; return; }
        // In edit mode Esc goes through the dirty check: a clean edit ends at once, a dirty one
        // opens the discard panel.
        if (_editing) { LeaveEdit(); return; }
        // Nothing else is open, so Esc closes the layer.
        await Close();
    }
}
