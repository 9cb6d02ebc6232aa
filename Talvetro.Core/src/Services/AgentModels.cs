namespace Talvetro.Services;

/// <summary>A configured agent: what it runs and the folder it may browse.</summary>
public sealed record AgentDefinition(
    string Id, string Name, string Exec, string Root, bool IsDefault, bool Builtin, bool DarkOnly);
