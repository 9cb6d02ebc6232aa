/*
 * Checks the request dispatcher on a service host that adds the real state store and folder
 * service. Requests reach their handlers, and a request type with no handler throws
 * InvalidOperationException naming that type. Exceptions from handlers come through as thrown, and
 * the state handlers read and write the same IStateStore the test also uses directly.
 */
using Microsoft.Extensions.DependencyInjection;
using Talvetro.Cqrs;
using Talvetro.Operations.Files;
using Talvetro.Operations.State;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Cqrs;

public sealed class DispatcherTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh host and state, which
    /// DisposeAsync below releases.
    /// </summary>
    private readonly ServiceHost host = new(add: s => s.AddSingleton<IStateStore, StateStore>().AddSingleton<IFolderService, FolderService>());

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await host.DisposeAsync();

    private sealed record Unhandled : IRequest<int>;

    [Fact]
    public async Task Queries_and_commands_reach_their_handlers()
    {
        // MCP is off until the set command has gone through the same dispatcher.
        Assert.False(await host.Dispatcher.SendAsync(new GetMcpEnabledQuery()));
        await host.Dispatcher.SendAsync(new SetMcpEnabledCommand(true));
        Assert.True(await host.Dispatcher.SendAsync(new GetMcpEnabledQuery()));

        // A request named as a command whose handler is a query handler still resolves.
        var applied = await host.Dispatcher.SendAsync(new ApplyRenameCommand(host.Dir.Path));
        Assert.NotNull(applied.Error);
    }

    [Fact]
    public async Task A_request_without_a_handler_fails_clearly_and_handler_exceptions_arrive_unwrapped()
    {
        // Unhandled declares IRequest<int> but has no registered handler, and the error message
        // must name the type.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Dispatcher.SendAsync(new Unhandled()));
        Assert.Contains(nameof(Unhandled), missing.Message);
        // A plain object, not a request type at all, fails the same way.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Dispatcher.SendAsync(new object()));

        // The blank new path makes the relink handler throw ArgumentException, which must surface
        // as that type and not wrapped.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Dispatcher.SendAsync(new RelinkRecentCommand("/a", " ")));
    }

    [Fact]
    public async Task State_handlers_read_and_write_through_the_state_store()
    {
        var state = host.Get<IStateStore>();
        state.RecordUsed("/w/one", "a1");
        state.RecordUsed("/w/two");

        // Only /w/one is named in the reorder, yet /w/two (relinked to /w/three) still follows it,
        // so keys left out of a reorder stay in the list after those named.
        await host.Dispatcher.SendAsync(new ReorderRecentsCommand([new RecentKey("/w/one", "a1")]));
        await host.Dispatcher.SendAsync(new RelinkRecentCommand("/w/two", "/w/three"));
        Assert.Equal(["/w/one", "/w/three"], (await host.Dispatcher.SendAsync(new ListRecentFoldersQuery())).Select(r => r.Path));
        state.RecordUsed(host.Dir.Path, "a1");
        // The temp folder just recorded comes first and is the only entry that exists on disk,
        // hence true, false, false.
        Assert.Equal([true, false, false], (await host.Dispatcher.SendAsync(new ListRecentFoldersQuery())).Select(r => r.Exists));

        await host.Dispatcher.SendAsync(new SetWorkspaceEnvCommand("/w/three", new Dictionary<string, string> { ["A"] = "1" }));
        Assert.Equal("1", (await host.Dispatcher.SendAsync(new GetWorkspaceEnvQuery("/w/three")))["A"]);

        await host.Dispatcher.SendAsync(new SetMcpGrantCommand(McpCapabilityId.Db, McpTier.Write, true));
        var caps = await host.Dispatcher.SendAsync(new GetMcpCapabilitiesQuery());
        var db = caps.Single(c => c.Id == McpCapabilityId.Db);
        // Granting Write alone marks only Db's second tier, so Db has two tiers and Write is the
        // second.
        Assert.Equal([false, true], db.Tiers.Select(t => t.Granted));
        Assert.All(caps.SelectMany(c => c.Tiers), t => Assert.NotEmpty(t.Scope));
    }
}
