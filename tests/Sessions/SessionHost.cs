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
        services.AddSingleton<IWorktreeService, NoRepo>();
        services.AddSingleton<IWorkspaceFiles, DiskFiles>();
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

    /// <summary>The test folders are no git repositories.</summary>
    private sealed class NoRepo : IWorktreeService
    {
        public Task<string?> GetRepoRootAsync(string folder, CancellationToken ct = default) => Task.FromResult<string?>(null);
        public Task<string?> GetCurrentBranchAsync(string repoRoot, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<WorktreeInfo>> ListAsync(string repoRoot, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<WorktreeInfo> AddAsync(string repoRoot, string agentId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<WorktreeRemoveResult> RemoveAsync(string repoRoot, string worktreePath, bool force, bool deleteBranch, CancellationToken ct = default) => throw new NotSupportedException();
        public Task PruneAsync(string repoRoot, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>Just the reads and writes the user-secrets set-up makes, on disk.</summary>
    private sealed class DiskFiles : IWorkspaceFiles
    {
        public string ReadText(string folder, string rel) => File.ReadAllText(System.IO.Path.Combine(folder, rel));
        public void WriteFile(string folder, string rel, string content) => File.WriteAllText(System.IO.Path.Combine(folder, rel), content);
        public Task<FileNode> TreeAsync(string folder, IReadOnlySet<string>? ignored = null, CancellationToken ct = default) => throw new NotSupportedException();
        public string Move(string folder, string sourceRel, string destDirRel) => throw new NotSupportedException();
        public string Copy(string folder, string sourceRel, string destDirRel) => throw new NotSupportedException();
        public string Duplicate(string folder, string sourceRel) => throw new NotSupportedException();
        public string Rename(string folder, string rel, string newName) => throw new NotSupportedException();
        public void Delete(string folder, string rel) => throw new NotSupportedException();
        public string ResolveFull(string folder, string rel) => throw new NotSupportedException();
        public FileStat Stat(string folder, string rel) => throw new NotSupportedException();
        public string CreateFile(string folder, string destDirRel, string name) => throw new NotSupportedException();
        public string CreateFolder(string folder, string destDirRel, string name) => throw new NotSupportedException();
        public bool Exists(string folder, string destDirRel, string name) => throw new NotSupportedException();
        public string NextUploadName(string folder, string destDirRel, string name) => throw new NotSupportedException();
        public Task<string> SaveUploadAsync(string folder, string destDirRel, string relName, Stream content, bool overwrite, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
