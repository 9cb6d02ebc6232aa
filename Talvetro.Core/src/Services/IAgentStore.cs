namespace Talvetro.Services;

/// <summary>Stores the configured agents and which one is the default.</summary>
public interface IAgentStore
{
    IReadOnlyList<AgentDefinition> GetAgents();

    /// <summary>
    /// Takes no ID, unlike Get; the store tracks one default, changed through SetDefault.
    /// </summary>
    AgentDefinition GetDefault();

    AgentDefinition Get(string id);

    AgentDefinition Save(AgentDefinition agent);

    void SetDefault(string id);

    void Remove(string id);

    void Reorder(IReadOnlyList<string> orderedIds);
}
