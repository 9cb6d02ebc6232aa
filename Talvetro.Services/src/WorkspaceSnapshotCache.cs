namespace Talvetro.Services;

/// <summary>
/// Folder → last snapshot. Refreshes asked for while one runs for the same folder share it; an
/// unforced refresh within <see cref="FreshFor"/> of the last one returns that one.
/// </summary>
public sealed class WorkspaceSnapshotCache : IWorkspaceSnapshotCache
{
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(2);

    private readonly IGitService git;
    private readonly IWorkspaceFiles files;
    private readonly object gate = new();
    private readonly Dictionary<string, (WorkspaceSnapshot Snapshot, DateTime TakenUtc)> entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<WorkspaceSnapshot>> running = new(StringComparer.Ordinal);

    public WorkspaceSnapshotCache(IGitService git, IWorkspaceFiles files)
    {
        this.git = git;
        this.files = files;
    }

    public WorkspaceSnapshot? Peek(string folder)
    {
        lock (gate) return entries.TryGetValue(folder, out var e) ? e.Snapshot : null;
    }

    public Task<WorkspaceSnapshot> RefreshAsync(string folder, bool force = false, CancellationToken ct = default)
    {
        lock (gate)
        {
            if (!force && entries.TryGetValue(folder, out var e) && DateTime.UtcNow - e.TakenUtc < FreshFor)
                return Task.FromResult(e.Snapshot);
            if (!running.TryGetValue(folder, out var task))
                running[folder] = task = Task.Run(() => ComputeAsync(folder));
            // The shared run is not cancelled by one caller's token; the caller just stops waiting.
            return task.WaitAsync(ct);
        }
    }

    public void Invalidate(string folder)
    {
        lock (gate) entries.Remove(folder);
    }

    private async Task<WorkspaceSnapshot> ComputeAsync(string folder)
    {
        try
        {
            var ignored = await git.GetIgnoredEntriesAsync(folder).ConfigureAwait(false);
            var tree = await files.TreeAsync(folder, ignored).ConfigureAwait(false);
            var status = await git.GetStatusAsync(folder).ConfigureAwait(false);
            // No branch and no nested repository: the folder is outside any repository.
            var snapshot = new WorkspaceSnapshot(tree, status.Branch is null && status.Repos.Count == 0 ? null : status);
            lock (gate) entries[folder] = (snapshot, DateTime.UtcNow);
            return snapshot;
        }
        finally
        {
            // Taking the lock waits for RefreshAsync to have stored this run.
            lock (gate) running.Remove(folder);
        }
    }
}
