using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Talvetro.Services;

namespace Talvetro.Ui.Components;

/// <summary>
/// Hosts a Talvetro session's terminal: a JS-hosted terminal plus the
/// keyboard-shortcut bar, bridged to the session's PTY. The first
/// delivered output chunk is the replay snapshot; all later chunks are
/// live output.
/// </summary>
public class TerminalView : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public string SessionId { get; set; } = "";

    [Parameter]
    public bool DarkOnly { get; set; }

    /// <summary>
    /// Fired when the user activates a terminal URL that points at this
    /// host's loopback address. Absent, it is a no-op.
    /// </summary>
    [Parameter]
    public EventCallback<LoopbackLinkClick> OnLoopbackLinkClicked { get; set; }

    /// <summary>
    /// Fired when the user activates a terminal URL that is not
    /// loopback. Absent, it is a no-op.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnExternalLinkClicked { get; set; }

    /// <summary>
    /// Whether ordinary http/https terminal URLs open in a new
    /// browsing context. Applied at mount, so changing the value
    /// takes effect with the next mount. Defaults to off.
    /// </summary>
    [Parameter]
    public bool ExternalLinksInNewTab { get; set; }

    /// <summary>
    /// Fired when the terminal reports that the session behind this
    /// still-mounted view was reset. Absent callers get no event.
    /// </summary>
    [Parameter]
    public EventCallback OnSessionReset { get; set; }

    /// <summary>
    /// The session's workspace path, the base for resolving file
    /// references printed as relative paths. Null is pushed as empty.
    /// </summary>
    [Parameter]
    public string WorkspaceRoot { get; set; }

    /// <summary>
    /// The session's file paths. Pushed to the terminal together with
    /// a change of <see cref="FileRefVersion"/>.
    /// </summary>
    [Parameter]
    public IReadOnlyCollection<string> FileRefPaths { get; set; }

    /// <summary>
    /// Host path → unique session name map. Pushed to the terminal
    /// together with a change of <see cref="FileRefVersion"/>.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, string> FileRefUniqueNames { get; set; }

    /// <summary>
    /// Change counter for the file-reference data above. A value that
    /// differs from the last pushed one triggers a fresh push.
    /// </summary>
    [Parameter]
    public int FileRefVersion { get; set; }

    /// <summary>
    /// Fired when the user activates a recognized terminal file
    /// reference. Absent, it is a no-op.
    /// </summary>
    [Parameter]
    public EventCallback<FileRefClick> OnFileRefActivated { get; set; }

    [Inject]
    private ISessionManager Sessions { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    private ElementReference host;
    private ElementReference keybar;
    private TerminalInterop? terminal;
    private DotNetObjectReference<TerminalView>? dotnetRef;
    private int lastPushedRefVersion = -1;
    private IPtySession? session;
    private CancellationTokenSource? subscriptionCts;

    /// <summary>
    /// True when the mount measured fewer columns than the snapshot's
    /// PTY size; the replay snapshot is then written with autowrap off.
    /// </summary>
    private bool replayNarrower;

    /// <summary>
    /// Activation payload for a loopback URL the user chose to open.
    /// </summary>
    public readonly record struct LoopbackLinkClick(string Url, int Port);

    /// <summary>
    /// Activation payload for a recognized terminal file reference.
    /// </summary>
    public readonly record struct FileRefClick(string Path, int Line);

    /// <summary>
    /// One shared empty names map for pushes without unique names.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyNames
        = new Dictionary<string, string>();

    /// <summary>
    /// Autowrap off (DECRST ?7), written before a replay snapshot whose
    /// session PTY is wider than this client, so pre-wrapped lines are
    /// not wrapped a second time.
    /// </summary>
    private static readonly byte[] AutowrapOff = { 0x1B, 0x5B, 0x3F, 0x37, 0x6C }; // CSI ? 7 l

    /// <summary>
    /// Restores autowrap (DECSET ?7) after such a snapshot.
    /// See <see cref="AutowrapOff"/>.
    /// </summary>
    private static readonly byte[] AutowrapOn = { 0x1B, 0x5B, 0x3F, 0x37, 0x68 }; // CSI ? 7 h

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "term-shell");
        __builder.AddAttribute(2, "style", "display:flex;flex-direction:column;width:100%;height:100%");
        // The host div comes first, then the keyboard-shortcut bar below it.
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "term-host " + (DarkOnly ? "term-dark" : ""));
        __builder.AddAttribute(5, "style", "flex:1;min-height:0;overflow:hidden");
        __builder.AddElementReferenceCapture(6, (Microsoft.AspNetCore.Components.ElementReference __value) => {
            host = __value;
        }
        );
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n    ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "term-keybar");
        __builder.AddElementReferenceCapture(10, (Microsoft.AspNetCore.Components.ElementReference __value) => {
            keybar = __value;
        }
        );
        __builder.AddMarkupContent(11, "<div class=\"keybar\"><div class=\"kb-keys\"><button type=\"button\" class=\"keycap k-esc\" data-kb=\"esc\" aria-label=\"Escape\">esc</button>\n                <button type=\"button\" class=\"keycap k-tab\" data-kb=\"tab\" aria-label=\"Tab\">⇥</button>\n                <button type=\"button\" class=\"keycap k-stab\" data-kb=\"shift-tab\" aria-label=\"Shift+Tab\">⇧⇥</button>\n                <div class=\"kb-mods\"><button type=\"button\" class=\"keycap kb-mod\" data-kb=\"ctrl\" aria-label=\"Sticky Ctrl modifier\">ctrl<span class=\"arm-dot\"></span></button>\n                    <button type=\"button\" class=\"keycap kb-mod\" data-kb=\"shift\" aria-label=\"Sticky Shift modifier\">⇧<span class=\"arm-dot\"></span></button>\n                    <button type=\"button\" class=\"keycap kb-mod\" data-kb=\"alt\" aria-label=\"Sticky Alt modifier\">⌥<span class=\"arm-dot\"></span></button></div>\n                <button type=\"button\" class=\"keycap k-ctrlc\" data-kb=\"ctrl-c\" aria-label=\"Ctrl+C (interrupt)\">^C</button>\n                <div class=\"kb-arrows\"><button type=\"button\" class=\"keycap repeatable\" data-kb=\"left\" aria-label=\"Arrow left\">←</button>\n                    <button type=\"button\" class=\"keycap repeatable\" data-kb=\"up\" aria-label=\"Arrow up\">↑</button>\n                    <button type=\"button\" class=\"keycap repeatable\" data-kb=\"down\" aria-label=\"Arrow down\">↓</button>\n                    <button type=\"button\" class=\"keycap repeatable\" data-kb=\"right\" aria-label=\"Arrow right\">→</button></div></div>\n            <button type=\"button\" class=\"kb-collapse\" data-kb-collapse aria-label=\"Collapse key bar\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M6 9l6 6 6-6\"></path></svg></button></div>\n        ");
        __builder.AddMarkupContent(12, "<div class=\"kb-stub\"><button type=\"button\" data-kb-expand aria-label=\"Expand key bar\">keys\n                <svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M18 15l-6-6-6 6\"></path></svg></button></div>");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Mounting happens once: later renders, and a repeat first render after a successful
        // mount, return here.
        if (!firstRender || terminal is not null)
        {
            return;
        }

        session = Sessions.Get(SessionId);
        if (session is null)
        {
            // With an unknown session nothing is mounted, so terminal stays null and the JS
            // callbacks, file-ref pushes and disposal all no-op.
            return; // unknown session
        }

        terminal = new TerminalInterop(JS);
        dotnetRef = DotNetObjectReference.Create(this);

        // Read the PTY size before mounting, so the snapshot's size is
        // what the measured client width is compared against.
        int snapshotCols = session.Cols;
        int snapshotRows = session.Rows;
        // The attach size is kept so NudgeAgentRepaintAsync can tell whether the PTY was resized
        // by anyone in between.
        attachedCols = snapshotCols;
        attachedRows = snapshotRows;

        var convertEol = !OperatingSystem.IsWindows();
        // Mount returns the fitted client size; only its column count is compared with the PTY
        // size read just before, e.g. 80 fitted columns against a 120-column session sets
        // replayNarrower.
        var fitted = await terminal.MountAsync(host, dotnetRef, DarkOnly, convertEol, ExternalLinksInNewTab);
        // Only a width mismatch triggers the autowrap-off snapshot write.
        replayNarrower = fitted.Cols < snapshotCols;
        await terminal.InitKeyBarAsync(keybar);
        // The first push happens here because OnParametersSetAsync ran before the terminal was
        // mounted and skipped it.
        await PushFileRefsAsync();

        subscriptionCts = new CancellationTokenSource();
        // The pump runs off the render thread and owns the subscription until the token is
        // cancelled in DisposeAsync; the discarded task means its faults are observed only by the
        // pump's own catches.
        _ = Task.Run(() => PumpOutputAsync(session, subscriptionCts.Token));
    }

    private async Task PumpOutputAsync(IPtySession session, CancellationToken ct)
    {
        try
        {
            // Only the first chunk is the replay snapshot; every later chunk is written as is,
            // without autowrap wrapping or a repaint nudge.
            var first = true;
            await foreach (var chunk in session.Subscribe(ct))
            {
                if (terminal is null || ct.IsCancellationRequested)
                {
                    return;
                }

                var isSnapshot = first;
                byte[] data;
                if (first)
                {
                    first = false;
                    // The replay snapshot is wrapped in autowrap off/on
                    // when this client is narrower than the session.
                    var bytes = chunk.Span;
                    if (replayNarrower)
                    {
                        // Layout is off-marker, snapshot, on-marker: for a 1000-byte snapshot the
                        // buffer is 5 + 1000 + 5 = 1010 bytes, with the snapshot at offset 5 and
                        // the on-marker at offset 1005.
                        var withMarker = new byte[
                                AutowrapOff.Length + bytes.Length + AutowrapOn.Length];
                        AutowrapOff.CopyTo(withMarker.AsSpan());
                        bytes.CopyTo(withMarker.AsSpan(AutowrapOff.Length));
                        AutowrapOn.CopyTo(
                            withMarker.AsSpan(AutowrapOff.Length + bytes.Length));
                        data = withMarker;
                    }
                    else
                    {
                        // The chunk is copied out because its memory may not stay valid after the
                        // enumerator moves on while the write is still pending.
                        data = bytes.ToArray();
                    }
                }
                else
                {
                    data = chunk.ToArray();
                }

                try
                {
                    await terminal.WriteAsync(data, ct);
                    if (isSnapshot)
                    {
                        // The viewport sync and repaint nudge run once, after the snapshot write,
                        // so the program redraws over the replayed screen rather than before it.
                        await terminal.SyncViewportAsync();
                        await NudgeAgentRepaintAsync(ct);
                    }
                }
                catch (JSDisconnectedException)
                {
                    return; // page surface navigated away
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (JSException)
                {
                    // A single failed write must not knock the view
                    // out of its pump.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // disposal
        }
    }

    /// <summary>
    /// Delay between the two resize steps of
    /// <see cref="NudgeAgentRepaintAsync"/>.
    /// </summary>
    private const int NudgeSettleMs = 120;

    /// <summary>
    /// PTY size this client attached with.
    /// </summary>
    private int attachedCols;
    private int attachedRows;

    /// <summary>
    /// Issues a two-step resize after the snapshot so the program in the
    /// session repaints its screen. Restoring the exact attach size
    /// directly would be a no-op, which is why the size is nudged down
    /// by one row first.
    /// </summary>
    private async Task NudgeAgentRepaintAsync(CancellationToken ct)
    {
        if (session is null || session.HasExited)
        {
            return;
        }

        var cols = session.Cols;
        var rows = session.Rows;

        // The PTY size moved since attach; skip the nudge.
        if (cols != attachedCols || rows != attachedRows || rows < 2)
        {
            return;
        }

        // Shrinking then restoring, e.g. 80x24 to 80x23 and back to 80x24, makes two real size
        // changes, each of which the program sees.
        await session.ResizeAsync(cols, rows - 1, ct);
        try
        {
            await Task.Delay(NudgeSettleMs, ct);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the PTY is left one row short; only a later resize from the client
            // restores it.
            return;
        }
        await session.ResizeAsync(cols, rows, ct);
    }

    [JSInvokable]
    public Task OnInput(string data)
    {
        // Input after the session exits is dropped rather than written to a closed PTY.
        if (session is null || session.HasExited)
        {
            return Task.CompletedTask; // ended session — write swallowed
        }
        // Typed text arrives from JS as a string and is sent to the PTY as UTF-8 bytes.
        var bytes = System.Text.Encoding.UTF8.GetBytes(data);
        return session.WriteAsync(bytes).AsTask();
    }

    [JSInvokable]
    public Task OnLoopbackUrlClicked(int port, string url)
    {
        if (!OnLoopbackLinkClicked.HasDelegate)
        {
            return Task.CompletedTask;
        }

        return OnLoopbackLinkClicked.InvokeAsync(new LoopbackLinkClick(url, port));
    }

    [JSInvokable]
    public Task OnExternalUrlClicked(string url)
    {
        if (!OnExternalLinkClicked.HasDelegate)
        {
            return Task.CompletedTask;
        }

        return OnExternalLinkClicked.InvokeAsync(url);
    }

    [JSInvokable]
    public Task OnSessionResetDetected()
    {
        if (!OnSessionReset.HasDelegate)
        {
            return Task.CompletedTask;
        }

        return OnSessionReset.InvokeAsync();
    }

    [JSInvokable]
    public Task OnFileRefClicked(string path, int line)
    {
        if (!OnFileRefActivated.HasDelegate)
        {
            return Task.CompletedTask;
        }

        return OnFileRefActivated.InvokeAsync(new FileRefClick(path, line));
    }

    /// <summary>
    /// Called after every parameter set. <see cref="PushFileRefsAsync"/>
    /// no-ops while unmounted and pushes once per changed value.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await PushFileRefsAsync();
    }

    /// <summary>
    /// Pushes the current workspace root, file-reference set and name
    /// map to the mounted terminal. <see cref="FileRefVersion"/> is the
    /// gate: nothing is pushed while it equals the last pushed value.
    /// </summary>
    private async Task PushFileRefsAsync()
    {
        if (terminal is null || !terminal.IsMounted
            || FileRefVersion == lastPushedRefVersion)
        {
            return;
        }

        // The version is recorded before the await, so a parameter set arriving during the push
        // with the same version does not push twice.
        lastPushedRefVersion = FileRefVersion;
        try
        {
            // Nulls are pushed as empty values.
            await terminal.SetFileRefsAsync(
                WorkspaceRoot ?? "",
                FileRefPaths ?? Array.Empty<string>(),
                FileRefUniqueNames ?? EmptyNames);
        }
        catch (JSDisconnectedException)
        {
            // Surface navigated away.
        }
        catch (JSException)
        {
            // Retry on the next parameter set.
            lastPushedRefVersion = -1;
        }
    }

    [JSInvokable]
    public Task OnResize(int cols, int rows)
    {
        // Resizes from the client are dropped once the session has exited.
        if (session is null || session.HasExited)
        {
            return Task.CompletedTask;
        }

        return session.ResizeAsync(cols, rows).AsTask();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the pump before the JS terminal is disposed, so it does not write
        // into a torn-down terminal.
        subscriptionCts?.Cancel();
        if (terminal is not null)
        {
            await terminal.DisposeAsync();
        }

        // The .NET reference is released after the terminal's disposal, so JS callbacks stay valid
        // until the terminal is gone.
        dotnetRef?.Dispose();
        subscriptionCts?.Dispose();
    }
}
