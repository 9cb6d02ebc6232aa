/*
 * Requests the health check, the folders page and an unknown path from a started host, first in
 * normal mode and then in demo mode. The pages are expected to answer the same way in both modes,
 * except for where "/" lands.
 */
using System.Net;

namespace Talvetro.Tests.Host;

public sealed class PagesTests
{
    [Fact]
    public async Task HealthFoldersPageAndNotFoundAnswer()
    {
        await using var host = await HostApp.StartAsync();

        Assert.Equal("ok", await host.Http.GetStringAsync("/health"));
        // With no demo, "/" shows the folder picker.
        Assert.Contains("Select a workspace", await host.Http.GetStringAsync("/"));
        var missing = await host.Http.GetAsync("/no/such/page");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // Unknown paths get a 404 that still renders the not-found page.
        Assert.Contains("Page not found", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DemoModeResumesItsLastSessionAndAnswersTheSame()
    {
        // Demo mode is switched on through an extra command-line setting.
        await using var host = await HostApp.StartAsync("--Talvetro:DemoMode=true");

        Assert.Equal("ok", await host.Http.GetStringAsync("/health"));
        // The folders page resumes the demo's last session, so "/" lands on a session page.
        var root = await host.Http.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, root.StatusCode);
        // The final request URI shows the redirect that followed "/".
        Assert.StartsWith("/session/", root.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("folder-name", await root.Content.ReadAsStringAsync());
        var missing = await host.Http.GetAsync("/no/such/page");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("Page not found", await missing.Content.ReadAsStringAsync());
    }
}
