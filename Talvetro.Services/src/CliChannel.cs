/*
 * Runs an external helper process as a long-lived connection and exchanges one JSON line per
 * request over its redirected standard streams. OpenAsync starts the process, wraps it, and sends
 * an "open" call whose reply must carry the expected protocol number; on any failure it disposes
 * the channel. CallAsync holds a one-slot gate for the whole write-then-read exchange, so replies
 * pair with requests by id. A timeout, cancellation, malformed line, mismatched id or closed
 * output sets a shared faulted flag, after which IsUsable is false and later calls throw. Standard
 * error is collected in the background into a bounded tail that appears in crash messages.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Talvetro.Services;

/// <summary>
/// One open connection held by the bundled <c>talvetro-db</c> helper. The helper runs
/// <c>--serve</c>: newline-delimited JSON request/response on its standard streams.
/// Requests on one channel are serialized.
/// </summary>
internal sealed class CliChannel : IAsyncDisposable
{
    public string ConnectionString { get; private init; } = "";

    /// <summary>
    /// Starts at construction time and is refreshed only by calls that pass the usable check.
    /// </summary>
    public DateTimeOffset LastUsed { get; private set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Cap on the stderr tail in characters; older text is cut from the front.
    /// </summary>
    private const int StderrKeepChars = 4096;

    /// <summary>
    /// Web defaults give camelCase names, so a request serializes as "id", "op" and "args"; enums
    /// become strings and null members are omitted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Process process;
    private readonly StreamWriter stdin;
    private readonly StreamReader stdout;
    /// <summary>
    /// Single permit, held across both the write and the read, so two callers never interleave
    /// lines on the streams.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly StringBuilder stderrTail = new();
    /// <summary>
    /// Incremented only under the gate; the "open" request gets id 1.
    /// </summary>
    private int nextId;
    /// <summary>
    /// Never cleared once set; a faulted channel has to be replaced.
    /// </summary>
    private bool faulted;

    private CliChannel(Process process)
    {
        this.process = process;
        stdin = process.StandardInput;
        stdout = process.StandardOutput;
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // The handler runs on a background thread while Down reads the same buffer.
            lock (stderrTail)
            {
                stderrTail.AppendLine(e.Data);
                // For example, a length of 4100 removes the first 4 characters, keeping the newest
                // 4096.
                if (stderrTail.Length > StderrKeepChars)
                    stderrTail.Remove(0, stderrTail.Length - StderrKeepChars);
            }
        };
        // Reading stderr continuously keeps a full error pipe from stalling the helper.
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Spawns <c>talvetro-db --serve</c> and opens <paramref name="connectionString"/> in it.
    /// Throws <see cref="DbCliException"/> if the helper is missing or the connection fails.
    /// </summary>
    public static async Task<CliChannel> OpenAsync(
        string exePath, DbEngine engine, string connectionString, TimeSpan timeout, CancellationToken ct)
    {
        var start = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // UTF-8 without a byte-order mark.
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        start.ArgumentList.Add("--serve");

        Process process;
        try
        {
            process = Process.Start(start) ?? throw new DbCliException(
                $"Could not start the database helper at '{exePath}'.", "cli_missing");
        }
        catch (Exception ex) when (ex is not DbCliException)
        {
            // The filter lets the null-result exception pass unwrapped; other start failures, such
            // as a missing file, also become "cli_missing".
            throw new DbCliException($"Could not start the database helper at '{exePath}': {ex.Message}", "cli_missing");
        }

        var channel = new CliChannel(process) { ConnectionString = connectionString };
        try
        {
            var hello = await channel.CallAsync("open", new { engine, connectionString }, timeout, ct).ConfigureAwait(false);
            // A reply without a protocol property counts as protocol 0.
            var protocol = hello.TryGetProperty("protocol", out var p) ? p.GetInt32() : 0;
            if (protocol != DbCliProtocol.Version)
                throw new DbCliException(
                    $"The database helper speaks protocol {protocol}, this app expects {DbCliProtocol.Version}. The bundled talvetro-db is out of step with the app.",
                    "protocol_mismatch");
            return channel;
        }
        catch
        {
            // Covers the protocol mismatch too, so a rejected helper process is shut down before
            // the error propagates.
            await channel.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>One request/response exchange. <paramref name="args"/> travels as a JSON object.</summary>
    public async Task<JsonElement> CallAsync(string op, object args, TimeSpan timeout, CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked after taking the gate, so a fault left by the previous caller is seen here.
            if (!IsUsable) throw Down();
            LastUsed = DateTimeOffset.UtcNow;

            var id = ++nextId;
            var request = JsonSerializer.Serialize(new { id, op, args }, Json);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline spans the write, flush and read together.
            cts.CancelAfter(timeout);
            try
            {
                await stdin.WriteLineAsync(request.AsMemory(), cts.Token).ConfigureAwait(false);
                await stdin.FlushAsync(cts.Token).ConfigureAwait(false);
                var response = await stdout.ReadLineAsync(cts.Token).ConfigureAwait(false);
                // A null line means the helper closed its output, which is treated as the process
                // going down.
                if (response is null) throw Down();
                return Parse(response, id);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // CancellationTokenSource.CancelAfter, not proof the user meant to cancel.
                Fault();
                // The caller's token is not cancelled, so the linked source fired from the
                // timeout.
                throw new DbCliException(
                    $"The database helper did not respond within {timeout.TotalSeconds:0}s.", "timeout");
            }
            catch (OperationCanceledException)
            {
                // Cancelled mid-exchange: a reply may still be unread, so the stream is out of step.
                Fault();
                // Genuine cancellation still faults the channel but surfaces as the original
                // cancellation exception.
                throw;
            }
        }
        finally
        {
            // Runs on every path, so waiting callers proceed and then find the channel unusable.
            gate.Release();
        }
    }

    /// <summary>Takes a response line apart: the result, or a <see cref="DbCliException"/> for errors.</summary>
    private JsonElement Parse(string response, int expectedId)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(response); }
        catch (JsonException ex)
        {
            // After a malformed line the stream cannot be trusted any more.
            Fault();
            throw new DbCliException("The database helper sent a malformed response: " + ex.Message, "desync");
        }

        using (doc)
        {
            var root = doc.RootElement;
            // A missing id becomes -1, which never matches because ids start at 1.
            var replyId = root.TryGetProperty("id", out var i) ? i.GetInt32() : -1;
            if (replyId != expectedId)
            {
                // A mismatched id means requests and responses are out of step.
                Fault();
                throw new DbCliException($"The database helper answered request {replyId}, expected {expectedId}.", "desync");
            }

            // Only a literal true counts as success; a helper-reported error does not fault the
            // channel, since the stream is still in step.
            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return root.TryGetProperty("result", out var result) ? result.Clone() : default;

            var message = "The database helper reported an error.";
            var code = "cli_error";
            if (root.TryGetProperty("error", out var err))
            {
                // Null message or code values keep the generic fallbacks.
                if (err.TryGetProperty("message", out var msg)) message = msg.GetString() ?? message;
                if (err.TryGetProperty("code", out var c)) code = c.GetString() ?? code;
            }
            throw new DbCliException(message, code);
        }
    }

    private DbCliException Down()
    {
        Fault();
        string tail;
        lock (stderrTail) tail = stderrTail.ToString().Trim();
        var detail = tail.Length > 0 ? $" Last output: {tail}" : "";
        return new DbCliException($"The database helper stopped unexpectedly.{detail}", "cli_down");
    }

    private void Fault() => faulted = true;

    public bool IsUsable => !faulted && !process.HasExited;

    public async ValueTask DisposeAsync()
    {
        // Set first so IsUsable reports false while shutdown is in progress.
        faulted = true;
        try
        {
            if (!process.HasExited)
            {
                // Closing stdin is the shutdown signal.
                try { stdin.Close(); } catch (IOException) { }
                // Two-second grace period for a clean exit before the whole process tree is
                // killed.
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await process.WaitForExitAsync(wait.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { process.Kill(entireProcessTree: true); }
            }
        }
        catch (InvalidOperationException) { }
        finally
        {
            // Disposal happens whatever the shutdown outcome; an InvalidOperationException during
            // shutdown is ignored.
            process.Dispose();
            gate.Dispose();
        }
    }
}
