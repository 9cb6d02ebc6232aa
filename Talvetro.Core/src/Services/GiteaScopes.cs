/*
 * Token scope strings the Gitea integration works with.
 */
namespace Talvetro.Services;

/// <summary>Gitea token scopes.</summary>
public static class GiteaScopes
{
    public const string RepoRead = "read:repository";

    public const string UserRead = "read:user";

    public const string IssueWrite = "write:issue";

    /// <summary>
    /// Actions writes reuse the repository write scope string.
    /// </summary>
    public const string ActionsWrite = "write:repository";
}
