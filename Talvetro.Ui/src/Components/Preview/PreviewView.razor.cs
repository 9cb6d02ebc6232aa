/*
 * Renders the preview tab for a workspace and manages the connection to whichever proxy slot is
 * active. The parent owns the slot list and the bindings: this component reads Slots, Folder and
 * ActiveSlotId and reports claims, releases, switches and closes back through its callbacks.
 * Rendering picks one of three panes. The active pane follows a small state machine in _state:
 * OnParametersSet resets to Probing when the active slot or its port changes, OnAfterRenderAsync
 * then runs Connect to probe, and once the state is Up a later render hands the iframe to a
 * JavaScript watcher that calls FrameLoaded back. The counter in _nonce ties each iframe instance,
 * its watcher and its load callback together, so results from an older frame are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Operations.Shell;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Preview;

/// <summary>
/// The preview tab: live previews, one per proxy slot. A workspace claims an empty slot by entering
/// its dev-server port.
/// </summary>
public class PreviewView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Timeout in milliseconds, handed to the JavaScript frame watcher together with the frame, the
    /// callback reference and the nonce. Nothing else in this class uses it.
    /// </summary>
    private const int FrameRevealTimeoutMs = 8000;
    /// <summary>
    /// Added as a valueless attribute to each element this component emits, and written literally
    /// into every raw markup string, so all of its elements carry the same marker. Any new element
    /// or markup fragment needs it too.
    /// </summary>
    private const string Scope = "b-6xlaijrigh";

    /// <summary>
    /// True while the slot selector menu is open. Every path that closes the menu also clears
    /// _claimingId.
    /// </summary>
    private bool _selOpen;
    /// <summary>
    /// Id of the empty slot whose inline claim form is shown in the selector menu, or null. It
    /// holds a single id, so at most one form is open at a time.
    /// </summary>
    private string _claimingId;
    /// <summary>
    /// The last AutoClaimSlotId acted on, so a parameter update that repeats the same id does not
    /// reopen the claim form.
    /// </summary>
    private string _autoClaimSeen;
    /// <summary>
    /// Incremented by a successful reload. It is part of the iframe key and the watch key and is
    /// echoed back by FrameLoaded, so each reload gets a fresh frame and a fresh watcher.
    /// </summary>
    private int _nonce;
    /// <summary>
    /// Starts at Probing, which shows the connecting spinner until the first probe answers.
    /// </summary>
    private ConnState _state = ConnState.Probing;
    /// <summary>
    /// ConnKey of the slot a probe was started for, or null after a reset. It is compared with the
    /// current key both to start a connect and to drop stale probe results.
    /// </summary>
    private string _connectedFor;
    /// <summary>
    /// Set only by FrameLoaded for the current nonce. It adds the ready class to the iframe and
    /// stops further watcher registration.
    /// </summary>
    private bool _frameLoaded;
    /// <summary>
    /// Watch key (id-port-nonce) for which watchPreviewFrame was last called, so each frame is
    /// watched once across re-renders.
    /// </summary>
    private string _watchedKey;
    /// <summary>
    /// JavaScript module, imported on first use and shared by Connect, the frame watcher and
    /// OpenExternal. It is disposed in DisposeAsync.
    /// </summary>
    private IJSObjectReference _mod;
    /// <summary>
    /// Root div, focused once after rendering so that keyboard input reaches OnKeyDown.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// The current iframe, captured again whenever a new keyed frame is rendered, and passed to the
    /// watcher.
    /// </summary>
    private ElementReference _frame;
    /// <summary>
    /// Created on the first watch and reused afterwards, so the JavaScript side can call
    /// FrameLoaded. It is disposed with the component.
    /// </summary>
    private DotNetObjectReference<PreviewView> _selfRef;
    /// <summary>
    /// Ensures the root is focused only once, even if that first attempt throws.
    /// </summary>
    private bool _focused;

    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private IShellIntegration Shell { get; set; }
    [Inject] private Talvetro.Cqrs.IDispatcher Dispatcher { get; set; }

    /// <summary>
    /// The full slot pool. The bound, empty and any-enabled views are derived from it on each
    /// access.
    /// </summary>
    [Parameter] public IReadOnlyList<PreviewSlot> Slots { get; set; } = Array.Empty<PreviewSlot>();
    [Parameter] public string Folder { get; set; }
    [Parameter] public string WsName { get; set; } = "workspace";
    [Parameter] public string DomainSuffix { get; set; } = "";
    /// <summary>
    /// Raised with the slot id and the port entered in a claim form.
    /// </summary>
    [Parameter] public EventCallback<(string SlotId, int Port)> OnClaim { get; set; }
    [Parameter] public EventCallback<string> OnRelease { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnManage { get; set; }
    /// <summary>
    /// Preferred slot to show. If it is null or not bound to this folder, Active falls back to the
    /// first bound slot.
    /// </summary>
    [Parameter] public string ActiveSlotId { get; set; }
    [Parameter] public EventCallback<string> OnSwitch { get; set; }
    [Parameter] public EventCallback OnAddSlot { get; set; }
    /// <summary>
    /// Slot whose claim form should open. The claim pane uses it for autofocus, and OnParametersSet
    /// uses it as the initial _claimingId.
    /// </summary>
    [Parameter] public string AutoClaimSlotId { get; set; }

    /// <summary>
    /// Decides live (<c>true</c>) vs down (<c>false</c>) for a slot; when unset, the slot counts as live.
    /// </summary>
    [Parameter] public Func<PreviewSlot, Task<bool>> ProbeSlot { get; set; }

    // --- model / computed state --------------------------------------------------------------

    /// <summary>Slots currently bound to THIS workspace.</summary>
    private List<PreviewSlot> Mine
        => Slots.Where(s => string.Equals(s.BoundFolder, Folder, StringComparison.Ordinal)).ToList();

    /// <summary>The slot shown in the viewer.</summary>
    private PreviewSlot Active
        => Mine.FirstOrDefault(s => string.Equals(s.Id, ActiveSlotId, StringComparison.Ordinal))
           ?? Mine.FirstOrDefault();

    /// <summary>Unbound, enabled slots: the claim targets.</summary>
    private List<PreviewSlot> Empties
        => Slots.Where(s => s.Enabled && s.BoundFolder is null).ToList();

    /// <summary>Any usable slot configured at all.</summary>
    private bool AnySlots => Slots.Any(s => s.Enabled);

    /// <summary>
    /// Leading dots are stripped, so a suffix given as ".dev.test" or as "dev.test" yields the same
    /// host.
    /// </summary>
    private string TrimmedSuffix => DomainSuffix.TrimStart('.');

    private string HostFor(PreviewSlot s) => s.Label + "." + TrimmedSuffix;
    private string UrlFor(PreviewSlot s) => "https://" + HostFor(s) + "/";

    /// <summary>
    /// Display name in the selector. For example, WsName "shop", label "web" and port 5173 give
    /// "shop:web-&gt;5173".
    /// </summary>
    private string BoundName(PreviewSlot s) => $"{WsName}:{s.Label}->{s.Port}";

    /// <summary>
    /// Identity of a connection is slot id plus port, so pointing the same slot at another port
    /// counts as a new connection and is probed again. The key is null when no slot is active.
    /// </summary>
    private string ConnKey(PreviewSlot s) => s is null ? null : $"{s.Id}-{s.Port}";

    // --- markup ----------------------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root div is focusable (tabindex 0) and carries the keydown handler, so only keys
        // pressed while focus is on the viewer or inside it reach OnKeyDown.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer pv-viewer");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(4, Scope);
        // This captured reference is what OnAfterRenderAsync focuses.
        builder.AddElementReferenceCapture(5, el => _root = el);

        // Three panes are checked in order: no enabled slot at all, enabled slots but none bound
        // to this folder, or an active bound slot. Each branch uses its own sequence number so the
        // renderer treats them as distinct.
        if (!AnySlots)
        {
            RenderNoSlots(builder, 6);
        }
        else if (Active is null)
        {
            RenderClaimPane(builder, 7);
        }
        else
        {
            // Active rebuilds the bound list on every read, so it is read once here and that
            // instance goes to RenderActive.
            var current = Active;
            if (current is not null)
            {
                RenderActive(builder, 8, current);
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each helper wraps its output in a region, which gives it sequence numbers starting at 0. The
    /// same helper can then be called from several places and inside loops without clashing with
    /// the caller's numbers.
    /// </summary>
    private static void RenderGlyph(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<Glyph>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Primary button showing a size-15 glyph followed by the text. The handler is wrapped as a
    /// click callback with this component as receiver, so the component re-renders after the
    /// handler completes.
    /// </summary>
    private void RenderCta(RenderTreeBuilder builder, int seq, string glyph, string text, Func<Task> onClick)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<Button>(0);
        builder.AddComponentParameter(1, "Variant", ButtonVariant.Primary);
        builder.AddComponentParameter(2, "Class", "te-cta");
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(inner =>
        {
            RenderGlyph(inner, 0, glyph, 15);
            inner.AddContent(1, text);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Hosts a ClaimEntry form for one slot and passes it the whole pool and this folder; a
    /// submitted claim is routed through Claim. When cancelable is set, cancel clears _claimingId,
    /// which turns the menu row back into its Claim button. The claim pane passes false, so its
    /// forms have no cancel.
    /// </summary>
    private void RenderClaimEntry(RenderTreeBuilder builder, int seq, PreviewSlot slot, bool autoFocus, bool cancelable)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<ClaimEntry>(0);
        builder.AddComponentParameter(1, "Slot", slot);
        builder.AddComponentParameter(2, "Slots", Slots);
        builder.AddComponentParameter(3, "Folder", Folder);
        builder.AddComponentParameter(4, "DomainSuffix", DomainSuffix);
        builder.AddComponentParameter(5, "AutoFocus", autoFocus);
        builder.AddComponentParameter(6, "OnClaim", EventCallback.Factory.Create<(string SlotId, int Port)>(this, Claim));
        if (cancelable)
        {
            builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, () => { _claimingId = null; }));
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The title is written as raw markup, not encoded text; both callers pass fixed literals.
    /// </summary>
    private static void RenderHead(RenderTreeBuilder builder, int seq, string title)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vw-head");
        builder.AddAttribute(2, Scope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vw-id");
        builder.AddAttribute(5, Scope);
        RenderGlyph(builder, 6, "monitor", 15);
        builder.AddMarkupContent(7, $"<span class=\"vw-path pv-noslot\" {Scope}>{title}</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Decorative glyph box, hidden from assistive technology through aria-hidden.
    /// </summary>
    private static void RenderMark(RenderTreeBuilder builder, int seq, string glyph, int size)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "te-mark");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, Scope);
        RenderGlyph(builder, 4, glyph, size);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// An icon plus a name line and a host line. Host and hostTail are appended as two text nodes,
    /// for example "web.dev.test" and " → port 5173".
    /// </summary>
    private static void RenderItemBody(RenderTreeBuilder builder, int seq, string icon, string name, string host, string hostTail)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "pv-mi-ico");
        builder.AddAttribute(2, Scope);
        RenderGlyph(builder, 3, icon, 15);
        builder.CloseElement();
        builder.AddContent(4, " ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "pv-mi-body");
        builder.AddAttribute(7, Scope);
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "pv-mi-name");
        builder.AddAttribute(10, Scope);
        builder.AddContent(11, name);
        builder.CloseElement();
        builder.AddContent(12, " ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "pv-mi-host");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, host);
        builder.AddContent(17, hostTail);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Icon-only toolbar button; its title attribute is the only text it carries.
    /// </summary>
    private void RenderToolButton(RenderTreeBuilder builder, int seq, string cls, string title, string glyph, Func<Task> onClick)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cls);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "title", title);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(5, Scope);
        RenderGlyph(builder, 6, glyph, 15);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shown when no slot is enabled. It offers to add a slot or to open management in settings.
    /// </summary>
    private void RenderNoSlots(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        RenderHead(builder, 0, "Preview");
        builder.AddContent(1, " ");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pane-empty pv-empty");
        builder.AddAttribute(4, Scope);
        RenderMark(builder, 5, "monitor", 26);
        builder.AddContent(6, " ");
        builder.AddMarkupContent(7, $"<div class=\"te-title\" {Scope}>No preview slots yet</div>");
        builder.AddContent(8, " ");
        builder.AddMarkupContent(9, $"<div class=\"te-sub\" {Scope}>One click reserves a public label; then enter the port your dev server listens on to bind it to this workspace.</div>");
        builder.AddContent(10, " ");
        RenderCta(builder, 11, "plus", " Add a preview slot", AddSlot);
        builder.AddContent(12, " ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "pv-managelink");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnManageClick));
        builder.AddAttribute(17, Scope);
        builder.AddContent(18, "Manage in Settings");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shown when enabled slots exist but none is bound to this folder.
    /// </summary>
    private void RenderClaimPane(RenderTreeBuilder builder, int seq)
    {
        builder.OpenRegion(seq);
        RenderHead(builder, 0, "Preview · no slot claimed");
        builder.AddContent(1, " ");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pv-claimpane");
        builder.AddAttribute(4, Scope);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pv-claimpane-card");
        builder.AddAttribute(7, Scope);
        RenderMark(builder, 8, "monitor", 24);
        builder.AddContent(9, " ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "te-title");
        builder.AddAttribute(12, Scope);
        builder.AddContent(13, "Claim a preview for ");
        builder.OpenElement(14, "b");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, WsName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddContent(17, " ");
        builder.AddMarkupContent(18, $"<div class=\"te-sub\" {Scope}>Pick an empty slot and enter the port your dev server runs on. The slot binds to this workspace and stays hidden from others.</div>");

        // Empties can be zero here even though enabled slots exist, when every enabled slot is
        // bound to another folder.
        if (Empties.Count == 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "pv-claimpane-empty");
            builder.AddAttribute(21, Scope);
            builder.AddContent(22, " Every slot is currently claimed by another workspace. ");
            RenderCta(builder, 23, "plus", " Add a slot", AddSlot);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "pv-claimpane-list");
            builder.AddAttribute(26, Scope);
            // Each empty slot gets its own claim form. The list is rebuilt from Empties on every
            // render.
            foreach (var slot in Empties)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "pv-claimpane-slot");
                builder.AddAttribute(29, Scope);
                // Keying by slot id keeps each ClaimEntry instance, and any state it holds,
                // attached to its own slot when slots join or leave the list.
                builder.SetKey(slot.Id);
                // Only the auto-claim slot's form takes focus, and none of these forms can be
                // cancelled.
                RenderClaimEntry(builder, 30, slot, slot.Id == AutoClaimSlotId, false);
                builder.CloseElement();
            }

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "pv-claimpane-actions");
            builder.AddAttribute(33, Scope);
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "pv-addslot");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSlot));
            builder.AddAttribute(38, Scope);
            RenderGlyph(builder, 39, "plus", 13);
            builder.AddContent(40, " Add a slot");
            builder.CloseElement();
            builder.AddContent(41, " ");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "pv-claimpane-manage");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnManageClick));
            builder.AddAttribute(46, Scope);
            RenderGlyph(builder, 47, "settings", 13);
            builder.AddContent(48, " Manage slots…");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The active-slot view has four parts: a header with host and live badge; a toolbar with the
    /// slot selector, reload, open-external and release; an origin bar; and a body chosen by
    /// _state.
    /// </summary>
    private void RenderActive(RenderTreeBuilder builder, int seq, PreviewSlot current)
    {
        builder.OpenRegion(seq);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vw-head");
        builder.AddAttribute(2, Scope);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vw-id");
        builder.AddAttribute(5, Scope);
        RenderGlyph(builder, 6, "monitor", 15);
        builder.AddContent(7, " ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "pv-host");
        builder.AddAttribute(10, Scope);
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "pv-lock");
        builder.AddAttribute(13, Scope);
        RenderGlyph(builder, 14, "lock", 12);
        builder.CloseElement();
        builder.AddContent(15, " ");
        builder.AddContent(16, current.Label);
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "pv-sub");
        builder.AddAttribute(19, Scope);
        builder.AddContent(20, "." + TrimmedSuffix);
        builder.CloseElement();
        // The live badge follows the probe result only, not whether the frame has finished
        // loading.
        if (_state == ConnState.Up)
        {
            builder.AddMarkupContent(21, $"<span class=\"pv-live\" {Scope}><span class=\"pv-livedot\" {Scope}></span> live</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddContent(22, " ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "vw-tools");
        builder.AddAttribute(25, Scope);
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "pv-slotsel");
        builder.AddAttribute(28, Scope);
        builder.OpenElement(29, "button");
        // The open class mirrors _selOpen; when open, the menu itself is rendered just below.
        builder.AddAttribute(30, "class", "pv-slottrig " + (_selOpen ? "open" : ""));
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSelector));
        builder.AddAttribute(32, "title", "Choose or claim a preview slot");
        builder.AddAttribute(33, Scope);
        RenderGlyph(builder, 34, "monitor", 13);
        builder.AddContent(35, " ");
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "pv-st-name");
        builder.AddAttribute(38, Scope);
        builder.AddContent(39, BoundName(current));
        builder.CloseElement();
        builder.AddContent(40, " ");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "pv-st-chev");
        builder.AddAttribute(43, Scope);
        RenderGlyph(builder, 44, "chevron-down", 13);
        builder.CloseElement();
        builder.CloseElement();
        if (_selOpen)
        {
            RenderSelectorMenu(builder, 45, current);
        }
        builder.CloseElement();
        builder.AddContent(46, " ");
        RenderToolButton(builder, 47, "vw-x", "Reload preview", "refresh", Reconnect);
        builder.AddContent(48, " ");
        RenderToolButton(builder, 49, "vw-x", "Open in new tab", "external", OpenExternal);
        builder.AddContent(50, " ");
        // Release goes through CloseX, which may also close the whole viewer.
        RenderToolButton(builder, 51, "vw-x pv-x-release", "Release slot — return it to the pool", "close", CloseX);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "pv-originbar");
        builder.AddAttribute(54, "title", "Your app runs live here, in its own sandbox.");
        builder.AddAttribute(55, Scope);
        RenderGlyph(builder, 56, "server", 12);
        builder.AddContent(57, " ");
        builder.OpenElement(58, "span");
        builder.AddAttribute(59, Scope);
        builder.AddContent(60, "Bound to ");
        builder.OpenElement(61, "b");
        builder.AddAttribute(62, Scope);
        builder.AddContent(63, WsName);
        builder.CloseElement();
        builder.AddContent(64, " · ");
        builder.OpenElement(65, "b");
        builder.AddAttribute(66, Scope);
        builder.AddContent(67, HostFor(current));
        builder.CloseElement();
        builder.AddContent(68, " · serving port ");
        builder.AddContent(69, current.Port);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddContent(70, " ");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "pv-body");
        builder.AddAttribute(73, Scope);
        // Up shows the iframe, Down shows the not-running message with a reload button, and
        // Probing shows the spinner.
        if (_state == ConnState.Up)
        {
            builder.OpenElement(74, "iframe");
            // The ready class appears once FrameLoaded confirms a load for the current nonce.
            builder.AddAttribute(75, "class", "pv-frame " + (_frameLoaded ? "ready" : ""));
            builder.AddAttribute(76, "title", current.Name);
            builder.AddAttribute(77, "src", UrlFor(current));
            builder.AddAttribute(78, Scope);
            // The key includes the nonce, so a reload that increments _nonce makes the renderer
            // discard the old iframe and create a new one, which loads the URL afresh. A change of
            // slot or port does the same.
            builder.SetKey($"{current.Id}-{current.Port}-{_nonce}");
            // The reference is refreshed with each new frame element, and OnAfterRenderAsync
            // passes it to the watcher.
            builder.AddElementReferenceCapture(79, el => _frame = el);
            builder.CloseElement();
        }
        else if (_state == ConnState.Down)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "pane-empty pv-empty pv-down");
            builder.AddAttribute(82, Scope);
            RenderMark(builder, 83, "server", 26);
            builder.AddContent(84, " ");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "te-title");
            builder.AddAttribute(87, Scope);
            builder.AddContent(88, "Nothing is running on port ");
            builder.AddContent(89, current.Port);
            builder.CloseElement();
            builder.AddContent(90, " ");
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "te-sub");
            builder.AddAttribute(93, Scope);
            builder.AddContent(94, " Nothing is running on port ");
            builder.AddContent(95, current.Port);
            builder.AddContent(96, " yet. Start your dev server, then reload. ");
            builder.CloseElement();
            builder.AddContent(97, " ");
            RenderCta(builder, 98, "refresh", " Reload", Reconnect);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "pv-loading");
            builder.AddAttribute(101, Scope);
            builder.AddMarkupContent(102, $"<div class=\"pv-spin\" {Scope}></div>");
            builder.AddContent(103, " ");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, Scope);
            builder.AddContent(106, "Connecting to ");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "pv-l-host");
            builder.AddAttribute(109, Scope);
            builder.AddContent(110, HostFor(current));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// The dropdown lists slots bound to this folder first, then empty slots that can be claimed,
    /// then add and manage buttons. A backdrop element rendered before it closes the menu when
    /// clicked.
    /// </summary>
    private void RenderSelectorMenu(RenderTreeBuilder builder, int seq, PreviewSlot current)
    {
        builder.OpenRegion(seq);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pv-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSelector));
        builder.AddAttribute(3, Scope);
        builder.CloseElement();
        builder.AddContent(4, " ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pv-menu");
        builder.AddAttribute(7, Scope);
        builder.AddMarkupContent(8, $"<div class=\"pv-mhead\" {Scope}>Bound to this workspace</div>");

        // The current slot is a plain row with a check mark; every other bound slot is a button
        // that switches to it.
        foreach (var slot in Mine)
        {
            if (string.Equals(slot.Id, current.Id, StringComparison.Ordinal))
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "pv-mitem on");
                builder.AddAttribute(11, Scope);
                RenderItemBody(builder, 12, "monitor", BoundName(slot), HostFor(slot), " → port " + slot.Port);
                builder.AddContent(13, " ");
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "pv-mi-check");
                builder.AddAttribute(16, Scope);
                RenderGlyph(builder, 17, "check", 14);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "pv-mitem");
                // Each loop iteration captures its own slot, so every button switches to the slot
                // it was rendered for.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTo(slot.Id)));
                builder.AddAttribute(21, Scope);
                RenderItemBody(builder, 22, "monitor", BoundName(slot), HostFor(slot), " → port " + slot.Port);
                builder.AddContent(23, " ");
                builder.AddMarkupContent(24, $"<span class=\"pv-mi-claim\" {Scope}>Show →</span>");
                builder.CloseElement();
            }
        }

        builder.AddMarkupContent(25, $"<div class=\"pv-msep\" {Scope}></div>");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "pv-mhead");
        builder.AddAttribute(28, Scope);
        // The heading depends on whether any empty slot exists; when none does, the empty-pool
        // notice follows it.
        builder.AddContent(29, Empties.Count > 0 ? "Claim a different slot" : "Claim an empty slot");
        builder.CloseElement();
        if (Empties.Count == 0)
        {
            builder.AddMarkupContent(30, $"<div class=\"pv-mempty\" {Scope}>No empty slots in the pool. Add one in Settings.</div>");
        }

        foreach (var slot in Empties)
        {
            // The slot picked for claiming expands into an autofocused, cancelable claim form. The
            // other empty slots stay as Claim buttons that select themselves when clicked.
            if (_claimingId == slot.Id)
            {
                RenderClaimEntry(builder, 31, slot, true, true);
            }
            else
            {
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "class", "pv-mitem");
                // Choosing a slot replaces any other open claim form, since _claimingId holds only
                // one id.
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _claimingId = slot.Id; }));
                builder.AddAttribute(35, Scope);
                RenderItemBody(builder, 36, "globe", slot.Name, HostFor(slot), " · needs a port");
                builder.AddContent(37, " ");
                builder.AddMarkupContent(38, $"<span class=\"pv-mi-claim\" {Scope}>Claim →</span>");
                builder.CloseElement();
            }
        }

        builder.AddMarkupContent(39, $"<div class=\"pv-msep\" {Scope}></div>");
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "pv-mmanage pv-madd");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSlot));
        builder.AddAttribute(43, Scope);
        RenderGlyph(builder, 44, "plus", 13);
        builder.AddContent(45, " Add a slot");
        builder.CloseElement();
        builder.AddContent(46, " ");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "pv-mmanage");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnManageClick));
        builder.AddAttribute(50, Scope);
        RenderGlyph(builder, 51, "settings", 13);
        builder.AddContent(52, " Manage slots…");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Runs before each render that follows new parameters. It only resets state; the probe itself
    /// starts in OnAfterRenderAsync once _connectedFor no longer equals the active key.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A different / re-pointed slot must be re-probed and its frame reloaded.
        if (ConnKey(Active) != _connectedFor)
        {
            // Clearing _connectedFor makes any in-flight Connect or Reconnect for the old key fail
            // its check, and leaves OnAfterRenderAsync to start a new Connect once a slot is
            // active. For example, moving slot a from port 5173 to 3000 changes the key from
            // "a-5173" to "a-3000".
            _state = ConnState.Probing;
            _connectedFor = null;
            _frameLoaded = false;
        }

        // A newly requested auto-claim slot opens the inline claim form once; remember the id so the
        // same request is not applied again.
        if (AutoClaimSlotId is not null && AutoClaimSlotId != _autoClaimSeen)
        {
            // The claim form id is set whether or not the selector is open, and takes effect when
            // the menu renders.
            _autoClaimSeen = AutoClaimSlotId;
            _claimingId = AutoClaimSlotId;
        }
    }

    /// <summary>
    /// Runs after every render, and its two branches complete the connection state machine. The
    /// first render after a reset starts Connect; a later render that shows the frame but has no
    /// load yet registers the load watcher.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focused)
        {
            _focused = true;
            // Focusing can throw when the element is not in the page. The flag is already set, so
            // focus is not attempted again.
            try { await _root.FocusAsync(); } catch { /* element not mounted */ }
        }

        var act = Active;
        // Recording the key before awaiting Connect marks this connection as current. If
        // parameters change meanwhile, OnParametersSet clears the key and the probe result is
        // discarded.
        if (act is not null && _connectedFor != ConnKey(act))
        {
            _connectedFor = ConnKey(act);
            await Connect(act);
        }
        else if (_state == ConnState.Up && !_frameLoaded && Active is { } a)
        {
            // Uses the same id-port-nonce pattern as the iframe key, so the watcher is registered
            // once per frame instance. For example, slot a, port 5173 and nonce 2 give "a-5173-2".
            var watchKey = $"{a.Id}-{a.Port}-{_nonce}";
            if (_watchedKey != watchKey)
            {
                _watchedKey = watchKey;
                // The object reference and the module are created on first use and reused for
                // every later frame.
                _selfRef ??= DotNetObjectReference.Create(this);
                _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/layout.js");
                // The watcher gets the frame element, the callback reference, the current nonce
                // and the timeout; FrameLoaded is the method it can call back.
                await _mod.InvokeVoidAsync("watchPreviewFrame", _frame, _selfRef, _nonce, FrameRevealTimeoutMs);
            }
        }
    }

    // --- connection lifecycle ----------------------------------------------------------------

    /// <summary>Called from the host page when the preview iframe's <c>load</c> event fires.</summary>
    [JSInvokable]
    public Task FrameLoaded(int nonce)
    {
        // A callback that carries an older nonce, arrives when the state is no longer Up, or
        // repeats a load already recorded is ignored. Otherwise StateHasChanged re-renders so the
        // iframe gets the ready class.
        if (nonce == _nonce && _state == ConnState.Up && !_frameLoaded)
        {
            _frameLoaded = true;
            StateHasChanged();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the JavaScript module to mint a preview session and then probes the slot. If this slot
    /// is still the one being connected, it resets frame tracking and sets Up or Down.
    /// </summary>
    private async Task Connect(PreviewSlot act)
    {
        _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/layout.js");
        await _mod.InvokeVoidAsync("mintPreviewSession");
        // Without a probe delegate, every slot is treated as live.
        bool live = ProbeSlot is null ? true : await ProbeSlot(act);
        // A result for a slot that is no longer the one being connected is dropped.
        if (_connectedFor != ConnKey(act)) return;
        // Clearing _watchedKey lets the next render register a watcher for the frame that now
        // appears.
        _frameLoaded = false;
        _watchedKey = null;
        _state = live ? ConnState.Up : ConnState.Down;
        // InvokeAsync routes the re-render through the component's dispatcher. The render that
        // follows re-enters OnAfterRenderAsync, which finds the key current and, if the state is
        // Up, starts watching the frame.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Re-probe and reload the active preview.</summary>
    private async Task Reconnect()
    {
        var a = Active;
        if (a is null) return;
        // Showing the spinner at once removes the current iframe from the page while the probe
        // runs.
        _state = ConnState.Probing;
        _frameLoaded = false;
        StateHasChanged();
        bool live = ProbeSlot is null ? true : await ProbeSlot(a);
        // If the slot changed during the probe, this result is stale and is dropped, as in
        // Connect.
        if (_connectedFor != ConnKey(a)) return;
        if (live)
        {
            // Only a live result increments the nonce. The new iframe key forces a fresh frame,
            // the new watch key forces a fresh watcher, and a late FrameLoaded from the old frame
            // no longer matches. A down result leaves the nonce unchanged.
            _nonce++;
            _watchedKey = null;
        }
        _state = live ? ConnState.Up : ConnState.Down;
        StateHasChanged();
    }

    // --- input (focus-scoped: only handled while the viewer has focus) ---------------------------

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // The first Escape closes the selector menu and any inline claim form; only an Escape with
        // the menu already closed closes the viewer. Other keys are ignored.
        if (e.Key == "Escape")
        {
            if (_selOpen) { _selOpen = false; _claimingId = null; }
            else await OnClose.InvokeAsync();
        }
    }

    /// <summary>
    /// Closing the menu drops any open claim form, so reopening shows the plain list.
    /// </summary>
    private void ToggleSelector() { _selOpen = !_selOpen; if (!_selOpen) _claimingId = null; }
    private void CloseSelector() { _selOpen = false; _claimingId = null; }

    /// <summary>
    /// Closes the menu before forwarding the claim, since the parent does the binding. If the newly
    /// bound slot becomes active, the new parameters make OnParametersSet reset the connection for
    /// it.
    /// </summary>
    private async Task Claim((string SlotId, int Port) c)
    {
        _selOpen = false;
        _claimingId = null;
        await OnClaim.InvokeAsync(c);
    }

    private async Task AddSlot() => await OnAddSlot.InvokeAsync();

    /// <summary>
    /// Closes the menu and asks the parent to make another bound slot active. A changed active slot
    /// then triggers a fresh connect through OnParametersSet.
    /// </summary>
    private async Task SwitchTo(string slotId)
    {
        _selOpen = false;
        _claimingId = null;
        await OnSwitch.InvokeAsync(slotId);
    }

    /// <summary>
    /// Releases the active slot and closes the viewer unless other slots stay bound to this folder.
    /// With no active slot, it just closes.
    /// </summary>
    private async Task CloseX()
    {
        var act = Active;
        if (act is not null)
        {
            // Other slots remain bound: release just this one and keep the viewer open.
            bool others = Mine.Any(s => !string.Equals(s.Id, act.Id, StringComparison.Ordinal));
            await OnRelease.InvokeAsync(act.Id);
            if (others) return;
        }

        await OnClose.InvokeAsync();
    }

    /// <summary>Open the preview in the user's default browser.</summary>
    private async Task OpenExternal()
    {
        var act = Active;
        if (act is null) return;

        // When the shell integration reports support, the URL is sent as an OpenExternalUrlCommand
        // through the dispatcher. Otherwise the module's openExternal function is called with the
        // same URL.
        if (Shell.IsSupported)
        {
            await Dispatcher.SendAsync(new OpenExternalUrlCommand(UrlFor(act)));
        }
        else
        {
            _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/layout.js");
            await _mod.InvokeVoidAsync("openExternal", UrlFor(act));
        }
    }

    /// <summary>
    /// Closes the menu and any claim form before raising OnManage.
    /// </summary>
    private async Task OnManageClick()
    {
        _selOpen = false;
        _claimingId = null;
        await OnManage.InvokeAsync();
    }

    /// <summary>
    /// Releases the module and the .NET object reference, so the watcher can no longer reach
    /// FrameLoaded. Either may be null if it was never used, and each is disposed only when
    /// present.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_mod is not null)
        {
            try { await _mod.DisposeAsync(); } catch { /* circuit teardown */ }
        }
        _selfRef?.Dispose();
    }

    /// <summary>
    /// Connection phase of the active slot: Probing renders the spinner, Up renders the iframe, and
    /// Down renders the not-running message.
    /// </summary>
    private enum ConnState
    {
        Probing,
        Up,
        Down,
    }
}
