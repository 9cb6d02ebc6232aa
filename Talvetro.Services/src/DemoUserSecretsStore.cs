namespace Talvetro.Services;

/// <summary>
/// Fixed for demos so contributed code never reads or writes a developer's real secrets store.
/// </summary>
public sealed class DemoUserSecretsStore : IUserSecretsStore
{
    /// <summary>
    /// Reporting unsupported lets callers hide secrets features instead of showing an empty store
    /// as real.
    /// </summary>
    public bool IsSupported => false;

    public IReadOnlyList<UserSecret> Read(string userSecretsId) => [];

    public string DescribePath(string userSecretsId) => string.Empty;

    public void Write(string userSecretsId, IReadOnlyList<UserSecret> entries)
    {
    }
}
