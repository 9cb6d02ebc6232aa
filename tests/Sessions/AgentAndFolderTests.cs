/*
 * Exercises the agent list and the folder browser through a SessionHost, whose temporary folder
 * holds both the state and the workspace root. The agent test walks one sequence of save, default
 * change, reorder and delete. Along the way it checks that a second AgentStore over the same
 * options reads back the same order and default. The folder test checks listing, creation and
 * breadcrumbs, and that paths outside the root or names containing ".." raise exceptions.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;
using Talvetro.Operations.Agents;
using Talvetro.Operations.Folders;
using Talvetro.Services;

namespace Talvetro.Tests.Sessions;

public sealed class AgentAndFolderTests
{
    [Fact]
    public async Task AgentsSeedSaveMakeDefaultReorderAndDeleteAndPersist()
    {
        await using var host = new SessionHost();
        var d = host.Dispatcher;

        // A new host seeds exactly one agent: a built-in default that runs bash with the host
        // folder as its root.
        var builtin = Assert.Single(await d.SendAsync(new ListAgentsQuery()));
        Assert.Equal(("bash", host.Dir.Path, true, true), (builtin.Exec, builtin.Root, builtin.IsDefault, builtin.Builtin));

        // An empty id asks the save to assign one, so the returned Id is non-empty.
        var saved = await d.SendAsync(new SaveAgentCommand(new AgentDefinition("", "Second", "sh", host.Dir.Path, false, false, true)));
        Assert.False(string.IsNullOrEmpty(saved.Id));
        await d.SendAsync(new SetDefaultAgentCommand(saved.Id));
        Assert.Equal(saved.Id, (await d.SendAsync(new GetDefaultAgentQuery())).Id);
        // The named agents come first and the unknown id leaves no trace, so Second now precedes
        // the built-in agent.
        await d.SendAsync(new ReorderAgentsCommand([saved.Id, "unknown"]));
        Assert.Equal([saved.Id, builtin.Id], (await d.SendAsync(new ListAgentsQuery())).Select(a => a.Id));

        // A second store over the same state folder, as after a restart, sees the same list.
        var reloaded = new AgentStore(host.Services.GetRequiredService<IOptionsMonitor<TalvetroOptions>>());
        // AgentStore reads the state folder through the options monitor, so constructing one
        // directly is enough to see what the first store wrote.
        Assert.Equal([(saved.Id, true), (builtin.Id, false)], reloaded.GetAgents().Select(a => (a.Id, a.IsDefault)));

        // Deleting the default hands the default back; the last agent is never deleted.
        await d.SendAsync(new DeleteAgentCommand(saved.Id));
        Assert.Equal(builtin.Id, (await d.SendAsync(new GetDefaultAgentQuery())).Id);
        // Deleting the only remaining agent leaves it in place, so the list still has one entry.
        await d.SendAsync(new DeleteAgentCommand(builtin.Id));
        Assert.Single(await d.SendAsync(new ListAgentsQuery()));
    }

    [Fact]
    public async Task FoldersListCreateAndStayInsideTheRoot()
    {
        await using var host = new SessionHost();
        var d = host.Dispatcher;
        var root = host.Dir.Path;
        Directory.CreateDirectory(Path.Combine(root, "b-app", "src"));
        Directory.CreateDirectory(Path.Combine(root, "a-lib"));
        host.Dir.Write("notes.txt", "not a folder");

        // A null path means the workspace root.
        var top = await d.SendAsync(new ListFolderChildrenQuery(null, null));
        Assert.Equal(root, top.CanonicalPath);
        // Files and dot-folders (the state folder lives at .state) are left out.
        Assert.Equal(["a-lib", "b-app"], top.Children.Select(c => c.Name));

        var created = await d.SendAsync(new CreateFolderCommand(Path.Combine(root, "b-app", "src"), "Api", null));
        Assert.True(Directory.Exists(created.Path));
        // A trailing slash is accepted. Breadcrumbs begin at the root folder's own name, not at
        // the filesystem root.
        var nested = await d.SendAsync(new ListFolderChildrenQuery(Path.Combine(root, "b-app", "src") + "/", null));
        Assert.Equal([Path.Combine(root, "b-app", "src", "Api")], nested.Children.Select(c => c.Path));
        Assert.Equal([Path.GetFileName(root), "b-app", "src"], nested.Breadcrumbs.Select(b => b.Name));

        // Going above the root with ".." and naming a sibling whose path starts with the root's
        // text both throw UnauthorizedAccessException. A bare text-prefix check would not catch
        // the sibling.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => d.SendAsync(new ListFolderChildrenQuery(Path.Combine(root, ".."), null)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => d.SendAsync(new ListFolderChildrenQuery(root + "-sibling", null)));
        // A new folder name containing ".." is rejected as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => d.SendAsync(new CreateFolderCommand(root, "../escape", null)));
        Assert.True(await d.SendAsync(new DirectoryExistsQuery(created.Path)));
    }
}
