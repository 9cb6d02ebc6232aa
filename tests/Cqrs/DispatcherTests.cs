using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talvetro.Configuration;
using Talvetro.Cqrs;
using Talvetro.Operations.Files;
using Talvetro.Operations.Sessions;
using Talvetro.Operations.State;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Cqrs;

public sealed class DispatcherTests : IDisposable
{
    private readonly TempDir dir = new();
    private readonly ServiceProvider provider;
    private readonly IDispatcher dispatcher;

    public DispatcherTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<TalvetroOptions>(o => o.StateDir = dir.Path);
        services.AddSingleton<IStateStore, StateStore>();
        services.AddSingleton<IFieldRenameService, CliFieldRenameService>();
        services.AddSingleton<IFolderService, FolderService>();
        services.AddCqrs(typeof(StartSessionCommandHandler).Assembly);
        provider = services.BuildServiceProvider();
        dispatcher = provider.CreateScope().ServiceProvider.GetRequiredService<IDispatcher>();
    }

    public void Dispose()
    {
        provider.Dispose();
        dir.Dispose();
    }

    private sealed record Unhandled : IRequest<int>;

    [Fact]
    public async Task Queries_and_commands_reach_their_handlers()
    {
        Assert.False(await dispatcher.SendAsync(new GetMcpEnabledQuery()));
        await dispatcher.SendAsync(new SetMcpEnabledCommand(true));
        Assert.True(await dispatcher.SendAsync(new GetMcpEnabledQuery()));

        // A request named as a command whose handler is a query handler still resolves.
        var applied = await dispatcher.SendAsync(new ApplyRenameCommand(dir.Path));
        Assert.NotNull(applied.Error);
    }

    [Fact]
    public async Task A_request_without_a_handler_fails_clearly_and_handler_exceptions_arrive_unwrapped()
    {
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.SendAsync(new Unhandled()));
        Assert.Contains(nameof(Unhandled), missing.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.SendAsync(new object()));

        await Assert.ThrowsAsync<ArgumentException>(() => dispatcher.SendAsync(new RelinkRecentCommand("/a", " ")));
    }

    [Fact]
    public async Task State_handlers_read_and_write_through_the_state_store()
    {
        var state = provider.GetRequiredService<IStateStore>();
        state.RecordUsed("/w/one", "a1");
        state.RecordUsed("/w/two");

        await dispatcher.SendAsync(new ReorderRecentsCommand([new RecentKey("/w/one", "a1")]));
        await dispatcher.SendAsync(new RelinkRecentCommand("/w/two", "/w/three"));
        Assert.Equal(["/w/one", "/w/three"], (await dispatcher.SendAsync(new ListRecentFoldersQuery())).Select(r => r.Path));
        state.RecordUsed(dir.Path, "a1");
        Assert.Equal([true, false, false], (await dispatcher.SendAsync(new ListRecentFoldersQuery())).Select(r => r.Exists));

        await dispatcher.SendAsync(new SetWorkspaceEnvCommand("/w/three", new Dictionary<string, string> { ["A"] = "1" }));
        Assert.Equal("1", (await dispatcher.SendAsync(new GetWorkspaceEnvQuery("/w/three")))["A"]);

        await dispatcher.SendAsync(new SetMcpGrantCommand(McpCapabilityId.Db, McpTier.Write, true));
        var caps = await dispatcher.SendAsync(new GetMcpCapabilitiesQuery());
        var db = caps.Single(c => c.Id == McpCapabilityId.Db);
        Assert.Equal([false, true], db.Tiers.Select(t => t.Granted));
        Assert.All(caps.SelectMany(c => c.Tiers), t => Assert.NotEmpty(t.Scope));
    }
}
