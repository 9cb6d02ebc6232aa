namespace Talvetro.Services;

/// <summary>Supplies the environment a session is spawned with.</summary>
public interface ISessionEnvProvider
{
    /// <summary>
    /// Returns variable names mapped to values, read-only to the caller.
    /// </summary>
    IReadOnlyDictionary<string, string> GetSpawnEnvironment(SessionEnvContext context);
}

public sealed record SessionEnvContext(string SessionId, string WorkingDir, string AgentId, string? RepoRoot, string? WorktreePath);
