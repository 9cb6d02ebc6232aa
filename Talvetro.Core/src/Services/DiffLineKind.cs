namespace Talvetro.Services;

/// <summary>The kind of a single diff line.</summary>
public enum DiffLineKind { Context, Add, Remove, Hunk }
