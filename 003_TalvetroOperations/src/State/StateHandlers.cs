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

public sealed class RemoveRecentFolderCommandHandler(IStateStore state) : ICommandHandler<RemoveRecentFolderCommand>
{
    public Task HandleAsync(RemoveRecentFolderCommand command, CancellationToken ct = default)
    {
        state.RemoveRecent(command.Path, command.AgentId);
        return Task.CompletedTask;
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

/// <summary>Resumes the last used folder's session when that folder still exists.</summary>
public sealed class ResolveInitialRouteQueryHandler(IStateStore state, IFolderService folders) : IQueryHandler<ResolveInitialRouteQuery, InitialRoute>
{
    public Task<InitialRoute> HandleAsync(ResolveInitialRouteQuery query, CancellationToken ct = default)
    {
        var last = state.GetLastUsed();
        return Task.FromResult(last is not null && folders.Exists(last.Path)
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
        state.SetMcpGrant(command.Capability, command.Tier, command.Granted);
        return Task.CompletedTask;
    }
}
