namespace Talvetro.Services;

/// <summary>
/// In-memory agent configuration store seeded with the demo agents.
/// </summary>
public sealed class DemoAgentStore : IAgentStore
{
    private readonly List<AgentDefinition> agents = [.. DemoData.Agents];
    private int seq = 1;
    private readonly object gate = new();

    public IReadOnlyList<AgentDefinition> GetAgents()
    {
        lock (gate) return agents.ToArray();
    }

    public AgentDefinition GetDefault()
    {
        lock (gate)
        {
            // Falls back to the first agent when none is flagged; this relies on the list never
            // being empty, which Remove enforces but the seed data must also satisfy.
            return agents.FirstOrDefault(a => a.IsDefault) ?? agents[0];
        }
    }

    public AgentDefinition? Get(string id)
    {
        lock (gate) return agents.FirstOrDefault(a => a.Id == id);
    }

    public AgentDefinition Save(AgentDefinition agent)
    {
        lock (gate)
        {
            var saved = agent;
            if (string.IsNullOrEmpty(saved.Id))
                saved = saved with { Id = $"a-{seq++}" };

            var idx = agents.FindIndex(a => a.Id == saved.Id);
            if (idx >= 0) agents[idx] = saved;
            else agents.Add(saved);

            // a newly-saved default pushes the previous default out
            if (saved.IsDefault)
            {
                // Runs after the insert so the list never holds two defaults once Save returns.
                for (var i = 0; i < agents.Count; i++)
                {
                    if (agents[i].Id != saved.Id && agents[i].IsDefault)
                        agents[i] = agents[i] with { IsDefault = false };
                }
            }
            return saved;
        }
    }

    public void SetDefault(string id)
    {
        lock (gate)
        {
            // An unknown id clears the default flag on every agent; GetDefault then falls back to
            // the first one.
            for (var i = 0; i < agents.Count; i++)
                agents[i] = agents[i] with { IsDefault = agents[i].Id == id };
        }
    }

    public void Remove(string id)
    {
        lock (gate)
        {
            // Refusing at one agent keeps agents[0] valid for GetDefault.
            if (agents.Count <= 1) return; // always keep at least one agent

            var removed = agents.FirstOrDefault(a => a.Id == id);
            if (removed is null) return;
            agents.Remove(removed);

            // if the default was removed, promote the first remaining agent
            if (removed.IsDefault && agents.Count > 0 &&
                agents.All(a => !a.IsDefault))
            {
                agents[0] = agents[0] with { IsDefault = true };
            }
        }
    }

    // Reorder the agents per the given order — agents in orderedIds are moved to
    // that position, keeping any unlisted agents appended at the end in their
    // current relative order.
    public void Reorder(IReadOnlyList<string> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);

        lock (gate)
        {
            var remaining = new List<AgentDefinition>(agents);
            var reordered = new List<AgentDefinition>(remaining.Count);

            foreach (var id in orderedIds)
            {
                var idx = remaining.FindIndex(a => a.Id == id);
                // Unknown and repeated ids are skipped, since a matched agent leaves remaining, so
                // the result always holds each agent exactly once.
                if (idx < 0) continue;
                reordered.Add(remaining[idx]);
                remaining.RemoveAt(idx);
            }

            // unlisted agents follow, preserving their current relative order
            reordered.AddRange(remaining);

            agents.Clear();
            agents.AddRange(reordered);
        }
    }
}
