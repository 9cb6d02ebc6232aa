namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IGiteaConnectionStore"/>: a single in-memory connection pre-loaded with a
/// placeholder token and host. No file I/O.
/// </summary>
public sealed class DemoGiteaConnectionStore : IGiteaConnectionStore
{
    private readonly object gate = new();
    /// <summary>
    /// A connection is present from the start. Clear sets it to null until the next Save.
    /// </summary>
    private GiteaConnection? connection = new("https://git.demo.example", "demo-user", "<demo-token>");

    public GiteaConnection? Get()
    {
        lock (gate) return connection;
    }

    public void Save(GiteaConnection connection)
    {
        lock (gate) this.connection = connection;
    }

    public void Clear()
    {
        lock (gate) connection = null;
    }
}
