/*
 * Agent queries and commands each forward to the injected IAgentStore and wrap its synchronous
 * result in an already completed task, so the store is the one shared source for listing, the
 * default choice, saving, deleting and ordering. None of these methods is async, so an exception
 * from the store or from a null command is thrown straight to the caller instead of being carried
 * in the returned task.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Agents;

public sealed class ListAgentsQueryHandler : IQueryHandler<ListAgentsQuery, IReadOnlyList<AgentDefinition>>
{
    private readonly IAgentStore agents;

    public ListAgentsQueryHandler(IAgentStore agents) => this.agents = agents;

    /// <summary>
    /// The query carries nothing read here, so it is not null-checked, and the cancellation token
    /// is not passed on to the store.
    /// </summary>
    public Task<IReadOnlyList<AgentDefinition>> HandleAsync(ListAgentsQuery query, CancellationToken ct = default) =>
        Task.FromResult(agents.GetAgents());
}

public sealed class GetDefaultAgentQueryHandler : IQueryHandler<GetDefaultAgentQuery, AgentDefinition>
{
    private readonly IAgentStore agents;

    public GetDefaultAgentQueryHandler(IAgentStore agents) => this.agents = agents;

    public Task<AgentDefinition> HandleAsync(GetDefaultAgentQuery query, CancellationToken ct = default) => Task.FromResult(agents.GetDefault());
}

public sealed class SaveAgentCommandHandler : ICommandHandler<SaveAgentCommand, AgentDefinition>
{
    private readonly IAgentStore agents;

    public SaveAgentCommandHandler(IAgentStore agents) => this.agents = agents;

    public Task<AgentDefinition> HandleAsync(SaveAgentCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The handler's result is whatever Save returns for the submitted agent.
        return Task.FromResult(agents.Save(command.Agent));
    }
}

public sealed class SetDefaultAgentCommandHandler : ICommandHandler<SetDefaultAgentCommand>
{
    private readonly IAgentStore agents;

    public SetDefaultAgentCommandHandler(IAgentStore agents) => this.agents = agents;

    public Task HandleAsync(SetDefaultAgentCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The store call finishes before the completed task is returned, so awaiting the handler
        // adds no extra wait.
        agents.SetDefault(command.Id);
        return Task.CompletedTask;
    }
}

public sealed class DeleteAgentCommandHandler : ICommandHandler<DeleteAgentCommand>
{
    private readonly IAgentStore agents;

    public DeleteAgentCommandHandler(IAgentStore agents) => this.agents = agents;

    public Task HandleAsync(DeleteAgentCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        agents.Remove(command.Id);
        return Task.CompletedTask;
    }
}

public sealed class ReorderAgentsCommandHandler : ICommandHandler<ReorderAgentsCommand>
{
    private readonly IAgentStore agents;

    public ReorderAgentsCommandHandler(IAgentStore agents) => this.agents = agents;

    public Task HandleAsync(ReorderAgentsCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // OrderedIds reaches Reorder unchanged, so how missing or repeated ids are treated is
        // decided by the store.
        agents.Reorder(command.OrderedIds);
        return Task.CompletedTask;
    }
}
