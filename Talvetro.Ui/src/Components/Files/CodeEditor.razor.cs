/*
 * Renders one empty host div and, after the first render, mounts a JavaScript editor into it
 * through talvetroCodeEditor.mount, keeping the id that call returns. Every later operation passes
 * that id back to the script, and each one does nothing (or returns InitialText) until the mount
 * has finished. The script calls back into this instance through a DotNetObjectReference to raise
 * the dirty and save events to the parent. Disposing tears down the script editor first and then
 * releases that reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Talvetro.Ui.Components.Files;

/// <summary>
/// Text-area editor (code-editor.js) for a single opened file, driven directly via JS interop:
/// mount once, then read the live value back on Save instead of trying to keep
/// a parallel C# string in sync.
/// </summary>
public class CodeEditor : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public string FileName { get; set; } = "";
    [Parameter] public string InitialText { get; set; } = "";
    [Parameter] public EventCallback<bool> OnDirtyChanged { get; set; }
    [Parameter] public EventCallback OnSaveRequested { get; set; }

    private ElementReference _host;
    /// <summary>
    /// Handed to the script at mount so it can call the JSInvokable methods below; it stays null if
    /// the first render never finished.
    /// </summary>
    private DotNetObjectReference<CodeEditor>? _selfRef;
    /// <summary>
    /// Null until mount returns, so it also guards every interop call below.
    /// </summary>
    private string? _editorId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cm-host");
        builder.AddAttribute(2, "b-gvgw90k7o2");
        // The reference is filled in during rendering, so it is ready by the time
        // OnAfterRenderAsync runs.
        builder.AddElementReferenceCapture(3, value => _host = value);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Mounting happens only once, so later changes to InitialText or FileName are not pushed
        // into an editor that is already mounted.
        if (!firstRender) return;
        _selfRef = DotNetObjectReference.Create(this);
        _editorId = await JS.InvokeAsync<string>("talvetroCodeEditor.mount", _host, _selfRef, new
        {
            doc = InitialText,
            fileName = FileName,
        });
    }

    [JSInvokable]
    public Task OnDirtyChangedJs(bool dirty) => OnDirtyChanged.InvokeAsync(dirty);

    [JSInvokable]
    public Task OnSaveRequestedJs() => OnSaveRequested.InvokeAsync();

    public async Task<string> GetValueAsync()
    {
        // Before the mount finishes, the unedited initial text is the best answer available.
        if (_editorId is null) return InitialText;
        return await JS.InvokeAsync<string>("talvetroCodeEditor.getValue", _editorId);
    }

    public async Task SetValueAsync(string text)
    {
        if (_editorId is null) return;
        await JS.InvokeVoidAsync("talvetroCodeEditor.setValue", _editorId, text);
    }

    public async Task MarkSavedAsync()
    {
        if (_editorId is null) return;
        await JS.InvokeVoidAsync("talvetroCodeEditor.markSaved", _editorId);
    }

    public async Task OpenSearchAsync()
    {
        if (_editorId is null) return;
        // Only JSException is caught here; other failures still reach the caller, unlike
        // FocusAsync, which swallows everything.
        try
        {
            await JS.InvokeVoidAsync("talvetroCodeEditor.openSearch", _editorId);
        }
        catch (JSException)
        {
            // Best-effort — fine if interop is unavailable (prerender / before JS loaded).
        }
    }

    public async Task FocusAsync()
    {
        if (_editorId is null) return;
        try { await JS.InvokeVoidAsync("talvetroCodeEditor.focus", _editorId); }
        catch { /* best-effort */ }
    }

    public async ValueTask DisposeAsync()
    {
        if (_editorId is not null)
        {
            try { await JS.InvokeVoidAsync("talvetroCodeEditor.dispose", _editorId); }
            catch { /* best-effort */ }
        }
        // Released after the script-side dispose call, so the script can still reach this instance
        // until its editor is gone.
        _selfRef?.Dispose();
    }
}
