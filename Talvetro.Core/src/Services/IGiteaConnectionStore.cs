namespace Talvetro.Services;

/// <summary>Stores the Gitea connection.</summary>
public interface IGiteaConnectionStore
{
    /// <summary>
    /// Holds a single connection; Get takes no server or folder key.
    /// </summary>
    GiteaConnection Get();

    void Save(GiteaConnection connection);

    void Clear();
}
