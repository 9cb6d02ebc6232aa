namespace Talvetro.Services;

/// <summary>
/// A demo workspace never changes underneath you, so there is nothing to watch for.
/// </summary>
public sealed class DemoWorkspaceWatcher : IWorkspaceWatcher
{
    /// <summary>
    /// One shared instance serves every watch, since disposing it does nothing.
    /// </summary>
    public IDisposable Watch(string folder, Action onBatch) => Noop.Instance;

    private sealed class Noop : IDisposable
    {
        public static readonly Noop Instance = new();

        public void Dispose()
        {
        }
    }
}
