using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Cqrs;
using Talvetro.Host;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Host;

/// <summary>
/// The web program started as Program.cs starts it, on 127.0.0.1 at a free port, with state and
/// workspace root in a temporary folder and bash as the shell. Disposing stops the host, which
/// stops its sessions.
/// </summary>
internal sealed class HostApp : IAsyncDisposable
{
    private HostApp(WebApplication app, TempDir dir, string url)
    {
        App = app;
        Dir = dir;
        Url = url;
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
        Dispatcher = app.Services.CreateScope().ServiceProvider.GetRequiredService<IDispatcher>();
    }

    private WebApplication App { get; }
    public TempDir Dir { get; }
    public string Url { get; }

    /// <summary>One client with a cookie container, so the antiforgery cookie travels back.</summary>
    public HttpClient Http { get; }
    public IDispatcher Dispatcher { get; }

    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public static async Task<HostApp> StartAsync(params string[] settings)
    {
        var dir = new TempDir();
        var url = $"http://127.0.0.1:{Support.Tools.FreePort()}";
        string[] args =
        [
            // The host's static web asset manifests are named after its assembly, not the test runner.
            "--applicationName=Talvetro.Host",
            "--urls", url,
            $"--Talvetro:StateDir={Path.Combine(dir.Path, ".state")}",
            $"--Talvetro:WorkspaceRoot={dir.Path}",
            "--Talvetro:ShellCommand=bash", "--Talvetro:ShellArgs:0=--norc", "--Talvetro:ShellArgs:1=--noprofile",
            "--Logging:LogLevel:Default=Warning",
            .. settings,
        ];
        var builder = TalvetroStartup.CreateTalvetroBuilder(args);
        TalvetroStartup.AddTalvetro(builder, TalvetroHostMode.Server);
        var app = builder.Build();
        TalvetroStartup.UseTalvetro(app, TalvetroHostMode.Server);
        await app.StartAsync();
        return new HostApp(app, dir, url);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        Dir.Dispose();
    }
}
