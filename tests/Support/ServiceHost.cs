using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Tests.Support;

/// <summary>
/// The app's real database and rename services (and any extra registrations) with 003's handlers,
/// over a temporary state folder and key ring, reached through <see cref="IDispatcher"/> as the UI
/// reaches them.
/// </summary>
internal sealed class ServiceHost : IAsyncDisposable
{
    private readonly ServiceProvider root;
    private readonly AsyncServiceScope scope;

    public ServiceHost(Action<TalvetroOptions>? configure = null, Action<IServiceCollection>? add = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Dir.Path, "keys")));
        services.Configure<TalvetroOptions>(o =>
        {
            o.StateDir = StateDir;
            configure?.Invoke(o);
        });
        services.AddSingleton<IDatabaseConnectionStore, DatabaseConnectionStore>();
        services.AddSingleton<IDatabaseService, CliDatabaseService>();
        services.AddSingleton<IFieldRenameService, CliFieldRenameService>();
        add?.Invoke(services);
        services.AddCqrs(typeof(Talvetro.Operations.Sessions.StartSessionCommandHandler).Assembly);
        root = services.BuildServiceProvider();
        scope = root.CreateAsyncScope();
    }

    public TempDir Dir { get; } = new();

    public string StateDir => Path.Combine(Dir.Path, "state");

    public IDispatcher Dispatcher => scope.ServiceProvider.GetRequiredService<IDispatcher>();

    public T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await scope.DisposeAsync();
        await root.DisposeAsync();
        Dir.Dispose();
    }
}
