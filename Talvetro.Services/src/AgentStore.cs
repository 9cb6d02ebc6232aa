using System.Text.Json;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// The configured agents, in display order, persisted at <c>{StateDir}/agents.json</c> and rewritten
/// atomically on every change. A first run (no file yet) seeds one built-in agent that runs the
/// <see cref="TalvetroOptions.ShellCommand"/> setting and browses from
/// <see cref="TalvetroOptions.WorkspaceRoot"/>. The rules match <see cref="DemoAgentStore"/>.
/// </summary>
public sealed class AgentStore : IAgentStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string file;
    private readonly object gate = new();
    private readonly List<AgentDefinition> agents = [];

    public AgentStore(IOptionsMonitor<TalvetroOptions> options)
    {
        var o = options.CurrentValue;
        file = Path.Combine(o.StateDir, "agents.json");
        Load();
        if (agents.Count == 0)
        {
            // Named after the command's file name, so ShellCommand "pi" gives the agent "pi".
            var name = Path.GetFileNameWithoutExtension(o.ShellCommand);
            if (string.IsNullOrEmpty(name)) name = "shell";
            agents.Add(new AgentDefinition(name, name, o.ShellCommand, o.WorkspaceRoot, IsDefault: true, Builtin: true, DarkOnly: false));
            Persist();
        }
    }

    public IReadOnlyList<AgentDefinition> GetAgents()
    {
        lock (gate) return agents.ToArray();
    }

    public AgentDefinition GetDefault()
    {
        lock (gate) return agents.FirstOrDefault(a => a.IsDefault) ?? agents[0];
    }

    /// <summary>Null for an unknown id; callers fall back to <see cref="GetDefault"/>.</summary>
    public AgentDefinition? Get(string id)
    {
        lock (gate) return agents.FirstOrDefault(a => a.Id == id);
    }

    /// <summary>Adds (a blank id gets a fresh one) or replaces by id; a saved default unsets the others.</summary>
    public AgentDefinition Save(AgentDefinition agent)
    {
        ArgumentNullException.ThrowIfNull(agent);
        lock (gate)
        {
            var saved = string.IsNullOrEmpty(agent.Id) ? agent with { Id = Guid.NewGuid().ToString("n")[..8] } : agent;
            var idx = agents.FindIndex(a => a.Id == saved.Id);
            if (idx >= 0) agents[idx] = saved;
            else agents.Add(saved);

            if (saved.IsDefault)
            {
                for (var i = 0; i < agents.Count; i++)
                {
                    if (agents[i].Id != saved.Id && agents[i].IsDefault)
                        agents[i] = agents[i] with { IsDefault = false };
                }
            }

            Persist();
            return saved;
        }
    }

    public void SetDefault(string id)
    {
        lock (gate)
        {
            for (var i = 0; i < agents.Count; i++)
                agents[i] = agents[i] with { IsDefault = agents[i].Id == id };
            Persist();
        }
    }

    /// <summary>The last agent is never removed; removing the default promotes the first one left.</summary>
    public void Remove(string id)
    {
        lock (gate)
        {
            if (agents.Count <= 1) return;
            var removed = agents.FirstOrDefault(a => a.Id == id);
            if (removed is null) return;
            agents.Remove(removed);

            if (removed.IsDefault && agents.All(a => !a.IsDefault))
                agents[0] = agents[0] with { IsDefault = true };
            Persist();
        }
    }

    /// <summary>Listed ids first, in the given order; unknown ids are skipped, unlisted agents follow.</summary>
    public void Reorder(IReadOnlyList<string> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);
        lock (gate)
        {
            var reordered = orderedIds
                .Select(id => agents.FirstOrDefault(a => a.Id == id))
                .OfType<AgentDefinition>()
                .Distinct()
                .ToList();
            reordered.AddRange(agents.Except(reordered));
            agents.Clear();
            agents.AddRange(reordered);
            Persist();
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(file)) return;
            var stored = JsonSerializer.Deserialize<List<AgentDefinition>>(File.ReadAllText(file));
            if (stored is not null) agents.AddRange(stored.Where(a => a is not null && !string.IsNullOrEmpty(a.Id)));
        }
        catch
        {
            // Unreadable file — start from the built-in agent again.
        }
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(agents, JsonOpts));
            File.Move(tmp, file, overwrite: true);
        }
        catch
        {
            // Best-effort persistence — the change still holds in memory.
        }
    }
}
