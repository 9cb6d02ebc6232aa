/*
 * Starts the desktop host end to end and checks what happens at launch. A local HTTP feed supplies
 * an update description, and the test watches the updater state reach Available. An xdg-open
 * script placed first on PATH records the URL the start opens. A second check confirms the
 * user-secrets store reports support. PATH is restored and the app is stopped even when an
 * assertion fails.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Desktop;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Host;

public sealed class DesktopStartTests
{
    [Fact]
    public async Task TheDesktopStartChecksForAnUpdateAtLaunchEnablesSecretsAndOpensTheUiThroughTheShell()
    {
        using var dir = new TempDir();
        using var feed = new LocalHttp();
        // A stand-in xdg-open first on PATH logs the URL the start hands to the shell integration.
        var opened = Path.Combine(dir.Path, "opened");
        // The script writes its first argument to the "opened" file.
        var opener = dir.Write("bin/xdg-open", $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the script's folder first on PATH makes it win over any system xdg-open.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + path);

        var app = DesktopStart.Build([
            "--applicationName=Talvetro.Desktop",
            $"--Talvetro:StateDir={Path.Combine(dir.Path, ".state")}", $"--Talvetro:WorkspaceRoot={dir.Path}",
            $"--Talvetro:UpdateFeedUrl={feed.Url("stable.json")}", "--Logging:LogLevel:Default=Warning",
        ]);
        var updater = app.Services.GetRequiredService<IDesktopUpdater>();
        // The feed file is filled after Build but before StartAsync, because the artifact key must
        // be the updater's own Rid, which is only known once services exist.
        feed.Files["stable.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "999.0.0",
            artifacts = new Dictionary<string, object> { [updater.State.Rid] = new { url = "app.zip", sha256 = "00" } },
        });
        try
        {
            await DesktopStart.StartAsync(app);
            // Polls up to 100 times at 100 ms, about ten seconds, until the update is Available
            // and the opener has run.
            for (var i = 0; i < 100 && (updater.State.Status != UpdateStatus.Available || !File.Exists(opened)); i++)
                await Task.Delay(100);

            var url = app.Urls.Single();
            // The opened URL is the listening URL with a trailing slash.
            Assert.Equal(url + "/", File.ReadAllText(opened).Trim());
            using var http = new HttpClient();
            Assert.Contains("Update available", await http.GetStringAsync(url));
            Assert.True(app.Services.GetRequiredService<IUserSecretsStore>().IsSupported);
        }
        finally
        {
            // PATH is restored in finally so later tests do not pick up the script.
            Environment.SetEnvironmentVariable("PATH", path);
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
