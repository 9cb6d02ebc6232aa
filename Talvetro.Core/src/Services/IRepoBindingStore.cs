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

/// <summary>The forge repository a workspace folder is bound to.</summary>
public sealed record RepoBinding(string Provider, string Owner, string Name);
