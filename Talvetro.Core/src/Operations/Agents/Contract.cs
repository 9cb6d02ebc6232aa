using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Agents;

/// <summary>Returns the configured agents in their saved order.</summary>
public sealed record ListAgentsQuery : IRequest<IReadOnlyList<AgentDefinition>>;

/// <summary>Returns the default agent.</summary>
public sealed record GetDefaultAgentQuery : IRequest<AgentDefinition>;

/// <summary>Adds or replaces an agent; returns it as stored.</summary>
public sealed record SaveAgentCommand(AgentDefinition Agent) : IRequest<AgentDefinition>;

/// <summary>Makes one agent the default.</summary>
public sealed record SetDefaultAgentCommand(string Id);

/// <summary>Removes an agent.</summary>
public sealed record DeleteAgentCommand(string Id);

/// <summary>Puts the agents in the given order.</summary>
public sealed record ReorderAgentsCommand(IReadOnlyList<string> OrderedIds);
