using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Pages;

// Diagnostic page: a real terminal plus live toggles for the renderer, the terminal font,
// and GPU-layer isolation — so we can watch the two suspected drift causes (font metrics + a repaint over the
// terminal's GPU layer) directly instead of guessing.
[Route("/debug/terminal")]
public partial class DebugTerminalPage : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IOptions<TalvetroOptions> Options { get; set; } = default!;
    [Inject] private ISessionManager Sessions { get; set; } = default!;

    private string? sessionId;
    private string status = "starting shell…";
    private string shellName = "";
    private int termKey;

    private string renderer = "webgl";
    private string isolate = "";           // "" = none
    private string fontFamily = "";        // "" = app default (JetBrains Mono webfont); else a locally-installed font
    private string letterSpacing = "0";    // px, as text for the <select>
    private string appliedRenderer = "webgl";
    private string appliedIsolate = "";
    private string appliedFont = "JetBrains Mono";
    private bool churnAnim;
    private bool churnRender;
    private bool churnApplied;
    private int renderTick;
    private CancellationTokenSource? churnCts;
    private string diagText = "(press Refresh after the terminal is up)";

    private bool started;

    private async Task RefreshDiagAsync()
    {
        try
        {
            // Reading the result as a raw JsonElement pretty-prints whatever shape __termDiag
            // returns without needing a matching C# type.
            JsonElement el = await JS.InvokeAsync<JsonElement>("__termDiag");
            diagText = JsonSerializer.Serialize(el, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex) { diagText = "error: " + ex.Message; }
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is only usable after render, and the started flag keeps this a one-time start
        // even though StartShellAsync re-renders the page.
        if (!firstRender || started) return;
        started = true;
        await StartShellAsync();
    }

    private async Task StartShellAsync()
    {
        string workspace = Options.Value.WorkspaceRoot;
        // The environment variable, when set, overrides the platform default.
        string shell = Environment.GetEnvironmentVariable("TALVETRO_DEBUG_SHELL")
            ?? (OperatingSystem.IsWindows() ? "pwsh.exe" : "/bin/bash");   // override to test
        shellName = shell;
        try
        {
            var session = await Sessions.StartAsync(workspace, "debug-shell", shell);
            sessionId = session.Id;
            // The slice throws if the id is shorter than 8 characters, which the catch below
            // reports as a start failure.
            status = $"running (id {session.Id[..8]})";
            await JS.InvokeVoidAsync("__setTermOpts", TermOpts());
            // Applied values change only after __setTermOpts succeeds.
            appliedRenderer = renderer; appliedIsolate = isolate;
        }
        catch (Exception ex)
        {
            status = $"failed to start '{shell}': {ex.Message} — set TALVETRO_DEBUG_SHELL to a valid shell.";
        }
        await InvokeAsync(StateHasChanged);
    }

    private object TermOpts()
    {
        // Invariant culture makes "0.5" parse on any server locale, and unparsable text leaves ls
        // at 0.
        double.TryParse(letterSpacing, CultureInfo.InvariantCulture, out double ls);
        // The app-default font is sent as null rather than an empty string.
        return new { renderer, isolate, fontFamily = string.IsNullOrEmpty(fontFamily) ? null : fontFamily, letterSpacing = ls };
    }

    private async Task ApplyAsync()
    {
        await JS.InvokeVoidAsync("__setTermOpts", TermOpts());
        appliedRenderer = renderer; appliedIsolate = isolate;
        appliedFont = string.IsNullOrEmpty(fontFamily) ? "JetBrains Mono (webfont)" : fontFamily;
        churnApplied = churnAnim || churnRender;
        UpdateChurn();
        termKey++;   // remount the terminal so the renderer + isolation apply cleanly
    }

    private async Task RestartShellAsync()
    {
        // Stop errors are ignored so a dead session never blocks starting a new one.
        if (sessionId is not null) { try { await Sessions.StopAsync(sessionId); } catch { } }
        sessionId = null;
        status = "restarting shell…";
        await InvokeAsync(StateHasChanged);
        await StartShellAsync();
        // Bumped after the restart, so the remount happens once sessionId holds the new id, or
        // null on failure.
        termKey++;
    }

    // Simulates the real app's background re-renders (the app's SignalR/status churn) so we can test whether that, rather
    // than the app itself, is what wakes the GPU-promoted terminal layer and re-rasterizes it (= the glitch).
    private void UpdateChurn()
    {
        // Cancelling first keeps at most one churn loop running.
        churnCts?.Cancel();
        churnCts = null;
        // Only churnRender starts a loop; churnAnim only feeds churnApplied.
        if (!churnRender) return;
        churnCts = new CancellationTokenSource();
        var ct = churnCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(50, ct);   // ~20 re-renders/sec, like a busy SignalR circuit
                    renderTick++;
                    // The loop runs on the thread pool, so the re-render must go through the
                    // component's dispatcher.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    public async ValueTask DisposeAsync()
    {
        churnCts?.Cancel();
        churnCts?.Dispose();
        if (sessionId is not null) { try { await Sessions.StopAsync(sessionId); } catch { } }
    }
}
