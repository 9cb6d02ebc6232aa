namespace Talvetro.Services;

/// <summary>Stores each folder's repo binding.</summary>
public interface IRepoBindingStore
{
    /// <summary>
    /// Bindings are keyed by folder path, the same key Set and Clear take.
    /// </summary>
    RepoBinding GetForFolder(string folder);

    void Set(string folder, RepoBinding binding);

    void Clear(string folder);
}
