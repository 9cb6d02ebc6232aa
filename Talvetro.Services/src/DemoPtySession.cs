/*
 * Fakes a terminal session in memory. The constructor's banner, echoed WriteAsync input and the
 * timed command playback all pass through Emit. Emit appends the bytes to a scrollback buffer and
 * pushes them to every live subscriber channel. Subscribe gives a new channel the whole scrollback
 * first and then live chunks until Exit completes all channels. Exit takes effect once: with 0
 * when a command session finishes its playback, or with -1 when disposed first; input and playback
 * stop after it.
 */
using System.Text;
using System.Threading.Channels;

namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IPtySession"/>: no process behind it. It plays a canned ANSI banner and
/// prompt, echoes what is typed (Enter gives a new prompt), and keeps everything it has shown so a
/// late subscriber replays it first, as <see cref="PtySession"/> does. A command session prints
/// its canned run and then exits with code 0.
/// </summary>
public sealed class DemoPtySession : IPtySession
{
    private const string Reset = "\u001b[0m";

    /// <summary>
    /// Protects scrollback and observers; Subscribe, Emit and Exit each take it, so every
    /// subscriber sees each byte exactly once.
    /// </summary>
    private readonly object gate = new();
    private readonly List<byte> scrollback = [];
    private readonly List<Channel<ReadOnlyMemory<byte>>> observers = [];
    /// <summary>
    /// Exit completes this while holding gate; asynchronous continuations keep awaiters of
    /// ExitedAsync from running inside that lock.
    /// </summary>
    private readonly TaskCompletionSource<int> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string prompt;
    /// <summary>
    /// Read and written through Volatile, since Emit also runs on the playback task's thread.
    /// </summary>
    private long lastOutputTicks = DateTimeOffset.UtcNow.UtcTicks;
    private volatile string? description;
    private volatile bool stopped;

    internal DemoPtySession(
        string folder, string agentId, string worktreePath, string? repoRoot,
        SessionKind kind = SessionKind.Agent, string? commandLabel = null, string? commandTarget = null,
        IReadOnlyList<string>? commandArgs = null)
    {
        Id = Guid.NewGuid().ToString("n");
        Folder = folder;
        AgentId = agentId;
        WorktreePath = worktreePath;
        RepoRoot = repoRoot;
        Kind = kind;
        CommandLabel = commandLabel;
        CommandTarget = commandTarget;
        // Green user and host, then the blue leaf folder, then "$ "; a worktree at /work/atlas-api
        // shows atlas-api.
        prompt = $"\u001b[32mdemo@talvetro\u001b[0m:\u001b[34m{LeafName(worktreePath)}\u001b[0m$ ";

        if (kind == SessionKind.Command)
        {
            // Printed a line at a time, then the "process" ends well.
            _ = PlayCommandAsync(agentId + " " + string.Join(' ', commandArgs ?? []));
        }
        else
        {
            // Emitted before anyone can subscribe, so viewers see it only through the scrollback
            // replay.
            Emit($"\u001b[1;36m{agentId}\u001b[0m \u001b[2m(demo session — nothing runs here)\u001b[0m\r\n\r\n{prompt}");
        }
    }

    public string Id { get; }
    public string Folder { get; }
    public string WorktreePath { get; }
    public string? RepoRoot { get; }
    public string AgentId { get; }
    public SessionKind Kind { get; }
    public string? CommandLabel { get; }
    public string? CommandTarget { get; }
    /// <summary>
    /// Null until exit; IsCompletedSuccessfully guards the read of Result.
    /// </summary>
    public int? ExitCode => exited.Task.IsCompletedSuccessfully ? exited.Task.Result : null;
    public string? Description => description;

    public void SetDescription(string? description) =>
        this.description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    public Task<int> ExitedAsync => exited.Task;
    public bool HasExited => exited.Task.IsCompleted;
    public DateTimeOffset LastOutputUtc => new(Volatile.Read(in lastOutputTicks), TimeSpan.Zero);
    public int Cols { get; private set; } = 80;
    public int Rows { get; private set; } = 24;
    public bool Stopped => stopped;

    /// <summary>
    /// Only sets the flag; ending the session is left to DisposeAsync.
    /// </summary>
    internal void RequestStop() => stopped = true;

    /// <summary>Echoes the input; Enter starts a new prompt line.</summary>
    public ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default)
    {
        if (HasExited) return ValueTask.CompletedTask;
        var text = Encoding.UTF8.GetString(bytes.Span);
        // Each carriage return becomes a line break plus a fresh prompt: typing "ls" then Enter
        // sends "ls\r" and shows "ls", a line break, and the prompt.
        Emit(text.Replace("\r", "\r\n" + prompt, StringComparison.Ordinal));
        return ValueTask.CompletedTask;
    }

    public ValueTask ResizeAsync(int cols, int rows, CancellationToken ct = default)
    {
        // Zero or negative sizes, and any resize after exit, leave the last size, initially 80x24,
        // in place.
        if (cols > 0 && rows > 0 && !HasExited)
        {
            Cols = cols;
            Rows = rows;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>Everything shown so far as the first chunk, then live output until exit or dispose.</summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> Subscribe(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var channel = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        byte[] snapshot;
        lock (gate)
        {
            // The snapshot and the registration happen under the same lock as Emit's append, so no
            // chunk is missed or delivered twice.
            snapshot = scrollback.ToArray();
            // A subscriber to an exited session gets an already completed channel: the replay,
            // then the end.
            if (HasExited) channel.Writer.TryComplete();
            else observers.Add(channel);
        }

        try
        {
            if (snapshot.Length > 0) yield return snapshot;
            await foreach (var chunk in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                yield return chunk;
        }
        finally
        {
            // Runs on cancellation or when the consumer stops enumerating, so an abandoned channel
            // receives nothing more.
            lock (gate) observers.Remove(channel);
        }
    }

    public ValueTask DisposeAsync()
    {
        // The code is -1 unless the session already exited, because TrySetResult keeps the first
        // code.
        Exit(-1);
        return ValueTask.CompletedTask;
    }

    private async Task PlayCommandAsync(string commandLine)
    {
        string[] lines =
        [
            $"\u001b[2m$ {commandLine}{Reset}",
            "  Determining projects to restore...",
            "  All projects are up-to-date for restore.",
            $"  {CommandTarget ?? LeafName(WorktreePath)} -> {WorktreePath}/bin/Debug/net10.0/",
            "",
            $"\u001b[32m{CommandLabel ?? "Command"} succeeded.{Reset}",
        ];
        foreach (var line in lines)
        {
            // Six lines at 150 ms each take about 0.9 s. Disposal in between stops playback before
            // the next line, and Exit(0) is not reached.
            await Task.Delay(150).ConfigureAwait(false);
            if (HasExited) return;
            Emit(line + "\r\n");
        }
        Exit(0);
    }

    private void Emit(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Channel<ReadOnlyMemory<byte>>[] targets;
        lock (gate)
        {
            scrollback.AddRange(bytes);
            // Channels are written after the lock is released; every channel receives the same
            // byte array.
            targets = [.. observers];
        }
        Volatile.Write(ref lastOutputTicks, DateTimeOffset.UtcNow.UtcTicks);
        foreach (var observer in targets) observer.Writer.TryWrite(bytes);
    }

    private void Exit(int code)
    {
        Channel<ReadOnlyMemory<byte>>[] targets;
        lock (gate)
        {
            // The first exit wins; observers are completed under the same lock Subscribe checks.
            if (!exited.TrySetResult(code)) return;
            targets = [.. observers];
            observers.Clear();
        }
        foreach (var observer in targets) observer.Writer.TryComplete();
    }

    /// <summary>
    /// Trailing slashes are dropped before the last segment is taken; a path that leaves no name,
    /// such as "/", is returned whole.
    /// </summary>
    private static string LeafName(string path) => Path.GetFileName(path.TrimEnd('/', '\\')) is { Length: > 0 } leaf ? leaf : path;
}
