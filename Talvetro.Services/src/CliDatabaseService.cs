using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// <see cref="IDatabaseService"/> backed by a helper process per
/// connection. Requests go to the helper, which holds the database
/// driver.
/// <para>
/// The store hands over a runtime-resolved connection string, and
/// credentials are never logged. Every helper failure that reaches the
/// caller is a <see cref="DbCliException"/> whose message is presentable
/// to the developer.
/// </para>
/// </summary>
public sealed class CliDatabaseService : IDatabaseService, IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the string enum converter
    /// makes DbEngine and other enums travel as names rather than numbers, both in requests sent to
    /// the helper and in results read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Ceiling per operation.</summary>
    private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(30);

    /// <summary>A channel that sits idle this long is closed.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The sweep only checks; a channel can therefore outlive IdleTimeout by up to one interval,
    /// about eleven minutes in the worst case.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(1);

    private readonly IDatabaseConnectionStore store;
    private readonly IOptionsMonitor<TalvetroOptions> options;
    private readonly ConcurrentDictionary<string, CliChannel> channels = new(StringComparer.Ordinal);

    /// <summary>
    /// Serialises channel *spawn* only (never a request on an open
    /// channel): two concurrent first-openers for one connection would
    /// otherwise both spawn a helper and orphan one.
    /// </summary>
    private readonly SemaphoreSlim spawnGate = new(1, 1);
    private readonly Timer sweeper;
    private bool disposed;

    public CliDatabaseService(
        IDatabaseConnectionStore store,
        IOptionsMonitor<TalvetroOptions> options)
    {
        this.store = store;
        this.options = options;
        // The first sweep runs one interval after construction and then repeats; the callback
        // ignores its state argument.
        sweeper = new Timer(_ => ReapIdle(), null, SweepInterval, SweepInterval);
    }

    public async Task<DbTestResult> TestAsync(DbConnectionDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        string? cs = store.BuildConnectionString(draft);
        if (cs is null)
            return new DbTestResult(false, "Fill in the required connection fields first.");

        try
        {
            // Probe on a throwaway channel, never a warm one.
            await using var probe = await CliChannel.OpenAsync(
                ResolveExe(), draft.Engine, cs, OpTimeout, ct).ConfigureAwait(false);
            // The probe channel is disposed by the await using even when the call throws, so a
            // failed test leaves no helper behind.
            JsonElement data = await probe.CallAsync("test", null, OpTimeout, ct).ConfigureAwait(false);
            return Read<DbTestResult>(data);
        }
        catch (DbCliException ex)
        {
            // Test failures are returned, not thrown, so the caller always gets a result it can
            // show.
            return new DbTestResult(false, ex.Message);
        }
    }

    public async Task<DbSchema> GetSchemaAsync(string connId, CancellationToken ct = default)
    {
        if (!TryResolve(connId, out DbEngine engine, out string? cs, out string? error))
            return new DbSchema(Array.Empty<DbTable>(), error);

        try
        {
            JsonElement data = await CallAsync(
                connId, engine, cs!, "schema", null, ct).ConfigureAwait(false);
            return Read<DbSchema>(data);
        }
        catch (DbCliException ex)
        {
            return new DbSchema(Array.Empty<DbTable>(), ex.Message);
        }
    }

    public async Task<DbPage> GetPageAsync(
        string connId,
        DbTableRef table,
        string? where,
        int page,
        int pageSize,
        string? orderBy = null,
        bool descending = false,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (!TryResolve(connId, out DbEngine engine, out string? cs, out string? error))
            return EmptyPage(error);

        try
        {
            JsonElement data = await CallAsync(
                connId, engine, cs!, "page",
                new { table, where, page, pageSize, orderBy, descending },
                ct).ConfigureAwait(false);
            return Read<DbPage>(data);
        }
        catch (DbCliException ex)
        {
            return EmptyPage(ex.Message);
        }
    }

    public Task<DbWriteResult> InsertAsync(
        string connId,
        DbTableRef table,
        IReadOnlyDictionary<string, string?> values,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The argument object is built lazily, only after the connection resolves, so an unknown
        // connection never builds it.
        return WriteAsync(connId, "insert", () => new { table, values }, ct);
    }

    public Task<DbWriteResult> UpdateAsync(
        string connId,
        DbTableRef table,
        IReadOnlyDictionary<string, string?> key,
        IReadOnlyDictionary<string, string?> values,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        return WriteAsync(connId, "update", () => new { table, key, values }, ct);
    }

    public Task<DbWriteResult> DeleteAsync(
        string connId,
        DbTableRef table,
        IReadOnlyDictionary<string, string?> key,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        return WriteAsync(connId, "delete", () => new { table, key }, ct);
    }

    private async Task<DbWriteResult> WriteAsync(
        string connId, string op, Func<object> args, CancellationToken ct)
    {
        if (!TryResolve(connId, out DbEngine engine, out string? cs, out string? error))
            return new DbWriteResult(false, error);

        try
        {
            JsonElement data = await CallAsync(
                connId, engine, cs!, op, args(), ct).ConfigureAwait(false);
            return Read<DbWriteResult>(data);
        }
        catch (DbCliException ex)
        {
            return new DbWriteResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Runs one request on the connection's warm channel. Any
    /// <see cref="DbCliException"/> retires the channel before it is
    /// rethrown — the next call respawns.
    /// </summary>
    private async Task<JsonElement> CallAsync(
        string connId, DbEngine engine, string cs, string op, object? args, CancellationToken ct)
    {
        CliChannel channel = await GetChannelAsync(connId, engine, cs, ct).ConfigureAwait(false);
        try
        {
            // Only DbCliException retires the channel; cancellation or other exceptions pass
            // through and leave it in the map.
            return await channel.CallAsync(op, args, OpTimeout, ct).ConfigureAwait(false);
        }
        catch (DbCliException)
        {
            // The channel is dropped before rethrowing, so a helper left in an unknown state is
            // never reused.
            Drop(connId, channel);
            throw;
        }
    }

    /// <summary>
    /// The connection's channel, keyed by the store's ConnId.
    /// <para>
    /// Double-checked under <see cref="spawnGate"/> so concurrent
    /// first-openers spawn exactly one helper; a channel that is no
    /// longer usable or whose connection string no longer matches
    /// (credentials edited in place) is retired and respawned.
    /// </para>
    /// </summary>
    private async Task<CliChannel> GetChannelAsync(
        string connId, DbEngine engine, string cs, CancellationToken ct)
    {
        if (channels.TryGetValue(connId, out CliChannel? existing))
        {
            // A channel is reused only while it is usable and was opened with the exact same
            // connection string, so an edit to the stored connection takes effect on the next
            // call.
            if (existing.IsUsable && string.Equals(existing.ConnectionString, cs, StringComparison.Ordinal))
                return existing;
            // This removal happens outside the gate; Drop only removes the entry if it still
            // points at this instance, so a replacement made by a concurrent caller survives.
            Drop(connId, existing);
        }

        // The wait honours cancellation; a cancelled waiter never acquired the gate, so it reaches
        // neither the try block nor the Release.
        await spawnGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check: another caller may have spawned while we waited.
            if (channels.TryGetValue(connId, out CliChannel? raced) && raced.IsUsable
                && string.Equals(raced.ConnectionString, cs, StringComparison.Ordinal))
            {
                return raced;
            }

            var channel = await CliChannel.OpenAsync(
                ResolveExe(), engine, cs, OpTimeout, ct).ConfigureAwait(false);
            // Plain assignment overwrites any entry still present; the earlier Drop has already
            // disposed of a stale one.
            channels[connId] = channel;
            return channel;
        }
        finally
        {
            spawnGate.Release();
        }
    }

    /// <summary>Removes <paramref name="channel"/> for
    /// <paramref name="connId"/> unless another caller already replaced
    /// it, and disposes it.</summary>
    private void Drop(string connId, CliChannel channel)
    {
        // The check and the removal are two steps, so a channel swapped in between them can be
        // removed as well; that costs at most one respawn on the next call.
        if (channels.TryGetValue(connId, out CliChannel? current) && ReferenceEquals(current, channel))
            channels.TryRemove(connId, out _);
        // Disposal is fire-and-forget so callers and the timer callback never wait on a helper
        // shutting down.
        _ = DisposeQuietlyAsync(channel);
    }

    /// <summary>Idle pass: closes channels untouched past
    /// <see cref="IdleTimeout"/> and any that died on their own.</summary>
    private void ReapIdle()
    {
        // The timer can still fire while DisposeAsync runs; this flag stops a late sweep from
        // touching channels being torn down.
        if (disposed) return;
        DateTimeOffset cutoff = DateTimeOffset.UtcNow - IdleTimeout;
        // A snapshot is taken so Drop can remove entries while the loop runs.
        foreach ((string id, CliChannel channel) in channels.ToArray())
        {
            if (!channel.IsUsable || channel.LastUsed < cutoff)
                Drop(id, channel);
        }
    }

    private static async Task DisposeQuietlyAsync(CliChannel channel)
    {
        try { await channel.DisposeAsync().ConfigureAwait(false); }
        catch { /* a helper that will not die is the OS's problem */ }
    }

    /// <summary>The helper executable, or <see cref="DbCliException"/> —
    /// missing helper is a presentable, actionable message, not a crash.</summary>
    private string ResolveExe()
    {
        try
        {
            return BundledCliLocator.Resolve(
                "talvetro-db", options.CurrentValue.DbCliPath, "Talvetro__DbCliPath");
        }
        catch (CliNotFoundException ex)
        {
            throw new DbCliException(ex.Message, "cli_missing");
        }
    }

    /// <summary>
    /// Looks the connection up and builds its runtime connection string
    /// without ever putting the password in logs or exceptions.
    /// </summary>
    private bool TryResolve(string connId, out DbEngine engine, out string? cs, out string? error)
    {
        engine = default;
        // Set to an empty string rather than null so callers can pass cs! after a true return; on
        // false it is not meant to be read.
        cs = "";

        DbConnection? connection = store.Get(connId);
        if (connection is null)
        {
            error = "Connection not found.";
            return false;
        }

        engine = connection.Engine;
        // The connection string is rebuilt on every call rather than cached, which is what lets
        // GetChannelAsync notice edited credentials.
        string? built = store.BuildConnectionString(connId);
        if (built is null)
        {
            error = "This connection is missing required details.";
            return false;
        }

        cs = built;
        error = null;
        return true;
    }

    private static T Read<T>(JsonElement element)
    {
        // Undefined means the helper response carried no data element at all.
        if (element.ValueKind == JsonValueKind.Undefined)
            throw new DbCliException("The database helper returned no result.", "desync");

        // Deserializing a literal JSON null gives null for reference types, which is reported as a
        // desync rather than returned.
        T? value = element.Deserialize<T>(Json);
        if (value is null)
            throw new DbCliException("The database helper returned an unreadable result.", "desync");
        return value;
    }

    private static DbPage EmptyPage(string? error)
        => new(Array.Empty<DbColumn>(), Array.Empty<IReadOnlyList<string?>>(),
               Total: 0, HasPk: false, Error: error);

    public async ValueTask DisposeAsync()
    {
        disposed = true;
        // The timer is stopped before channels are closed so no sweep races the final disposal.
        await sweeper.DisposeAsync().ConfigureAwait(false);
        foreach ((_, CliChannel channel) in channels.ToArray())
            await DisposeQuietlyAsync(channel).ConfigureAwait(false);
        channels.Clear();
        // The gate is disposed last; a GetChannelAsync still waiting on it at this point will fail
        // with ObjectDisposedException.
        spawnGate.Dispose();
    }
}
