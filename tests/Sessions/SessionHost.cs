using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Cqrs;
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
        services.AddRealMode(Dir.Path, true, System.IO.Path.Combine(Dir.Path, ".secrets"));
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

    public async ValueTask DisposeAsync()
    {
        await RealModeServices.StopHostedAsync(Services);
        await Services.DisposeAsync();
        Dir.Dispose();
    }
}
