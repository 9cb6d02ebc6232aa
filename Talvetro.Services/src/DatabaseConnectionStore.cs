using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// Database connection profiles, grouped per workspace folder, persisted at
/// <c>{StateDir}/databases.json</c>. A small JSON file rewritten atomically on every change.
///
/// PostgreSQL passwords are never stored in plain text — they're encrypted with ASP.NET
/// Core Data Protection (<see href="https://learn.microsoft.com/aspnet/core/security/data-protection/introduction">
/// scoped to the machine/user profile</see>). The connection string is assembled here, on demand —
/// the public <see cref="DbConnection"/> record never carries the password.
/// </summary>
public sealed class DatabaseConnectionStore : IDatabaseConnectionStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    // The persisted shape embeds the encrypted password alongside everything else — the
    // public DbConnection record (returned to the UI) never carries it, only the secret flag.
    private sealed record StoredDbConnection(
        string Id,
        string Name,
        DbEngine Engine,
        string? Host,
        int? Port,
        string? Database,
        string? User,
        string? ProtectedPassword,
        string? File,
        string Folder,
        bool Enabled);

    private readonly string file;
    private readonly IDataProtector protector;
    private readonly object gate = new();
    private List<StoredDbConnection> connections = [];

    public DatabaseConnectionStore(IOptionsMonitor<TalvetroOptions> options, IDataProtectionProvider dataProtection)
    {
        file = Path.Combine(options.CurrentValue.StateDir, "databases.json");
        // The purpose string scopes the protector; changing it leaves every password already on
        // disk unreadable, which TryUnprotect then turns into "no password".
        protector = dataProtection.CreateProtector("Talvetro.Database.ConnectionSecret.v1");
        Load();
    }

    public IReadOnlyList<DbConnection> GetForFolder(string folder)
    {
        lock (gate)
        {
            return connections
                .Where(c => string.Equals(c.Folder, folder, StringComparison.Ordinal))
                .Select(ToPublic)
                .ToArray();
        }
    }

    public bool HasAny()
    {
        lock (gate)
        {
            return connections.Count > 0;
        }
    }

    public DbConnection? Get(string id)
    {
        lock (gate)
        {
            return connections.FirstOrDefault(x => x.Id == id) is { } c ? ToPublic(c) : null;
        }
    }

    public DbConnection Save(DbConnectionDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var name = string.IsNullOrWhiteSpace(draft.Name) ? "Connection" : draft.Name.Trim();
        if (string.IsNullOrWhiteSpace(draft.Folder))
            throw new ArgumentException("A workspace folder is required.", nameof(draft));

        lock (gate)
        {
            // Editing keeps the existing entry (and its password when the draft leaves the
            // password field blank). Engine-specific fields not relevant to the engine are
            // normalized away (e.g. switching a PostgreSQL connection to SQLite keeps nothing
            // of the Postgres-only host/port/credentials).
            var existingIdx = draft.Id is null
                ? -1
                : connections.FindIndex(c => c.Id == draft.Id);
            var existing = existingIdx >= 0 ? connections[existingIdx] : null;

            // A blank password on edit keeps the old cipher, so clearing a saved password through
            // this path is not possible; a non-PostgreSQL engine always drops it.
            string? protectedPassword = draft.Engine is DbEngine.Postgres
                ? string.IsNullOrEmpty(draft.Password)
                    ? existing?.ProtectedPassword
                    : protector.Protect(draft.Password)
                : null;

            // Data Protection errors intentionally propagate to the caller rather than
            // silently storing the secret.
            var stored = new StoredDbConnection(
                Id: existing?.Id ?? NewId(name),
                Name: name,
                Engine: draft.Engine,
                Host: draft.Engine is DbEngine.Postgres ? draft.Host?.Trim() : null,
                Port: draft.Engine is DbEngine.Postgres ? draft.Port : null,
                Database: draft.Engine is DbEngine.Postgres ? draft.Database?.Trim() : null,
                User: draft.Engine is DbEngine.Postgres ? draft.User?.Trim() : null,
                ProtectedPassword: protectedPassword,
                File: draft.Engine is DbEngine.Sqlite ? draft.File?.Trim() : null,
                Folder: draft.Folder,
                Enabled: draft.Enabled);

            if (existingIdx >= 0)
                connections[existingIdx] = stored;
            else
                connections.Add(stored);

            // Save errors are swallowed, so the in-memory change stands even when the file could
            // not be written.
            Save();
            return ToPublic(stored);
        }
    }

    public DbConnection SetEnabled(string id, bool enabled)
    {
        lock (gate)
        {
            var idx = connections.FindIndex(c => c.Id == id);
            if (idx < 0)
                throw new ArgumentException($"No database connection with id '{id}'.", nameof(id));

            var updated = connections[idx] with { Enabled = enabled };
            connections[idx] = updated;
            Save();
            return ToPublic(updated);
        }
    }

    public void Remove(string id)
    {
        lock (gate)
        {
            if (connections.RemoveAll(c => c.Id == id) > 0)
                Save();
        }
    }

    public string? BuildConnectionString(string id)
    {
        lock (gate)
        {
            return connections.FirstOrDefault(x => x.Id == id) is not { } c
                ? null
                : BuildConnectionString(c, c.ProtectedPassword);
        }
    }

    /// <summary>
    /// Assembles a connection string from an unsaved draft (used by test-connection, so users
    /// can verify credentials before persisting them). When the draft leaves the password
    /// blank and <see cref="DbConnectionDraft.Id"/> points at an existing connection, the
    /// stored (encrypted) password is reused — same save semantics as for a managed entry.
    /// </summary>
    public string? BuildConnectionString(DbConnectionDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        lock (gate)
        {
            // Only a PostgreSQL draft with a blank password falls back to the stored cipher; a
            // typed password always wins, and a draft without an Id has nothing to reuse.
            var cipher = draft.Engine is DbEngine.Postgres && string.IsNullOrEmpty(draft.Password)
                ? draft.Id is null
                    ? null
                    : connections.FirstOrDefault(x => x.Id == draft.Id)?.ProtectedPassword
                : null;

            // The stub keeps every field whatever the engine, unlike Save, so a test run sees
            // exactly what was typed; the cipher and plain password travel separately rather than
            // in the stub.
            var stub = new StoredDbConnection(
                Id: draft.Id ?? "",
                Name: draft.Name,
                Engine: draft.Engine,
                Host: draft.Host?.Trim(),
                Port: draft.Port,
                Database: draft.Database?.Trim(),
                User: draft.User?.Trim(),
                ProtectedPassword: null,
                File: draft.File?.Trim(),
                Folder: draft.Folder,
                Enabled: draft.Enabled);

            var plainPassword = draft.Engine is DbEngine.Postgres && !string.IsNullOrEmpty(draft.Password)
                ? draft.Password
                : null;

            return BuildConnectionString(stub, cipher, plainPassword);
        }
    }

    /// <summary>
    /// The connection string builder escapes values — string concatenation here would break
    /// on hosts/passwords containing ';' or '='.
    /// </summary>
    private string? BuildConnectionString(StoredDbConnection c, string? cipher, string? plainPassword = null)
    {
        if (c.Engine is DbEngine.Sqlite)
        {
            if (string.IsNullOrWhiteSpace(c.File)) return null;
            var sb = new System.Data.Common.DbConnectionStringBuilder { ["Data Source"] = c.File, ["Mode"] = "ReadWrite" };
            return sb.ToString();
        }

        // Host and database are the minimum for PostgreSQL; returning null lets callers report the
        // profile as incomplete.
        if (string.IsNullOrWhiteSpace(c.Host) || string.IsNullOrWhiteSpace(c.Database)) return null;

        // A typed password takes precedence over the stored cipher; if the cipher cannot be
        // decrypted the string is built without a password instead of failing.
        var password = plainPassword ?? (cipher is null ? null : TryUnprotect(cipher));

        var pg = new System.Data.Common.DbConnectionStringBuilder
        {
            ["Host"] = c.Host,
            ["Port"] = c.Port ?? 5432,
            ["Database"] = c.Database,
            ["Username"] = string.IsNullOrWhiteSpace(c.User) ? "postgres" : c.User,
            ["Timeout"] = 10,
            ["Command Timeout"] = 30,
        };
        // Omitted rather than set empty so that no Password key appears at all when none is known.
        if (!string.IsNullOrEmpty(password)) pg["Password"] = password;
        return pg.ToString();
    }

    private string? TryUnprotect(string cipher)
    {
        try { return protector.Unprotect(cipher); }
        catch { return null; } // unreadable secret (different machine/user) — treat as no password, not a crash
    }

    private static DbConnection ToPublic(StoredDbConnection c) =>
        new(c.Id, c.Name, c.Engine, c.Host, c.Port, c.Database, c.User, c.File, c.Folder, c.Enabled,
            HasSecret: !string.IsNullOrEmpty(c.ProtectedPassword));

    private string NewId(string name)
    {
        var baseId = Slug(name);
        var candidate = baseId;
        // Suffixes start at 2, so two connections named "Prod DB" get ids "prod-db" and
        // "prod-db-2". Ids are only generated for new entries, so renaming never changes an id.
        for (var n = 2; connections.Any(c => c.Id == candidate); n++)
            candidate = $"{baseId}-{n}";
        return candidate;
    }

    private static string Slug(string name)
    {
        var sb = new StringBuilder();
        foreach (var ch in name.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (ch is ' ' or '-' or '.' or '_' && sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var s = sb.ToString().Trim('-');
        // A name with no letters or digits still needs an id; NewId then suffixes it ("conn-2") on
        // collision.
        return string.IsNullOrEmpty(s) ? "conn" : s;
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(file)) return;
            // A JSON "null" deserializes to null, so fall back to an empty list to keep
            // connections non-null.
            connections = JsonSerializer.Deserialize<List<StoredDbConnection>>(File.ReadAllText(file)) ?? [];
        }
        catch
        {
            // Corrupt/unreadable state — start empty rather than crash; the next save rewrites it.
            connections = [];
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(connections, JsonOpts));
            // Writing a temp file then replacing keeps the old file intact if serialization or the
            // write fails partway; File.Replace needs the target to exist, hence the Move for the
            // first save.
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }
        catch
        {
            // Persistence is best-effort — in-memory state is already updated.
        }
    }
}
