using System;

namespace Talvetro.Services;

/// File-system watcher that reports changes beneath a folder.
public interface IWorkspaceWatcher
{
    // Watch one folder; onBatch is invoked after changes beneath it
    // until the returned handle is disposed.
    IDisposable Watch(string folder, Action onBatch);
}
