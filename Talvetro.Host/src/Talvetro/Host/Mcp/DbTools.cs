/*
 * Exposes database browsing and single-row writes as MCP tools, and each tool forwards a query or
 * command through the injected dispatcher. Every tool starts with the gate's Require, which
 * resolves the calling session from its bearer token and then checks the Database grant at the
 * read or write tier. Every tool except the listing then confirms that the connection id is bound
 * to that session's folder before dispatching anything. Read results are reshaped into anonymous
 * objects for the protocol reply, and every write result passes through Written, which turns a
 * failed result into an McpException.
 */
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System.ComponentModel;
using Talvetro.Cqrs;
using Talvetro.Operations.Db;
using Talvetro.Services;

namespace Talvetro.Host.Mcp;

/// <summary>
/// Database MCP tools. These route through the same
/// <c>Db*Query</c>/<c>*DbRowCommand</c> runners the workspace's own Database tab
/// uses rather than through a driver.
///
/// Every tool is scoped to the calling session's workspace: connections are folder
/// bindings, not global, so this never lists or touches another workspace's
/// database. Granted under the Database capability's read/write tiers — see
/// <see cref="McpGate"/>.
/// </summary>
[McpServerToolType]
public sealed class DbTools
{
    /// <summary>
    /// Resolves the calling session and checks grants on each call, so a grant revoked while an
    /// agent is connected takes effect on its next tool call.
    /// </summary>
    private readonly McpGate gate;
    /// <summary>
    /// Carries every query and command; the tools keep no database state of their own between
    /// calls.
    /// </summary>
    private readonly IDispatcher dispatcher;

    public DbTools(McpGate gate, IDispatcher dispatcher)
    {
        this.gate = gate;
        this.dispatcher = dispatcher;
    }

    /// <summary>
    /// Lists only the connections the listing query returns for the session's folder. The engine
    /// enum is rendered lowercase, and the database target and file are passed through as given.
    /// </summary>
    [McpServerTool(Name = "db_list_connections")]
    [Description("List the database connections bound to the calling session's workspace. Returns each connection's id, name, engine, and whether it is enabled. Read-only. Requires the Database capability's read tier.")]
    public async Task<object> ListConnections(CancellationToken ct = default)
    {
        var session = gate.Require(McpCapabilityId.Db, McpTier.Read);
        var list = await dispatcher.SendAsync(new ListDbConnectionsQuery(session.Folder), ct).ConfigureAwait(false);
        return new
        {
            workspace = session.Folder,
            connections = list.Select(c => new
            {
                id = c.Id,
                name = c.Name,
                engine = c.Engine.ToString().ToLowerInvariant(),
                target = c.Database,
                file = c.File,
                enabled = c.Enabled,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Read tier is enough here, but the ownership check still runs first, so an id bound to
    /// another folder is refused before any schema query is dispatched.
    /// </summary>
    [McpServerTool(Name = "db_schema")]
    [Description("Browse a connection's schema: its tables with their columns, types, and primary-key flags (SQLite has no schema layer and degrades to a flat table list). Read-only. Requires the Database capability's read tier.")]
    public async Task<object> Schema(
        [Description("Connection id, from db_list_connections. Must belong to the calling session's workspace.")]
        string connectionId,
        CancellationToken ct = default)
    {
        var session = gate.Require(McpCapabilityId.Db, McpTier.Read);
        await RequireOwnConnectionAsync(session, connectionId, ct).ConfigureAwait(false);

        var schema = await dispatcher.SendAsync(new GetDbSchemaQuery(connectionId), ct).ConfigureAwait(false);
        // An error reported by the schema query is rethrown as an McpException, so the agent sees
        // that message instead of an empty table list.
        if (schema.Error is { } error)
        {
            throw new McpException(error);
        }

        return new
        {
            tables = schema.Tables.Select(t => new
            {
                schema = t.Schema,
                name = t.Name,
                hasPrimaryKey = t.HasPk,
                columns = t.Columns.Select(c => new { name = c.Name, type = c.Type, primaryKey = c.IsPk }).ToArray(),
            }).ToArray(),
        };
    }

    [McpServerTool(Name = "db_page")]
    [Description("Read one bounded page of a table, optionally filtered by a free-form WHERE clause (the clause body only, without the WHERE keyword) and ordered by a column. Never an unbounded read. An invalid filter or an unknown sort column returns the database's own error and changes nothing. Read-only. Requires the Database capability's read tier.")]
    public async Task<object> Page(
        [Description("Connection id, from db_list_connections.")] string connectionId,
        [Description("Table name.")] string table,
        [Description("Schema name; omit for SQLite, which has no schema layer.")] string? schema = null,
        [Description("Optional WHERE clause body, e.g. \"done = 1 AND id > 100\". A single clause only — a statement separator is rejected.")] string? where = null,
        [Description("Zero-based page number.")] int page = 0,
        [Description("Rows per page (bounded by the server).")] int pageSize = 50,
        [Description("Optional column name to sort by, from db_schema. Must be a real column of the table — an expression is rejected. Defaults to primary-key order, which is also appended as a tiebreaker so paging stays stable.")] string? orderBy = null,
        [Description("Sort descending instead of ascending. Only meaningful with orderBy.")] bool descending = false,
        CancellationToken ct = default)
    {
        var session = gate.Require(McpCapabilityId.Db, McpTier.Read);
        await RequireOwnConnectionAsync(session, connectionId, ct).ConfigureAwait(false);

        // Schema, table, filter, paging and sort arguments go to the query unchanged; nothing in
        // this method validates the filter text, the sort column or the page bounds.
        var pageResult = await dispatcher.SendAsync(
            new GetDbTablePageQuery(connectionId, new DbTableRef(schema, table), where, page, pageSize, orderBy, descending),
            ct).ConfigureAwait(false);

        // A query error becomes an McpException here, so no partial page is returned alongside it.
        if (pageResult.Error is { } error)
        {
            throw new McpException(error);
        }

        // The page, pageSize, orderBy and descending fields echo the caller's arguments as
        // received, while total comes from the query. With total 230 and pageSize 50, an agent can
        // work out that pages 0 through 4 exist.
        return new
        {
            columns = pageResult.Columns.Select(c => new { name = c.Name, type = c.Type, primaryKey = c.IsPk }).ToArray(),
            rows = pageResult.Rows,
            total = pageResult.Total,
            page,
            pageSize,
            orderBy,
            descending,
            hasPrimaryKey = pageResult.HasPk,
        };
    }

    [McpServerTool(Name = "db_insert")]
    [Description("Insert a single row. Values are parameterized; omitted columns take their database default. A table without a resolvable primary key is read-only. CHANGES DATA — requires the Database capability's write tier.")]
    public async Task<object> Insert(
        [Description("Connection id, from db_list_connections.")] string connectionId,
        [Description("Table name.")] string table,
        [Description("Column name → value. Values are sent as text and cast by the database.")] Dictionary<string, string> values,
        [Description("Schema name; omit for SQLite.")] string? schema = null,
        CancellationToken ct = default)
    {
        // Write tier is required. The gate and the ownership check both run before the null check
        // on values, so a caller without the grant gets the permission error even when values is
        // missing.
        var session = gate.Require(McpCapabilityId.Db, McpTier.Write);
        await RequireOwnConnectionAsync(session, connectionId, ct).ConfigureAwait(false);
        // Runs only after the connection listing, so a null map costs one listing query before it
        // fails.
        ArgumentNullException.ThrowIfNull(values);

        var result = await dispatcher.SendAsync(
            new InsertDbRowCommand(connectionId, new DbTableRef(schema, table), values),
            ct).ConfigureAwait(false);
        // Written throws on failure, so a successful reply is always just ok = true, with no row
        // data or generated key.
        return Written(result);
    }

    [McpServerTool(Name = "db_update")]
    [Description("Update a single row identified by its primary key. Both key and values are parameterized. A table without a resolvable primary key is read-only. CHANGES DATA — requires the Database capability's write tier.")]
    public async Task<object> Update(
        [Description("Connection id, from db_list_connections.")] string connectionId,
        [Description("Table name.")] string table,
        [Description("Primary-key column → value identifying the one row to update.")] Dictionary<string, string> key,
        [Description("Column → new value. Primary-key columns are ignored here.")] Dictionary<string, string> values,
        [Description("Schema name; omit for SQLite.")] string? schema = null,
        CancellationToken ct = default)
    {
        // Same order as Insert: the gate runs first, then ownership, then null checks on both key
        // and values.
        var session = gate.Require(McpCapabilityId.Db, McpTier.Write);
        await RequireOwnConnectionAsync(session, connectionId, ct).ConfigureAwait(false);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(values);

        var result = await dispatcher.SendAsync(
            new UpdateDbRowCommand(connectionId, new DbTableRef(schema, table), key, values),
            ct).ConfigureAwait(false);
        return Written(result);
    }

    [McpServerTool(Name = "db_delete")]
    [Description("Delete a single row identified by its primary key. A table without a resolvable primary key is read-only. DELETES DATA — requires the Database capability's write tier.")]
    public async Task<object> Delete(
        [Description("Connection id, from db_list_connections.")] string connectionId,
        [Description("Table name.")] string table,
        [Description("Primary-key column → value identifying the one row to delete.")] Dictionary<string, string> key,
        [Description("Schema name; omit for SQLite.")] string? schema = null,
        CancellationToken ct = default)
    {
        // Only a key map is needed to delete, but the same write-tier grant applies as for Insert
        // and Update.
        var session = gate.Require(McpCapabilityId.Db, McpTier.Write);
        await RequireOwnConnectionAsync(session, connectionId, ct).ConfigureAwait(false);
        ArgumentNullException.ThrowIfNull(key);

        var result = await dispatcher.SendAsync(
            new DeleteDbRowCommand(connectionId, new DbTableRef(schema, table), key),
            ct).ConfigureAwait(false);
        return Written(result);
    }

    /// <summary>
    /// The connection id must be one this session's folder actually has bound —
    /// connections are per-workspace, and the runners will happily read and
    /// write any connection id they are handed, so the workspace boundary has to
    /// be enforced here rather than by trusting the caller.
    /// </summary>
    private async Task RequireOwnConnectionAsync(IPtySession session, string connectionId, CancellationToken ct)
    {
        // A null, empty or whitespace id fails at once with a hint, without dispatching the
        // listing query.
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            throw new McpException("A connection id is required — call db_list_connections first.");
        }

        // Re-lists the folder's connections on every call instead of caching them, so the check
        // always reflects what the listing query returns at call time.
        var list = await dispatcher.SendAsync(new ListDbConnectionsQuery(session.Folder), ct).ConfigureAwait(false);
        // Uses an ordinal comparison, so an id that differs only in letter case, such as "Main"
        // against "main", does not count as a match.
        if (!list.Any(c => string.Equals(c.Id, connectionId, StringComparison.Ordinal)))
        {
            throw new McpException($"No connection '{connectionId}' in this session's workspace. Call db_list_connections to see what is available here.");
        }
    }

    /// <summary>
    /// Maps a DbWriteResult to the tool reply. When Ok is false it throws with the result's error,
    /// or with a generic message when that error is null; otherwise it returns the fixed success
    /// object.
    /// </summary>
    private static object Written(DbWriteResult result)
    {
        if (!result.Ok)
        {
            throw new McpException(result.Error ?? "The write failed.");
        }

        return new { ok = true };
    }
}
