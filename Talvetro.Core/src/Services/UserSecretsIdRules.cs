namespace Talvetro.Services;

/// <summary>What a <c>UserSecretsId</c> may look like before it becomes a folder name.</summary>
public static class UserSecretsIdRules
{
    /// <summary>
    /// Letters, digits, '-', '_' and '.', and not only dots: no separator or ".." can pass, so a
    /// well-formed id always names one folder under the user-secrets root.
    /// </summary>
    public static bool IsWellFormed(string? id) =>
        !string.IsNullOrEmpty(id)
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.')
        && id.Trim('.').Length > 0;
}
