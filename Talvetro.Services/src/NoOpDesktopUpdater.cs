namespace Talvetro.Services;

/// <summary>
/// <see cref="IDesktopUpdater"/> for hosts that cannot update themselves (server mode, demo mode):
/// not supported, always idle, and every action does nothing.
/// </summary>
public sealed class NoOpDesktopUpdater : IDesktopUpdater
{
    public bool IsSupported => false;

    public UpdateState State { get; } =
        new(UpdateStatus.Idle, DesktopUpdater.AppVersion, null, 0, null, null, DesktopUpdater.Rid);

    // The state never changes, so handlers are not even kept.
    public event Action Changed { add { } remove { } }

    public Task CheckAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task DownloadAsync(CancellationToken ct = default) => Task.CompletedTask;

    public void ApplyAndRestart() { }

    public void Cancel() { }

    public void RegisterShutdownHook(Action shutdown) { }

    public Task CleanupAsync(CancellationToken ct = default) => Task.CompletedTask;
}
