/*
 * Keeps a lock-guarded in-memory list of database connection records, seeded with one Postgres
 * entry and one SQLite entry, and serves reads, saves, enable toggles and removals against it.
 * Every member that reads or changes the list takes the same gate lock. Save either replaces the
 * entry whose id matches the draft or appends a new one. Connection strings are placeholder values
 * built from the id.
 */
using System.Collections.Concurrent;

namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IDatabaseConnectionStore"/>: a small in-memory set of plausible connections.
/// </summary>
public sealed class DemoDatabaseConnectionStore : IDatabaseConnectionStore
{
    private readonly object gate = new();
    /// <summary>
    /// Counter for generated ids, so the first draft saved without an id becomes "demo-1". It only
    /// advances when a draft has no id.
    /// </summary>
    private int seq = 1;
    private readonly List<DbConnection> connections = new()
    {
        new DbConnection("atlas-production", "atlas · production", DbEngine.Postgres,
            "db.atlas.example", 5432, "atlas", "atlas_ro", null, "*", true, true),
        new DbConnection("app-db-local", "app.db · local", DbEngine.Sqlite,
            null, null, null, null, "./data/app.db", "*", false, false),
    };

    public IReadOnlyList<DbConnection> GetForFolder(string folder)
    {
        // Returns a copy so callers can enumerate outside the lock while other threads change the
        // list.
        lock (gate) return connections.ToArray();
    }

    public bool HasAny() { lock (gate) return connections.Count > 0; }

    public DbConnection? Get(string id) { lock (gate) return connections.FirstOrDefault(c => c.Id == id); }

    public DbConnection Save(DbConnectionDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        lock (gate)
        {
            // A blank name falls back to "Connection". An empty folder becomes "*", matching the
            // seeded entries.
            var name = string.IsNullOrWhiteSpace(draft.Name) ? "Connection" : draft.Name.Trim();
            var id = draft.Id ?? $"demo-{seq++}";
            // The password itself is not kept. The last argument only records that a Postgres
            // draft carried a non-empty one.
            var val = new DbConnection(id, name, draft.Engine, draft.Host, draft.Port, draft.Database,
                draft.User, draft.File,
                string.IsNullOrEmpty(draft.Folder) ? "*" : draft.Folder, draft.Enabled, draft.Engine == DbEngine.Postgres && !string.IsNullOrEmpty(draft.Password));
            // A draft with no id always appends. A draft whose id is not found also appends,
            // keeping the caller's id.
            var i = draft.Id is null ? -1 : connections.FindIndex(c => c.Id == draft.Id);
            if (i >= 0) connections[i] = val; else connections.Add(val);
            return val;
        }
    }

    public DbConnection SetEnabled(string id, bool enabled)
    {
        lock (gate)
        {
            var i = connections.FindIndex(c => c.Id == id);
            // An unknown id throws here, whereas Remove silently does nothing.
            if (i < 0) throw new ArgumentException($"No database connection with id '{id}'.", nameof(id));
            var val = connections[i] with { Enabled = enabled };
            connections[i] = val;
            return val;
        }
    }

    public void Remove(string id) { lock (gate) connections.RemoveAll(c => c.Id == id); }

    /// <summary>
    /// Returns null for an unknown id so callers can tell a missing connection apart. The draft
    /// overload always returns the same placeholder.
    /// </summary>
    public string? BuildConnectionString(string id)
        => Get(id) is null ? null : $"demo:{id}";
    public string BuildConnectionString(DbConnectionDraft draft)
        => $"demo:draft";
}
