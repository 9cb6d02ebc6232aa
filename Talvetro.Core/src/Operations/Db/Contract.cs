using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Db;

/// <summary>Reads a connection's tables and columns.</summary>
public sealed record GetDbSchemaQuery(string ConnId) : IRequest<DbSchema>;

/// <summary>Reads one page of a table, optionally filtered by a WHERE clause and sorted by a column.</summary>
public sealed record GetDbTablePageQuery(
    string ConnId, DbTableRef Table, string? Where, int Page, int PageSize, string? OrderBy = null, bool Descending = false)
    : IRequest<DbPage>;

/// <summary>Inserts a row; values are column name → cell text.</summary>
public sealed record InsertDbRowCommand(string ConnId, DbTableRef Table, IReadOnlyDictionary<string, string?> Values)
    : IRequest<DbWriteResult>;

/// <summary>Updates the row whose primary key is <c>Key</c>.</summary>
public sealed record UpdateDbRowCommand(
    string ConnId, DbTableRef Table, IReadOnlyDictionary<string, string?> Key, IReadOnlyDictionary<string, string?> Values)
    : IRequest<DbWriteResult>;

/// <summary>Deletes the row whose primary key is <c>Key</c>.</summary>
public sealed record DeleteDbRowCommand(string ConnId, DbTableRef Table, IReadOnlyDictionary<string, string?> Key)
    : IRequest<DbWriteResult>;

/// <summary>Returns the connections saved for a workspace folder.</summary>
public sealed record ListDbConnectionsQuery(string Folder) : IRequest<IReadOnlyList<DbConnection>>;

/// <summary>Whether any connection is saved at all.</summary>
public sealed record HasAnyDbConnectionsQuery : IRequest<bool>;

/// <summary>Saves a connection profile; returns it as stored.</summary>
public sealed record SaveDbConnectionCommand(DbConnectionDraft Draft) : IRequest<DbConnection>;

/// <summary>Tries a connection profile without saving it.</summary>
public sealed record TestDbConnectionCommand(DbConnectionDraft Draft) : IRequest<DbTestResult>;

/// <summary>Turns a connection on or off.</summary>
public sealed record SetDbConnectionEnabledCommand(string Id, bool Enabled) : IRequest<DbConnection>;

/// <summary>Removes a connection profile.</summary>
public sealed record RemoveDbConnectionCommand(string Id);
