using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Npgsql;
using Talvetro.Services;

namespace Talvetro.Tools.Db;

/// <summary>
/// Engine-agnostic database access, backing both the GUI and the agent's database
/// tools so the dialect work lives in exactly one place. This class receives whatever
/// connection string its host resolved; it never owns defaults or env vars.
///
/// <para><b>Security</b> — no value is ever concatenated into a statement: identifiers
/// are quoted IN CODE (a sort column must exist in the catalog), and every value is a
/// bound parameter, on PostgreSQL CAST to its catalog type (a non-numeric value becomes
/// a <i>typed</i> error). Page reads run in an explicit READ ONLY transaction on
/// PostgreSQL and on a <c>Mode=ReadOnly</c> connection on SQLite. The write gate lives
/// in the callers.</para>
/// </summary>
internal sealed class DbCore(DbEngine engine, string connectionString)
{
    private const int MaxPageSize = 500;

    /// <summary>Test connectivity with a lightweight <c>SELECT 1</c>; never throws.</summary>
    public async Task<DbTestResult> TestAsync(CancellationToken ct = default)
    {
        try
        {
            var dialect = Dialect.For(engine);
            await using var conn = dialect.CreateReadConnection(connectionString);
            // Any failure, including cancellation, is caught and reported in the result instead of
            // being thrown.
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1";
            await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            return new DbTestResult(true, null);
        }
        catch (Exception ex) { return new DbTestResult(false, Clean(ex)); }
    }

    /// <summary>
    /// Schema-browsing catalog: every user table and view, with columns and
    /// primary-key membership. Never throws — an unreachable database returns an
    /// empty list with <c>Error</c> set, mirroring <see cref="TestAsync"/>.
    /// </summary>
    public async Task<DbSchema> GetSchemaAsync(CancellationToken ct = default)
    {
        try
        {
            var dialect = Dialect.For(engine);
            await using var conn = dialect.CreateReadConnection(connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            var tables = await dialect.GetTablesAsync(conn, ct).ConfigureAwait(false);
            return new DbSchema(tables, null);
        }
        catch (Exception ex) { return new DbSchema([], Clean(ex)); }
    }

    /// <summary>
    /// One page of a table's rows. <paramref name="where"/> is an optional WHERE FILTER
    /// (same trust model as the built-in console: the operator's own credentialed
    /// connection, not untrusted input); the rest of the statement is built from
    /// quoted catalog identifiers for the selected schema/table.
    /// </summary>
    public async Task<DbPage> GetPageAsync(DbTableRef table, string? where, int page, int pageSize,
        string? orderBy = null, bool descending = false, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        string? normWhere = string.IsNullOrWhiteSpace(where) ? null : where.Trim();
        // A filter is one predicate — a ';' would start a second statement.
        if (normWhere is not null && HasStatementSeparator(normWhere))
            return new DbPage([], [], 0, false,
                "The filter may only be a single WHERE clause (a ';' is not allowed).");
        page = Math.Max(0, page);
        // A page size of zero or less falls back to 50, and any size is capped at MaxPageSize.
        // Example: 0 gives 50, 10000 gives 500, and 7 stays 7.
        pageSize = Math.Clamp(pageSize <= 0 ? 50 : pageSize, 1, MaxPageSize);
        var dialect = Dialect.For(engine);
        try
        {
            await using var conn = dialect.CreateReadConnection(connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            IReadOnlyList<DbColumn> columns = await dialect.GetColumnsAsync(conn, table, ct).ConfigureAwait(false);
            if (columns.Count == 0) return new DbPage([], [], 0, false, "Table not found.");
            // Without a primary key, UpdateAsync and DeleteAsync have no full key with which to
            // target a single row, so the page is reported as not editable.
            bool editable = columns.Any(c => c.IsPk); // require a PK so a row can be targeted
            string qualified = dialect.Qualify(table);
            // The parentheses keep an OR inside the filter from combining with anything appended
            // after it.
            string wherePart = normWhere is null ? "" : $" WHERE ({normWhere})";
            // Default ORDER BY: primary key (deterministic, index-friendly), else the first column.
            var pkNames = columns.Where(c => c.IsPk).Select(c => c.Name).ToList();
            // An ORDER BY is always emitted because LIMIT/OFFSET without an order gives no stable
            // page boundaries. Without a primary key, the first catalog column is used as the best
            // available order.
            List<string> defaultOrder = pkNames.Count > 0 ? pkNames : [columns[0].Name];
            // Custom sort per request: a whitelisted column (case-sensitive — column
            // names can differ only by case) with a direction; anything else is a
            // reported error, never an interpolated identifier.
            var orderTerms = new List<string>();
            string? sortName = null;
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                // An ordinal match picks out the exact catalog column. Only that catalog name,
                // quoted, reaches the statement, never the caller's string.
                var col = columns.FirstOrDefault(c => string.Equals(c.Name, orderBy, StringComparison.Ordinal));
                if (col is null) return new DbPage([], [], 0, false, $"Unknown column '{orderBy}'.");
                sortName = col.Name;
                orderTerms.Add(dialect.Quote(col.Name) + (descending ? " DESC" : ""));
            }
            // The default order terms follow the custom sort as tie-breakers, so equal sort values
            // still page deterministically. The column already used as the sort is left out, so it
            // never appears twice.
            orderTerms.AddRange(defaultOrder.Where(n => !string.Equals(n, sortName, StringComparison.Ordinal)).Select(dialect.Quote));
            string orderPart = " ORDER BY " + string.Join(", ", orderTerms);
            string projection = string.Join(", ", columns.Select(c => dialect.Quote(c.Name)));
            // The count and the row read share this transaction so that the total matches the page
            // on PostgreSQL. On SQLite tx is null, and the commands then run on the read-only
            // connection without a transaction.
            await using var tx = await dialect.BeginReadOnlyAsync(conn, ct).ConfigureAwait(false);
            long total;
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = $"SELECT count(*) FROM {qualified}{wherePart}";
                object? count = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // A count that comes back null is treated as zero. Converting with the invariant
                // culture avoids depending on the provider's integer type.
                total = count is null or DBNull ? 0 : Convert.ToInt64(count, CultureInfo.InvariantCulture);
            }
            var data = new List<IReadOnlyList<string?>>();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = $"SELECT {projection} FROM {qualified}{wherePart}{orderPart} LIMIT @limit OFFSET @offset";
                AddParam(cmd, "limit", pageSize);
                // The offset is computed in long so that a large page number cannot overflow int.
                // Example: page 10,000,000 at 500 rows gives an offset of 5,000,000,000.
                AddParam(cmd, "offset", (long)page * pageSize);
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    var row = new string?[columns.Count];
                    for (int i = 0; i < columns.Count; i++)
                        row[i] = r.IsDBNull(i) ? null : Render(r.GetValue(i));
                    data.Add(row);
                }
            }
            return new DbPage(columns, data, total, editable, null);
        }
        catch (Exception ex)
        { return new DbPage([], [], 0, false, Clean(ex)); }
    }

    /// <summary>Insert one row from the non-empty values of known columns; requires a primary key.</summary>
    public Task<DbWriteResult> InsertAsync(DbTableRef table, IReadOnlyDictionary<string, string?> values,
        CancellationToken ct = default) =>
        WriteAsync(table, ct, async (conn, dialect, columns) =>
        {
            if (!columns.Any(c => c.IsPk))
                return new DbWriteResult(false, "This table has no primary key — it is read-only.");
            var byName = columns.ToDictionary(c => c.Name, StringComparer.Ordinal);
            // Empty strings are dropped along with nulls, so an untouched field is left to the
            // column default rather than inserted as ''. Unknown column names are ignored rather
            // than reported.
            var given = values.Where(kv => byName.ContainsKey(kv.Key) && !string.IsNullOrEmpty(kv.Value)).ToList();
            if (given.Count == 0) return new DbWriteResult(false, "Enter at least one value to insert.");
            await using var cmd = conn.CreateCommand();
            var names = new List<string>();
            var exprs = new List<string>();
            int n = 0;
            foreach (var kv in given)
            {
                DbColumn col = byName[kv.Key];
                names.Add(dialect.Quote(col.Name));
                string param = $"v{n++}";
                exprs.Add(dialect.ValueExpr(param, col.Type));
                AddParam(cmd, param, kv.Value);
            }
            cmd.CommandText = $"INSERT INTO {dialect.Qualify(table)} ({string.Join(", ", names)}) VALUES ({string.Join(", ", exprs)})";
            int affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // ExecuteNonQuery can return -1 for some statements, so only a negative count counts
            // as failure here. Zero rows still reports success.
            return new DbWriteResult(affected >= 0, null);
        });

    /// <summary>Update the non-key columns of the row identified by its full primary key.</summary>
    public Task<DbWriteResult> UpdateAsync(DbTableRef table, IReadOnlyDictionary<string, string?> key,
        IReadOnlyDictionary<string, string?> values, CancellationToken ct = default) =>
        WriteAsync(table, ct, async (conn, dialect, columns) =>
        {
            if (!columns.Any(c => c.IsPk))
                return new DbWriteResult(false, "This table has no primary key — it is read-only.");
            var byName = columns.ToDictionary(c => c.Name, StringComparer.Ordinal);
            // Key columns are excluded from SET, so an update never changes the key that
            // identifies the row. A null value is bound as DBNull and sets the column to NULL.
            var changes = values.Where(kv => byName.ContainsKey(kv.Key) && !byName[kv.Key].IsPk).ToList();
            if (changes.Count == 0) return new DbWriteResult(false, "Nothing to update.");
            await using var cmd = conn.CreateCommand();
            int n = 0;
            var sets = new List<string>();
            foreach (var kv in changes)
            {
                DbColumn col = byName[kv.Key];
                string param = $"v{n++}";
                sets.Add(dialect.Quote(col.Name) + " = " + dialect.ValueExpr(param, col.Type));
                AddParam(cmd, param, kv.Value);
            }
            // n continues from the SET parameters, so the key parameters (k0, k1, …) and the value
            // parameters (v0, v1, …) never collide in name. Example: two changes use v0 and v1,
            // and the key then starts at k2.
            string predicate = BuildKeyPredicate(cmd, dialect, byName, key, ref n, out string? error);
            if (error is not null) return new DbWriteResult(false, error);
            cmd.CommandText = $"UPDATE {dialect.Qualify(table)} SET {string.Join(", ", sets)} WHERE {predicate}";
            int affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Zero affected rows means the key no longer matched, for example because the row was
            // edited or deleted since it was read.
            return new DbWriteResult(affected > 0, affected > 0 ? null : "No matching row (it may have changed).");
        });

    /// <summary>Delete the row identified by its full primary key.</summary>
    public Task<DbWriteResult> DeleteAsync(DbTableRef table, IReadOnlyDictionary<string, string?> key,
        CancellationToken ct = default) =>
        WriteAsync(table, ct, async (conn, dialect, columns) =>
        {
            if (!columns.Any(c => c.IsPk))
                return new DbWriteResult(false, "This table has no primary key — it is read-only.");
            var byName = columns.ToDictionary(c => c.Name, StringComparer.Ordinal);
            await using var cmd = conn.CreateCommand();
            int n = 0;
            string predicate = BuildKeyPredicate(cmd, dialect, byName, key, ref n, out string? error);
            if (error is not null) return new DbWriteResult(false, error);
            cmd.CommandText = "DELETE FROM " + dialect.Qualify(table) + " WHERE " + predicate;
            int affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return new DbWriteResult(affected > 0, affected > 0 ? null : "No matching row (it may have changed).");
        });

    // ---- write plumbing ----

    private async Task<DbWriteResult> WriteAsync(DbTableRef table, CancellationToken ct,
        Func<DbConnection, Dialect, IReadOnlyList<DbColumn>, Task<DbWriteResult>> body)
    {
        ArgumentNullException.ThrowIfNull(table);
        var dialect = Dialect.For(engine);
        try
        {
            await using var conn = dialect.Create(connectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            IReadOnlyList<DbColumn> columns = await dialect.GetColumnsAsync(conn, table, ct).ConfigureAwait(false);
            // No columns means the table does not exist or is not visible, and the write is
            // refused before the body runs.
            if (columns.Count == 0) return new DbWriteResult(false, "Table not found.");
            return await body(conn, dialect, columns).ConfigureAwait(false);
        }
        catch (Exception ex) { return new DbWriteResult(false, Clean(ex)); }
    }

    /// <summary>
    /// <c>"pk1" = @k0 AND ...</c> over every primary-key column, binding each key value;
    /// a missing key value sets <paramref name="error"/> and returns an empty string.
    /// </summary>
    private static string BuildKeyPredicate(DbCommand cmd, Dialect dialect, Dictionary<string, DbColumn> byName,
        IReadOnlyDictionary<string, string?> key, ref int i, out string? error)
    {
        // The predicate takes in every primary-key column, so a composite key is matched on all of
        // its parts.
        var pkColumns = byName.Values.Where(c => c.IsPk).ToList();
        var terms = new List<string>();
        foreach (DbColumn col in pkColumns)
        {
            // Every key column must be present and non-null, or the predicate could match more or
            // fewer rows than the one intended. Nothing is bound when the result is an error.
            if (!key.TryGetValue(col.Name, out string? value) || value is null)
            {
                error = "Missing primary-key value for '" + col.Name + "'.";
                return "";
            }
            string param = $"k{i++}";
            terms.Add(dialect.Quote(col.Name) + " = " + dialect.ValueExpr(param, col.Type));
            AddParam(cmd, param, value);
        }
        error = null;
        return string.Join(" AND ", terms);
    }

    // ---- dialect (identifier quoting + type coaxing + schema discovery) ----

    private abstract class Dialect
    {
        private static readonly Dialect Postgres = new PostgresDialect();
        private static readonly Dialect Sqlite = new SqliteDialect();
        /// <summary>
        /// Any engine value other than Sqlite falls through to PostgreSQL.
        /// </summary>
        public static Dialect For(DbEngine engine) => engine == DbEngine.Sqlite ? Sqlite : Postgres;
        public abstract DbConnection Create(string connectionString);

        /// <summary>
        /// Connection for READ paths — defaults to a plain <see cref="Create"/>; SQLite
        /// overrides it to <c>Mode=ReadOnly</c>.
        /// </summary>
        public virtual DbConnection CreateReadConnection(string connectionString) => Create(connectionString);
        public abstract Task<IReadOnlyList<DbTable>> GetTablesAsync(DbConnection conn, CancellationToken ct);
        public abstract Task<IReadOnlyList<DbColumn>> GetColumnsAsync(DbConnection conn, DbTableRef table, CancellationToken ct);
        public abstract string Qualify(DbTableRef table);
        /// <summary>
        /// Embedded double quotes are doubled, so the whole name remains a single identifier.
        /// Example: a"b becomes "a""b".
        /// </summary>
        public string Quote(string ident) => "\"" + ident.Replace("\"", "\"\"") + "\"";
        public abstract string ValueExpr(string param, string columnType);
        /// <summary>
        /// A read-only transaction that keeps the page's count and rows on ONE snapshot.
        /// SQLite returns <c>null</c> and sends no BEGIN; its read-only connection is used
        /// as is.
        /// </summary>
        public abstract Task<DbTransaction?> BeginReadOnlyAsync(DbConnection conn, CancellationToken ct);
    }

    /// <summary>PostgreSQL: <c>"schema"."table"</c> + <c>CAST(@p AS <i>catalog type</i>)</c>.</summary>
    private sealed class PostgresDialect : Dialect
    {
        public override DbConnection Create(string connectionString) => new NpgsqlConnection(connectionString);
        public override string Qualify(DbTableRef table) => table.Schema is null
            ? Quote(table.Name) : Quote(table.Schema) + "." + Quote(table.Name);

        /// <summary>
        /// Casting to the catalog type makes a badly typed value fail with a typed database error.
        /// The type name is interpolated only when IsSafeType shows it to be identifier-shaped.
        /// </summary>
        public override string ValueExpr(string param, string columnType) =>
            IsSafeType(columnType) ? $"CAST(@{param} AS {columnType})" : "@" + param;

        public override async Task<DbTransaction?> BeginReadOnlyAsync(DbConnection conn, CancellationToken ct)
        {
            // SET TRANSACTION must be the first statement in the transaction, so it runs on this
            // transaction before any read.
            DbTransaction tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SET TRANSACTION READ ONLY";
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return tx;
        }

        /// <summary>Only a bare identifier-shaped type name is interpolated into a CAST;
        /// an empty type name is bound without a cast.</summary>
        private static bool IsSafeType(string t) => t.Length > 0
            && t.All(c => char.IsLetterOrDigit(c) || c == '_');

        public override async Task<IReadOnlyList<DbTable>> GetTablesAsync(DbConnection conn, CancellationToken ct)
        {
            // Primary-key columns by schema/table/column — one pass, separate from the catalog query.
            var pkSet = new HashSet<string>(StringComparer.Ordinal);
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT n.nspname, c.relname, a.attname
                    FROM pg_index i
                    JOIN pg_class c ON c.oid = i.indrelid
                    JOIN pg_namespace n ON n.oid = c.relnamespace
                    JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum = ANY(i.indkey)
                    WHERE i.indisprimary AND n.nspname NOT IN ('pg_catalog','information_schema')
                    """;
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                    pkSet.Add(r.GetString(0) + "." + r.GetString(1) + "." + r.GetString(2));
            }

            // Columns per table across relations, ORDERed by schema/relation/ordinal-position so
            // we can pivot to tables in one pass.
            var cols = new Dictionary<string, List<DbColumn>>(StringComparer.Ordinal);
            var order = new List<(string Schema, string Name)>();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT n.nspname AS schema, c.relname AS name, a.attname AS col, t.typname AS udt, a.attnum
                    FROM pg_attribute a
                    JOIN pg_class c ON c.oid = a.attrelid
                    JOIN pg_namespace n ON n.oid = c.relnamespace
                    JOIN pg_type t ON t.oid = a.atttypid
                    WHERE c.relkind IN ('r','v','m','p') AND a.attnum > 0 AND NOT a.attisdropped
                      AND n.nspname NOT IN ('pg_catalog','information_schema')
                    ORDER BY n.nspname, c.relname, a.attnum
                    """;
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    string schema = r.GetString(0), name = r.GetString(1), col = r.GetString(2), udt = r.GetString(3);
                    string fqKey = schema + "." + name;
                    if (!cols.TryGetValue(fqKey, out var list))
                    {
                        list = [];
                        cols[fqKey] = list;
                        order.Add((schema, name));
                    }
                    // The key is schema.table.column joined with dots, the same shape pkSet was
                    // filled with. A name that contains a dot could therefore match a different
                    // column's entry.
                    list.Add(new DbColumn(col, udt, pkSet.Contains(schema + "." + name + "." + col)));
                }
            }

            // The order list keeps the catalog's schema, relation and attnum ordering. The
            // dictionary alone would not guarantee that order when enumerated.
            return order.Select(t => new DbTable(t.Schema, t.Name, cols[t.Schema + "." + t.Name],
                cols[t.Schema + "." + t.Name].Any(c => c.IsPk))).ToArray();
        }

        public override async Task<IReadOnlyList<DbColumn>> GetColumnsAsync(DbConnection conn, DbTableRef table, CancellationToken ct)
        {
            // A table with no schema is looked up in public, which matches Qualify leaving the
            // name unqualified.
            string schema = table.Schema ?? "public";
            var pk = new HashSet<string>(StringComparer.Ordinal);
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT a.attname
                    FROM pg_index i
                    JOIN pg_class c ON c.oid = i.indrelid
                    JOIN pg_namespace n ON n.oid = c.relnamespace
                    JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum = ANY(i.indkey)
                    WHERE i.indisprimary AND n.nspname = @schema AND c.relname = @name
                    """;
                AddParam(cmd, "schema", schema);
                AddParam(cmd, "name", table.Name);
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false)) pk.Add(r.GetString(0));
            }
            var list = new List<DbColumn>();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT a.attname, t.typname
                    FROM pg_attribute a
                    JOIN pg_class c ON c.oid = a.attrelid
                    JOIN pg_namespace n ON n.oid = c.relnamespace
                    JOIN pg_type t ON t.oid = a.atttypid
                    WHERE n.nspname = @schema AND c.relname = @name AND a.attnum > 0 AND NOT a.attisdropped
                    ORDER BY a.attnum
                    """;
                AddParam(cmd, "schema", schema);
                AddParam(cmd, "name", table.Name);
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                    list.Add(new DbColumn(r.GetString(0), r.GetString(1), pk.Contains(r.GetString(0))));
            }
            return list;
        }
    }

    /// <summary>SQLite: <c>"table"</c>, parameters bound without casts, <c>PRAGMA table_info</c>.</summary>
    private sealed class SqliteDialect : Dialect
    {
        public override DbConnection Create(string connectionString) => new SqliteConnection(connectionString);

        /// <summary>
        /// Read paths must never create an SQLite file: opening in the default mode creates
        /// a missing file, <c>Mode=ReadOnly</c> does not.
        /// </summary>
        public override DbConnection CreateReadConnection(string connectionString) =>
            new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { Mode = SqliteOpenMode.ReadOnly }.ToString());

        /// <summary>
        /// Any schema on the table reference is ignored, so both the catalog lookup and the
        /// statements use only the table name.
        /// </summary>
        public override string Qualify(DbTableRef table) => Quote(table.Name); // sqlite_master has no schemas
        public override string ValueExpr(string param, string columnType) => "@" + param;

        // No BEGIN — the read-only connection (Mode=ReadOnly above) is used as is.
        public override Task<DbTransaction?> BeginReadOnlyAsync(DbConnection conn, CancellationToken ct) =>
            Task.FromResult<DbTransaction?>(null);

        public override async Task<IReadOnlyList<DbTable>> GetTablesAsync(DbConnection conn, CancellationToken ct)
        {
            var names = new List<string>();
            await using (var cmd = conn.CreateCommand())
            {
                // Names starting with sqlite_ are the engine's internal tables.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' ORDER BY name";
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false)) names.Add(r.GetString(0));
            }
            var tables = new List<DbTable>();
            foreach (string name in names)
            {
                IReadOnlyList<DbColumn> cols = await GetColumnsAsync(conn, new DbTableRef(null, name), ct).ConfigureAwait(false);
                tables.Add(new DbTable(null, name, cols, cols.Any(c => c.IsPk)));
            }
            return tables;
        }

        public override async Task<IReadOnlyList<DbColumn>> GetColumnsAsync(DbConnection conn, DbTableRef table, CancellationToken ct)
        {
            var list = new List<DbColumn>();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + Quote(table.Name) + ")"; // quoted identifier; PRAGMA takes no parameters
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // cid, name, type, notnull, dflt_value, pk  (pk = 1-based ordinal when key)
                string name = r.GetString(1);
                string type = r.IsDBNull(2) ? "" : r.GetString(2);
                bool pk = !r.IsDBNull(5) && r.GetInt32(5) > 0;
                // Columns declared without a type are reported as TEXT so that callers always get
                // a non-empty type name.
                list.Add(new DbColumn(name, string.IsNullOrEmpty(type) ? "TEXT" : type, pk));
            }
            return list;
        }
    }

    // ---- shared plumbing ----

    private static void AddParam(DbCommand cmd, string name, object? value)
    {
        DbParameter p = cmd.CreateParameter();
        p.ParameterName = name;
        // A null value is sent as DBNull, because providers require DBNull rather than null for
        // SQL NULL.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    private static string Render(object value) => value switch
    {
        null => "",
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static string Clean(Exception ex)
    {
        // For a PostgresException the server's message text is used without the extra detail. Only
        // the first non-blank line is kept, and the type name is returned when there is no text.
        string msg = ex is PostgresException pg ? pg.MessageText : ex.Message;
        string? first = (msg ?? ex.GetType().Name)
            .Split(['\n', '\r']).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
        return string.IsNullOrEmpty(first) ? ex.GetType().Name : first;
    }

    /// <summary>
    /// Does a filter clause contain a statement separator OUTSIDE quoted text?
    /// Quote-aware: a ';' inside a literal or a quoted identifier never triggers.
    ///
    /// Scans character-by-character tracking single quotes ('' escape), double quotes
    /// ("" escape), backticks (`` escape) and [brackets] (no escape inside — a ']'
    /// always closes).
    /// </summary>
    internal static bool HasStatementSeparator(string clause)
    {
        // Quote state is tracked so that a ';' inside a literal or quoted identifier is not taken
        // as a separator. Example: name = 'a;b' has no separator, but x = 1; DROP has one. A ';'
        // inside an unterminated quote never counts, so an unbalanced filter is passed on as is.
        bool inSingle = false, inDouble = false, inBracket = false, inBacktick = false;
        for (int i = 0; i < clause.Length; i++)
        {
            char c = clause[i];
            bool inSomeQuote = inSingle || inDouble || inBracket || inBacktick;
            if (c == '\'' && !inDouble && !inBracket && !inBacktick)
            {
                // '' is an embedded apostrophe.
                if (inSingle && i + 1 < clause.Length && clause[i + 1] == '\'') { i++; continue; }
                inSingle = !inSingle;
                continue;
            }
            if (c == '"' && !inSingle && !inBracket && !inBacktick)
            {
                if (inDouble && i + 1 < clause.Length && clause[i + 1] == '"') { i++; continue; }
                inDouble = !inDouble;
                continue;
            }
            if (c == '`' && !inSingle && !inDouble && !inBracket)
            {
                if (inBacktick && i + 1 < clause.Length && clause[i + 1] == '`') { i++; continue; }
                inBacktick = !inBacktick;
                continue;
            }
            // Brackets only open outside every other quote, and any ']' closes them, because no
            // escape is recognised inside brackets.
            if (c == '[' && !inSomeQuote) { inBracket = true; continue; }
            if (c == ']' && inBracket) { inBracket = false; continue; }
            if (c == ';' && !inSomeQuote) return true;
        }
        return false;
    }
}
