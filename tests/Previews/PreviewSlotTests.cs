using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Operations.Previews;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Previews;

public sealed class PreviewSlotTests : IDisposable
{
    private readonly TempDir state = new();
    private readonly ServiceProvider services;
    private readonly IDispatcher dispatcher;

    public PreviewSlotTests()
    {
        var collection = new ServiceCollection().AddCqrs(typeof(Talvetro.Operations.Sessions.StartSessionCommandHandler).Assembly);
        collection.Configure<TalvetroOptions>(o => o.StateDir = state.Path);
        collection.AddSingleton<IPreviewStore, PreviewStore>();
        collection.AddSingleton<IPreviewProbe, PreviewProbe>();
        services = collection.BuildServiceProvider();
        dispatcher = services.CreateScope().ServiceProvider.GetRequiredService<IDispatcher>();
    }

    [Fact]
    public async Task Slots_are_added_renamed_bound_probed_released_and_deleted_through_the_handlers()
    {
        var web = await dispatcher.SendAsync(new AddPreviewSlotCommand());
        var api = await dispatcher.SendAsync(new AddPreviewSlotCommand());
        Assert.Equal(["slot-1", "slot-2"], [web.Label, api.Label]);

        web = await dispatcher.SendAsync(new SavePreviewSlotCommand(web with { Label = " Web ", Name = "Web" }));
        Assert.Equal(("web", "Web"), (web.Label, web.Name));
        await Assert.ThrowsAsync<ArgumentException>(() => dispatcher.SendAsync(new SavePreviewSlotCommand(api with { Label = "web" })));

        using var http = new LocalHttp();
        var idle = Support.Tools.FreePort();
        await dispatcher.SendAsync(new BindPreviewSlotCommand(web.Id, "/work/site", http.Port));
        await dispatcher.SendAsync(new BindPreviewSlotCommand(api.Id, "/work/api", idle));
        Assert.True(await dispatcher.SendAsync(new ProbePreviewSlotQuery(web.Id)));
        Assert.False(await dispatcher.SendAsync(new ProbePreviewSlotQuery(api.Id)));

        var released = await dispatcher.SendAsync(new ReleasePreviewSlotCommand(web.Id));
        Assert.Equal((null, null), (released.BoundFolder, released.Port));
        Assert.False(await dispatcher.SendAsync(new ProbePreviewSlotQuery(web.Id)));

        await dispatcher.SendAsync(new DeletePreviewSlotCommand(web.Id));
        var left = Assert.Single(await dispatcher.SendAsync(new ListPreviewSlotsQuery()));
        Assert.Equal(("slot-2", "/work/api", idle), (left.Label, left.BoundFolder, left.Port));

        // The pool is kept under StateDir: a new store reads the same slot back.
        var reread = new PreviewStore(services.GetRequiredService<IOptionsMonitor<TalvetroOptions>>());
        Assert.Equal(left, Assert.Single(reread.GetSlots()));
    }

    [Fact]
    public void A_slot_held_by_one_folder_is_refused_to_another_and_labels_must_be_dns_labels()
    {
        var store = services.GetRequiredService<IPreviewStore>();
        var slot = store.AddAuto();
        store.Bind(slot.Id, "/work/a", 3000);

        Assert.Throws<ArgumentException>(() => store.Bind(slot.Id, "/work/b", 3000));
        Assert.Equal(3001, store.Bind(slot.Id, "/work/a", 3001).Port);
        Assert.Throws<ArgumentException>(() => store.Save(slot with { Label = "-web" }));
        Assert.Throws<ArgumentException>(() => store.Save(slot with { Label = "my_web" }));

        // A freed label is handed out again, and ReleaseAll frees every binding.
        var second = store.AddAuto();
        store.Remove(slot.Id);
        Assert.Equal("slot-1", store.AddAuto().Label);
        store.Bind(second.Id, "/work/b", 4000);
        store.ReleaseAll();
        Assert.All(store.GetSlots(), s => Assert.Null(s.BoundFolder));
    }

    public void Dispose()
    {
        services.Dispose();
        state.Dispose();
    }
}
