/*
 * A terminal session exposes its identity and folder context, takes input writes and resizes,
 * streams output as byte chunks, reports exit both as a flag and as an awaitable code, and is
 * disposed asynchronously.
 */
namespace Talvetro.Services;

/// <summary>A running terminal session.</summary>
public interface IPtySession : IAsyncDisposable
{
    string Id { get; }

    string Folder { get; }

    string WorktreePath { get; }

    string RepoRoot { get; }

    string AgentId { get; }

    SessionKind Kind { get; }

    string CommandLabel { get; }

    string CommandTarget { get; }

    int? ExitCode { get; }

    string Description { get; }

    void SetDescription(string description);

    /// <summary>
    /// Yields the exit code, so callers can await the exit instead of polling HasExited.
    /// </summary>
    Task<int> ExitedAsync { get; }

    bool HasExited { get; }

    DateTimeOffset LastOutputUtc { get; }

    int Cols { get; }

    int Rows { get; }

    bool Stopped { get; }

    ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct = default);

    ValueTask ResizeAsync(int cols, int rows, CancellationToken ct = default);

    IAsyncEnumerable<ReadOnlyMemory<byte>> Subscribe(CancellationToken ct = default);
}
