using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// Speichert die globale Gitea-Verbindung protected at rest bei
/// <c>TalvetroOptions.StateDir</c>/gitea.json — das PAT ist ein lang lebendes
/// Maschinen-Credential und darf niemals im Klartext auf Platte liegen.
/// </summary>
public sealed class GiteaConnectionStore : IGiteaConnectionStore
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true
    };

    private readonly string _file;
    private readonly IDataProtector _protector;
    /// <summary>
    /// Guards both the cached connection and the file, so reads never see a save in progress.
    /// </summary>
    private readonly object _gate = new();
    private GiteaConnection? _connection;

    public GiteaConnectionStore(IOptionsMonitor<TalvetroOptions> options,
        IDataProtectionProvider dataProtection)
    {
        // StateDir is read once; later option changes do not move the file.
        _file = Path.Combine(options.CurrentValue.StateDir, "gitea.json");
        // The purpose string isolates these ciphertexts: a protector created with any other
        // purpose cannot unprotect them, so changing it makes existing files unreadable.
        _protector = dataProtection.CreateProtector("Talvetro.Gitea.Token.v1");
        Load();
    }

    public GiteaConnection? Get()
    {
        lock (_gate) return _connection;
    }

    public void Save(GiteaConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        lock (_gate)
        {
            _connection = connection;
            Persist();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _connection = null;
            try
            {
                if (File.Exists(_file)) File.Delete(_file);
            }
            catch
            {
                // Clear ist idempotent; Eintrag ist durch null im Prozess ausgelöscht.
            }
        }
    }

    /// <summary>
    /// Any failure, including a wrong key or malformed JSON, leaves the store empty and the file
    /// untouched; the constructor never throws from here.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_file)) return;
            var stored = System.Text.Json.JsonSerializer.Deserialize<StoredConnection>(
                File.ReadAllText(_file));
            // A file without a protected token counts as not connected rather than as a connection
            // with an empty token.
            if (stored is null || string.IsNullOrEmpty(stored.ProtectedToken)) return;
            var token = _protector.Unprotect(stored.ProtectedToken);
            _connection = new GiteaConnection(stored.ServerUrl, stored.Login, token);
        }
        catch
        {
            // Der Schlüssel hat sich geändert (DataProtection) o. Ä. →
            // die unlesbare Datei bleibt liegen, verborgen als "nicht verbunden".
            _connection = null;
        }
    }

    /// <summary>
    /// Called only under _gate, so the temp file is never written by two saves at once.
    /// </summary>
    private void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var stored = _connection is null ? null : new StoredConnection(
                _connection.ServerUrl, _connection.Login,
                _protector.Protect(_connection.Token));
            var json = System.Text.Json.JsonSerializer.Serialize(stored, JsonOpts);
            // Writing to a side file first keeps a half-written gitea.json from ever replacing a
            // good one.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, json);
            // Existiert das Ziel bereits, wird es atomar ersetzt.
            if (File.Exists(_file))
                File.Replace(tmp, _file, destinationBackupFileName: null);
            else
                File.Move(tmp, _file);
        }
        catch
        {
            // Persistenz ist best-effort — scheitert sie, bleibt die Verbindung
            // zumindest bis zum Prozessende im Speicher gültig.
        }
    }

    private sealed record StoredConnection(string ServerUrl, string Login, string ProtectedToken);
}
