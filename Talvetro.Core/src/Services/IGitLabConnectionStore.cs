namespace Talvetro.Services;

/// <summary>Stores the GitLab connection.</summary>
public interface IGitLabConnectionStore
{
    /// <summary>
    /// Holds a single connection; Get takes no server or folder key.
    /// </summary>
    GitLabConnection Get();

    void Save(GitLabConnection connection);

    void Clear();
}
