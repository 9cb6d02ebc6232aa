/*
 * Tests the preview feature through a started host with previews enabled under the suffix
 * "preview.test". A request whose Host names a bound slot's label is forwarded to that slot's port
 * only when it carries the cookie from POST /preview/session. The tls-ask endpoint approves only a
 * domain made of an enabled slot's label plus the configured suffix. A restart on the same state
 * folder drops bindings but keeps labels and names, and PreviewAccess tokens fail once a single
 * character changes.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Talvetro.Host.Preview;
using Talvetro.Operations.Previews;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Host;

public sealed class PreviewEndpointTests
{
    [Fact]
    public async Task ABoundSlotsHostReachesItsPortOnlyWithThePreviewCookie()
    {
        await using var host = await HostApp.StartAsync("--Talvetro:PreviewEnabled=true", "--Talvetro:PreviewDomainSuffix=preview.test");
        using var app = new LocalHttp();
        app.Files["index.html"] = Encoding.UTF8.GetBytes("dev server");
        var slot = await host.Dispatcher.SendAsync(new AddPreviewSlotCommand());
        slot = await host.Dispatcher.SendAsync(new BindPreviewSlotCommand(slot.Id, host.Dir.Path, app.Port));
        // The host picks the slot from the Host header, so each visit sets it to
        // "<label>.preview.test" and adds the cookie only when one is given.
        Task<HttpResponseMessage> Visit(string? cookie)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/index.html") { Headers = { Host = $"{slot.Label}.preview.test" } };
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            return host.Http.SendAsync(request);
        }

        // The cookie is Secure, so it is carried by hand over plain HTTP.
        var session = await host.Http.PostAsync("/preview/session", null);
        // Only the "name=value" part before the first ';' is kept, which drops attributes such as
        // Secure that a raw Cookie header cannot carry.
        var cookie = session.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        Assert.StartsWith("talvetro_preview=", cookie);
        Assert.Equal("dev server", await (await Visit(cookie)).Content.ReadAsStringAsync());
        // Without the session cookie the same slot URL is refused with 403 rather than forwarded.
        Assert.Equal(HttpStatusCode.Forbidden, (await Visit(null)).StatusCode);

        // ContinueWith runs after the GET completes, so reading t.Result there does not block.
        Task<HttpStatusCode> Ask(string domain) => host.Http.GetAsync($"/preview/tls-ask?domain={domain}").ContinueWith(t => t.Result.StatusCode);
        Assert.Equal(HttpStatusCode.OK, await Ask($"{slot.Label}.preview.test"));
        Assert.Equal(HttpStatusCode.Forbidden, await Ask("other.preview.test"));
        // The right label under a different suffix is refused too, so both the label and the
        // suffix have to match.
        Assert.Equal(HttpStatusCode.Forbidden, await Ask($"{slot.Label}.example.com"));
        // Once the slot is saved as disabled, the same domain that was approved a moment ago is
        // refused.
        await host.Dispatcher.SendAsync(new SavePreviewSlotCommand(slot with { Enabled = false }));
        Assert.Equal(HttpStatusCode.Forbidden, await Ask($"{slot.Label}.preview.test"));
    }

    [Fact]
    public async Task ARestartFreesEveryClaimedSlotAndKeepsItsSettings()
    {
        using var state = new Support.TempDir();
        var stateDir = $"--Talvetro:StateDir={state.Path}";
        PreviewSlot slot;
        // The first host is disposed when this block ends, so the second StartAsync on the same
        // StateDir behaves like a restart.
        await using (var first = await HostApp.StartAsync(stateDir))
        {
            slot = await first.Dispatcher.SendAsync(new AddPreviewSlotCommand());
            slot = await first.Dispatcher.SendAsync(new SavePreviewSlotCommand(slot with { Label = "web", Name = "Web" }));
            await first.Dispatcher.SendAsync(new BindPreviewSlotCommand(slot.Id, first.Dir.Path, 5173));
        }

        await using var second = await HostApp.StartAsync(stateDir);
        var after = Assert.Single(await second.Dispatcher.SendAsync(new ListPreviewSlotsQuery()));
        // slot is still the value saved before binding, so equality means the restart cleared the
        // folder and port but kept Label "web" and Name "Web".
        Assert.Equal(slot, after);
    }

    [Fact]
    public void AnIssuedTokenValidatesAndAChangedOneDoesNot()
    {
        // An ephemeral provider keeps its keys in memory only, which is enough for a token issued
        // and checked by the same instance.
        var access = new PreviewAccess(new EphemeralDataProtectionProvider());
        var token = access.IssueToken();
        var middle = token.Length / 2;

        Assert.True(access.ValidateToken(token));
        // The middle character becomes 'B' if it was 'A' and 'A' otherwise, so the changed token
        // always differs from the issued one in exactly one place.
        Assert.False(access.ValidateToken(token[..middle] + (token[middle] == 'A' ? 'B' : 'A') + token[(middle + 1)..]));
        Assert.False(access.ValidateToken(null));
    }
}
