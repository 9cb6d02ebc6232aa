using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Talvetro.Components;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Operations.Dotnet;
using Talvetro.Operations.Sessions;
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
        services.AddLogging();
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Dir.Path, ".keys")));
        services.Configure<TalvetroOptions>(o =>
        {
            o.StateDir = Path.Combine(Dir.Path, ".state");
            o.WorkspaceRoot = Dir.Path;
            o.WorktreesDir = Path.Combine(Dir.Path, ".worktrees");
            o.ShellCommand = "bash";
            o.ShellArgs = ["--norc", "--noprofile"];
        });
        services.AddCqrs(typeof(StartSessionCommandHandler).Assembly);
        services.AddSingleton<DotnetWorkspaceReader>();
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
        services.AddSingleton<SessionManager>();
        services.AddSingleton<ISessionManager>(sp => sp.GetRequiredService<SessionManager>());
        services.AddHostedService(sp => sp.GetRequiredService<SessionManager>());
        services.AddSingleton<IFolderService, FolderService>();
        services.AddSingleton<IStateStore, StateStore>();
        services.AddSingleton<IAgentStore, AgentStore>();
        services.AddSingleton<IGitService, GitService>();
        services.AddSingleton<IWorkspaceFiles, WorkspaceFiles>();
        services.AddSingleton<IWorkspaceWatcher, WorkspaceWatcher>();
        services.AddSingleton<IGiteaConnectionStore, GiteaConnectionStore>();
        services.AddSingleton<IGitLabConnectionStore, GitLabConnectionStore>();
        services.AddSingleton<IGitCloneService, GitCloneService>();
        services.AddHttpClient<IGiteaClient, GiteaClient>();
        services.AddHttpClient<IGitLabClient, GitLabClient>();
        services.AddSingleton<IPreviewStore, PreviewStore>();
        services.AddSingleton<IWorktreeService, WorktreeService>();
        services.AddSingleton<IDatabaseConnectionStore, DatabaseConnectionStore>();
        services.AddSingleton<IDatabaseService, CliDatabaseService>();
        services.AddSingleton<IFieldRenameService, CliFieldRenameService>();
        services.AddSingleton<IDotnetService, DotnetService>();
        services.AddSingleton<IRepoBindingStore, RepoBindingStore>();
        services.AddSingleton<IMsBuildLocator, MsBuildLocator>();
        services.AddSingleton<IDesktopUpdater, NoOpDesktopUpdater>();
        services.AddSingleton<IUserSecretsStore>(_ => new UserSecretsStore(false, null));
        services.AddSingleton<IShellIntegration, NoOpShellIntegration>();
        services.AddSingleton<IWorkspaceSnapshotCache, WorkspaceSnapshotCache>();
        services.AddSingleton<IPreviewProbe, PreviewProbe>();
        services.AddSingleton<IHighlighter, TextMateHighlighter>();
        services.AddSingleton<IPreviewRenderer, PreviewRenderer>();
        // The host's MCP provider adds the MCP variables; these tests need none.
        services.AddSingleton<ISessionEnvProvider, NoEnv>();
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

    /// <summary>Host shutdown first, as the web host does, so no PTY outlives the test.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var hosted in Context.Services.GetServices<IHostedService>())
            await hosted.StopAsync(CancellationToken.None);
        await Context.DisposeAsync();
        Dir.Dispose();
    }

    private sealed class NoEnv : ISessionEnvProvider
    {
        public IReadOnlyDictionary<string, string> GetSpawnEnvironment(SessionEnvContext context) => new Dictionary<string, string>();
    }
}
