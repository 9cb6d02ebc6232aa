namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IRepoBindingStore"/>: the folder bindings live in memory only. No file I/O.
/// </summary>
public sealed class DemoRepoBindingStore() : RepoBindingStore(file: null);
