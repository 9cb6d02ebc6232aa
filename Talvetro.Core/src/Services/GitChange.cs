namespace Talvetro.Services;

/// <summary>How a file differs from the repository.</summary>
public enum GitChange { None, Modified, Added, Deleted, Untracked }
