namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IGitLabConnectionStore"/>: a single in-memory connection pre-loaded with a
/// placeholder token, on the same demo host as the Gitea demo store. No file I/O.
/// </summary>
public sealed class DemoGitLabConnectionStore : IGitLabConnectionStore
{
    private readonly object gate = new();
    /// <summary>
    /// A connection is present from the start. Clear sets it to null until the next Save.
    /// </summary>
    private GitLabConnection? connection = new("https://git.demo.example", "demo-user", "<demo-token>");

    public GitLabConnection? Get()
    {
        lock (gate) return connection;
    }

    public void Save(GitLabConnection connection)
    {
        lock (gate) this.connection = connection;
    }

    public void Clear()
    {
        lock (gate) connection = null;
    }
}
