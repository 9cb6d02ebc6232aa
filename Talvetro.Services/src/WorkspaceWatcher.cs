namespace Talvetro.Services;

/// <summary>
/// One shared <see cref="FileSystemWatcher"/> per folder, whatever the number of subscribers.
/// Changes are gathered for a short quiet time and reported as one batch; changes inside a
/// <c>.git</c> folder are left out.
/// </summary>
public sealed class WorkspaceWatcher : IWorkspaceWatcher, IDisposable
{
    /// <summary>Quiet time after the last change before the batch is reported.</summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    private readonly object gate = new();
    private readonly Dictionary<string, Folder> folders = new(StringComparer.Ordinal);

    /// <summary>A folder that does not exist has nothing to watch: its handle does nothing.</summary>
    public IDisposable Watch(string folder, Action onBatch)
    {
        var key = Path.GetFullPath(folder);
        if (!Directory.Exists(key))
            return new Subscription(() => { });
        lock (gate)
        {
            if (!folders.TryGetValue(key, out var watched))
                folders[key] = watched = new Folder(key);
            watched.Add(onBatch);
            return new Subscription(() => Unsubscribe(key, watched, onBatch));
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            foreach (var watched in folders.Values) watched.Dispose();
            folders.Clear();
        }
    }

    private void Unsubscribe(string key, Folder watched, Action onBatch)
    {
        lock (gate)
        {
            // The last subscriber's leaving stops the watcher.
            if (watched.Remove(onBatch) == 0 && folders.Remove(key))
                watched.Dispose();
        }
    }

    private sealed class Folder : IDisposable
    {
        private readonly FileSystemWatcher watcher;
        private readonly Timer timer;
        private readonly List<Action> subscribers = [];

        public Folder(string path)
        {
            timer = new Timer(_ => Flush());
            watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            watcher.Changed += OnChange;
            watcher.Created += OnChange;
            watcher.Deleted += OnChange;
            watcher.Renamed += OnChange;
            // A lost event (buffer overflow) is reported as a change, so subscribers reload.
            watcher.Error += (_, _) => Arm();
            watcher.EnableRaisingEvents = true;
        }

        public void Add(Action onBatch)
        {
            lock (subscribers) subscribers.Add(onBatch);
        }

        public int Remove(Action onBatch)
        {
            lock (subscribers)
            {
                subscribers.Remove(onBatch);
                return subscribers.Count;
            }
        }

        public void Dispose()
        {
            watcher.Dispose();
            timer.Dispose();
        }

        private void OnChange(object sender, FileSystemEventArgs e)
        {
            var rel = Path.GetRelativePath(watcher.Path, e.FullPath);
            if (rel.Split(Path.DirectorySeparatorChar).Contains(".git"))
                return;
            Arm();
        }

        /// <summary>Each change pushes the report back, so a burst gives one batch.</summary>
        private void Arm()
        {
            // An event still in flight when the folder is dropped finds the timer disposed.
            try { timer.Change(Debounce, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
        }

        private void Flush()
        {
            Action[] current;
            lock (subscribers) current = subscribers.ToArray();
            foreach (var onBatch in current)
            {
                // A failing subscriber must not stop the others, nor end the process from the timer thread.
                try { onBatch(); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Unsubscribes once, however often it is disposed.</summary>
    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) unsubscribe();
        }
    }
}
