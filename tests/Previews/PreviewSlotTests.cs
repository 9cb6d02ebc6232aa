/*
 * Tests the preview slot pool with a real PreviewStore and PreviewProbe in a ServiceHost
 * container. The first test goes through the dispatcher handlers for add, save, bind, probe,
 * release, delete and list, then rereads the pool with a second store. The second test calls
 * IPreviewStore directly to check folder ownership, label rules, label reuse and ReleaseAll.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;
using Talvetro.Operations.Previews;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Previews;

public sealed class PreviewSlotTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test, so every test gets its own host,
    /// which is disposed in DisposeAsync.
    /// </summary>
    private readonly ServiceHost host = new(add: s => s.AddSingleton<IPreviewStore, PreviewStore>().AddSingleton<IPreviewProbe, PreviewProbe>());

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await host.DisposeAsync();

    [Fact]
    public async Task Slots_are_added_renamed_bound_probed_released_and_deleted_through_the_handlers()
    {
        var web = await host.Dispatcher.SendAsync(new AddPreviewSlotCommand());
        var api = await host.Dispatcher.SendAsync(new AddPreviewSlotCommand());
        // Added slots get labels in sequence, "slot-1" and then "slot-2".
        Assert.Equal(["slot-1", "slot-2"], [web.Label, api.Label]);

        // " Web " is stored as "web": the label is trimmed and lowercased, while Name keeps its
        // case.
        web = await host.Dispatcher.SendAsync(new SavePreviewSlotCommand(web with { Label = " Web ", Name = "Web" }));
        Assert.Equal(("web", "Web"), (web.Label, web.Name));
        // A second slot may not take a label that is already in use.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Dispatcher.SendAsync(new SavePreviewSlotCommand(api with { Label = "web" })));

        using var http = new LocalHttp();
        // A free port with no listener, so probing the api slot finds nothing, while the web slot
        // points at the port LocalHttp listens on.
        var idle = Support.Tools.FreePort();
        await host.Dispatcher.SendAsync(new BindPreviewSlotCommand(web.Id, "/work/site", http.Port));
        await host.Dispatcher.SendAsync(new BindPreviewSlotCommand(api.Id, "/work/api", idle));
        Assert.True(await host.Dispatcher.SendAsync(new ProbePreviewSlotQuery(web.Id)));
        Assert.False(await host.Dispatcher.SendAsync(new ProbePreviewSlotQuery(api.Id)));

        var released = await host.Dispatcher.SendAsync(new ReleasePreviewSlotCommand(web.Id));
        // Releasing clears both the bound folder and the port.
        Assert.Equal((null, null), (released.BoundFolder, released.Port));
        // After release the web slot has no port, so the probe is false even though the listener
        // is still up.
        Assert.False(await host.Dispatcher.SendAsync(new ProbePreviewSlotQuery(web.Id)));

        await host.Dispatcher.SendAsync(new DeletePreviewSlotCommand(web.Id));
        var left = Assert.Single(await host.Dispatcher.SendAsync(new ListPreviewSlotsQuery()));
        Assert.Equal(("slot-2", "/work/api", idle), (left.Label, left.BoundFolder, left.Port));

        // The pool is kept under StateDir: a new store reads the same slot back.
        var reread = new PreviewStore(host.Get<IOptionsMonitor<TalvetroOptions>>());
        Assert.Equal(left, Assert.Single(reread.GetSlots()));
    }

    [Fact]
    public void A_slot_held_by_one_folder_is_refused_to_another_and_labels_must_be_dns_labels()
    {
        var store = host.Get<IPreviewStore>();
        var slot = store.AddAuto();
        store.Bind(slot.Id, "/work/a", 3000);

        // The slot is held by "/work/a", so binding it to "/work/b" is refused.
        Assert.Throws<ArgumentException>(() => store.Bind(slot.Id, "/work/b", 3000));
        // The folder that holds the slot may bind it again with another port.
        Assert.Equal(3001, store.Bind(slot.Id, "/work/a", 3001).Port);
        // A label may not start with a hyphen or contain an underscore.
        Assert.Throws<ArgumentException>(() => store.Save(slot with { Label = "-web" }));
        Assert.Throws<ArgumentException>(() => store.Save(slot with { Label = "my_web" }));

        // A freed label is handed out again, and ReleaseAll frees every binding.
        var second = store.AddAuto();
        store.Remove(slot.Id);
        // With "slot-1" removed and "slot-2" still held, the next automatic label is the freed
        // "slot-1".
        Assert.Equal("slot-1", store.AddAuto().Label);
        store.Bind(second.Id, "/work/b", 4000);
        store.ReleaseAll();
        Assert.All(store.GetSlots(), s => Assert.Null(s.BoundFolder));
    }
}
