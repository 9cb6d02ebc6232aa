using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// File-backed <see cref="IGitLabConnectionStore"/>. The PAT is persisted under the configured
/// state directory and <b>protected at rest</b> with ASP.NET Core Data Protection, via
/// <c>dataProtection.CreateProtector("Talvetro.GitLab.Token.v1")</c> — encrypted on disk.
/// A stored connection is loaded when the store is constructed, so it survives a restart.
/// </summary>
public sealed class GitLabConnectionStore : IGitLabConnectionStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private sealed record StoredConnection(string ServerUrl, string Login, string ProtectedToken);

    /// <summary>
    /// Guards both the in-memory connection and the file, keeping them in step.
    /// </summary>
    private readonly object gate = new();
    private readonly string file;
    private readonly IDataProtector protector;
    private GitLabConnection? connection;

    public GitLabConnectionStore(IOptionsMonitor<TalvetroOptions> options, IDataProtectionProvider dataProtection)
    {
        file = Path.Combine(options.CurrentValue.StateDir, "gitlab.json");
        // The purpose string scopes the key; changing it makes every previously stored token fail
        // to unprotect, so Load would start signed out.
        protector = dataProtection.CreateProtector("Talvetro.GitLab.Token.v1");
        // Runs before any other member can be called, so no lock is needed here.
        Load(); // best-effort hydrate from a prior Save(), so a stored PAT survives a restart
    }

    public GitLabConnection? Get()
    {
        lock (gate)
        {
            return connection;
        }
    }

    public void Save(GitLabConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        lock (gate)
        {
            this.connection = connection;
            // Persist runs under the lock so concurrent Saves cannot interleave their temp-file
            // writes.
            Persist();
        }
    }

    // Best-effort; the connection is already dropped from memory.
    public void Clear()
    {
        lock (gate)
        {
            connection = null;
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch
            {
                // Leave the token as it is; a later re-sign-in overwrites it.
            }
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(file)) return;
            StoredConnection? stored = JsonSerializer.Deserialize<StoredConnection>(File.ReadAllText(file));
            // A file without a protected token is treated as no sign-in rather than an error.
            if (stored is null || string.IsNullOrEmpty(stored.ProtectedToken)) return;
            string token = protector.Unprotect(stored.ProtectedToken);
            connection = new GitLabConnection(stored.ServerUrl, stored.Login, token);
        }
        catch
        {
            // Corrupt or unrevivable file (e.g. the key ring rolled, invalidating the token) — start unauthenticated.
            connection = null;
        }
    }

    private void Persist()
    {
        try
        {
            string? dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Only the protected token is written; the plain token never reaches disk.
            string json = JsonSerializer.Serialize(
                connection is null ? null : new StoredConnection(
                    connection.ServerUrl, connection.Login, protector.Protect(connection.Token)),
                JsonOpts);
            // Writing to a sibling temp file and then replacing or moving it means a crash
            // mid-write never leaves a half-written gitlab.json for Load to choke on.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(file)) File.Replace(tmp, file, destinationBackupFileName: null);
            else File.Move(tmp, file);
        }
        catch
        {
            // Best-effort: a later Save retries. The in-memory connection still serves this process.
        }
    }
}
