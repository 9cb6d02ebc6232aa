using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Talvetro.Ui.Components;

/// <summary>
/// Binding-helper til den isolerede xterm.js-wrapper (js/terminal-interop.js). Encoding/buffer er
/// bevidst helt i JS: serveren sendes kun rå PTY-bytes, og alle nøglemapninger bygges som
/// escape-*strenge* — her ingen toggle-logik.
/// </summary>
internal sealed class TerminalInterop : IAsyncDisposable
{
    private const string ModuleSrc = "./js/terminal-interop.js";

    private readonly IJSRuntime js;
    private IJSObjectReference? module;
    private int handle;
    private bool mounted;

    public TerminalInterop(IJSRuntime js)
    {
        this.js = js;
    }

    public bool IsMounted => mounted;

    /// <param name="darkOnly">Kør terminalen i det mørke tema uanset app-temaet.</param>
    /// <param name="convertEol">Lad xterm oversætte kun-LF til CR+LF.</param>
    /// <param name="externalLinksInNewTab">Åbn eksterne links i en ny fane.</param>
    public async Task<Fitted> MountAsync<T>(ElementReference host, DotNetObjectReference<T> callbacks, bool darkOnly, bool convertEol, bool externalLinksInNewTab)
        where T : class
    {
        // The module is set before mount runs, so if mount throws, WriteAsync still goes through
        // while the other calls stay no-ops.
        module = await js.InvokeAsync<IJSObjectReference>("import", ModuleSrc);
        var fitted = await module.InvokeAsync<Fitted>(
            "mount",
            host,
            callbacks,
            new { darkOnly, convertEol, externalLinksInNewTab });
        // The JS side returns a handle that every later call passes back to address this terminal
        // instance.
        handle = fitted.Handle;
        // Set only after mount completes, so the guarded calls and dispose skip a half-mounted
        // terminal.
        mounted = true;
        return fitted;
    }

    public Task WriteAsync(byte[] bytes, CancellationToken ct)
    {
        // Unlike the other calls this checks only the module, not mounted, and passes the
        // cancellation token through.
        return module is null
            ? Task.CompletedTask
            : module.InvokeVoidAsync("write", ct, handle, bytes).AsTask();
    }

    public Task InitKeyBarAsync(ElementReference barEl)
    {
        return module is null || !mounted
            ? Task.CompletedTask
            : module.InvokeVoidAsync("initKeyBar", handle, barEl).AsTask();
    }

    public Task SyncViewportAsync()
    {
        return module is null || !mounted
            ? Task.CompletedTask
            : module.InvokeVoidAsync("syncViewport", handle).AsTask();
    }

    public Task SetFileRefsAsync(string? root, IReadOnlyCollection<string> paths, IReadOnlyDictionary<string, string> uniqueNames)
    {
        return module is null || !mounted
            ? Task.CompletedTask
            : module.InvokeVoidAsync("setFileRefs", handle, root, paths, uniqueNames).AsTask();
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing is released when mount never completed, including the imported module.
        if (module is not null && mounted)
        {
            try
            {
                await module.InvokeVoidAsync("dispose", handle);
            }
            catch (JSDisconnectedException)
            {
                // Forbindelsen er allerede væk (billede skiftet/genindlæst) — intet at rydde på klienten.
            }
            catch (JSException)
            {
                // Modulet ryddes nedenfor; en fejl her er ligegyldig på en bortrevet side.
            }

            // Runs even when the dispose call above failed, so the module reference is still
            // released.
            try
            {
                await module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Allerede væk — se ovenfor.
            }
            catch (JSException)
            {
                // Best effort ved dispose på en død forbindelse.
            }
        }
    }

    /// <summary>
    /// Shape returned by the JS mount call: the instance handle plus the terminal's fitted column
    /// and row counts.
    /// </summary>
    internal readonly record struct Fitted(int Handle, int Cols, int Rows);
}
