// The desktop start: Talvetro in desktop mode (updates, reveal in the file manager, open URL, user
// secrets), served on loopback. The desktop window (a web view) is a host that isn't rebuilt here;
// as its stand-in this start opens the UI in the default browser through IShellIntegration.
using Talvetro.Desktop;

var app = DesktopStart.Build(args);
await DesktopStart.StartAsync(app);
await app.WaitForShutdownAsync();

namespace Talvetro.Desktop
{
    using Talvetro.Host;
    using Talvetro.Services;

    public static class DesktopStart
    {
        public static WebApplication Build(string[] args)
        {
            var builder = TalvetroStartup.CreateTalvetroBuilder(args);
            // Loopback at a free port unless --urls names one.
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:0");
            TalvetroStartup.AddTalvetro(builder, TalvetroHostMode.Desktop);
            var app = builder.Build();
            TalvetroStartup.UseTalvetro(app, TalvetroHostMode.Desktop);
            return app;
        }

        /// <summary>Sweeps earlier updates, starts the app, checks for an update at launch and opens the UI.</summary>
        public static async Task StartAsync(WebApplication app)
        {
            var updater = app.Services.GetRequiredService<IDesktopUpdater>();
            // "Restart to update" stops the app once the helper that swaps the install is started.
            updater.RegisterShutdownHook(app.Lifetime.StopApplication);
            await updater.CleanupAsync();
            await app.StartAsync();
            _ = updater.CheckAsync();
            app.Services.GetRequiredService<IShellIntegration>().OpenExternalUrl(app.Urls.First());
        }
    }
}
