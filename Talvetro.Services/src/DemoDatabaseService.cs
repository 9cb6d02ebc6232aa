/*
 * Serves synthetic schemas, row pages and write results for the two seeded connection ids. It uses
 * a static catalog of tables whose rows are generated by index on demand, so no row data is
 * stored. Lookups go by connection id and then table name. An unknown connection yields an empty
 * schema, and an unknown table yields an error page. Unsorted pages compute only the requested
 * indices, while sorted pages generate and sort a capped sample through DemoValueComparer. Writes
 * report success without changing anything, except on tables that have no primary-key column.
 * Every method returns an already completed task.
 */
namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IDatabaseService"/>: returns dense, realistic-looking synthetic schemas +
/// rows for the two connections <see cref="DemoDatabaseConnectionStore"/> ships with.
/// Never opens a real connection (always reports success).
/// </summary>
public sealed class DemoDatabaseService : IDatabaseService
{
    /// <summary>
    /// Sorting has to materialize rows, so only the first 2000 indices are sorted. For example, the
    /// events table advertises 1204551 rows, but a sorted view covers indices 0–1999 and reports
    /// 2000 as its total.
    /// </summary>
    private const int DemoSortCap = 2000;

    /// <summary>
    /// Total is the advertised row count. Row maps a zero-based index to cell strings in column
    /// order. Each Row below depends only on its index, so the same index yields the same row on
    /// every page request.
    /// </summary>
    private sealed record DemoTable(string? Schema, string Name, DbColumn[] Columns, int Total, Func<int, string[]> Row);

    /// <summary>
    /// Keys are compared ordinally and match the seeded connection ids exactly. Some generators
    /// emit null cells; for example, users row 2 has a null display_name because 2 % 5 == 2.
    /// </summary>
    private static readonly Dictionary<string, DemoTable[]> Catalog = new(StringComparer.Ordinal)
    {
        ["atlas-production"] = new DemoTable[]
        {
            new("public", "users", new[]
                {
                    new DbColumn("id", "int8", true), new DbColumn("email", "text", false),
                    new DbColumn("display_name", "varchar", false), new DbColumn("plan", "text", false),
                    new DbColumn("created_at", "timestamptz", false),
                }, 2318,
                i => new[]
                {
                    (2318 - i).ToString(), $"user{2318 - i}@atlas.example",
                    i % 5 == 2 ? null! : $"User {2318 - i}", (2318 - i) % 3 == 0 ? "pro" : "free",
                    $"2026-06-{(i % 28) + 1:D2} 09:1{i % 6}",
                }),
            new("public", "sessions", new[]
                {
                    new DbColumn("id", "int8", true), new DbColumn("user_id", "int8", false),
                    new DbColumn("ip", "inet", false), new DbColumn("started_at", "timestamptz", false),
                }, 18042,
                i => new[]
                {
                    (18042 - i).ToString(), (1000 + (i % 2318)).ToString(),
                    $"10.0.{i % 255}.{(i * 7) % 255}", $"2026-06-{(i % 28) + 1:D2} 1{i % 9}:0{i % 6}",
                }),
            new("public", "events", new[]
                {
                    new DbColumn("event", "text", false), new DbColumn("user_id", "int8", false),
                    new DbColumn("props", "jsonb", false), new DbColumn("at", "timestamptz", false),
                }, 1204551,
                i =>
                {
                    // Event kind cycles with the index. For example, i = 7 gives kinds[7 % 5] =
                    // "signup", and i = 9 also gets a null user_id because 9 % 9 == 0.
                    var kinds = new[] { "page_view", "click", "signup", "purchase", "error" };
                    return new[]
                    {
                        kinds[i % kinds.Length], i % 9 == 0 ? null! : (1000 + (i % 2318)).ToString(),
                        "{\"path\":\"/" + new[] { "home", "app", "pricing", "docs" }[i % 4] + "\"}",
                        $"2026-06-{(i % 28) + 1:D2} 0{i % 9}:{10 + (i % 49)}",
                    };
                }),
        },
        ["app-db-local"] = new DemoTable[]
        {
            new(null, "tasks", new[]
                {
                    new DbColumn("id", "INTEGER", true), new DbColumn("title", "TEXT", false),
                    new DbColumn("done", "INTEGER", false), new DbColumn("project_id", "INTEGER", false),
                }, 842,
                i => new[]
                {
                    (842 - i).ToString(), new[] { "Ship the browser", "Wire the dock", "Encrypt secrets",
                    "Review PR", "Fix pager", "Write tests" }[(842 - i) % 6] + $" #{842 - i}",
                    (842 - i) % 4 == 0 ? "1" : "0", (1 + ((842 - i) % 7)).ToString(),
                }),
            new(null, "tags", new[]
                {
                    new DbColumn("id", "INTEGER", true), new DbColumn("name", "TEXT", false),
                    new DbColumn("color", "TEXT", false),
                }, 36,
                i => new[]
                {
                    (i + 1).ToString(), new[] { "bug", "feature", "chore", "urgent", "backend", "ui" }[(i + 1) % 6] + $"-{i + 1}",
                    new[] { "#45d68b", "#e3b341", "#ec6a5e" }[(i + 1) % 3],
                }),
            new(null, "activity_log", new[]
                {
                    new DbColumn("action", "TEXT", false), new DbColumn("task_id", "INTEGER", false),
                    new DbColumn("ts", "TEXT", false),
                }, 5210,
                i => new[]
                {
                    new[] { "create", "update", "complete", "delete", "reopen" }[i % 5],
                    (1 + (i % 842)).ToString(), $"2026-06-{(i % 28) + 1:D2}",
                }),
        },
    };

    public Task<DbTestResult> TestAsync(DbConnectionDraft draft, CancellationToken ct = default)
        => Task.FromResult(new DbTestResult(Ok: true));

    public Task<DbSchema> GetSchemaAsync(string connId, CancellationToken ct = default)
    {
        // An unknown connection yields an empty schema rather than an error.
        if (!Catalog.TryGetValue(connId, out var tables))
            return Task.FromResult(new DbSchema(Array.Empty<DbTable>()));
        // The last flag is true when any column is a primary key. It is false for events and
        // activity_log, which also makes them read-only in WriteResult.
        var schema = tables.Select(t => new DbTable(t.Schema, t.Name, t.Columns,
            t.Columns.Any(c => c.IsPk))).ToArray();
        return Task.FromResult(new DbSchema(schema));
    }

    /// <summary>
    /// Compare two SQL-ish values: try numeric first (so `2 &gt; 1` sorts numerically), else ordinal
    /// string compare. Either way, null sorts last.
    /// </summary>
    private sealed class DemoValueComparer : IComparer<string?>
    {
        private readonly int sign;
        public DemoValueComparer(bool descending) => sign = descending ? -1 : 1;

        public int Compare(string? x, string? y)
        {
            // Nulls are handled before sign is applied, so they sort last in both directions, and
            // two nulls compare equal.
            if (x is null || y is null) return x is null && y is null ? 0 : (x is null ? 1 : -1);
            // Numeric order applies only when both values parse under the invariant culture. For
            // example, "9" sorts before "10", but "10" against "abc" falls back to ordinal
            // comparison.
            if (decimal.TryParse(x, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var a) &&
                decimal.TryParse(y, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var b))
                return sign * a.CompareTo(b);
            return sign * string.CompareOrdinal(x, y);
        }
    }

    public Task<DbPage> GetPageAsync(string connId, DbTableRef table, string? where,
        int page, int pageSize, string? orderBy = null, bool descending = false, CancellationToken ct = default)
    {
        var t = Find(connId, table);
        // A missing table is reported through the page's Error rather than thrown.
        if (t is null) return Task.FromResult(new DbPage(Array.Empty<DbColumn>(), Array.Empty<IReadOnlyList<string>>(), 0, false, Error: "Table not found."));
        // A negative page becomes 0. A page size of zero or less becomes 50, and larger sizes are
        // capped, so 1000 becomes 500.
        page = Math.Max(0, page);
        pageSize = Math.Clamp(pageSize <= 0 ? 50 : pageSize, 1, 500);
        var hasPk = t.Columns.Any(c => c.IsPk);
        if (!string.IsNullOrWhiteSpace(orderBy))
        {
            // The column name must match exactly, including case.
            var ordinal = Array.FindIndex(t.Columns, c => string.Equals(c.Name, orderBy, StringComparison.Ordinal));
            if (ordinal < 0) return Task.FromResult(new DbPage(Array.Empty<DbColumn>(), Array.Empty<IReadOnlyList<string>>(), 0, false, Error: $"Unknown column '{orderBy}'."));
            // The reported total is the sample size, so paging over a sorted view stops at the
            // cap.
            var sampled = Math.Min(t.Total, DemoSortCap);
            // OrderBy is stable, so rows with equal values keep their index order.
            var sortedRows = Enumerable.Range(0, sampled).Select(t.Row)
                .OrderBy(r => r[ordinal], new DemoValueComparer(descending))
                .Skip(page * pageSize).Take(pageSize)
                .Select(r => (IReadOnlyList<string>)r).ToList();
            return Task.FromResult(new DbPage(t.Columns, sortedRows, sampled, hasPk));
        }
        // Indices past Total are never generated. For tags (36 rows), page 0 of 50 returns 36 rows
        // and page 1 returns none.
        var start = page * pageSize;
        var rows = new List<IReadOnlyList<string>>();
        for (var i = start; i < Math.Min(start + pageSize, t.Total); i++)
            rows.Add(t.Row(i));
        return Task.FromResult(new DbPage(t.Columns, rows, t.Total, hasPk));
    }

    public Task<DbWriteResult> InsertAsync(string connId, DbTableRef table, IReadOnlyDictionary<string, string?> values, CancellationToken ct = default)
        => WriteResult(connId, table);

    public Task<DbWriteResult> UpdateAsync(string connId, DbTableRef table, IReadOnlyDictionary<string, string?> key, IReadOnlyDictionary<string, string?> values, CancellationToken ct = default)
        => WriteResult(connId, table);

    public Task<DbWriteResult> DeleteAsync(string connId, DbTableRef table, IReadOnlyDictionary<string, string?> key, CancellationToken ct = default)
        => WriteResult(connId, table);

    // Demo data is synthesized deterministically: pretend writes succeed, but nothing is persisted.
    private static Task<DbWriteResult> WriteResult(string connId, DbTableRef table)
    {
        var t = Find(connId, table);
        // A table that cannot be found falls through to the success result. Only a found table
        // without a primary key is refused.
        if (t is not null && !t.Columns.Any(c => c.IsPk))
            return Task.FromResult(new DbWriteResult(false, Error: "This table has no primary key — it is read-only."));
        return Task.FromResult(new DbWriteResult(true));
    }

    /// <summary>
    /// Matching is by table name only, compared ordinally; the schema part of the reference is not
    /// consulted.
    /// </summary>
    private static DemoTable? Find(string connId, DbTableRef table)
        => Catalog.TryGetValue(connId, out var ts) ? ts.FirstOrDefault(t => string.Equals(t.Name, table.Name, StringComparison.Ordinal)) : null;
}
