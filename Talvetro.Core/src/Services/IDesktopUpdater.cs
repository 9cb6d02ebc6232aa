/*
 * State holds the updater's current UpdateState, and Changed lets listeners react when it moves
 * on.
 */
namespace Talvetro.Services;

/// <summary>Checks for, downloads and applies desktop updates.</summary>
public interface IDesktopUpdater
{
    bool IsSupported { get; }

    UpdateState State { get; }

    event Action Changed;

    Task CheckAsync(CancellationToken ct = default);

    Task DownloadAsync(CancellationToken ct = default);

    void ApplyAndRestart();

    void Cancel();

    /// <summary>
    /// Takes a shutdown action supplied by the caller for the updater to use.
    /// </summary>
    void RegisterShutdownHook(Action shutdown);

    Task CleanupAsync(CancellationToken ct = default);
}
