/*
 * Connects the dispatcher to the state store for the workspace environment, recent folders, the
 * startup route and MCP settings. Most handlers make one IStateStore call and, being synchronous,
 * wrap the result in Task.FromResult or return Task.CompletedTask. Two also consult the session
 * manager: removing a recent folder stops its sessions first, and choosing the initial route
 * checks whether the last folder still has sessions running.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.State;

/// <summary>The environment variables a workspace injects into its sessions.</summary>
public sealed class GetWorkspaceEnvQueryHandler(IStateStore state) : IQueryHandler<GetWorkspaceEnvQuery, IReadOnlyDictionary<string, string>>
{
    public Task<IReadOnlyDictionary<string, string>> HandleAsync(GetWorkspaceEnvQuery query, CancellationToken ct = default) =>
        Task.FromResult(state.GetWorkspaceEnv(query.Path));
}

public sealed class ListRecentFoldersQueryHandler(IStateStore state) : IQueryHandler<ListRecentFoldersQuery, IReadOnlyList<RecentFolder>>
{
    public Task<IReadOnlyList<RecentFolder>> HandleAsync(ListRecentFoldersQuery query, CancellationToken ct = default) =>
        Task.FromResult(state.GetRecents());
}

public sealed class RelinkRecentCommandHandler(IStateStore state) : ICommandHandler<RelinkRecentCommand>
{
    public Task HandleAsync(RelinkRecentCommand command, CancellationToken ct = default)
    {
        state.RelinkRecent(command.OldPath, command.NewPath, command.AgentId);
        return Task.CompletedTask;
    }
}

/// <summary>Stops the folder's running sessions of the row's agent, then removes the row.</summary>
public sealed class RemoveRecentFolderCommandHandler(IStateStore state, ISessionManager sessions) : ICommandHandler<RemoveRecentFolderCommand>
{
    public async Task HandleAsync(RemoveRecentFolderCommand command, CancellationToken ct = default)
    {
        // A null AgentId matches every agent, so all of the folder's sessions stop. Sessions stop
        // one at a time, and if a stop throws, the recent row stays because the removal runs last.
        foreach (var s in sessions.ListForFolder(command.Path).Where(s => command.AgentId is null || s.AgentId == command.AgentId))
            await sessions.StopAsync(s.SessionId, ct);
        state.RemoveRecent(command.Path, command.AgentId);
    }
}

public sealed class ReorderRecentsCommandHandler(IStateStore state) : ICommandHandler<ReorderRecentsCommand>
{
    public Task HandleAsync(ReorderRecentsCommand command, CancellationToken ct = default)
    {
        state.ReorderRecents(command.Order);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Resumes the last used folder's session when that folder still exists, at startup (it was last
/// used before this server started) or while a session of it runs; a folder whose last tab was
/// closed since shows the workspaces page.
/// </summary>
public sealed class ResolveInitialRouteQueryHandler(IStateStore state, IFolderService folders, ISessionManager sessions) : IQueryHandler<ResolveInitialRouteQuery, InitialRoute>
{
    /// <summary>
    /// Read once, when the class is first used. A last-used time earlier than this means the folder
    /// was last opened before this server started.
    /// </summary>
    private static readonly DateTimeOffset Started = System.Diagnostics.Process.GetCurrentProcess().StartTime;

    public Task<InitialRoute> HandleAsync(ResolveInitialRouteQuery query, CancellationToken ct = default)
    {
        var last = state.GetLastUsed();
        // Example: the folder exists, was last used at 09:00 and the server started at 10:00, so
        // it resumes. If it was last used at 10:30 with no running sessions, the workspaces page
        // shows. A missing folder always gives the workspaces page.
        return Task.FromResult(last is not null && folders.Exists(last.Path)
            && (last.LastUsed < Started || sessions.ListForFolder(last.Path).Count > 0)
            ? new InitialRoute(true, last.Path, last.AgentId)
            : new InitialRoute(false, null, null));
    }
}

public sealed class GetMcpEnabledQueryHandler(IStateStore state) : IQueryHandler<GetMcpEnabledQuery, bool>
{
    public Task<bool> HandleAsync(GetMcpEnabledQuery query, CancellationToken ct = default) =>
        Task.FromResult(state.GetMcpEnabled());
}

public sealed class SetMcpEnabledCommandHandler(IStateStore state) : ICommandHandler<SetMcpEnabledCommand>
{
    public Task HandleAsync(SetMcpEnabledCommand command, CancellationToken ct = default)
    {
        state.SetMcpEnabled(command.Enabled);
        return Task.CompletedTask;
    }
}

/// <summary>Every capability with each tier's text and grant.</summary>
public sealed class GetMcpCapabilitiesQueryHandler(IStateStore state) : IQueryHandler<GetMcpCapabilitiesQuery, IReadOnlyList<McpCapabilityState>>
{
    public Task<IReadOnlyList<McpCapabilityState>> HandleAsync(GetMcpCapabilitiesQuery query, CancellationToken ct = default)
    {
        // Builds one entry per capability and, inside it, one tier state per tier, so the list
        // covers every capability crossed with every tier. Available is always true here.
        IReadOnlyList<McpCapabilityState> caps = Enum.GetValues<McpCapabilityId>().Select(id =>
        {
            var (name, cli) = McpCapabilityCatalog.Describe(id);
            var tiers = Enum.GetValues<McpTier>().Select(tier => new McpTierState(
                tier, McpCapabilityCatalog.Scope(id, tier), McpCapabilityCatalog.Consequence(id, tier), state.GetMcpGrant(id, tier))).ToArray();
            return new McpCapabilityState(id, name, cli, tiers, Available: true);
        }).ToArray();
        return Task.FromResult(caps);
    }
}

public sealed class SetMcpGrantCommandHandler(IStateStore state) : ICommandHandler<SetMcpGrantCommand>
{
    public Task HandleAsync(SetMcpGrantCommand command, CancellationToken ct = default)
    {
        // Stores a single capability-and-tier grant; GetMcpCapabilitiesQueryHandler reads it back
        // through GetMcpGrant.
        state.SetMcpGrant(command.Capability, command.Tier, command.Granted);
        return Task.CompletedTask;
    }
}
