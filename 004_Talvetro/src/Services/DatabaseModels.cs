namespace Talvetro.Services;

/// <summary>Wire-protocol constants for the DB sidecar.</summary>
public static class DbCliProtocol
{
    /// <summary>Current protocol version.</summary>
    public const int Version = 1;

    /// <summary>Largest response body the UI reads from a sidecar.</summary>
    public const int MaxResponseBytes = 8 * 1024 * 1024;
}

/// <summary>Database engine.</summary>
public enum DbEngine
{
    /// <summary>PostgreSQL.</summary>
    Postgres,

    /// <summary>SQLite.</summary>
    Sqlite
}
