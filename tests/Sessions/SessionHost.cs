using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Operations.Dotnet;
using Talvetro.Operations.Sessions;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Sessions;

/// <summary>
/// The 003 handlers over the real session, agent, folder, state and .NET services, as the startup
/// registers them, with state and workspace root in a temporary folder and bash as the shell.
/// </summary>
internal sealed class SessionHost : IAsyncDisposable
{
    public TempDir Dir { get; } = new();
    public ServiceProvider Services { get; }
    public IDispatcher Dispatcher { get; }
    public ISessionManager Sessions => Services.GetRequiredService<ISessionManager>();

    public SessionHost()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<TalvetroOptions>(o =>
        {
            o.StateDir = System.IO.Path.Combine(Dir.Path, ".state");
            o.WorkspaceRoot = Dir.Path;
            o.ShellCommand = "bash";
            o.ShellArgs = ["--norc", "--noprofile"];
        });
        services.AddCqrs(typeof(StartSessionCommandHandler).Assembly);
        services.AddSingleton<SessionManager>();
        services.AddSingleton<ISessionManager>(sp => sp.GetRequiredService<SessionManager>());
        services.AddHostedService(sp => sp.GetRequiredService<SessionManager>());
        services.AddSingleton<IFolderService, FolderService>();
        services.AddSingleton<IStateStore, StateStore>();
        services.AddSingleton<IAgentStore, AgentStore>();
        services.AddSingleton<IDotnetService, DotnetService>();
        services.AddSingleton<IMsBuildLocator, MsBuildLocator>();
        services.AddSingleton<DotnetWorkspaceReader>();
        services.AddSingleton<IUserSecretsStore>(_ => new UserSecretsStore(true, System.IO.Path.Combine(Dir.Path, ".secrets")));
        services.AddSingleton<ISessionEnvProvider, NoEnv>();
        services.AddSingleton<IWorktreeService, WorktreeService>();
        services.AddSingleton<IWorkspaceFiles, WorkspaceFiles>();
        Services = services.BuildServiceProvider();
        Dispatcher = Services.CreateScope().ServiceProvider.GetRequiredService<IDispatcher>();
    }

    /// <summary>Collects a session's output until <paramref name="text"/> shows up.</summary>
    public static async Task<string> ReadUntilAsync(IPtySession session, string text)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var seen = new StringBuilder();
        try
        {
            await foreach (var chunk in session.Subscribe(cts.Token))
            {
                seen.Append(Encoding.UTF8.GetString(chunk.Span));
                if (seen.ToString().Contains(text, StringComparison.Ordinal)) break;
            }
        }
        catch (OperationCanceledException)
        {
            // Timed out: the caller's assertion shows what did arrive.
        }
        return seen.ToString();
    }

    /// <summary>Host shutdown first, as the web host does, so no PTY outlives the test.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var hosted in Services.GetServices<IHostedService>())
            await hosted.StopAsync(CancellationToken.None);
        await Services.DisposeAsync();
        Dir.Dispose();
    }

    private sealed class NoEnv : ISessionEnvProvider
    {
        public IReadOnlyDictionary<string, string> GetSpawnEnvironment(SessionEnvContext context) => new Dictionary<string, string>();
    }
}
