using Microsoft.JSInterop;

namespace Talvetro.Components;

/// <summary>
/// Binding to the theme module (js/theme.js), which applies theme, accent, surface and density to
/// the page and keeps them in localStorage. One instance per circuit.
/// </summary>
public sealed class ThemeInterop : IAsyncDisposable
{
    private const string ModuleSrc = "./js/theme.js";

    private readonly IJSRuntime js;
    private IJSObjectReference? module;

    public ThemeInterop(IJSRuntime js)
    {
        this.js = js;
    }

    /// <summary>The stored appearance settings, keyed theme, accent, surface and density; absent keys are unset.</summary>
    public async Task<Dictionary<string, string>> GetAsync()
        => await (await ModuleAsync()).InvokeAsync<Dictionary<string, string>>("get");

    /// <summary>Stores and applies one appearance setting (<paramref name="kind"/> is one of the keys of <see cref="GetAsync"/>).</summary>
    public async Task SetAsync(string kind, string value)
        => await (await ModuleAsync()).InvokeVoidAsync("set", kind, value);

    /// <summary>The theme in effect, "dark" or "light" ("system" resolved).</summary>
    public async Task<string> GetThemeAsync()
        => await (await ModuleAsync()).InvokeAsync<string>("getTheme");

    /// <summary>
    /// Calls <c>OnThemeChanged(string)</c> on <paramref name="target"/> whenever the effective theme
    /// changes; returns the id for <see cref="UnsubscribeThemeAsync"/>.
    /// </summary>
    public async Task<int> SubscribeThemeAsync<T>(DotNetObjectReference<T> target) where T : class
        => await (await ModuleAsync()).InvokeAsync<int>("subscribe", target);

    public async Task UnsubscribeThemeAsync(int id)
        => await (await ModuleAsync()).InvokeVoidAsync("unsubscribe", id);

    private async ValueTask<IJSObjectReference> ModuleAsync()
        => module ??= await js.InvokeAsync<IJSObjectReference>("import", ModuleSrc);

    public async ValueTask DisposeAsync()
    {
        if (module is null) return;
        try { await module.DisposeAsync(); }
        catch (JSDisconnectedException) { /* circuit already gone */ }
    }
}
