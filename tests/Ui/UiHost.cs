using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Components;
using Talvetro.Configuration;
using Talvetro.Services;
using Talvetro.Tests.Support;
using Talvetro.Ui.State;

namespace Talvetro.Tests.Ui;

/// <summary>
/// A bUnit context holding the services the startup registers in real mode (the UI state, the
/// handlers and the 006 implementations), with state and workspace root in a temporary folder,
/// bash as the default agent and JS interop in loose mode (no browser).
/// </summary>
internal sealed class UiHost : IAsyncDisposable
{
    public TempDir Dir { get; } = new();
    public BunitContext Context { get; } = new();

    public UiHost()
    {
        Context.JSInterop.Mode = JSRuntimeMode.Loose;
        var services = Context.Services;
        services.AddRealMode(Dir.Path, false, null);
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Dir.Path, ".keys")));
        services.Configure<TalvetroOptions>(o => o.WorktreesDir = Path.Combine(Dir.Path, ".worktrees"));
        services.AddTalvetroComponents();
        services.AddScoped<SessionStatusState>();
        services.AddScoped<PickerState>();
        services.AddScoped<FilesState>();
        services.AddScoped<PreviewState>();
        services.AddScoped<RightDockState>();
        services.AddScoped<SettingsState>();
        services.AddScoped<SidebarState>();
        services.AddScoped<WorktreeFocusState>();
        services.AddScoped<DbState>();
        services.AddScoped<RepoState>();
        services.AddScoped<DotnetState>();
        services.AddSingleton<IGitService, GitService>();
        services.AddSingleton<IWorkspaceWatcher, WorkspaceWatcher>();
        services.AddSingleton<IGiteaConnectionStore, GiteaConnectionStore>();
        services.AddSingleton<IGitLabConnectionStore, GitLabConnectionStore>();
        services.AddSingleton<IGitCloneService, GitCloneService>();
        services.AddHttpClient<IGiteaClient, GiteaClient>();
        services.AddHttpClient<IGitLabClient, GitLabClient>();
        services.AddSingleton<IPreviewStore, PreviewStore>();
        services.AddSingleton<IDatabaseConnectionStore, DatabaseConnectionStore>();
        services.AddSingleton<IDatabaseService, CliDatabaseService>();
        services.AddSingleton<IFieldRenameService, CliFieldRenameService>();
        services.AddSingleton<IRepoBindingStore, RepoBindingStore>();
        services.AddSingleton<IDesktopUpdater, NoOpDesktopUpdater>();
        services.AddSingleton<IShellIntegration, NoOpShellIntegration>();
        services.AddSingleton<IWorkspaceSnapshotCache, WorkspaceSnapshotCache>();
        services.AddSingleton<IPreviewProbe, PreviewProbe>();
        services.AddSingleton<IHighlighter, TextMateHighlighter>();
        services.AddSingleton<IPreviewRenderer, PreviewRenderer>();
    }

    public T Get<T>() where T : notnull => Context.Services.GetRequiredService<T>();

    /// <summary>
    /// Waits for an element, then finds it and fires an event on it on the renderer's dispatcher,
    /// so no render from the page's own timers or watchers comes in between.
    /// </summary>
    public static async Task FireAsync<T>(IRenderedComponent<T> cut, Func<IElement> find, Func<IElement, Task> fire)
        where T : IComponent
    {
        cut.WaitForAssertion(() => find(), TimeSpan.FromSeconds(20));
        await cut.InvokeAsync(() => fire(find()));
    }

    public async ValueTask DisposeAsync()
    {
        await RealModeServices.StopHostedAsync(Context.Services);
        await Context.DisposeAsync();
        Dir.Dispose();
    }
}
