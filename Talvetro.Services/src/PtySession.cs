using System.Buffers;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Porta.Pty;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// Lives on the Talvetro server. Owns exactly one PTY and exposes
/// the stream to any number of observers via channel fan-out.
///
/// PTY output is also written into a ring scrollback so late subscribers
/// and SignalR clients can replay recent state. The scrollback buffer is
/// sized by config.
/// </summary>
public sealed class PtySession : IPtySession, IAsyncDisposable
{
    /// <summary>
    /// Server-wide counter behind <see cref="Seq"/>, incremented once per
    /// constructed session.
    /// </summary>
    private static long seqCounter;

    private readonly IPtyConnection pty;
    private readonly ILogger<PtySession> logger;
    private readonly ScrollbackBuffer scrollback;
    private readonly long idleAfterTicks;
    /// <summary>
    /// An int rather than a bool, so Interlocked.Exchange in DisposeAsync lets only the first
    /// caller run the teardown.
    /// </summary>
    private int disposed;
    private volatile bool stopped;

    private PtySession(
        string id,
        string folder,
        string agentId,
        IPtyConnection pty,
        ScrollbackBuffer scrollback,
        ILogger<PtySession> logger,
        long idleAfterTicks,
        string worktreePath,
        string repoRoot,
        SessionKind kind = SessionKind.Agent,
        string? commandLabel = null,
        string? commandTarget = null)
    {
        Id = id;
        // Interlocked, so sessions constructed concurrently never share a number, and later
        // sessions always get a higher one.
        Seq = Interlocked.Increment(ref seqCounter);
        Folder = folder;
        AgentId = agentId;
        WorktreePath = worktreePath;
        RepoRoot = repoRoot;
        Kind = kind;
        CommandLabel = commandLabel;
        CommandTarget = commandTarget;
        this.pty = pty;
        this.scrollback = scrollback;
        this.logger = logger;
        this.idleAfterTicks = idleAfterTicks;

        // Hooked before the loops start. Once the output is drained, the handler completes exited,
        // cancels stop to end both loops, and completes every observer channel.
        this.pty.ProcessExited += OnProcessExited;

        // Two dedicated loops: one drains PTY output, the other drains an
        // unbounded input queue. Input is decoupled from the output loop so a
        // stalled PTY input pipe (a wide terminal paste can fill the conhost
        // input pipe) cannot freeze the output drain and with it the SignalR
        // delivery of everything else, including this agent's permission prompt.
        _ = Task.Run(ReadLoopAsync);
        _ = Task.Run(InputLoopAsync);

        // A command quicker than this constructor has exited before the hook and raises no event.
        if (this.pty.WaitForExit(0)) ExitAfterDrain(this.pty.ExitCode);
    }

    public string Id { get; }

    /// <summary>Server-wide spawn sequence number, used to drop stale input.</summary>
    public long Seq { get; }
    public string Folder { get; }
    public string WorktreePath { get; }
    /// <summary>The repository root was launched from; <see cref="WorktreePath"/> can be a nested subdirectory.</summary>
    public string RepoRoot { get; }
    public string AgentId { get; }
    public SessionKind Kind { get; }
    /// <summary>Verb the palette asked for (install, test); the shell tab is titled by it.</summary>
    public string? CommandLabel { get; }
    /// <summary>Argument detected at spawn (package name, test findings), prefilled on a rerun.</summary>
    public string? CommandTarget { get; }
    /// <summary>
    /// Null while the process runs. A session disposed before a real exit reports -1.
    /// </summary>
    public int? ExitCode => exited.Task.IsCompletedSuccessfully ? exited.Task.Result : null;

    /// <summary>
    /// One line of context about what this session does, stable across the
    /// agent rewriting its own terminal title. Null until something sets it.
    /// </summary>
    public string? Description => description;

    /// <summary>
    /// Whitespace-only input clears the description; anything else is stored trimmed, e.g. "  build
    /// api " becomes "build api".
    /// </summary>
    public void SetDescription(string? description) =>
        this.description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    public Task<int> ExitedAsync => exited.Task;
    public bool HasExited => exited.Task.IsCompleted;

    /// <summary>Set once the termination command has been dispatched, so it is sent at most once.</summary>
    public bool Stopped => stopped;
    /// <summary>
    /// ReadLoopAsync writes these ticks on another thread, and Volatile.Read returns a whole,
    /// current 64-bit value.
    /// </summary>
    public DateTimeOffset LastOutputUtc => new(Volatile.Read(in lastOutputTicks), TimeSpan.Zero);

    public DateTimeOffset WorkingSinceUtc => new(Volatile.Read(in workingSinceTicks), TimeSpan.Zero);

    /// <summary>Marks the session as being torn down. Purely advisory; the slot is owned by the broker.</summary>
    public void RequestStop() => stopped = true;

    public static async Task<PtySession> CreateAsync(
        string folder,
        string agentId,
        string exec,
        TalvetroOptions options,
        ILogger<PtySession> logger,
        CancellationToken ct = default,
        string? worktreePath = null,
        string? repoRoot = null,
        ISessionEnvProvider? envProvider = null,
        IReadOnlyDictionary<string, string>? workspaceEnv = null,
        IReadOnlyList<string>? commandArgs = null,
        SessionKind kind = SessionKind.Agent,
        string? commandLabel = null,
        string? commandTarget = null)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(agentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(exec);
        ArgumentNullException.ThrowIfNull(options);

        // An empty worktreePath counts as absent. The chosen directory also becomes WorktreePath.
        var effectiveCwd = string.IsNullOrEmpty(worktreePath) ? folder : worktreePath;

        // The provider's marker value must match the id the session uses for
        // commit trailers, hence the preassigned guid handed to the broker.
        var sessionId = Guid.NewGuid().ToString("n");
        var injected = envProvider?.GetSpawnEnvironment(
            new SessionEnvContext(sessionId, effectiveCwd, agentId, repoRoot, worktreePath));

        // InheritedEnvironment returns a fresh dictionary, so BuildEnvironment can mutate it
        // without touching this server's own environment.
        var environment = BuildEnvironment(
            InheritedEnvironment(),
            options.EnvironmentOverrides,
            workspaceEnv,
            injected);

        var resolved = ExecutableResolver.Resolve(exec);
        // A name found neither as a file nor on PATH would only fail inside the spawned child, as a
        // terminal that dies at once; refuse it with a message the page can show. A relative path
        // is taken from the working directory, as the child would.
        if (!File.Exists(Path.Combine(effectiveCwd, resolved)))
        {
            throw new InvalidOperationException($"Cannot start '{exec}': no such program (not a file, and not found on PATH).");
        }

        var ptyOptions = new PtyOptions
        {
            Name = "xterm-256color",
            Cwd = effectiveCwd,
            App = resolved,
            CommandLine = ResolveCommandLine(commandArgs, options.ShellArgs),
            Cols = SeedCols,
            Rows = SeedRows,
            Environment = environment,
        };

        logger.LogInformation(
            "Spawning PTY session in {Cwd} with command {Command} (resolved: {Resolved}) {Args}",
            effectiveCwd, exec, resolved, string.Join(' ', ptyOptions.CommandLine));

        var pty = await PtyProvider.SpawnAsync(ptyOptions, ct).ConfigureAwait(false);
        var scrollback = new ScrollbackBuffer(options.ScrollbackBytes);
        // A negative setting clamps to 0, and then every chunk starts a new round. For example,
        // 1500 ms becomes 15,000,000 ticks.
        var idleAfterTicks = TimeSpan.FromMilliseconds(Math.Max(0, options.ActivityIdleMs)).Ticks;
        // The preassigned guid becomes Id, so the marker value from the provider and Id always
        // agree.
        return new PtySession(sessionId, folder, agentId, pty, scrollback, logger, idleAfterTicks, effectiveCwd, repoRoot, kind, commandLabel, commandTarget);
    }

    // Initial PTY size, kept until the first resize arrives.
    private const int SeedCols = 80;
    private const int SeedRows = 24;

#pragma warning disable CA1822 // Mark members as static

    /// <summary>
    /// Either the user's full command line, or the shell's own startup arguments.
    /// A full command line takes precedence: the palette sends one and nothing
    /// accompanying it.
    /// </summary>
    internal static string[] ResolveCommandLine(
        IReadOnlyList<string>? commandArgs,
        string[]? shellArgs) =>
        commandArgs is null ? shellArgs ?? [] : [.. commandArgs];

    private static Dictionary<string, string> InheritedEnvironment()
    {
        var env = new Dictionary<string, string>();
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Keys are always strings; a value that is not a string becomes empty rather than
            // null.
            env[(string)entry.Key] = entry.Value as string ?? string.Empty;
        }

        return env;
    }

    /// <summary>
    /// Overrides win over the inherited server environment, so config can set or
    /// blank a variable. Workspace values come next, and <paramref name="injected"/>
    /// is applied last and always wins, because awareness markers must be
    /// authoritative.
    /// </summary>
    internal static Dictionary<string, string> BuildEnvironment(
        Dictionary<string, string> inherited,
        IReadOnlyDictionary<string, string> globalOverrides,
        IReadOnlyDictionary<string, string>? workspaceEnv,
        IReadOnlyDictionary<string, string>? injected)
    {
        // Mutates and returns the same dictionary. A later layer replaces an earlier one key by
        // key: overrides X=1, workspace X=2, injected X=3 ends with X=3.
        var env = inherited;
        foreach (var (key, value) in globalOverrides)
        {
            env[key] = value;
        }

        if (workspaceEnv is not null)
        {
            foreach (var (key, value) in workspaceEnv)
            {
                env[key] = value;
            }
        }

        if (injected is not null)
        {
            foreach (var (key, value) in injected)
            {
                env[key] = value;
            }
        }

        return env;
    }
#pragma warning restore CA1822

    public ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default)
    {
        // Input after exit is dropped without an error.
        if (HasExited)
        {
            return ValueTask.CompletedTask;
        }

        // Copy, because the caller owns and may reuse the buffer it hands in.
        // The unbounded channel never blocks, so this returns before the bytes
        // reach the pipe. See InputLoopAsync for why that matters.
        inputQueue.Writer.TryWrite(bytes.ToArray());
        // Completes before the bytes are written. A failed pipe write shows up only in the input
        // loop's debug log.
        return ValueTask.CompletedTask;
    }

    private async Task InputLoopAsync()
    {
        try
        {
            // Cancelling stop ends this loop, and any bytes still queued are discarded. Chunks are
            // written one at a time in enqueue order.
            await foreach (var bytes in inputQueue.Reader.ReadAllAsync(this.stop.Token).ConfigureAwait(false))
            {
                // WriteAsync here is what can block, when the conhost input pipe is
                // full. Only this loop waits; output keeps flowing meanwhile.
                await this.pty.WriterStream.WriteAsync(bytes, this.stop.Token).ConfigureAwait(false);
                // Flushed per chunk so a keystroke reaches the process without waiting for more
                // input.
                await this.pty.WriterStream.FlushAsync(this.stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            this.logger.LogDebug(ex, "PTY input loop ended with exception");
        }
    }

    public int Cols => cols;
    public int Rows => rows;

    public ValueTask ResizeAsync(int cols, int rows, CancellationToken ct = default)
    {
        // Non-positive sizes and resizes after exit are ignored; the recorded geometry stays as it
        // was.
        if (cols <= 0 || rows <= 0 || this.HasExited)
        {
            return ValueTask.CompletedTask;
        }

        try
        {
            this.pty.Resize(cols, rows);
            // Record the geometry for the snapshot, so the browser replays the
            // output it was handed into a terminal of the same width.
            this.cols = cols;
            this.rows = rows;
        }
        catch (Exception ex)
        {
            this.logger.LogDebug(ex, "PTY resize failed (cols={Cols}, rows={Rows})", cols, rows);
        }

        return ValueTask.CompletedTask;
    }
#pragma warning restore IDE0060

    /// <summary>
    /// Subscribe to the live stream. Returns an IAsyncEnumerable the caller
    /// can iterate. Cancelling the token disposes the subscription and stops
    /// the enumerator — callers should bound the subscription with a token
    /// tied to the PTY's exit.
    ///
    /// The subscriber is registered before the scrollback snapshot is taken,
    /// so bytes written in between land in the channel and follow the
    /// snapshot rather than going missing. The rare byte that lands in both
    /// is a harmless double-feed.
    /// </summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> Subscribe(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Capacity counts chunks, not bytes. A slow viewer loses its oldest chunks and sees a gap,
        // while ReadLoopAsync's TryWrite never waits for it.
        var bounded = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(1024)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });

        lock (observersGate)
        {
            // Checked under the same lock that exit and dispose use to clear observers. A
            // subscriber is therefore either completed here or still listed when they complete the
            // list.
            if (HasExited)
            {
                // A completed channel still lets the caller receive the scrollback; enumeration
                // then ends.
                bounded.Writer.TryComplete();
            }
            else
            {
                this.observers.Add(bounded);
            }
        }

        try
        {
            var snapshot = this.scrollback.Snapshot();
            if (snapshot.Length > 0)
            {
                yield return snapshot;
            }

            var reader = bounded.Reader;
            // Returns false once the channel is completed and drained, ending the enumeration.
            // Cancelling ct throws into the caller instead.
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (reader.TryRead(out var chunk))
                {
                    // Coalesce every chunk already buffered into a single yield.
                    // Many tiny chunks (one per PTY read) dominate downstream
                    // per-message overhead; this lets SignalR amortize writes.
                    if (!reader.TryRead(out var next))
                    {
                        yield return chunk;
                        break;
                    }

                    // We have at least two chunks; concatenate into a single
                    // buffer. Allocate up front and copy.
                    var combined = new System.Buffers.ArrayBufferWriter<byte>(chunk.Length + next.Length);
                    combined.Write(chunk.Span);
                    combined.Write(next.Span);
                    while (reader.TryRead(out var more))
                    {
                        combined.Write(more.Span);
                    }

                    yield return combined.WrittenMemory;
                    break;
                }
            }
        }
        finally
        {
            // Runs on completion, on cancellation and on early disposal of the enumerator, so
            // ReadLoopAsync stops feeding a channel nobody reads.
            lock (observersGate)
            {
                this.observers.Remove(bounded);
            }

            bounded.Writer.TryComplete();
        }
    }

    private async Task ReadLoopAsync()
    {
        var pool = ArrayPool<byte>.Shared;
        // Rent may hand back more than 4096 bytes, and a read can fill all of it.
        var buffer = pool.Rent(4096);
        try
        {
            while (!this.stop.IsCancellationRequested)
            {
                int read;
                try
                {
                    read = await this.pty.ReaderStream.ReadAsync(buffer, this.stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    this.logger.LogDebug(ex, "PTY read loop ended with exception");
                    return;
                }

                // End of stream only stops reading. Observers are completed by OnProcessExited or
                // DisposeAsync.
                if (read <= 0)
                {
                    break;
                }

                var chunk = buffer.AsMemory(0, read);
                // With a 2 s threshold and last output at 10:00:00, a chunk at 10:00:05 moves
                // WorkingSinceUtc to 10:00:05. A chunk at 10:00:01 leaves it unchanged.
                var observedTicks = DateTimeOffset.UtcNow.UtcTicks;

                // A silence longer than the idle threshold marks the start of a
                // new work round. Sustained output keeps resetting the baseline,
                // so streaming tokens never register as a fresh round.
                if (observedTicks - Volatile.Read(in lastOutputTicks) >= this.idleAfterTicks)
                {
                    Volatile.Write(ref workingSinceTicks, observedTicks);
                }

                Volatile.Write(ref lastOutputTicks, observedTicks);

                // Appended before fan-out. With Subscribe's register-then-snapshot order, a chunk
                // may reach a subscriber twice but never zero times.
                this.scrollback.Append(chunk.Span);

                // Copy for fan-out - each observer's reader may hold the
                // bytes across an await, and the ReadOnlyMemory<byte> we
                // hand to the channel must not be the same buffer we reuse.
                var copy = new byte[read];
                chunk.CopyTo(copy);
                var copyMemory = (ReadOnlyMemory<byte>)copy;

                Channel<ReadOnlyMemory<byte>>[] snapshot;
                lock (observersGate)
                {
                    // Copied under the lock and written outside it. One array is shared by all
                    // observers, which only read it.
                    snapshot = observers.ToArray();
                }

                foreach (var observer in snapshot)
                {
                    observer.Writer.TryWrite(copyMemory);
                }
            }
        }
        finally
        {
            pool.Return(buffer);
            drained.TrySetResult();
        }
    }

    private void OnProcessExited(object? sender, PtyExitedEventArgs e) => ExitAfterDrain(e.ExitCode);

    /// <summary>
    /// The exit can be seen before the last output is read; reading ends by itself once the PTY is
    /// drained (the read fails), so the exit is handled then, or after a second at most.
    /// </summary>
    private void ExitAfterDrain(int exitCode) =>
        _ = Task.WhenAny(drained.Task, Task.Delay(1000)).ContinueWith(_ => OnProcessExited(exitCode), TaskScheduler.Default);

    private void OnProcessExited(int exitCode)
    {
        // The first result wins. If DisposeAsync already set -1, the real code is neither stored
        // nor logged.
        if (exited.TrySetResult(exitCode))
        {
            logger.LogInformation("PTY session in {Folder} exited with code {Code}", Folder, exitCode);
        }

        // Stop is disposed only by DisposeAsync, which has already completed the observers, so
        // returning here loses nothing.
        try { stop.Cancel(); } catch (ObjectDisposedException) { return; }

        Channel<ReadOnlyMemory<byte>>[] snapshot;
        lock (observersGate)
        {
            snapshot = observers.ToArray();
            // Cleared so dispose does not complete the same channels again; Subscribe's later
            // Remove then finds nothing.
            observers.Clear();
        }

        foreach (var observer in snapshot)
        {
            observer.Writer.TryComplete();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down; repeat or concurrent calls return at once, even before
        // that teardown finishes.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Detached before Kill, so the resulting exit is not handled here. A killed session ends
        // with -1 from the line below.
        try { pty.ProcessExited -= OnProcessExited; }
        catch { /* ignore */ }

        try
        {
            if (!HasExited)
            {
                // Fire kill then proceed; we don't want Dispose to block on a wedged process.
                try { pty.Kill(); } catch { /* ignore */ }
            }

            // Mark complete BEFORE cancelling stop so downstream observers can
            // distinguish "PTY died" from "middleware shutdown" and stop cleanly.
            exited.TrySetResult(-1);

            // Ends both loops; queued input is discarded.
            stop.Cancel();

            Channel<ReadOnlyMemory<byte>>[] snapshot;
            lock (observersGate)
            {
                snapshot = observers.ToArray();
                observers.Clear();
            }

            foreach (var observer in snapshot)
            {
                observer.Writer.TryComplete();
            }

            try { pty.Dispose(); } catch { /* ignore */ }
        }
        finally
        {
            // Disposed even if the teardown above throws.
            stop.Dispose();
        }

        // Nothing above awaits; this only satisfies the async signature.
        await Task.CompletedTask;
    }

    private readonly TaskCompletionSource<int> exited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Set when the read loop ends.</summary>
    private readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly List<Channel<ReadOnlyMemory<byte>>> observers = [];
    private readonly object observersGate = new();
    private readonly CancellationTokenSource stop = new();
    // Unbounded, so WriteAsync never waits on the consumer. The single reader
    // is InputLoopAsync, which is what the order guarantee depends on.
    private readonly Channel<ReadOnlyMemory<byte>> inputQueue = Channel.CreateUnbounded<ReadOnlyMemory<byte>>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
    });

    /// <summary>
    /// Seeded at construction, so output arriving within the idle threshold of spawn does not start
    /// a new round.
    /// </summary>
    private long lastOutputTicks = DateTimeOffset.UtcNow.UtcTicks;
    private long workingSinceTicks = DateTimeOffset.UtcNow.UtcTicks;
    /// <summary>
    /// Volatile, so Cols and Rows read on other threads see the latest successful resize.
    /// </summary>
    private volatile int cols = SeedCols;
    private volatile int rows = SeedRows;
    private volatile string? description;
}
