using System.Collections.Generic;

namespace Talvetro.Services;

/// Reads/writes the .NET user-secrets file (secrets.json keyed by UserSecretsId).
public interface IUserSecretsStore
{
    /// False when the OS has no known user-secrets folder.
    bool IsSupported { get; }

    /// Entries to surface in the editor.
    IReadOnlyList<UserSecret> Read(string userSecretsId);

    /// Path the file is/would be saved to.
    string DescribePath(string userSecretsId);

    /// Writes entries to secrets.json.
    void Write(string userSecretsId, IReadOnlyList<UserSecret> entries);
}

public sealed record UserSecret(string Key, string Value);
