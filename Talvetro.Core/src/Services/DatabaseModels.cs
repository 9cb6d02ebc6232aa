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

/// <summary>A saved connection profile, as shown to callers (the password never leaves the store).</summary>
public sealed record DbConnection(
    string Id, string Name, DbEngine Engine, string? Host, int? Port, string? Database, string? User,
    string? File, string Folder, bool Enabled, bool HasSecret);

/// <summary>A connection profile being edited; <c>Id</c> is null for a new one.</summary>
public sealed record DbConnectionDraft(
    string? Id, string Name, DbEngine Engine, string? Host, int? Port, string? Database, string? User,
    string? Password, string? File, string Folder, bool Enabled);

public sealed record DbTableRef(string? Schema, string Name);

public sealed record DbColumn(string Name, string Type, bool IsPk);

public sealed record DbTable(string? Schema, string Name, IReadOnlyList<DbColumn> Columns, bool HasPk);

public sealed record DbSchema(IReadOnlyList<DbTable> Tables, string? Error = null);

public sealed record DbPage(
    IReadOnlyList<DbColumn> Columns, IReadOnlyList<IReadOnlyList<string?>> Rows, long Total, bool HasPk,
    string? Error = null);

public sealed record DbTestResult(bool Ok, string? Error = null);

public sealed record DbWriteResult(bool Ok, string? Error = null);
