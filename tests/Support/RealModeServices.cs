using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Operations.Dotnet;
using Talvetro.Operations.Sessions;
using Talvetro.Services;

namespace Talvetro.Tests.Support;

/// <summary>
/// What SessionHost and UiHost both register as the startup does in real mode: the handlers and the
/// real session, agent, folder, state, worktree and .NET services, with state and workspace root in
/// <c>dir</c> and bash as the shell.
/// </summary>
internal static class RealModeServices
{
    public static void AddRealMode(this IServiceCollection services, string dir, bool secretsSupported, string? secretsRoot)
    {
        services.AddLogging();
        services.Configure<TalvetroOptions>(o =>
        {
            o.StateDir = Path.Combine(dir, ".state");
            o.WorkspaceRoot = dir;
            o.ShellCommand = "bash";
            o.ShellArgs = ["--norc", "--noprofile"];
        });
        services.AddCqrs(typeof(StartSessionCommandHandler).Assembly);
        services.AddSingleton<DotnetWorkspaceReader>();
        services.AddSingleton<SessionManager>();
        services.AddSingleton<ISessionManager>(sp => sp.GetRequiredService<SessionManager>());
        services.AddHostedService(sp => sp.GetRequiredService<SessionManager>());
        services.AddSingleton<IFolderService, FolderService>();
        services.AddSingleton<IStateStore, StateStore>();
        services.AddSingleton<IAgentStore, AgentStore>();
        services.AddSingleton<IWorktreeService, WorktreeService>();
        services.AddSingleton<IWorkspaceFiles, WorkspaceFiles>();
        services.AddSingleton<IDotnetService, DotnetService>();
        services.AddSingleton<IMsBuildLocator, MsBuildLocator>();
        services.AddSingleton<IUserSecretsStore>(_ => new UserSecretsStore(secretsSupported, secretsRoot));
        // The host's MCP provider adds the MCP variables; these tests need none.
        services.AddSingleton<ISessionEnvProvider, NoEnv>();
    }

    /// <summary>Host shutdown first, as the web host does, so no PTY outlives the test.</summary>
    public static async Task StopHostedAsync(IServiceProvider services)
    {
        foreach (var hosted in services.GetServices<IHostedService>())
            await hosted.StopAsync(CancellationToken.None);
    }

    private sealed class NoEnv : ISessionEnvProvider
    {
        public IReadOnlyDictionary<string, string> GetSpawnEnvironment(SessionEnvContext context) => new Dictionary<string, string>();
    }
}
