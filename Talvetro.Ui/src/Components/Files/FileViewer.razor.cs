/*
 * Shows one file in a panel, either from the working tree or as it was at a past commit, and lets
 * the user switch between a line-numbered preview, a rendered HTML preview, a unified or split
 * diff, an in-place editor and an image viewer. OnParametersSetAsync calls LoadFileAsync only when
 * the folder, path or commit changes. A load sends its queries through the dispatcher and drops
 * results whose load generation is no longer current. The render tree is built by hand from
 * private state fields, and OnAfterRenderAsync then keeps a JS module's select-all scope, find bar
 * and image pan/zoom handler in step, using _contentVersion to tell when the DOM under them was
 * replaced. View, diff and preview choices persist in localStorage, and unsaved edits raise a
 * confirm modal before the edit view is left or the viewer closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Cqrs;
using Talvetro.Operations.Files;
using Talvetro.Services;
using Talvetro.Ui.Files;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Files;

/// <summary>
/// Implements IAsyncDisposable so DisposeAsync can release the JS module handles, the theme
/// subscription and the DotNetObjectReference that JS code calls back through.
/// </summary>
public class FileViewer : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IDispatcher Dispatcher { get; set; } = null!;

    [Inject]
    private FilesState Files { get; set; } = null!;

    [Inject]
    private ThemeInterop Theme { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Parameter]
    public string Folder { get; set; } = "";
    [Parameter]
    public string Path { get; set; } = "";
    [Parameter]
    public EventCallback OnClose { get; set; }
    [Parameter]
    public string? CommitSha { get; set; }
    [Parameter]
    public string? CommitSubject { get; set; }

    /// <summary>
    /// True for any non-empty CommitSha; an empty string counts as a working-tree file, the same as
    /// null.
    /// </summary>
    private bool IsHistory => !string.IsNullOrEmpty(CommitSha);
    /// <summary>
    /// A 40-character sha shows as its first 7 characters, a sha of 7 or fewer shows whole, and
    /// null yields "" because the null-conditional comparison is false and falls through to the
    /// coalesce.
    /// </summary>
    private string ShortSha => CommitSha?.Length > 7 ? CommitSha[..7] : CommitSha ?? "";
    /// <summary>
    /// True only when a diff was loaded with at least one line and the file has some git change; it
    /// enables the Diff tab and steers the default view choice in both load paths.
    /// </summary>
    private bool HasDiff => _diff?.Lines is { Count: > 0 } && _change != GitChange.None;

    private IReadOnlyList<HiLine> _lines = [];
    /// <summary>
    /// One of "preview", "diff", "edit" or "image"; each load resets it to "preview" before the
    /// loaded data decides the final view.
    /// </summary>
    private string _view = "preview";
    private string _diffMode = "unified";   // "unified" | "split"
    private string _previewMode = "rendered"; // "rendered" | "raw"
    /// <summary>
    /// The diff lines actually rendered in unified mode; in whole-file mode the hunk header rows
    /// are filtered out, so indices here can differ from _diff.Lines.
    /// </summary>
    private IReadOnlyList<DiffLine> _visible = [];
    private IReadOnlyList<int> _changeStarts = [];          // _visible indices where each changed run begins
    private Dictionary<int, int> _changeMarks = [];         // _visible index -> 0-based ordinal (inverse of the line above)
    private int _changeAt = -1;                             // ordinal of the change last stepped to; -1 = none yet
    private bool _canRender;
    /// <summary>
    /// HTML for the rendered-preview iframe, fetched for the current theme, so it is requested
    /// again whenever the theme changes or the file is saved.
    /// </summary>
    private string _renderedHtml = "";
    private bool _loading = true;
    private string? _error;
    private string? _loaded;   // folder + path + commit — reloads only when the shown file changes
    private int _loadGen;      // bumped per load; a load whose number is no longer current drops its results

    /// <summary>
    /// Taken from the text query's CanEdit flag; forced false for raster images, suppressed
    /// previews and history files, which disables the Edit tab.
    /// </summary>
    private bool _canEdit;
    /// <summary>
    /// Mirrors the editor's dirty state through OnEditorDirty; cleared on save, on discard, on
    /// leaving the edit view and at the start of every load.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Stops a second save from starting while one is in flight, and disables both Save and Revert
    /// meanwhile.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Shows "Saved" in the edit toolbar after a successful save, until ClearSavedFlashLater clears
    /// it or the editor becomes dirty again.
    /// </summary>
    private bool _savedFlash;
    /// <summary>
    /// The text last loaded or saved: it seeds the editor as InitialText and is what Revert
    /// restores; SaveAsync replaces it with the saved content.
    /// </summary>
    private string _editText = "";
    /// <summary>
    /// Captured when the editor renders; null until the edit view has been shown, and SaveAsync and
    /// RevertAsync do nothing while it is null.
    /// </summary>
    private CodeEditor? _editor;
    /// <summary>
    /// The guard modal's open flag and the action to run if the user chooses Discard; GuardKeep and
    /// GuardDiscard both clear the pair.
    /// </summary>
    private bool _guardOpen;
    private Func<Task>? _guardProceed;

    // Change stats for the selected file.
    private int _adds;
    private int _dels;

    // Focus the viewer when it opens or switches files, so ⌘/Ctrl+F reaches our handler instead of the browser.
    private ElementReference _root;
    private bool _focusPending;

    // Jump to a specific line when opened from search results.
    private int? _targetLine;

    // --- Preview pre-check --------------------------------------------------------------------------
    private FilePreviewInfo? _previewInfo;
    /// <summary>
    /// Set when the preview info says the file can't be previewed and Open anyway hasn't been
    /// chosen; the body then shows a binary or size notice instead of content.
    /// </summary>
    private bool _previewSuppressed;
    /// <summary>
    /// Reset for each new load key in OnParametersSetAsync, so it only applies to the file it was
    /// chosen for, while Retry on the same file keeps it.
    /// </summary>
    private bool _openAnyway;

    /// <summary>
    /// Used only by the history tabs: whether the Content tab has anything to show at that commit.
    /// </summary>
    private bool _canContent;
    private FileDiff? _diff;
    /// <summary>
    /// GitChange.None hides the change label and counts in the header and makes HasDiff false.
    /// </summary>
    private GitChange _change;
    private bool _wholeFile;   // Diff tab: "Changes" (context around edits) vs "Whole file"
    /// <summary>
    /// localStorage keys. The view-mode key gets the lowercase extension appended, e.g.
    /// "talvetro.viewMode.md", or "talvetro.viewMode._none" for a file with no extension.
    /// </summary>
    private const string PreviewModeKey = "talvetro.previewMode";
    private const string DiffModeKey = "talvetro.diffMode";
    private const string DiffContextKey = "talvetro.diffContext";
    private const string ViewModeKeyPrefix = "talvetro.viewMode.";

    // --- Search in place ----------------------------------------------------------------------------
    // file-viewer.js scopes ⌘/Ctrl+F to this viewer and calls OnFindRequested. A host <div> sits above the body for the find
    // bar; in edit mode the editor's own search panel is used instead.
    private IJSObjectReference? _fvModule;
    /// <summary>
    /// Handles returned by the JS module; 0 means not mounted, which SyncFindAsync, OnFindRequested
    /// and SyncImageAsync check before calling into it.
    /// </summary>
    private int _selectAllHandle;
    private ElementReference _findHost;
    private int _findHandle;
    /// <summary>
    /// Created on first render and handed to the theme subscription and the find and image JS code
    /// so they can call the [JSInvokable] methods; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<FileViewer>? _selfRef;
    private int _themeSub;
    /// <summary>
    /// Starts as "dark" and is corrected from the theme interop after the first render; it is
    /// passed to every rendered-preview query.
    /// </summary>
    private string _theme = "dark";

    // Bumped whenever the view's content is replaced — a new diff, a reloaded file or another view — so an open find bar
    // re-marks it. Comparing against the version last refreshed for is what drives this.
    private int _contentVersion;
    private int _refreshedVersion;

    /// <summary>
    /// Set when find was requested while a rendered iframe was showing; once the raw lines have
    /// rendered, SyncFindAsync opens the find bar and clears it.
    /// </summary>
    private bool _openFindAfterRender;

    // --- Image view: fit, zoom and rotation ----------------------------------------------------------
    private bool _isImage;
    private bool _isSvg;
    /// <summary>
    /// File size from the preview info, shown in the image toolbar only when above zero.
    /// </summary>
    private long _imgBytes;
    private ElementReference _imgViewport;
    private ElementReference _imgEl;
    private int _imageHandle;
    /// <summary>
    /// Image dimensions, rotation, zoom and fit are reported by the JS handler through
    /// OnImageState; a width of 0 hides the dimensions label.
    /// </summary>
    private int _imgW;
    private int _imgH;
    private int _imgRotation;
    /// <summary>
    /// The content version the pan/zoom handler was mounted for, or -1 when none is mounted;
    /// comparing it with _contentVersion decides whether to remount.
    /// </summary>
    private int _mountedImageVersion = -1;
    private int _imgZoom = 100;
    private bool _imgFit = true;

    /// <summary>
    /// The root div takes keyboard focus (tabindex 0) so OnKeyDown receives keys. Each helper opens
    /// its own region, so its sequence numbers restart at 0 without clashing with the fixed numbers
    /// used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddElementReferenceCapture(4, r => _root = r);

        RenderHeader(builder, 5);
        if (_view == "edit") RenderEditToolbar(builder, 6);
        if (_view == "image") RenderImageToolbar(builder, 7);

        // The stage holds the find host, where the JS find bar mounts, directly above the body
        // that scrolls the file content.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "vw-stage");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "vw-findhost");
        builder.AddElementReferenceCapture(12, r => _findHost = r);
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "vw-body");
        RenderBody(builder, 15);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The guard modal sits outside the root div and is always in the tree; its Open parameter
        // decides whether it shows.
        RenderGuard(builder, 16);
    }

    /// <summary>
    /// Builds the header in two parts: an identity block (path, change word with +adds and −dels,
    /// dirty dot, and commit context in history mode) and a tools block whose buttons depend on
    /// mode and view.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "vw-head");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "vw-id " + (IsHistory ? "vw-id-history" : ""));
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "vw-idrow");
        AddGlyph(b, 6, "file", 15);
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "vw-path");
        b.AddAttribute(9, "title", Path);
        b.AddContent(10, Path);
        b.CloseElement();
        // The change word and counts appear only when the file has a git change; adds and dels
        // come from the last loaded diff.
        if (_change != GitChange.None)
        {
            b.OpenElement(11, "span");
            b.AddAttribute(12, "class", "vw-stat-label");
            b.AddContent(13, Word(_change));
            b.CloseElement();
            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", "vw-counts");
            b.OpenElement(16, "span");
            b.AddAttribute(17, "class", "vc-add");
            b.AddContent(18, "+" + _adds);
            b.CloseElement();
            b.OpenElement(19, "span");
            b.AddAttribute(20, "class", "vc-del");
            b.AddContent(21, "−" + _dels);
            b.CloseElement();
            b.CloseElement();
        }
        // The dirty dot shows only for working-tree files, since history files can never be
        // edited.
        if (_dirty && !IsHistory)
        {
            b.AddMarkupContent(22, "<span class=\"vw-dirtydot\" title=\"Unsaved changes\"></span>");
        }
        b.CloseElement();
        if (IsHistory)
        {
            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "vw-ctx");
            b.OpenElement(25, "span");
            b.AddAttribute(26, "class", "vc-sha");
            b.AddContent(27, ShortSha);
            b.CloseElement();
            if (!string.IsNullOrEmpty(CommitSubject))
            {
                b.OpenElement(28, "span");
                b.AddAttribute(29, "class", "vc-subject");
                b.AddAttribute(30, "title", CommitSubject);
                b.AddContent(31, CommitSubject);
                b.CloseElement();
            }
            b.OpenElement(32, "span");
            b.AddAttribute(33, "class", "vc-ro");
            AddGlyph(b, 34, "lock", 10);
            b.AddContent(35, " read-only");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "vw-tools");
        // History mode offers only Diff and Content. Content is disabled when the file was deleted
        // in the commit or has no lines, and each click handler re-checks its flag as well as the
        // disabled attribute.
        if (IsHistory)
        {
            b.OpenElement(38, "div");
            b.AddAttribute(39, "class", "vw-seg");
            AddSegButton(b, 40, SegClass(_view == "diff", HasDiff), "Diff",
                Click(() => { if (HasDiff) RequestView("diff"); }), disabled: !HasDiff);
            AddSegButton(b, 41, SegClass(_view == "preview", _canContent), "Content",
                Click(() => { if (_canContent) RequestView("preview"); }), disabled: !_canContent,
                title: _canContent ? "File content at this commit" : "Deleted in this commit — no content");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(42, "div");
            b.AddAttribute(43, "class", "vw-seg");
            // Raster images get only the Image tab. SVGs get Image plus Source, Diff and Edit
            // because they are also text. Every other file gets Preview, Diff and Edit.
            if (_isImage)
            {
                AddSegButton(b, 44, SegClass(_view == "image"), "Image", Click(() => RequestView("image")));
            }
            if (!_isImage || _isSvg)
            {
                AddSegButton(b, 45, SegClass(_view == "preview"), _isSvg ? "Source" : "Preview",
                    Click(() => RequestView("preview")));
                AddSegButton(b, 46, SegClass(_view == "diff", HasDiff), "Diff",
                    Click(() => { if (HasDiff) RequestView("diff"); }), disabled: !HasDiff);
                AddSegButton(b, 47, SegClass(_view == "edit", _canEdit), "Edit",
                    Click(() => { if (_canEdit) RequestView("edit"); }), disabled: !_canEdit,
                    title: _canEdit ? "Edit" : "Binary or oversized file — not editable");
            }
            b.CloseElement();
        }
        // Diff tools: unified or split layout, changes-only or whole-file context, and a
        // previous/next stepper whose label comes from ChangeLabel.
        if (_view == "diff")
        {
            b.OpenElement(48, "div");
            b.AddAttribute(49, "class", "vw-seg");
            AddSegButton(b, 50, SegClass(_diffMode == "unified"), "Unified", Click(() => SetDiffModeAsync("unified")));
            AddSegButton(b, 51, SegClass(_diffMode == "split"), "Split", Click(() => SetDiffModeAsync("split")));
            b.CloseElement();

            b.OpenElement(52, "div");
            b.AddAttribute(53, "class", "vw-seg");
            AddSegButton(b, 54, SegClass(!_wholeFile), "Changes", Click(() => SetWholeFileAsync(false)),
                title: "Only the changed lines and a little context around them");
            AddSegButton(b, 55, SegClass(_wholeFile), "Whole file", Click(() => SetWholeFileAsync(true)),
                title: "The whole file, with the changes in place");
            b.CloseElement();

            b.OpenElement(56, "div");
            b.AddAttribute(57, "class", "vw-seg vw-chg");
            AddChangeButton(b, 58, "Previous change", "chevron-up", false);
            b.OpenElement(59, "span");
            b.AddAttribute(60, "class", "vw-chgcount " + (ChangeCount == 0 ? "muted" : ""));
            b.AddContent(61, ChangeLabel);
            b.CloseElement();
            AddChangeButton(b, 62, "Next change", "chevron-down", true);
            b.CloseElement();
        }
        // The Rendered/Raw toggle shows only when the rendered-preview query said this file has a
        // rendered form.
        if (_view == "preview" && _canRender)
        {
            b.OpenElement(63, "div");
            b.AddAttribute(64, "class", "vw-seg");
            AddSegButton(b, 65, SegClass(_previewMode == "rendered"), "Rendered", Click(() => SetPreviewModeAsync("rendered")));
            AddSegButton(b, 66, SegClass(_previewMode == "raw"), "Raw", Click(() => SetPreviewModeAsync("raw")));
            b.CloseElement();
        }
        b.OpenElement(67, "button");
        b.AddAttribute(68, "class", "vw-x");
        b.AddAttribute(69, "type", "button");
        b.AddAttribute(70, "title", "Close (Esc)");
        // Closing goes through RequestClose rather than OnClose directly, so unsaved edits raise
        // the guard first.
        b.AddAttribute(71, "onclick", Click(RequestClose));
        AddGlyph(b, 72, "close", 15);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The state label follows a fixed priority: unsaved changes, then the short "Saved" flash,
    /// then "Saved to disk". Revert and Save stay disabled while the editor is clean or a save is
    /// running.
    /// </summary>
    private void RenderEditToolbar(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ed-toolbar");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "ed-state");
        if (_dirty)
        {
            b.AddMarkupContent(4, "<span class=\"ed-dirty\"><span class=\"ed-dot\"></span>Unsaved changes</span>");
        }
        else if (_savedFlash)
        {
            b.OpenElement(5, "span");
            b.AddAttribute(6, "class", "ed-saved");
            AddGlyph(b, 7, "check", 13);
            b.AddContent(8, " Saved");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(9, "span");
            b.AddAttribute(10, "class", "ed-clean");
            AddGlyph(b, 11, "check", 13);
            b.AddContent(12, " Saved to disk");
            b.CloseElement();
        }
        b.OpenElement(13, "span");
        b.AddAttribute(14, "class", "ed-lang");
        // LangLabel derives the label from the extension alone, so a file's content never changes
        // it.
        b.AddContent(15, LangLabel(Path));
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(16, "<div class=\"ed-spacer\"></div>");

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "ed-actions");
        b.OpenElement(19, "button");
        b.AddAttribute(20, "class", "ed-btn ghost");
        b.AddAttribute(21, "type", "button");
        b.AddAttribute(22, "disabled", !_dirty || _saving);
        b.AddAttribute(23, "onclick", Click(RevertAsync));
        AddGlyph(b, 24, "refresh", 13);
        b.AddContent(25, " Revert");
        b.CloseElement();
        b.OpenElement(26, "button");
        b.AddAttribute(27, "class", "ed-btn primary");
        b.AddAttribute(28, "type", "button");
        b.AddAttribute(29, "disabled", !_dirty || _saving);
        b.AddAttribute(30, "title", "Save (⌘/Ctrl+S)");
        b.AddAttribute(31, "onclick", Click(SaveAsync));
        b.AddContent(32, "Save");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Shows metadata reported by the JS handler and forwards button clicks as action strings to
    /// ImageActionAsync; OnKeyDown maps shortcuts to the same strings.
    /// </summary>
    private void RenderImageToolbar(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "img-toolbar");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "img-meta");
        if (_imgW > 0)
        {
            b.OpenElement(4, "span");
            b.AddAttribute(5, "class", "img-dims");
            b.AddContent(6, $"{_imgW} × {_imgH}");
            b.CloseElement();
        }
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "img-fmt");
        b.AddContent(9, FormatLabel(Path));
        b.CloseElement();
        if (_imgBytes > 0)
        {
            b.OpenElement(10, "span");
            b.AddAttribute(11, "class", "img-size");
            b.AddContent(12, FormatBytes(_imgBytes));
            b.CloseElement();
        }
        if (_imgRotation != 0)
        {
            b.OpenElement(13, "span");
            b.AddAttribute(14, "class", "img-rot");
            b.AddContent(15, $"rotated {_imgRotation}°");
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(16, "<div class=\"ed-spacer\"></div>");

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "img-actions");

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "vw-seg");
        AddSegButton(b, 21, "vw-segbtn", "−", Click(() => ImageActionAsync("out")), title: "Zoom out (−)", ariaLabel: "Zoom out");
        b.OpenElement(22, "span");
        b.AddAttribute(23, "class", "img-zoom");
        b.AddAttribute(24, "title", "Current zoom");
        b.AddContent(25, $"{_imgZoom}%");
        b.CloseElement();
        AddSegButton(b, 26, "vw-segbtn", "+", Click(() => ImageActionAsync("in")), title: "Zoom in (+)", ariaLabel: "Zoom in");
        b.CloseElement();

        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "vw-seg");
        AddSegButton(b, 29, SegClass(_imgFit), "Fit", Click(() => ImageActionAsync("fit")), title: "Fit to pane (0)");
        // "100%" is highlighted only when fit is off and the zoom is exactly 100, so a fitted
        // image that happens to display at 100 still shows Fit as active.
        AddSegButton(b, 30, SegClass(!_imgFit && _imgZoom == 100), "100%", Click(() => ImageActionAsync("actual")),
            title: "Actual size (1)");
        b.CloseElement();

        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "vw-seg");
        AddSegButton(b, 33, "vw-segbtn", "⟲", Click(() => ImageActionAsync("left")), title: "Rotate left ([)", ariaLabel: "Rotate left");
        AddSegButton(b, 34, "vw-segbtn", "⟳", Click(() => ImageActionAsync("right")), title: "Rotate right (])", ariaLabel: "Rotate right");
        b.CloseElement();

        b.OpenElement(35, "a");
        b.AddAttribute(36, "class", "img-dl");
        // A plain download link to the same endpoint the suppressed-preview notice uses, with
        // zip=false.
        b.AddAttribute(37, "href", DownloadUrl(Path));
        b.AddAttribute(38, "download");
        b.AddAttribute(39, "title", "Download");
        AddGlyph(b, 40, "download", 13);
        b.AddContent(41, " Download");
        b.CloseElement();

        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The branches go in priority order: loading, error, image, suppressed preview, editor,
    /// rendered iframe, raw preview lines, unified diff, and split diff last. Because loading and
    /// error come first, any _view value shows the spinner or the error panel while those states
    /// hold.
    /// </summary>
    private void RenderBody(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        if (_loading)
        {
            b.AddMarkupContent(0, "<div class=\"vw-empty\">Loading…</div>");
        }
        else if (_error is not null)
        {
            b.OpenElement(1, "div");
            b.AddAttribute(2, "class", "vw-empty vw-error");
            AddGlyph(b, 3, "warn", 22);
            b.AddMarkupContent(4, "<div>Couldn't open this file.</div>");
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "vw-error-msg");
            b.AddContent(7, _error);
            b.CloseElement();
            // Retry runs LoadFileAsync again with the same key and keeps any Open anyway choice.
            AddButton(b, 8, ButtonVariant.Secondary, Click(RetryLoadAsync), "Retry");
            b.CloseElement();
        }
        else if (_view == "image")
        {
            // Keyed on the content version so another file never keeps the previous image's pan and zoom.
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "img-stage");
            b.SetKey(_contentVersion);
            b.AddElementReferenceCapture(11, r => _imgViewport = r);
            b.OpenElement(12, "img");
            b.AddAttribute(13, "class", "img-el");
            b.AddAttribute(14, "src", RawUrl(Path));
            b.AddAttribute(15, "alt", Path);
            b.AddAttribute(16, "draggable", "false");
            b.AddElementReferenceCapture(17, r => _imgEl = r);
            b.CloseElement();
            b.CloseElement();
        }
        else if (_previewSuppressed)
        {
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "vw-empty vw-nopreview");
            AddGlyph(b, 20, "file", 26);
            // _previewInfo is always set when _previewSuppressed is true, because LoadFileAsync
            // assigns it before setting the flag.
            if (_previewInfo!.IsBinary)
            {
                b.AddMarkupContent(21, "<div>This looks like a binary file, so there's no preview.</div>");
            }
            else
            {
                b.OpenElement(22, "div");
                b.AddContent(23, $"This file is too large to preview ({FormatBytes(_previewInfo.SizeBytes)}).");
                b.CloseElement();
            }
            b.OpenElement(24, "div");
            b.AddAttribute(25, "class", "vw-nopreview-actions");
            b.OpenElement(26, "a");
            b.AddAttribute(27, "class", "vw-dl");
            b.AddAttribute(28, "href", DownloadUrl(Path));
            b.AddAttribute(29, "download");
            AddGlyph(b, 30, "download", 14);
            b.AddContent(31, " Download");
            b.CloseElement();
            if (!_previewInfo.IsBinary)
            {
                // Open anyway is offered only for oversized text; binary files can only be
                // downloaded.
                AddButton(b, 32, ButtonVariant.Secondary, Click(OpenAnywayAsync), "Open anyway (may be slow)");
            }
            b.CloseElement();
            b.CloseElement();
        }
        else if (_view == "edit")
        {
            // The editor (code-editor.js) loads on demand, so the file stays plain until Edit is used.
            // History files are read-only, so they never reach this branch.
            b.OpenComponent<CodeEditor>(33);
            b.AddComponentParameter(34, "FileName", Path);
            // InitialText is _editText, the last loaded or saved text, so re-entering edit starts
            // from what is on disk as far as this component knows.
            b.AddComponentParameter(35, "InitialText", _editText);
            b.AddComponentParameter(36, "OnDirtyChanged", EventCallback.Factory.Create<bool>(this, OnEditorDirty));
            b.AddComponentParameter(37, "OnSaveRequested", EventCallback.Factory.Create(this, SaveAsync));
            b.AddComponentReferenceCapture(38, r => _editor = (CodeEditor)r);
            b.CloseComponent();
        }
        else if (_view == "preview" && _canRender && _previewMode == "rendered")
        {
            // A sandboxed iframe (no allow-scripts or allow-same-origin): renders HTML/CSS/SVG/markdown visually,
            // blocks script execution, and can't reach the app DOM.
            b.OpenElement(39, "iframe");
            b.AddAttribute(40, "class", "rendered");
            b.AddAttribute(41, "sandbox");
            b.AddAttribute(42, "referrerpolicy", "no-referrer");
            b.AddAttribute(43, "title", "Rendered preview of " + Path);
            b.AddAttribute(44, "srcdoc", _renderedHtml);
            b.CloseElement();
        }
        else if (_view == "preview")
        {
            b.OpenElement(45, "div");
            b.AddAttribute(46, "class", "preview");
            // Each row carries its 1-based line number in data-line, and _targetLine uses the same
            // 1-based numbering.
            for (int i = 0; i < _lines.Count; i++)
            {
                b.OpenElement(47, "div");
                b.AddAttribute(48, "class", "pline");
                b.AddAttribute(49, "data-line", i + 1);
                b.OpenElement(50, "span");
                b.AddAttribute(51, "class", "pno");
                b.AddContent(52, i + 1);
                b.CloseElement();
                b.OpenElement(53, "span");
                b.AddAttribute(54, "class", "ptext");
                b.AddContent(55, RenderTokens(_lines[i].Tokens, ""));
                b.CloseElement();
                b.CloseElement();
            }
            if (_lines.Count == 0)
            {
                b.AddMarkupContent(56, "<div class=\"vw-empty\">(empty file)</div>");
            }
            b.CloseElement();
        }
        else if (_diffMode == "unified")
        {
            // Each line that starts a change run carries its ordinal, so stepping can scroll to it.
            b.OpenElement(57, "div");
            b.AddAttribute(58, "class", "diff unified");
            // changeOrdinal is null for rows that don't start a change run, and Blazor omits an
            // attribute whose value is null, so only run-start rows carry data-change.
            for (int i = 0; i < _visible.Count; i++)
            {
                var d = _visible[i];
                var changeOrdinal = ChangeOrdinalAt(_changeMarks, i);
                if (d.Kind == DiffLineKind.Hunk)
                {
                    b.OpenElement(59, "div");
                    b.AddAttribute(60, "class", "dhdr");
                    b.AddContent(61, d.Text);
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(62, "div");
                    b.AddAttribute(63, "class", "dline " + DiffClass(d.Kind));
                    b.AddAttribute(64, "data-change", changeOrdinal);
                    b.OpenElement(65, "span");
                    b.AddAttribute(66, "class", "dno dold");
                    b.AddContent(67, d.OldLine?.ToString() ?? "");
                    b.CloseElement();
                    b.OpenElement(68, "span");
                    b.AddAttribute(69, "class", "dno dnew");
                    b.AddContent(70, d.NewLine?.ToString() ?? "");
                    b.CloseElement();
                    b.OpenElement(71, "span");
                    b.AddAttribute(72, "class", "dsign");
                    b.AddContent(73, Gutter(d.Kind));
                    b.CloseElement();
                    b.OpenElement(74, "span");
                    b.AddAttribute(75, "class", "dtext");
                    b.AddContent(76, RenderTokens(d.Tokens, d.Text));
                    b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();
        }
        else
        {
            // Split rows are rebuilt from _visible on every render. Their indices differ from
            // _visible's because removed and added lines share rows, so the change runs are found
            // again over the rows.
            var rows = SplitRows();
            // Marks keyed by row index, matching this loop.
            var changeMarks = ChangeMarks(DiffChangeBlocks.Find(RowRepresentatives(rows)));
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "diff split");
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var changeOrdinal = ChangeOrdinalAt(changeMarks, i);
                if (row.Left?.Kind == DiffLineKind.Hunk)
                {
                    b.OpenElement(79, "div");
                    b.AddAttribute(80, "class", "dhdr");
                    b.AddContent(81, row.Left.Text);
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(82, "div");
                    b.AddAttribute(83, "class", "srow");
                    b.AddAttribute(84, "data-change", changeOrdinal);

                    b.OpenElement(85, "div");
                    // A null side is padding for the shorter half of a change run and gets the
                    // d-empty class with no line number.
                    b.AddAttribute(86, "class", "scell " + (row.Left is null ? "d-empty" : DiffClass(row.Left.Kind)));
                    b.OpenElement(87, "span");
                    b.AddAttribute(88, "class", "dno");
                    b.AddContent(89, row.Left?.OldLine?.ToString() ?? "");
                    b.CloseElement();
                    b.OpenElement(90, "span");
                    b.AddAttribute(91, "class", "dtext");
                    b.AddContent(92, RenderTokens(row.Left?.Tokens, row.Left?.Text ?? ""));
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(93, "div");
                    b.AddAttribute(94, "class", "scell " + (row.Right is null ? "d-empty" : DiffClass(row.Right.Kind)));
                    b.OpenElement(95, "span");
                    b.AddAttribute(96, "class", "dno");
                    b.AddContent(97, row.Right?.NewLine?.ToString() ?? "");
                    b.CloseElement();
                    b.OpenElement(98, "span");
                    b.AddAttribute(99, "class", "dtext");
                    b.AddContent(100, RenderTokens(row.Right?.Tokens, row.Right?.Text ?? ""));
                    b.CloseElement();
                    b.CloseElement();

                    b.CloseElement();
                }
            }
            b.CloseElement();
        }
        b.CloseRegion();
    }

    /// <summary>
    /// Any close of the modal other than Discard (its own close action or Keep editing) calls
    /// GuardKeep and leaves the edits in place.
    /// </summary>
    private void RenderGuard(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Modal>(0);
        b.AddComponentParameter(1, "Open", _guardOpen);
        b.AddComponentParameter(2, "Title", "Discard unsaved changes?");
        b.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, GuardKeep));
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c =>
        {
            c.OpenElement(0, "div");
            c.AddAttribute(1, "class", "confirm");
            c.OpenElement(2, "p");
            c.AddContent(3, "You have unsaved edits in ");
            c.OpenElement(4, "strong");
            c.AddContent(5, Path);
            c.CloseElement();
            c.AddContent(6, ". They'll be lost if you continue.");
            c.CloseElement();
            c.CloseElement();
        }));
        b.AddComponentParameter(5, "Footer", (RenderFragment)(c =>
        {
            AddButton(c, 0, ButtonVariant.Secondary, Click(GuardKeep), "Keep editing");
            AddButton(c, 1, ButtonVariant.Danger, Click(GuardDiscard), "Discard");
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    // --- Render helpers ---
    private EventCallback<MouseEventArgs> Click(Action handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);
    private EventCallback<MouseEventArgs> Click(Func<Task> handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    private static string SegClass(bool on) => "vw-segbtn " + (on ? "on" : "");
    /// <summary>
    /// Adds a "disabled" class for styling next to the attribute; for example SegClass(true, false)
    /// gives "vw-segbtn on disabled".
    /// </summary>
    private static string SegClass(bool on, bool enabled) => "vw-segbtn " + (on ? "on" : "") + " " + (enabled ? "" : "disabled");

    private static void AddGlyph(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Glyph>(0);
        b.AddComponentParameter(1, "Name", name);
        b.AddComponentParameter(2, "Size", size);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The disabled, title and aria-label attributes are emitted only when a value is passed; a
    /// null disabled leaves the attribute off entirely rather than rendering it false.
    /// </summary>
    private static void AddSegButton(RenderTreeBuilder b, int seq, string cssClass, string text, EventCallback<MouseEventArgs> onClick,
        bool? disabled = null, string? title = null, string? ariaLabel = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", cssClass);
        b.AddAttribute(2, "type", "button");
        if (disabled is { } isDisabled) b.AddAttribute(3, "disabled", isDisabled);
        if (title is not null) b.AddAttribute(4, "title", title);
        if (ariaLabel is not null) b.AddAttribute(5, "aria-label", ariaLabel);
        b.AddAttribute(6, "onclick", onClick);
        b.AddContent(7, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Both stepper buttons are disabled when there are no change runs; a click steps forward or
    /// back through StepChangeAsync.
    /// </summary>
    private void AddChangeButton(RenderTreeBuilder b, int seq, string label, string glyph, bool forward)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "vw-segbtn vw-chgbtn");
        b.AddAttribute(2, "type", "button");
        b.AddAttribute(3, "title", label);
        b.AddAttribute(4, "aria-label", label);
        b.AddAttribute(5, "disabled", ChangeCount == 0);
        b.AddAttribute(6, "onclick", Click(() => StepChangeAsync(forward)));
        AddGlyph(b, 7, glyph, 13);
        b.CloseElement();
        b.CloseRegion();
    }

    private static void AddButton(RenderTreeBuilder b, int seq, ButtonVariant variant, EventCallback<MouseEventArgs> onClick, string text)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Button>(0);
        b.AddComponentParameter(1, "Variant", variant);
        b.AddComponentParameter(2, "OnClick", onClick);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
        b.CloseRegion();
    }

    // --- Lifecycle and JS interop ---
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfRef = DotNetObjectReference.Create(this);
            _themeSub = await Theme.SubscribeThemeAsync(_selfRef);
            try
            {
                _fvModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/file-viewer.js");
                _selectAllHandle = await _fvModule.InvokeAsync<int>("scopeSelectAll", _root);
                _findHandle = await _fvModule.InvokeAsync<int>("mountFind", _root, _findHost, _selfRef);
            }
            catch (JSException) { }
            var theme = await Theme.GetThemeAsync();
            if (!string.Equals(theme, _theme, StringComparison.Ordinal))
            {
                _theme = theme;
                await ReRenderPreviewAsync();
                StateHasChanged();
            }
        }
        // _focusPending is cleared before focusing, so a pending focus happens at most once per
        // request.
        if (firstRender || _focusPending)
        {
            _focusPending = false;
            try { await _root.FocusAsync(); } catch { /* element not focusable yet */ }
        }
        // The scroll waits until the raw preview has rendered, and _targetLine is cleared first so
        // the scroll runs only once per target.
        if (_targetLine is { } line && !_loading && _error is null && _view == "preview" && _previewMode == "raw")
        {
            _targetLine = null;
            try { await JS.InvokeVoidAsync("talvetroScrollToLine", _root, line); } catch (JSException) { }
        }
        // Runs after every render, so each content version bump made by view switches, loads or
        // saves reaches the find bar and the image handler on the following render.
        await SyncFindAsync();
        await SyncImageAsync();
    }

    // Mounts the pan/zoom handler once per image content and drops it when the image view goes away.
    private async Task SyncImageAsync()
    {
        if (_fvModule is null) return;
        var wantsImage = _view == "image" && !_loading && _error is null;
        if (wantsImage && _mountedImageVersion == _contentVersion) return;
        if (!wantsImage && _imageHandle == 0) return;
        if (_imageHandle != 0)
        {
            try { await _fvModule.InvokeVoidAsync("disposeImage", _imageHandle); }
            catch (JSException) { }
            catch (ObjectDisposedException) { }
            _imageHandle = 0;
            _mountedImageVersion = -1;
        }
        if (!wantsImage) return;
        try
        {
            _imageHandle = await _fvModule.InvokeAsync<int>("mountImage", _imgViewport, _imgEl, _selfRef);
            _mountedImageVersion = _contentVersion;
        }
        catch (JSException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Does nothing until a pan/zoom handler is mounted; JS and disposal errors are swallowed so a
    /// vanished module can't break key or button handling.
    /// </summary>
    private async Task ImageActionAsync(string action)
    {
        if (_fvModule is null || _imageHandle == 0) return;
        try { await _fvModule.InvokeVoidAsync("imageAction", _imageHandle, action); }
        catch (JSException) { }
        catch (ObjectDisposedException) { }
    }

    [JSInvokable]
    public Task OnImageState(int zoomPercent, bool fit, int width, int height, int rotation)
    {
        _imgZoom = zoomPercent;
        _imgFit = fit;
        _imgW = width;
        _imgH = height;
        _imgRotation = rotation;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// When the content version has moved, the edit view closes the app's find bar, since the
    /// editor has its own search panel, and every other view re-marks the new DOM. A deferred open
    /// then happens only once loading is over and there is no error.
    /// </summary>
    private async Task SyncFindAsync()
    {
        if (_fvModule is null || _findHandle == 0) return;
        if (_refreshedVersion != _contentVersion)
        {
            _refreshedVersion = _contentVersion;
            var method = _view == "edit" ? "closeFind" : "refreshFind";
            try { await _fvModule.InvokeVoidAsync(method, _findHandle); }
            catch (JSException) { }
            catch (ObjectDisposedException) { }
        }
        if (_openFindAfterRender && !_loading && _error is null)
        {
            _openFindAfterRender = false;
            try { await _fvModule.InvokeVoidAsync("openFind", _findHandle); }
            catch (JSException) { }
            catch (ObjectDisposedException) { }
        }
    }

    [JSInvokable]
    public async Task OnFindRequested()
    {
        if (_fvModule is null || _findHandle == 0) return;
        switch (FindOpenPlanner.Plan(_view, _previewMode, _canRender))
        {
            case FindOpenAction.SwitchToRawThenAppBar:
                await SetPreviewModeAsync("raw");
                _openFindAfterRender = true;
                StateHasChanged();
                break;
            case FindOpenAction.EditorPanel:
                // The app's find bar is closed before the editor's search panel opens, so only one
                // search UI is showing.
                try { await _fvModule.InvokeVoidAsync("closeFind", _findHandle); } catch (JSException) { }
                if (_editor is not null) await _editor.OpenSearchAsync();
                break;
            default:
                try { await _fvModule.InvokeVoidAsync("openFind", _findHandle); } catch (JSException) { }
                break;
        }
    }

    [JSInvokable]
    public async Task OnThemeChanged(string theme)
    {
        if (string.Equals(theme, _theme, StringComparison.Ordinal)) return;
        _theme = theme;
        await ReRenderPreviewAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Does nothing for files without a rendered form. A failing query throws to the caller, and
    /// SaveAsync's catch turns that into _error.
    /// </summary>
    private async Task ReRenderPreviewAsync()
    {
        if (!_canRender) return;
        var rendered = await Dispatcher.SendAsync(new GetRenderedPreviewQuery(Folder, Path, _theme), default);
        _renderedHtml = rendered.Html;
    }

    // --- Preview modes ------------------------------------------------------
    private async Task<string> ReadPreviewModeAsync()
    {
        try
        {
            var v = await JS.InvokeAsync<string?>("localStorage.getItem", PreviewModeKey);
            return v is "rendered" or "raw" ? v! : "rendered";
        }
        catch (JSException) { return "rendered"; }
    }
    /// <summary>
    /// Setting the current mode again is a no-op, so neither the content version nor storage
    /// changes.
    /// </summary>
    private async Task SetPreviewModeAsync(string mode)
    {
        if (string.Equals(mode, _previewMode, System.StringComparison.Ordinal)) return;
        _previewMode = mode;
        _contentVersion++;   // the view's DOM is replaced; an open find bar re-marks it (refreshFind)
        try { await JS.InvokeVoidAsync("localStorage.setItem", PreviewModeKey, mode); } catch (JSException) { }
    }

    // --- Diff modes ---
    private async Task<string> ReadDiffModeAsync()
    {
        try
        {
            var v = await JS.InvokeAsync<string?>("localStorage.getItem", DiffModeKey);
            return v is "unified" or "split" ? v! : "unified";
        }
        catch (JSException) { return "unified"; }
    }
    private async Task SetDiffModeAsync(string mode)
    {
        if (string.Equals(mode, _diffMode, System.StringComparison.Ordinal)) return;
        _diffMode = mode;
        _contentVersion++;   // the view's DOM is replaced; an open find bar re-marks it (refreshFind)
        try { await JS.InvokeVoidAsync("localStorage.setItem", DiffModeKey, mode); } catch (JSException) { }
    }

    // "Changes" (context around edits) vs "Whole file" — shared across files, so one choice carries everywhere.
    private async Task<bool> ReadWholeFileAsync()
    {
        try { return await JS.InvokeAsync<string?>("localStorage.getItem", DiffContextKey) == "whole"; }
        catch (JSException) { return false; }
    }
    /// <summary>
    /// The choice is persisted first and then the diff is fetched again, since the amount of
    /// context comes from the query.
    /// </summary>
    private async Task SetWholeFileAsync(bool whole)
    {
        if (whole == _wholeFile) return;
        _wholeFile = whole;
        try { await JS.InvokeVoidAsync("localStorage.setItem", DiffContextKey, whole ? "whole" : "changes"); }
        catch (JSException) { }
        await ReloadDiffAsync();   // the query decides the amount of context, not the component
    }
    /// <summary>
    /// If the query throws, _error is set and _diff, _change and the counts keep their earlier
    /// values; the derived lists are rebuilt and the content version bumped either way.
    /// </summary>
    private async Task ReloadDiffAsync()
    {
        try
        {
            _diff = IsHistory
                ? await Dispatcher.SendAsync(new GetCommitFileDiffQuery(Folder, CommitSha!, Path, _wholeFile), default)
                : await Dispatcher.SendAsync(new GetFileDiffQuery(Folder, Path, _wholeFile), default);
            _change = _diff.Change;
            _adds = _diff.Adds;
            _dels = _diff.Dels;
        }
        catch (System.Exception x) { _error = x.Message; }
        RefreshDiffDerived();
        _contentVersion++;
    }
    // Change navigation ---------------------------------------------------------------------

    private void RefreshDiffDerived()
    {
        // "Whole file" keeps the gap rows out: the file is shown whole and readable as a document.
        _visible = _diff is null ? [] : (_wholeFile ? _diff.Lines.Where(l => l.Kind != DiffLineKind.Hunk).ToArray() : _diff.Lines);
        _changeStarts = DiffChangeBlocks.Find(_visible);
        _changeMarks = ChangeMarks(_changeStarts);
        _changeAt = -1;
    }
    private int ChangeCount => _changeStarts.Count;
    /// <summary>
    /// Examples: 0 runs gives "no changes"; 3 runs not yet stepped gives "3 changes"; after
    /// stepping to the second of 3 it gives "2 / 3"; a single run gives "1 change".
    /// </summary>
    private string ChangeLabel => ChangeCount switch
    {
        0 => "no changes",
        _ when _changeAt >= 0 => $"{_changeAt + 1} / {ChangeCount}",
        _ => $"{ChangeCount} change{(ChangeCount == 1 ? "" : "s")}",
    };
    /// <summary>
    /// DiffChangeBlocks.Step picks the target ordinal from the count and current position, and a
    /// negative result means there is nowhere to go. The ordinal passed to the scroll call is the
    /// same kind of value RenderBody writes into data-change.
    /// </summary>
    private async Task StepChangeAsync(bool forward)
    {
        var target = DiffChangeBlocks.Step(ChangeCount, _changeAt, forward);
        if (target < 0) return;
        _changeAt = target;
        try { await JS.InvokeVoidAsync("talvetroScrollToChange", _root, target); } catch (JSException) { }
    }

    // Inverse of the run list: _visible index -> ordinal, so each rendered row can be stamped with how to step to it.
    private static Dictionary<int, int> ChangeMarks(IReadOnlyList<int> starts)
    {
        var marks = new Dictionary<int, int>(starts.Count);
        for (int i = 0; i < starts.Count; i++) marks[starts[i]] = i;
        return marks;
    }

    // The change ordinal stamped on a row, or null when the row doesn't start a change run.
    private static int? ChangeOrdinalAt(IReadOnlyDictionary<int, int> marks, int index)
        => marks.TryGetValue(index, out var n) ? n : (int?)null;

    // One representative line per split row, so change runs can be found over rows: the removed side first, then the added
    // side, else whichever side is present.
    private static IReadOnlyList<DiffLine> RowRepresentatives(IReadOnlyList<SplitRow> rows)
    {
        var reps = new DiffLine[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            reps[i] = row.Left is { Kind: DiffLineKind.Remove } ? row.Left
                : row.Right is { Kind: DiffLineKind.Add } ? row.Right
                : row.Left ?? row.Right ?? new DiffLine(DiffLineKind.Context, null, null, "", null);
        }
        return reps;
    }

    // --- View persistence, per file type ---

    private string CurrentExt()
    {
        var e = System.IO.Path.GetExtension(Path).TrimStart('.').ToLowerInvariant();
        return e.Length == 0 ? "_none" : e;
    }
    /// <summary>
    /// Only "preview" and "diff" are honored; any other stored value, a missing key or a JS error
    /// gives null, so edit and image are never restored from storage.
    /// </summary>
    private async Task<string?> ReadViewModeAsync(string ext)
    {
        try
        {
            var v = await JS.InvokeAsync<string?>("localStorage.getItem", ViewModeKeyPrefix + ext);
            return v is "preview" or "diff" ? v : null;
        }
        catch (JSException) { return null; }
    }
    /// <summary>
    /// Edit and image views are never stored, keeping storage in line with what ReadViewModeAsync
    /// accepts.
    /// </summary>
    private async Task SaveViewModeAsync(string ext, string mode)
    {
        if (mode is not ("preview" or "diff")) return;
        try { await JS.InvokeVoidAsync("localStorage.setItem", ViewModeKeyPrefix + ext, mode); } catch (JSException) { }
    }



    /// <summary>
    /// Escape closes through RequestClose, so the guard still applies. Ctrl/Cmd+S saves only in the
    /// edit view. The image shortcuts fire only with no Ctrl, Meta or Alt held, so browser and app
    /// chords aren't taken over.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { await RequestClose(); return; }
        if ((e.CtrlKey || e.MetaKey) && (e.Key == "s" || e.Key == "S") && _view == "edit")
        {
            await SaveAsync();
            return;
        }

        // Image shortcuts, without modifiers: +/- zoom, 0 fit, 1 actual size, [ and ] rotate.
        if (_view == "image" && !e.CtrlKey && !e.MetaKey && !e.AltKey)
        {
            var action = e.Key switch
            {
                "+" or "=" => "in",
                "-" or "_" => "out",
                "0" => "fit",
                "1" => "actual",
                "[" => "left",
                "]" => "right",
                _ => null,
            };
            if (action is not null) await ImageActionAsync(action);
        }
    }

    // view "diff"|"edit"|"preview"|"image". Switching view bumps the content version, so an open find bar re-marks the view now
    // on screen. Leaving edit with unsaved changes asks first.
    private void RequestView(string view)
    {
        if (string.Equals(view, _view, System.StringComparison.Ordinal)) return;
        if (_view == "edit" && _dirty)
        {
            OpenGuard(() => { ApplyView(view); return Task.CompletedTask; });
            return;
        }
        ApplyView(view);
    }
    /// <summary>
    /// Leaving edit marks the edits discarded both locally and in shared state. Entering edit
    /// clears any pending focus so OnAfterRenderAsync doesn't move focus to the root. The chosen
    /// view is stored fire-and-forget, and only for working-tree, non-image files.
    /// </summary>
    private void ApplyView(string view)
    {
        if (_view == "edit") { _dirty = false; Files.SetEditorDirty(false); }
        _view = view;
        _contentVersion++;
        if (view == "edit") { _focusPending = false; return; }
        if (!IsHistory && !_isImage) _ = SaveViewModeAsync(CurrentExt(), view);
    }
    /// <summary>
    /// Raised by the editor on every dirty-state change; a newly dirty editor also hides the
    /// "Saved" flash.
    /// </summary>
    private void OnEditorDirty(bool dirty)
    {
        _dirty = dirty;
        if (dirty) _savedFlash = false;
        Files.SetEditorDirty(dirty);
        StateHasChanged();
    }
    /// <summary>
    /// Reads the editor's text, sends the save command, marks the editor saved, then refreshes
    /// lines, diff and rendered HTML so the other views match the disk. A failure anywhere lands in
    /// _error, which replaces the body with the error panel; the finally block always clears
    /// _saving and re-renders.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_editor is null || !_dirty || _saving) return;
        _saving = true;
        // Rendering before the first await disables Save and Revert while the save is in flight.
        StateHasChanged();
        try
        {
            var content = await _editor.GetValueAsync();
            await Dispatcher.SendAsync(new SaveFileCommand(Folder, Path, content), default);
            await _editor.MarkSavedAsync();
            _editText = content;
            _dirty = false; _savedFlash = true;
            Files.SetEditorDirty(false);
            // Keep the preview and diff in sync with what is now on disk, without a full reload (which would re-enter edit mode/reset).
            _lines = await Dispatcher.SendAsync(new GetFileLinesQuery(Folder, Path), default);
            _diff = await Dispatcher.SendAsync(new GetFileDiffQuery(Folder, Path, _wholeFile), default);
            _change = _diff.Change; _adds = _diff.Adds; _dels = _diff.Dels;
            RefreshDiffDerived();   // the saved file is whatever the diff viewer shows when leaving edit for the diff
            await ReRenderPreviewAsync();
            _contentVersion++;
            ClearSavedFlashLater();   // not awaited: clears the "Saved" flash after a short delay
        }
        catch (System.Exception x) { _error = x.Message; }
        finally { _saving = false; StateHasChanged(); }
    }

    /// <summary>
    /// Puts _editText, the last loaded or saved text, back into the editor; does nothing while the
    /// editor is clean or not yet rendered.
    /// </summary>
    private async Task RevertAsync()
    {
        if (_editor is null || !_dirty) return;
        await _editor.SetValueAsync(_editText);   // the editor raises OnDirtyChanged(false) via the editor's change handler
    }

    /// <summary>
    /// After 1.5 seconds the flash is cleared only if it is still showing; the render is requested
    /// through InvokeAsync because the delay's continuation may run outside the renderer's context.
    /// </summary>
    private async Task ClearSavedFlashLater()
    {
        await Task.Delay(1500);
        if (_savedFlash) { _savedFlash = false; await InvokeAsync(StateHasChanged); }
    }

    /// <summary>
    /// With unsaved edits in the editor, closing waits for Discard, which clears the dirty flags
    /// before OnClose runs; otherwise OnClose is invoked at once.
    /// </summary>
    private async Task RequestClose()
    {
        if (_view == "edit" && _dirty)
        {
            OpenGuard(async () => { _dirty = false; Files.SetEditorDirty(false); await OnClose.InvokeAsync(); });
            return;
        }
        await OnClose.InvokeAsync();
    }

    // --- Unsaved-changes guard ------------------------------------------------------------------------
    private void OpenGuard(Func<Task> proceed) { _guardProceed = proceed; _guardOpen = true; }
    /// <summary>
    /// The stored action is taken and cleared before it runs, so a second Discard click can't run
    /// it twice.
    /// </summary>
    private async Task GuardDiscard()
    {
        var p = _guardProceed; _guardProceed = null; _guardOpen = false;
        if (p is not null) await p();
    }
    private void GuardKeep() { _guardProceed = null; _guardOpen = false; }

    /// <summary>
    /// For example, "app.tsx" gives "TypeScript JSX", "main.rs" gives "RS", and a file with no
    /// extension gives "Plain text".
    /// </summary>
    private static string LangLabel(string path)
    {
        var e = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return e switch
        {
            "js" or "jsx" or "mjs" or "cjs" => "JavaScript",
            "ts" => "TypeScript", "tsx" => "TypeScript JSX",
            "json" => "JSON", "html" or "htm" => "HTML", "css" => "CSS", "md" or "markdown" => "Markdown", "py" => "Python", "cs" => "C#",
            "" => "Plain text",
            _ => e.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// The key concatenates folder, path and commit; for example "repo" + "a.cs" with no commit
    /// gives "repoa.cs". A repeated key only re-applies the search target line, while a new key
    /// resets Open anyway and reloads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var key = Folder + Path + (CommitSha ?? "");
        if (string.Equals(key, _loaded, System.StringComparison.Ordinal)) { ApplyTargetLine(); return; }
        _loaded = key;
        _openAnyway = false;
        await LoadFileAsync();
    }

    // A repeated search-result open (same key) changes FilesState.TargetLine but not the parameters, so this must run from
    // OnParametersSetAsync — not only inside LoadFileAsync — to honor it.
    private void ApplyTargetLine()
    {
        // A target line never pulls the user out of the editor; otherwise it forces the raw
        // preview so OnAfterRenderAsync can scroll to the line.
        if (Files.TargetLine is { } line && line > 0 && _view != "edit")
        {
            _view = "preview"; _previewMode = "raw"; _targetLine = line;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Resets all per-file state before the first await, so the previous file's content, diff,
    /// flags and image metadata never show under the new path while loading. Setting _loading shows
    /// the Loading placeholder.
    /// </summary>
    private async Task LoadFileAsync()
    {
        // For example, loading A takes generation 3; opening B takes 4, so when A's queries
        // return, 3 no longer matches and A's results are dropped.
        var gen = ++_loadGen;
        _loading = true;
        _contentVersion++;
        _error = null;
        _view = "preview";
        _diff = null;
        RefreshDiffDerived();
        _canRender = false; _renderedHtml = "";
        _dirty = false; _savedFlash = false;
        _previewSuppressed = false;
        // Preview only carries content for files still present in the tree. Defaulted false until we can confirm — a previously
        // viewed file would otherwise leave a stale true.
        _canContent = false;
        // History files are never treated as images, so they always go through the text and diff
        // path.
        _isImage = !IsHistory && ImageMediaTypes.IsImage(Path);
        _isSvg = _isImage && ImageMediaTypes.IsSvg(Path);
        _imgBytes = 0; _imgW = _imgH = _imgRotation = 0; _imgZoom = 100; _imgFit = true;
        Files.SetEditorDirty(false);
        try
        {
            // The history path returns from inside the try, so the finally block still clears
            // _loading for the current generation.
            if (IsHistory) { await LoadHistoryFileAsync(); return; }

            var info = await Dispatcher.SendAsync(new GetFilePreviewInfoQuery(Folder, Path), default);
            if (gen != _loadGen) return;
            _previewInfo = info;
            _imgBytes = _previewInfo.SizeBytes;

            // Raster images skip every text query; the body shows an img element pointing at the
            // raw file URL.
            if (_isImage && !_isSvg)
            {
                _view = "image"; _canEdit = false;
                _lines = [];
                _diff = null; _change = GitChange.None;
                RefreshDiffDerived();
                return;
            }

            // A file that can't be previewed loads nothing more unless the user chose Open anyway.
            if (!_previewInfo.CanPreview && !_openAnyway)
            {
                _previewSuppressed = true;
                _canEdit = false;
                _lines = [];
                _diff = null; _change = GitChange.None;
                RefreshDiffDerived();
                return;
            }

            // The stored modes and all four queries are awaited in sequence, then applied together
            // after a single staleness check, so a superseded load changes no fields.
            var diffMode = await ReadDiffModeAsync();
            var wholeFile = await ReadWholeFileAsync();
            var previewMode = await ReadPreviewModeAsync();
            var lines = await Dispatcher.SendAsync(new GetFileLinesQuery(Folder, Path), default);
            var rendered = await Dispatcher.SendAsync(new GetRenderedPreviewQuery(Folder, Path, _theme), default);
            var diff = await Dispatcher.SendAsync(new GetFileDiffQuery(Folder, Path, wholeFile), default);
            var text = await Dispatcher.SendAsync(new GetFileTextQuery(Folder, Path), default);
            if (gen != _loadGen) return;
            _diffMode = diffMode;
            _wholeFile = wholeFile;
            _previewMode = previewMode;
            _lines = lines;
            _canRender = rendered.CanRender;
            _renderedHtml = rendered.Html;
            _diff = diff;
            _change = _diff.Change;
            _adds = _diff.Adds; _dels = _diff.Dels;
            RefreshDiffDerived();
            _canEdit = text.CanEdit;
            _editText = text.Text;

            // Opened from a search result — jump to that line in the raw preview, overriding any saved view mode.
            if (Files.TargetLine is { } targetLine && targetLine > 0)
            {
                _view = "preview"; _previewMode = "raw"; _targetLine = targetLine;
            }
            else if (Files.OpenInEdit && _canEdit)
            {
                _view = "edit";   // opened for editing
            }
            else if (_isSvg)
            {
                _view = "image";
            }
            else
            {
                // A stored "diff" is used only when a diff exists, a stored "preview" is always
                // used, and with nothing stored the diff wins when there is one. For example, a
                // stored "diff" for an unchanged file falls through to "preview".
                var saved = await ReadViewModeAsync(CurrentExt());
                if (gen != _loadGen) return;
                _view = (saved == "diff" && HasDiff) ? "diff" : (saved == "preview" ? "preview" :
                        (HasDiff ? "diff" : "preview"));
            }
        }
        catch (System.Exception ex) { if (gen == _loadGen) _error = ex.Message; }
        finally { if (gen == _loadGen) _loading = false; }
    }

    /// <summary>
    /// Uses the generation LoadFileAsync already incremented. History content is always shown as
    /// raw lines with editing and rendering turned off.
    /// </summary>
    private async Task LoadHistoryFileAsync()
    {
        var gen = _loadGen;
        var diffMode = await ReadDiffModeAsync();
        var wholeFile = await ReadWholeFileAsync();
        var lines = await Dispatcher.SendAsync(new GetCommitFileLinesQuery(Folder, CommitSha!, Path), default);
        var diff = await Dispatcher.SendAsync(new GetCommitFileDiffQuery(Folder, CommitSha!, Path, wholeFile), default);
        if (gen != _loadGen) return;
        _diffMode = diffMode;
        _wholeFile = wholeFile;
        _canEdit = false;
        _canRender = false; _renderedHtml = "";
        _previewMode = "raw";

        _lines = lines;
        _diff = diff;
        _change = _diff.Change; _adds = _diff.Adds; _dels = _diff.Dels;
        RefreshDiffDerived();

        // A file deleted in the commit, or one with no lines, gets no Content tab; for example, a
        // Deleted change gives false even if lines came back.
        _canContent = _change != GitChange.Deleted && _lines.Count > 0;
        // History opens on the diff; the preview is a "show whole file at this commit" affordance.
        _view = HasDiff ? "diff" : (_canContent ? "preview" : "diff");
    }

    /// <summary>
    /// Retry reuses the full load, which resets state and takes a new generation.
    /// </summary>
    private Task RetryLoadAsync() => LoadFileAsync();

    /// <summary>
    /// Sets the flag before loading so the can-preview check in LoadFileAsync lets the file
    /// through.
    /// </summary>
    private Task OpenAnywayAsync()
    {
        _openAnyway = true;
        return LoadFileAsync();
    }

    /// <summary>
    /// Folder and path are both URI-escaped, so slashes and spaces in a path travel as data rather
    /// than as URL structure.
    /// </summary>
    private string DownloadUrl(string path) =>
        $"/files/download?folder={System.Uri.EscapeDataString(Folder)}&path={System.Uri.EscapeDataString(path)}&zip=false";

    // Raw file URL for a plain <img>; the version makes a changed file reload when its path stays the same.
    private string RawUrl(string path) =>
        $"/files/raw?folder={System.Uri.EscapeDataString(Folder)}&path={System.Uri.EscapeDataString(path)}&v={_contentVersion}";

    /// <summary>
    /// For example, "photo.jpeg" gives "JPEG", while a bare "." extension or none gives an empty
    /// label.
    /// </summary>
    private static string FormatLabel(string path)
    {
        var ext = System.IO.Path.GetExtension(path);
        return ext.Length > 1 ? ext[1..].ToUpperInvariant() : "";
    }

    /// <summary>
    /// Examples: 512 gives "512 B", 1536 gives "1.5 KB", and 5,242,880 gives "5 MB" because the
    /// "0.#" format drops a zero decimal.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        var b when (b / 1024.0) < 1024 => $"{b / 1024.0:0.#} KB",
        var b => $"{b / 1024.0 / 1024.0:0.#} MB",
    };

    // Split view: pair each run's removed lines (left) against its added lines (right), in order; pad the shorter side. Unchanged
    // / hunk rows go on both sides.
    private List<SplitRow> SplitRows()
    {
        // For example, Remove r1, Remove r2, Add a1, Context c produces rows (r1, a1), (r2, null)
        // and (c, c): the context line flushes the pending run before being added on both sides.
        var rows = new List<SplitRow>();
        var dels = new List<DiffLine>(); var adds = new List<DiffLine>();
        void Flush()
        {
            int n = System.Math.Max(dels.Count, adds.Count);
            for (int i = 0; i < n; i++)
                rows.Add(new SplitRow(i < dels.Count ? dels[i] : null, i < adds.Count ? adds[i] : null));
            dels.Clear(); adds.Clear();
        }
        foreach (var ln in _visible)
        {
            switch (ln.Kind)
            {
                case DiffLineKind.Remove: dels.Add(ln); break;
                case DiffLineKind.Add: adds.Add(ln); break;
                case DiffLineKind.Hunk: Flush(); rows.Add(new SplitRow(ln, ln)); break;
                default: Flush(); rows.Add(new SplitRow(ln, ln)); break;
            }
        }
        // The final flush emits a change run that ends the file, which would otherwise be lost
        // because no context or hunk line follows it.
        Flush();
        return rows;
    }
    /// <summary>
    /// One split row; a null side means that half is padding.
    /// </summary>
    private sealed record SplitRow(DiffLine? Left, DiffLine? Right);

    private static string DiffClass(DiffLineKind k) => k switch
    { DiffLineKind.Add => "d-add", DiffLineKind.Remove => "d-del", _ => "d-ctx" };
    /// <summary>
    /// With no tokens the plain fallback text is shown. Tokens without a kind are added as plain
    /// text and the rest become spans with a "tok-" class; reusing the same sequence numbers on
    /// each loop pass is valid for repeated content.
    /// </summary>
    private static Microsoft.AspNetCore.Components.RenderFragment RenderTokens(IReadOnlyList<HiToken>? tokens, string fallback) => builder =>
    {
        if (tokens is null || tokens.Count == 0) { builder.AddContent(0, fallback); return; }
        foreach (var t in tokens)
        {
            if (t.Kind is null) { builder.AddContent(0, t.Text); continue; }
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "tok-" + t.Kind);
            builder.AddContent(2, t.Text);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// The minus sign here is the same character the header uses for the deletion count.
    /// </summary>
    private static string Gutter(DiffLineKind k) => k switch
    { DiffLineKind.Add => "+", DiffLineKind.Remove => "−", _ => " " };
    /// <summary>
    /// GitChange.None maps to an empty word, but the header only calls this when the change isn't
    /// None.
    /// </summary>
    private static string Word(GitChange c) => c switch
    { GitChange.Modified => "Modified", GitChange.Added => "Added", GitChange.Deleted => "Deleted", GitChange.Untracked => "Untracked", _ => "" };

    /// <summary>
    /// Clears the shared dirty flag first so a closed viewer never leaves it set. Each JS call is
    /// wrapped because the JS side may already be gone, and the object reference is disposed only
    /// after the theme unsubscribe that uses it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Files.SetEditorDirty(false);
        if (_selfRef is not null)
        {
            try { await Theme.UnsubscribeThemeAsync(_themeSub); } catch { /* JS already gone */ }
            _selfRef.Dispose();
        }
        if (_fvModule is not null)
        {
            try { await _fvModule.InvokeVoidAsync("disposeSelectAll", _selectAllHandle); } catch { /* already gone */ }
            try { await _fvModule.InvokeVoidAsync("disposeFind", _findHandle); } catch { /* already gone */ }
            if (_imageHandle != 0)
            {
                try { await _fvModule.InvokeVoidAsync("disposeImage", _imageHandle); } catch { /* already gone */ }
            }
            try { await _fvModule.DisposeAsync(); } catch { /* ignore */ }
        }
    }
}
