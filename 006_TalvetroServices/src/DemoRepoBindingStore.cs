namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IRepoBindingStore"/>: the folder bindings live in memory only. No file I/O.
/// </summary>
public sealed class DemoRepoBindingStore : IRepoBindingStore
{
    private readonly object gate = new();
    private readonly Dictionary<string, RepoBinding> bindings = new(StringComparer.Ordinal);

    public RepoBinding? GetForFolder(string folder)
    {
        lock (gate) return bindings.TryGetValue(folder, out var binding) ? binding : null;
    }

    public void Set(string folder, RepoBinding binding)
    {
        lock (gate) bindings[folder] = binding;
    }

    public void Clear(string folder)
    {
        lock (gate) bindings.Remove(folder);
    }
}
